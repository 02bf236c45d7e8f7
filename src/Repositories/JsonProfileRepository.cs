/*
 * Persists the profiles envelope as one JSON file, following the same load and save protocol as
 * the settings repository but with ProfilesEnvelope, ProfilesEnvelopeDto and the profiles path. A
 * load validates in stages and falls back to ProfilesEnvelope.CreateDefault, moving empty,
 * unparseable, unversioned or undeserializable files aside. A schemaVersion above 1 leaves the
 * file untouched and blocks every later save on this instance. A save commits through a temp file
 * and a move.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MocraEngine.Application.Profiles;
using MocraEngine.Domain.Profiles;
using MocraEngine.Infrastructure.Persistence.Dtos;
using MocraEngine.Infrastructure.Persistence.Logging;
using MocraEngine.Infrastructure.Persistence.Paths;
using MocraEngine.Infrastructure.Persistence.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace MocraEngine.Infrastructure.Persistence.Repositories;

/// <summary>
/// A JSON-backed implementation of the profile repository.
/// Handles truncated, partial, non-object, and invalid JSON gracefully by backing up the files
/// and returning safe defaults.
/// </summary>
public sealed class JsonProfileRepository : IProfileRepository, IDisposable
{
    private readonly IPersistencePathProvider _pathProvider;
    private readonly ILogger<JsonProfileRepository> _logger;
    /// <summary>
    /// Serializes loads and saves within this instance only; Dispose releases it.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);
    /// <summary>
    /// Set by LoadProfilesAsync on a schemaVersion above 1 and never cleared here. It is read by
    /// SaveProfilesAsync before the semaphore wait.
    /// </summary>
    private bool _isBlockedByFutureSchema;
    private int _futureSchemaVersion;

    public JsonProfileRepository(
        IPersistencePathProvider pathProvider,
        ILogger<JsonProfileRepository>? logger = null)
    {
        _pathProvider = pathProvider ?? throw new ArgumentNullException(nameof(pathProvider));
        _logger = logger ?? NullLogger<JsonProfileRepository>.Instance;
    }

    public Task<bool> ExistsAsync(CancellationToken ct = default)
    {
        // A plain existence check: it takes no lock, completes synchronously and ignores the
        // token.
        return Task.FromResult(File.Exists(_pathProvider.GetProfilesFilePath()));
    }

    /// <summary>
    /// Every failure path but cancellation returns defaults instead of throwing. Only a missing
    /// file returns defaults without logging.
    /// </summary>
    public async Task<ProfilesEnvelope> LoadProfilesAsync(CancellationToken ct = default)
    {
        await _semaphore.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var filePath = _pathProvider.GetProfilesFilePath();
            if (!File.Exists(filePath))
            {
                return ProfilesEnvelope.CreateDefault();
            }

            byte[] bytes;
            try
            {
                bytes = await File.ReadAllBytesAsync(filePath, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                PersistenceLogger.LogLoadFailed(_logger, filePath, ex.Message, ex);
                return ProfilesEnvelope.CreateDefault();
            }

            if (bytes.Length == 0)
            {
                BackupCorruptFile(filePath);
                return ProfilesEnvelope.CreateDefault();
            }

            JsonDocument doc;
            try
            {
                doc = JsonDocument.Parse(bytes);
            }
            catch (JsonException)
            {
                BackupCorruptFile(filePath);
                return ProfilesEnvelope.CreateDefault();
            }

            // First phase: Schema check
            using (doc)
            {
                var root = doc.RootElement;
                // For example, {"schemaVersion":3} passes this test and is blocked below, while
                // {"profiles":[]} or a bare array fails it and is backed up as unversioned.
                if (root.ValueKind != JsonValueKind.Object ||
                    !root.TryGetProperty("schemaVersion", out var versionElement) ||
                    versionElement.ValueKind != JsonValueKind.Number ||
                    !versionElement.TryGetInt32(out var schemaVersion) ||
                    schemaVersion <= 0)
                {
                    BackupUnversionedFile(filePath);
                    return ProfilesEnvelope.CreateDefault();
                }

                // Any version above 1 is treated as future. The file is kept as is, and defaults
                // are returned without a backup.
                if (schemaVersion > 1)
                {
                    _isBlockedByFutureSchema = true;
                    _futureSchemaVersion = schemaVersion;
                    PersistenceLogger.LogFutureSchemaBlocked(_logger, schemaVersion, filePath);
                    return ProfilesEnvelope.CreateDefault();
                }
            }

            try
            {
                // Re-reads the raw bytes, since the schema-check document has been disposed.
                var dto = JsonSerializer.Deserialize<ProfilesEnvelopeDto>(bytes, PersistenceSerializationOptions.Default);
                if (dto == null)
                {
                    BackupCorruptFile(filePath);
                    return ProfilesEnvelope.CreateDefault();
                }

                var envelope = PersistenceMapping.ToDomain(dto);
                PersistenceLogger.LogFileLoaded(_logger, filePath);
                return envelope;
            }
            catch (Exception ex)
            {
                BackupCorruptFile(filePath);
                PersistenceLogger.LogLoadFailed(_logger, filePath, ex.Message, ex);
                return ProfilesEnvelope.CreateDefault();
            }
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public async Task SaveProfilesAsync(ProfilesEnvelope envelope, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(envelope);

        // Returns before taking the semaphore. The caller sees success even though nothing was
        // written.
        if (_isBlockedByFutureSchema)
        {
            PersistenceLogger.LogFutureSchemaBlocked(_logger, _futureSchemaVersion, _pathProvider.GetProfilesFilePath());
            return;
        }

        await _semaphore.WaitAsync(ct).ConfigureAwait(false);
        string? tempPath = null;
        try
        {
            var targetPath = _pathProvider.GetProfilesFilePath();
            var directory = Path.GetDirectoryName(targetPath);
            // Creates the profiles folder on the first save. A path with no directory part skips
            // this step.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var dto = PersistenceMapping.ToDto(envelope);

            // The temp name appends ".tmp." and a 32-hex-digit GUID to the target path. It
            // therefore sits beside the target, and concurrent saves never share a temp file.
            tempPath = $"{targetPath}.tmp.{Guid.NewGuid().ToString("N")}";
            await using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, useAsync: true))
            {
                await JsonSerializer.SerializeAsync(stream, dto, PersistenceSerializationOptions.Default, ct).ConfigureAwait(false);
                await stream.FlushAsync(ct).ConfigureAwait(false);
                // Forces the data to disk, not just to the OS cache, before the move commits it.
                stream.Flush(flushToDisk: true);
            }

            var fileInfo = new FileInfo(tempPath);
            // A missing or zero-byte temp file aborts before the target is touched, so an existing
            // profiles file is never replaced by an empty one.
            if (!fileInfo.Exists || fileInfo.Length == 0)
            {
                throw new IOException($"Atomic persistence failed: Temporary file '{tempPath}' was empty or not created.");
            }

            // The commit step: the move replaces any existing profiles file. The logged byte count
            // comes from the temp file measured just before the move.
            File.Move(tempPath, targetPath, overwrite: true);
            PersistenceLogger.LogAtomicCommitCompleted(_logger, tempPath, targetPath);
            PersistenceLogger.LogFileSaved(_logger, targetPath, fileInfo.Length);
        }
        catch (Exception ex)
        {
            // Deletes any leftover temp file, then logs and rethrows, so save failures reach the
            // caller while load failures do not.
            if (tempPath != null)
            {
                File.Delete(tempPath);
            }

            PersistenceLogger.LogSaveFailed(_logger, _pathProvider.GetProfilesFilePath(), ex.Message, ex);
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
            // The backup name is the original path plus ".corrupt." and a UTC timestamp to the
            // second. Two backups in the same second overwrite each other.
            var timestamp = DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ", System.Globalization.CultureInfo.InvariantCulture);
            var backupPath = $"{originalPath}.corrupt.{timestamp}";
            File.Move(originalPath, backupPath, overwrite: true);
            PersistenceLogger.LogCorruptFileBackedUp(_logger, originalPath, backupPath);
        }
        catch (Exception ex)
        {
            // A failed rename is logged and swallowed, and the file stays at its original path.
            PersistenceLogger.LogSaveFailed(_logger, originalPath, $"Failed to create corrupt backup: {ex.Message}", ex);
        }
    }

    private void BackupUnversionedFile(string originalPath)
    {
        try
        {
            var timestamp = DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ", System.Globalization.CultureInfo.InvariantCulture);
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
