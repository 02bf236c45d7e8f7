/*
 * Loads and saves the settings envelope as one JSON file at the provider's path, converting
 * between domain and DTO through PersistenceMapping. Loading checks the file in stages: read,
 * length, parse, schemaVersion and then full deserialize. Each failed stage returns a default
 * envelope, and bad files are renamed aside under a timestamp. A schemaVersion above 1 sets a flag
 * that makes every later save on this instance skip writing. Saving writes a temp file, forces it
 * to disk and moves it over the target, with one semaphore serializing loads and saves.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MocraEngine.Application.Configuration;
using MocraEngine.Domain.Configuration;
using MocraEngine.Domain.Profiles;
using MocraEngine.Infrastructure.Persistence.Dtos;
using MocraEngine.Infrastructure.Persistence.Logging;
using MocraEngine.Infrastructure.Persistence.Paths;
using MocraEngine.Infrastructure.Persistence.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace MocraEngine.Infrastructure.Persistence.Repositories;

/// <summary>
/// A JSON-backed implementation of the application settings repository.
/// Handles corrupted files, schema mismatch, and protects target file against future schemas.
/// </summary>
public sealed class JsonAppSettingsRepository : IAppSettingsRepository, IDisposable
{
    private readonly IPersistencePathProvider _pathProvider;
    private readonly ILogger<JsonAppSettingsRepository> _logger;
    /// <summary>
    /// Admits one load or save at a time, but only within this instance. After Dispose, waiting on
    /// it throws ObjectDisposedException.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);
    /// <summary>
    /// Set only by a load that finds a schemaVersion above 1. Nothing in this class clears it, so
    /// saves stay blocked for the rest of this instance's life.
    /// </summary>
    private bool _isBlockedByFutureSchema;
    private int _futureSchemaVersion;

    public JsonAppSettingsRepository(
        IPersistencePathProvider pathProvider,
        ILogger<JsonAppSettingsRepository>? logger = null)
    {
        _pathProvider = pathProvider ?? throw new ArgumentNullException(nameof(pathProvider));
        _logger = logger ?? NullLogger<JsonAppSettingsRepository>.Instance;
    }

    public Task<bool> ExistsAsync(CancellationToken ct = default)
    {
        return Task.FromResult(File.Exists(_pathProvider.GetSettingsFilePath()));
    }

    public async Task<SettingsEnvelope> LoadSettingsAsync(CancellationToken ct = default)
    {
        // If the wait is cancelled it throws before the try, so Release in the finally only runs
        // after a successful wait.
        await _semaphore.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var filePath = _pathProvider.GetSettingsFilePath();
            if (!File.Exists(filePath))
            {
                return SettingsEnvelope.CreateDefault(ProfileId.New());
            }

            byte[] bytes;
            try
            {
                bytes = await File.ReadAllBytesAsync(filePath, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                PersistenceLogger.LogLoadFailed(_logger, filePath, ex.Message, ex);
                return SettingsEnvelope.CreateDefault(ProfileId.New());
            }

            // A zero-length file is treated as corrupt and renamed aside.
            if (bytes.Length == 0)
            {
                BackupCorruptFile(filePath);
                return SettingsEnvelope.CreateDefault(ProfileId.New());
            }

            JsonDocument doc;
            try
            {
                doc = JsonDocument.Parse(bytes);
            }
            catch (JsonException)
            {
                BackupCorruptFile(filePath);
                return SettingsEnvelope.CreateDefault(ProfileId.New());
            }

            // First phase: Schema check
            using (doc)
            {
                var root = doc.RootElement;
                // Any root that is not an object carrying a positive Int32 schemaVersion counts as
                // unversioned. A top-level array, "1" as a string, 1.5, 0, or a number beyond
                // Int32 range all take this branch.
                if (root.ValueKind != JsonValueKind.Object ||
                    !root.TryGetProperty("schemaVersion", out var versionElement) ||
                    versionElement.ValueKind != JsonValueKind.Number ||
                    !versionElement.TryGetInt32(out var schemaVersion) ||
                    schemaVersion <= 0)
                {
                    BackupUnversionedFile(filePath);
                    return SettingsEnvelope.CreateDefault(ProfileId.New());
                }

                // Only version 1 reaches deserialization. With schemaVersion 2, for example, the
                // file is neither backed up nor changed, and defaults are returned.
                if (schemaVersion > 1)
                {
                    _isBlockedByFutureSchema = true;
                    _futureSchemaVersion = schemaVersion;
                    PersistenceLogger.LogFutureSchemaBlocked(_logger, schemaVersion, filePath);
                    return SettingsEnvelope.CreateDefault(ProfileId.New());
                }
            }

            try
            {
                // Parses again from the raw bytes because the JsonDocument is disposed by this
                // point.
                var dto = JsonSerializer.Deserialize<SettingsEnvelopeDto>(bytes, PersistenceSerializationOptions.Default);
                if (dto == null)
                {
                    BackupCorruptFile(filePath);
                    return SettingsEnvelope.CreateDefault(ProfileId.New());
                }

                var envelope = PersistenceMapping.ToDomain(dto);
                PersistenceLogger.LogFileLoaded(_logger, filePath);
                return envelope;
            }
            catch (Exception ex)
            {
                BackupCorruptFile(filePath);
                PersistenceLogger.LogLoadFailed(_logger, filePath, ex.Message, ex);
                return SettingsEnvelope.CreateDefault(ProfileId.New());
            }
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public async Task SaveSettingsAsync(SettingsEnvelope envelope, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(envelope);

        // Checked before the semaphore wait. A blocked save returns without writing or throwing
        // and logs the version seen at load.
        if (_isBlockedByFutureSchema)
        {
            PersistenceLogger.LogFutureSchemaBlocked(_logger, _futureSchemaVersion, _pathProvider.GetSettingsFilePath());
            return;
        }

        await _semaphore.WaitAsync(ct).ConfigureAwait(false);
        string? tempPath = null;
        try
        {
            var targetPath = _pathProvider.GetSettingsFilePath();
            var directory = Path.GetDirectoryName(targetPath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var dto = PersistenceMapping.ToDto(envelope);

            tempPath = $"{targetPath}.tmp.{Guid.NewGuid().ToString("N")}";
            await using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, useAsync: true))
            {
                await JsonSerializer.SerializeAsync(stream, dto, PersistenceSerializationOptions.Default, ct).ConfigureAwait(false);
                await stream.FlushAsync(ct).ConfigureAwait(false);
                // Flush(true) pushes buffered data through the OS cache to the disk before the
                // commit move.
                stream.Flush(flushToDisk: true);
            }

            var fileInfo = new FileInfo(tempPath);
            if (!fileInfo.Exists || fileInfo.Length == 0)
            {
                throw new IOException($"Atomic persistence failed: Temporary file '{tempPath}' was empty or not created.");
            }

            // Overwrite replaces an existing settings file in a single move. fileInfo.Length was
            // read before the move and is the byte count that gets logged.
            File.Move(tempPath, targetPath, overwrite: true);
            PersistenceLogger.LogAtomicCommitCompleted(_logger, tempPath, targetPath);
            PersistenceLogger.LogFileSaved(_logger, targetPath, fileInfo.Length);
        }
        catch (Exception ex)
        {
            // Removes the temp file once it has been named; File.Delete does nothing if no file
            // exists. Unlike load failures, the exception is rethrown.
            if (tempPath != null)
            {
                File.Delete(tempPath);
            }

            PersistenceLogger.LogSaveFailed(_logger, _pathProvider.GetSettingsFilePath(), ex.Message, ex);
            throw;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    private void BackupCorruptFile(string originalPath)
    {
        try
        {
            // The timestamp is UTC to the second in invariant culture. Two backups within the same
            // second share a name, and overwrite: true replaces the earlier one.
            var timestamp = DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ", System.Globalization.CultureInfo.InvariantCulture);
            var backupPath = $"{originalPath}.corrupt.{timestamp}";
            File.Move(originalPath, backupPath, overwrite: true);
            PersistenceLogger.LogCorruptFileBackedUp(_logger, originalPath, backupPath);
        }
        catch (Exception ex)
        {
            PersistenceLogger.LogSaveFailed(_logger, originalPath, $"Failed to create corrupt backup: {ex.Message}", ex);
        }
    }

    private void BackupUnversionedFile(string originalPath)
    {
        try
        {
            var timestamp = DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ", System.Globalization.CultureInfo.InvariantCulture);
            // Uses an .unversioned suffix instead of .corrupt, so the two kinds of rejected file
            // can be told apart.
            var backupPath = $"{originalPath}.unversioned.{timestamp}";
            File.Move(originalPath, backupPath, overwrite: true);
            PersistenceLogger.LogUnversionedFileBackedUp(_logger, originalPath, backupPath);
        }
        catch (Exception ex)
        {
            PersistenceLogger.LogSaveFailed(_logger, originalPath, $"Failed to create unversioned backup: {ex.Message}", ex);
        }
    }

    public void Dispose()
    {
        _semaphore.Dispose();
    }
}
