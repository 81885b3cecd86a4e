/*
 * Values run System=0, Operation=1, ProcessCurve=2, so default(LogStorageKind) is System.
 */
namespace Plugin.Platform.Logger.Services;

/// <summary>3 个独立日志库的存储类型。</summary>
public enum LogStorageKind
{
    System,
    Operation,
    ProcessCurve,
}
