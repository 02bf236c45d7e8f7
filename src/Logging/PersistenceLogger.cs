/*
 * Declares the persistence log events as partial methods whose bodies the
 * Microsoft.Extensions.Logging source generator builds from each LoggerMessage attribute. Each
 * attribute fixes an event id in the 7001–7008 range, a level and a message template. The
 * repositories pass their own logger to these methods for saves, loads, backups of rejected files
 * and the future-schema block, and each method parameter fills the placeholder of the same name.
 */
using System;
using Microsoft.Extensions.Logging;

namespace MocraEngine.Infrastructure.Persistence.Logging;

/// <summary>
/// Fast, high-performance generated logging methods for persistence operations.
/// </summary>
public static partial class PersistenceLogger
{
    [LoggerMessage(
        EventId = 7001,
        Level = LogLevel.Information,
        Message = "File saved successfully to {FilePath}. Bytes written: {ByteCount}.")]
    public static partial void LogFileSaved(ILogger logger, string filePath, long byteCount);

    [LoggerMessage(
        EventId = 7002,
        Level = LogLevel.Information,
        Message = "File loaded successfully from {FilePath}.")]
    public static partial void LogFileLoaded(ILogger logger, string filePath);

    /// <summary>
    /// The repositories raise this event for empty or unparseable files and for files that fail
    /// deserialization or mapping, after the file has been renamed aside.
    /// </summary>
    [LoggerMessage(
        EventId = 7003,
        Level = LogLevel.Warning,
        Message = "Corrupt persistence file detected at {OriginalPath}. Backed up to {BackupPath}. Reverting to safe defaults.")]
    public static partial void LogCorruptFileBackedUp(ILogger logger, string originalPath, string backupPath);

    [LoggerMessage(
        EventId = 7004,
        Level = LogLevel.Warning,
        Message = "Unversioned/legacy persistence file detected at {OriginalPath}. Backed up to {BackupPath}. Initializing safe defaults.")]
    public static partial void LogUnversionedFileBackedUp(ILogger logger, string originalPath, string backupPath);

    [LoggerMessage(
        EventId = 7005,
        Level = LogLevel.Error,
        Message = "Unsupported future schema version {SchemaVersion} detected at {FilePath}. Target file protected from overwrite. Macro execution blocked.")]
    public static partial void LogFutureSchemaBlocked(ILogger logger, int schemaVersion, string filePath);

    /// <summary>
    /// This event is at Debug level, so it is normally hidden. The Information-level LogFileSaved
    /// that follows it in the same save still shows.
    /// </summary>
    [LoggerMessage(
        EventId = 7006,
        Level = LogLevel.Debug,
        Message = "Two-phase atomic commit completed: temp file {TempPath} moved to target {TargetPath}.")]
    public static partial void LogAtomicCommitCompleted(ILogger logger, string tempPath, string targetPath);

    /// <summary>
    /// The trailing Exception parameter is not a placeholder; the generator attaches it as the
    /// entry's exception. The repositories also use this event when a backup rename fails during a
    /// load.
    /// </summary>
    [LoggerMessage(
        EventId = 7007,
        Level = LogLevel.Error,
        Message = "Failed to save persistence file {FilePath}: {ErrorMessage}")]
    public static partial void LogSaveFailed(ILogger logger, string filePath, string errorMessage, Exception ex);

    [LoggerMessage(
        EventId = 7008,
        Level = LogLevel.Error,
        Message = "Failed to load persistence file {FilePath}: {ErrorMessage}")]
    public static partial void LogLoadFailed(ILogger logger, string filePath, string errorMessage, Exception ex);
}
