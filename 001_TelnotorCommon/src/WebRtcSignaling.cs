using System.Text.Json;
using System.Text.Json.Serialization;
using Telnotor.Common;
using Telnotor.Common.enums;
using Telnotor.Common.Models;


namespace Telnotor.Common
{
    public class Class1
    {
    }
}

namespace Telnotor.Common.WebRTC
{
    /// <summary>
    /// One ICE candidate relayed between peers; SdpMid and SdpMlineIndex identify which media
    /// section of the SDP it belongs to.
    /// </summary>
    public class WebRtcIceCandidate
    {
        public string SenderId { get; set; } = string.Empty;
        public string Candidate { get; set; } = string.Empty;
        public string SdpMid { get; set; } = string.Empty;
        public int SdpMlineIndex { get; set; }
    }

    /// <summary>
    /// An SDP offer sent from the caller to start a call.
    /// </summary>
    public class WebRtcOffer
    {
        public string CallerId { get; set; } = string.Empty;
        public string Sdp { get; set; } = string.Empty;

        // true for video, false for audio
        public bool IsVideoCall { get; set; }
    }
}
