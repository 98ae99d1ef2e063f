/*
 * Kinds of sync job: folder sync, retrying deletes, and sending email.
 */
namespace Telnotor.Common.enums;

public enum SyncJobType
{
    FolderSync,
    RetryDeletes,
    SendEmail
}
