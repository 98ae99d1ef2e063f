/*
 * Four workspace enums give every member an explicit number, starting at zero and rising by one.
 */
namespace GarvaRio.Core.Records;

public enum WorkspaceAccessType { Public = 0, Department = 1, Private = 2 }

public enum WorkspaceRole { Viewer = 0, Filer = 1, Manager = 2 }

public enum RecordSensitivity { Public = 0, Internal = 1, Confidential = 2, Restricted = 3 }

public enum WorkspaceStatus { Open = 0, Closed = 1, Archived = 2 }
