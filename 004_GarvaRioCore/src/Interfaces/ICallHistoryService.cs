/*
 * Contract for loading a user's list of call history entries.
 */
using Telnotor.Common.Models;

namespace GarvaRio.Core.Interfaces;

public interface ICallHistoryService
{
    Task<List<CallHistoryEntry>> GetCallHistoryAsync(string userId);
}
