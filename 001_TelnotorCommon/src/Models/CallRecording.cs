using System;

namespace Telnotor.Common.Models
{
    /// <summary>One recording of a call room.</summary>
    public class CallRecording
    {
        /// <summary>
        /// Defaults to a new Guid, so an id exists before the record is saved.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        /// <summary>Tenant owning the recording.</summary>
        public Guid? TenantId { get; set; }

        /// <summary>
        /// The call room this recording captured.
        /// </summary>
        public string RoomName { get; set; } = string.Empty;

        /// <summary>LiveKit's handle for the egress.</summary>
        public string? EgressId { get; set; }

        /// <summary>
        /// Name of the recorded output file.
        /// </summary>
        public string FileName { get; set; } = string.Empty;

        /// <summary>The call's identifier, when known.</summary>
        public string? CallId { get; set; }

        /// <summary>Who pressed record.</summary>
        public Guid? RecorderUserId { get; set; }

        public DateTime StartedUtc { get; set; } = DateTime.UtcNow;

        /// <summary>Set once the recording has stopped.</summary>
        public DateTime? StoppedUtc { get; set; }

        // --- transcript + MOM -----------------------------------------------

        /// <summary>Where this recording is in the transcript/MOM pipeline.</summary>
        public MomJobStatus MomStatus { get; set; }

        /// <summary>The user who asked for the report.</summary>
        public Guid? RequestedByUserId { get; set; }

        /// <summary>Short language the caller chose ("en", "id"), or null for automatic detection.</summary>
        public string? Language { get; set; }

        /// <summary>The meeting the MOM belongs to, if any.</summary>
        public Guid? MomMeetingId { get; set; }

        /// <summary>Reason for failure.</summary>
        public string? MomError { get; set; }

        /// <summary>Processing attempts so far.</summary>
        public int MomAttempts { get; set; }

        /// <summary>When processing was last attempted.</summary>
        public DateTime? LastAttemptUtc { get; set; }

        /// <summary>When the audio was removed.</summary>
        public DateTime? AudioDeletedAt { get; set; }
    }
}
