/*
 * Contract that opens a call or self-test from a LiveKit session.
 */
using Telnotor.Common.Models;

namespace GarvaRio.Core.Interfaces;

public interface ILiveKitCallLauncher
{
    void Launch(LiveKitSessionResponse session);
    void LaunchSelfTest(LiveKitSelfTestResponse session);
}
