using System;

namespace Telnotor.Common.Models
{
    public sealed class CallInvite
    {
        public string CallId { get; set; } = string.Empty;
        public string CallerId { get; set; } = string.Empty;
        public string CallerDisplayName { get; set; } = string.Empty;
        public string TargetId { get; set; } = string.Empty;

        public bool IsGroup { get; set; }
        public bool IsVideo { get; set; }

        public string RoomName { get; set; } = string.Empty;
        public string LiveKitUrl { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to the moment the invite is constructed, in UTC.
        /// </summary>
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    }
}
