/*
 * Names a target ID; control, file and clipboard permissions each default to false unless set.
 */
namespace Hive.Core;

public sealed record DesktopSessionRequest(string TargetId, bool AllowControl = false, bool AllowFiles = false, bool AllowClipboard = false);
