/*
 * Backs up, validates and restores a MySQL database by running the mysqldump and mysql
 * command-line tools as child processes, and records each attempt as a BackupRun or RestoreRun row
 * through the EF Core context. Settings live in a single config row with Id 1, which is created on
 * first read, and most operations load it through GetConfigAsync. A backup writes a dump file,
 * optionally encrypts it with AES-GCM, stores its SHA-256 hash and then prunes older full backups.
 * Validation and live restore both re-check that hash, decrypt to a temporary file when needed and
 * pipe the dump into mysql. The scheduler, the dashboard alerts and the list queries all read the
 * same run history.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using MySqlConnector;
using RenreRa.Application.DTOs.Backup;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Services;

/// <summary>
/// Each run or restore row is saved as Running before any file or process work starts. That gives
/// it an id up front and lets the catch blocks mark it Failed with the error message.
/// </summary>
public sealed class BackupService : IBackupService
{
    private readonly FinanceDbContext _dbContext;
    private readonly IHostEnvironment _hostEnvironment;
    /// <summary>
    /// Parsed once from the connection string. It supplies host, port, user, password and database
    /// name both to the external tools and to the ad hoc connections opened by ScalarAsync.
    /// </summary>
    private readonly MySqlConnectionStringBuilder _connectionInfo;

    public BackupService(FinanceDbContext dbContext, IHostEnvironment hostEnvironment, IConfiguration configuration)
    {
        _dbContext = dbContext;
        _hostEnvironment = hostEnvironment;

        // A missing connection string fails at construction, so the service cannot be resolved at
        // all without one.
        var connectionString = configuration.GetConnectionString("DefaultConnection")
            ?? throw new InvalidOperationException("ConnectionStrings:DefaultConnection is not configured.");
        _connectionInfo = new MySqlConnectionStringBuilder(connectionString);
    }

    // ---------------------------------------------------------------
    // Native MySQL client tool discovery (mysqldump, mysql).
    // ---------------------------------------------------------------
    private static string FindToolDir()
    {
        // An explicit tool directory wins and is returned as given, without checking that the
        // executables exist there.
        var env = Environment.GetEnvironmentVariable("DB_BACKUP_TOOL_DIR");
        if (!string.IsNullOrEmpty(env)) return env;
        foreach (var dir in new[]
        {
            @"C:\xampp\mysql\bin",
            @"E:\xampp82\mysql\bin",
            @"C:\xampp82\mysql\bin",
            @"C:\Program Files\MariaDB 11.5\bin",
            @"C:\Program Files\MySQL\MySQL Server 8.0\bin",
        })
        {
            // Only mysqldump.exe is probed, and mysql.exe is assumed to sit in the same folder.
            // The first listed folder that holds it is used.
            if (File.Exists(Path.Combine(dir, "mysqldump.exe"))) return dir;
        }
        // An empty result tells ToolPath to fall back to the bare tool name.
        return string.Empty;
    }

    private static string ToolPath(string name)
    {
        var dir = FindToolDir();
        // With no directory found, the bare name such as "mysqldump" is returned, and process
        // start then resolves it through the PATH search.
        return (dir?.Length ?? 0) > 0 ? Path.Combine(dir!, name + ".exe") : name;
    }

    /// <summary>
    /// Builds the host, port and user options shared by every tool call and appends the
    /// call-specific options after them. The password is left off the command line and passed by
    /// RunAsync through the environment instead.
    /// </summary>
    private List<string> DbArgs(IEnumerable<string> extra)
    {
        var args = new List<string>
        {
            "-h", _connectionInfo.Server,
            "-P", _connectionInfo.Port.ToString(),
            "-u", _connectionInfo.UserID,
        };
        args.AddRange(extra);
        return args;
    }

    private async Task<(string StdOut, string StdErr)> RunAsync(
        string exe,
        IEnumerable<string> args,
        Stream? stdinStream,
        CancellationToken cancellationToken)
    {
        // Output and error are always captured. Input is redirected only when a dump stream has to
        // be piped in, as happens during a restore.
        var psi = new ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = stdinStream is not null,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // The mysql client tools read the password from MYSQL_PWD, so it does not appear in the
        // process argument list.
        psi.Environment["MYSQL_PWD"] = _connectionInfo.Password;

        using var process = new Process { StartInfo = psi };
        process.Start();

        if (stdinStream is not null)
        {
            // The whole dump is written and stdin is closed before output is read. Closing stdin
            // signals end of input, which lets mysql finish and exit.
            await stdinStream.CopyToAsync(process.StandardInput.BaseStream, cancellationToken);
            process.StandardInput.Close();
        }

        // Both streams are read concurrently while waiting for exit, and the results are awaited
        // only after the process ends.
        var stdOutTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var stdErrTask = process.StandardError.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken);
        var stdOut = await stdOutTask;
        var stdErr = await stdErrTask;

        // A non-zero exit becomes an exception carrying the tool's error text. Callers rely on
        // this to mark their run Failed.
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"{Path.GetFileName(exe)} failed (exit {process.ExitCode}): {stdErr}");

        return (stdOut, stdErr);
    }

    // ---------------------------------------------------------------
    // Config.
    // ---------------------------------------------------------------
    public async Task<BackupConfigDto> GetConfigAsync(CancellationToken cancellationToken = default)
    {
        // Config is a singleton row with Id 1. When it is missing, a default row is inserted whose
        // backup directory is App_Data/backups under the content root.
        var config = await _dbContext.BackupConfigs.FirstOrDefaultAsync(c => c.Id == 1, cancellationToken);
        if (config is null)
        {
            config = new BackupConfig
            {
                Id = 1,
                BackupDir = Path.Combine(_hostEnvironment.ContentRootPath, "App_Data", "backups"),
            };
            _dbContext.BackupConfigs.Add(config);
            await _dbContext.SaveChangesAsync(cancellationToken);
        }

        return ToDto(config);
    }

    public async Task UpdateConfigAsync(UpdateBackupConfigRequest request, long? userId, CancellationToken cancellationToken = default)
    {
        // Called only to make sure row 1 exists. The tracked entity is then loaded separately,
        // because GetConfigAsync returns a DTO rather than the entity.
        await GetConfigAsync(cancellationToken);
        var config = await _dbContext.BackupConfigs.FirstAsync(c => c.Id == 1, cancellationToken);

        // Every field from the request is copied as given, and the editing user is stamped on the
        // row.
        config.ScheduleFrequency = request.ScheduleFrequency;
        config.RetentionCount = request.RetentionCount;
        config.BackupDir = request.BackupDir;
        config.EncryptionEnabled = request.EncryptionEnabled;
        config.AlertStaleHours = request.AlertStaleHours;
        config.UpdatedBy = userId;

        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    private static BackupConfigDto ToDto(BackupConfig c) => new(
        c.ScheduleFrequency, c.RetentionCount, c.BackupDir, c.EncryptionEnabled, c.AlertStaleHours);

    public string GetDatabaseName() => _connectionInfo.Database;

    /// <summary>
    /// Runs the scheduled backup if the configured frequency has elapsed since the last
    /// successful backup. Returns null when not due or the schedule mode is Manual.
    /// </summary>
    public async Task<RunBackupResult?> CheckAndRunIfDueAsync(CancellationToken cancellationToken = default)
    {
        var config = await GetConfigAsync(cancellationToken);
        // Manual mode never runs automatically. A frequency missing from FrequencyWindows is
        // treated the same way.
        if (config.ScheduleFrequency == BackupScheduleFrequency.Manual) return null;
        if (!FrequencyWindows.TryGetValue(config.ScheduleFrequency, out var dueWindow)) return null;

        // Only successful FullDatabase runs count. Safety backups taken before a live restore do
        // not reset the schedule.
        var lastSuccess = await _dbContext.BackupRuns
            .Where(b => b.BackupType == BackupType.FullDatabase && b.Status == BackupRunStatus.Success)
            .OrderByDescending(b => b.StartedAt)
            .FirstOrDefaultAsync(cancellationToken);

        // Example: with Daily and a last success 20 hours ago, 20h is under the 24h window, so
        // null is returned. At 25 hours, or with no prior success, a backup runs.
        if (lastSuccess is not null && DateTime.UtcNow - lastSuccess.StartedAt < dueWindow) return null;

        return await RunBackupAsync(BackupType.FullDatabase, BackupTriggerType.Scheduled, null, cancellationToken);
    }

    /// <summary>
    /// PBKDF2 with SHA-256, 100,000 iterations and a fixed salt gives a 32-byte AES-256 key. The
    /// same passphrase therefore always yields the same key, which is how DecryptFile rebuilds it.
    /// </summary>
    private static byte[] DeriveKey(string passphrase)
        => Rfc2898DeriveBytes.Pbkdf2(
            System.Text.Encoding.UTF8.GetBytes(passphrase),
            "renrera-backup-salt"u8.ToArray(),
            100_000, HashAlgorithmName.SHA256, 32);

    private static void EncryptFile(string plainPath, string encPath)
    {
        var passphrase = Environment.GetEnvironmentVariable("BACKUP_ENCRYPTION_PASSPHRASE")
            ?? throw new AccountingException("MISSING_CONFIG", "BACKUP_ENCRYPTION_PASSPHRASE is not set — required when encryption is enabled.");

        var key = DeriveKey(passphrase);
        // The AES-GCM maximum nonce size is 12 bytes and the maximum tag size is 16 bytes.
        // DecryptFile hard-codes these offsets, so both sizes must stay in step.
        var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        // The whole dump is held in memory, and the ciphertext has exactly the same length as the
        // plaintext.
        var plaintext = File.ReadAllBytes(plainPath);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[AesGcm.TagByteSizes.MaxSize];
        using var aesGcm = new AesGcm(key, AesGcm.TagByteSizes.MaxSize);
        aesGcm.Encrypt(nonce, plaintext, ciphertext, tag);

        // Layout: nonce ‖ tag ‖ ciphertext.
        using var writer = new FileStream(encPath, FileMode.Create, FileAccess.Write);
        // The output is 28 bytes longer than the dump: a 12-byte nonce, then the 16-byte tag, then
        // the ciphertext.
        writer.Write(nonce);
        writer.Write(tag);
        writer.Write(ciphertext);

        // The plaintext dump is removed only after the encrypted file has been written.
        File.Delete(plainPath);
    }

    private static void DecryptFile(string encPath, string plainPath)
    {
        var passphrase = Environment.GetEnvironmentVariable("BACKUP_ENCRYPTION_PASSPHRASE")
            ?? throw new AccountingException("MISSING_CONFIG", "BACKUP_ENCRYPTION_PASSPHRASE is not set — required to decrypt this backup.");

        var key = DeriveKey(passphrase);
        var data = File.ReadAllBytes(encPath);
        // The slices match the layout written by EncryptFile: bytes 0 to 11 are the nonce, bytes
        // 12 to 27 are the tag, and the rest is ciphertext.
        var nonce = data[..12];
        var tag = data[12..28];
        var ciphertext = data[28..];
        var plaintext = new byte[ciphertext.Length];
        using var aesGcm = new AesGcm(key, AesGcm.TagByteSizes.MaxSize);
        // Decrypt throws when the tag does not match, for example with a different passphrase or
        // altered bytes. In that case no plaintext file is written.
        aesGcm.Decrypt(nonce, ciphertext, tag, plaintext);
        File.WriteAllBytes(plainPath, plaintext);
    }

    private static string Sha256File(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        // Returns 64 lowercase hex characters. It is compared as a string against the stored
        // ChecksumSha256.
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    // ---------------------------------------------------------------
    // Run backup.
    // ---------------------------------------------------------------
    public async Task<RunBackupResult> RunBackupAsync(
        BackupType backupType,
        BackupTriggerType triggerType,
        long? userId,
        CancellationToken cancellationToken = default)
    {
        var config = await GetConfigAsync(cancellationToken);
        // The backup directory is created on demand, and nothing happens if it already exists.
        Directory.CreateDirectory(config.BackupDir);

        var run = new BackupRun
        {
            BackupType = backupType,
            TriggerType = triggerType,
            Status = BackupRunStatus.Running,
            CreatedBy = userId,
        };
        _dbContext.BackupRuns.Add(run);
        await _dbContext.SaveChangesAsync(cancellationToken);

        var stopwatch = Stopwatch.StartNew();
        try
        {
            // The UTC timestamp uses hyphens instead of colons so that it is legal in Windows file
            // names, and milliseconds keep names distinct. The backup type is lowercased, so
            // FullDatabase gives "fulldatabase" in the name.
            var stamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH-mm-ss-fffZ");
            var dumpFile = Path.Combine(config.BackupDir, $"veenapro-{backupType.ToString().ToLowerInvariant()}-{stamp}.sql");

            // The backup and restore history stays out of the dump, so a live restore keeps the
            // rows of the runs in progress (and the dump never holds this run as Running).
            await RunAsync(
                ToolPath("mysqldump"),
                DbArgs(new[] { "--single-transaction", "--routines", "--triggers", "--add-drop-table", $"--result-file={dumpFile}",
                    $"--ignore-table={_connectionInfo.Database}.tbl_fin_backup_run", $"--ignore-table={_connectionInfo.Database}.tbl_fin_restore_run", _connectionInfo.Database }),
                null, cancellationToken);

            // A zero exit code alone is not trusted, so an absent or empty result file is also
            // treated as a failure.
            if (!File.Exists(dumpFile) || new FileInfo(dumpFile).Length == 0)
                throw new InvalidOperationException("mysqldump produced no output.");

            var finalPath = dumpFile;
            if (config.EncryptionEnabled)
            {
                // The encrypted file appends ".enc" to the .sql name. Restore later derives its
                // temporary plaintext name from this suffix.
                finalPath = dumpFile + ".enc";
                try
                {
                    EncryptFile(dumpFile, finalPath);
                }
                catch
                {
                    // If encryption fails, the plaintext dump is deleted before rethrowing so that
                    // no unencrypted copy is left behind. Only this failure path removes it; on
                    // success EncryptFile does the deletion.
                    File.Delete(dumpFile);
                    throw;
                }
            }

            // The hash and size are taken from the final file on disk, which is the encrypted one
            // when encryption is on. Restore re-hashes exactly that file.
            var checksum = Sha256File(finalPath);
            var size = new FileInfo(finalPath).Length;

            stopwatch.Stop();
            run.Status = BackupRunStatus.Success;
            run.FilePath = finalPath;
            run.FileSize = size;
            run.ChecksumSha256 = checksum;
            run.Encrypted = config.EncryptionEnabled;
            run.DurationMs = (int)stopwatch.ElapsedMilliseconds;
            run.CompletedAt = DateTime.UtcNow;
            // Success is saved before pruning, so this run is already counted among the newest
            // kept backups.
            await _dbContext.SaveChangesAsync(cancellationToken);

            // Retention — keep the N most recent successful full backups, delete older files + rows.
            await PruneOldBackupsAsync(config.RetentionCount, cancellationToken);

            return new RunBackupResult(run.Id, finalPath, size, checksum, run.DurationMs.Value);
        }
        catch (Exception ex)
        {
            // Any failure, whether in the tool, an empty dump, encryption or pruning, marks this
            // row Failed with the exception message and then rethrows.
            run.Status = BackupRunStatus.Failed;
            run.ErrorMessage = ex.Message;
            run.CompletedAt = DateTime.UtcNow;
            await _dbContext.SaveChangesAsync(cancellationToken);
            throw;
        }
    }

    private async Task PruneOldBackupsAsync(int retentionCount, CancellationToken cancellationToken)
    {
        // Example: with a retention of 3 and five successful full backups, Skip(3) leaves the two
        // oldest for deletion. A retention of 0 removes all of them, including the run just
        // finished. Safety backups and failed runs are never pruned here.
        var old = await _dbContext.BackupRuns
            .Where(b => b.Status == BackupRunStatus.Success && b.BackupType == BackupType.FullDatabase)
            .OrderByDescending(b => b.StartedAt)
            .Skip(retentionCount)
            .ToListAsync(cancellationToken);

        foreach (var backup in old)
        {
            try
            {
                // A file that is already gone, or that fails to delete, still has its row removed.
                if (backup.FilePath is not null && File.Exists(backup.FilePath))
                    File.Delete(backup.FilePath);
            }
            catch
            {
                // File removal failure should not abort the retention sweep.
            }

            // Remove restore records that reference this backup first — the restore-runs.backup_run_id
            // and safety_backup_run_id foreign keys do not cascade.
            var referencingRestores = _dbContext.RestoreRuns
                .Where(r => r.BackupRunId == backup.Id || r.SafetyBackupRunId == backup.Id);
            // RemoveRange enumerates the query, so the matching restore rows are loaded and marked
            // for deletion alongside the backup row.
            _dbContext.RestoreRuns.RemoveRange(referencingRestores);

            _dbContext.BackupRuns.Remove(backup);
        }

        // One SaveChanges commits every deletion from the sweep together.
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    // ---------------------------------------------------------------
    // Restore testing — SAFE. Restores into a scratch database only; proves a
    // backup can actually be rebuilt without touching the live schema.
    // ---------------------------------------------------------------
    public async Task<ValidateBackupResult> ValidateBackupAsync(long backupRunId, long? userId, CancellationToken cancellationToken = default)
    {
        var backup = await _dbContext.BackupRuns.FirstOrDefaultAsync(b => b.Id == backupRunId, cancellationToken)
            ?? throw new AccountingException("NOT_FOUND", "Backup not found.");
        // Failed and still-running backups have no trustworthy file or checksum to test.
        if (backup.Status != BackupRunStatus.Success)
            throw new AccountingException("INVALID_STATE", "Only a successful backup can be validated.");

        var restore = new RestoreRun
        {
            BackupRunId = backupRunId,
            Target = RestoreTarget.LabRestore,
            Status = BackupRunStatus.Running,
            CreatedBy = userId,
        };
        _dbContext.RestoreRuns.Add(restore);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Example: a live database named "fin" gives a scratch database "fin_backup_test".
        // Backticks are doubled so that the quoted name stays a single identifier in the SQL text.
        var scratchDb = _connectionInfo.Database + "_backup_test";
        var quotedScratchDb = "`" + scratchDb.Replace("`", "``") + "`";
        var stopwatch = Stopwatch.StartNew();
        string? tempPlainFile = null;

        try
        {
            // Checksum verification first — refuse to restore a corrupted/tampered file.
            if (Sha256File(backup.FilePath!) != backup.ChecksumSha256)
                throw new InvalidOperationException("Checksum mismatch — the backup file has changed or is corrupted since it was created.");

            var dumpToRestore = backup.FilePath!;
            if (backup.Encrypted)
            {
                // For "x.sql.enc" this gives "x.sql.restoring.sql", next to the backup file. The
                // finally block removes it.
                tempPlainFile = backup.FilePath!.Replace(".enc", ".restoring.sql");
                DecryptFile(backup.FilePath!, tempPlainFile);
                dumpToRestore = tempPlainFile;
            }

            // Fresh scratch database — drop existing scratch content first, not the live one.
            await RunAsync(
                ToolPath("mysql"),
                DbArgs(new[] { "-e", $"DROP DATABASE IF EXISTS {quotedScratchDb}; CREATE DATABASE {quotedScratchDb} CHARACTER SET utf8mb4;" }),
                null, cancellationToken);

            await using var dumpStream = File.OpenRead(dumpToRestore);
            // The scratch name is passed as mysql's default database, so the dump's statements
            // land there rather than in the live schema.
            await RunAsync(ToolPath("mysql"), DbArgs(new[] { scratchDb }), dumpStream, cancellationToken);

            // Validate the restored scratch database.
            var tableCount = await ScalarAsync("SELECT COUNT(*) FROM information_schema.tables WHERE table_schema=@schema", cancellationToken, scratchDb);
            var restoredCompanyCount = await ScalarAsync($"SELECT COUNT(*) FROM {quotedScratchDb}.tbl_fin_company", cancellationToken);
            var restoredVoucherCount = await ScalarAsync($"SELECT COUNT(*) FROM {quotedScratchDb}.tbl_fin_voucher", cancellationToken);
            var sourceCompanyCount = await ScalarAsync("SELECT COUNT(*) FROM tbl_fin_company", cancellationToken);
            var sourceVoucherCount = await ScalarAsync("SELECT COUNT(*) FROM tbl_fin_voucher", cancellationToken);

            // Zero tables is the only failing condition. Company and voucher counts that differ
            // from the live ones are recorded in the detail JSON but not compared.
            if (tableCount == 0) throw new InvalidOperationException("Restored scratch database has zero tables.");

            var detail = JsonSerializer.Serialize(new
            {
                tablesInRestoredDb = tableCount,
                restoredCompanyCount,
                sourceCompanyCount,
                restoredVoucherCount,
                sourceVoucherCount,
            });

            stopwatch.Stop();
            restore.Status = BackupRunStatus.Success;
            restore.DurationMs = (int)stopwatch.ElapsedMilliseconds;
            restore.CompletedAt = DateTime.UtcNow;

            // The validation outcome and detail are stored on the backup row itself, so listings
            // and the dashboard can show them.
            backup.ValidationStatus = BackupValidationStatus.Success;
            backup.ValidationDetail = detail;
            backup.ValidatedAt = DateTime.UtcNow;

            await _dbContext.SaveChangesAsync(cancellationToken);

            return new ValidateBackupResult(restore.Id, restore.DurationMs.Value, detail);
        }
        catch (Exception ex)
        {
            restore.Status = BackupRunStatus.Failed;
            restore.ErrorMessage = ex.Message;
            restore.CompletedAt = DateTime.UtcNow;

            // The restore row gets the error message, while the backup row gets only the Failed
            // validation status and keeps any earlier detail.
            backup.ValidationStatus = BackupValidationStatus.Failed;
            await _dbContext.SaveChangesAsync(cancellationToken);
            throw;
        }
        finally
        {
            // Always clean up the scratch database and any temp plaintext file — best effort.
            try
            {
                // This runs on success and on failure alike, and drop errors are swallowed so that
                // they never hide the original outcome.
                await RunAsync(ToolPath("mysql"), DbArgs(new[] { "-e", $"DROP DATABASE IF EXISTS {quotedScratchDb};" }), null, cancellationToken);
            }
            catch { }

            if (tempPlainFile is not null && File.Exists(tempPlainFile)) File.Delete(tempPlainFile);
        }
    }

    /// <summary>
    /// Opens a new connection per call with the service's connection string and returns the first
    /// column of the first row as a long. Callers use it only for COUNT queries.
    /// </summary>
    private async Task<long> ScalarAsync(string sql, CancellationToken cancellationToken, string? schemaName = null)
    {
        await using var connection = new MySqlConnection(_connectionInfo.ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var command = new MySqlCommand(sql, connection);
        if (schemaName is not null) command.Parameters.AddWithValue("@schema", schemaName);
        var scalar = await command.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt64(scalar);
    }

    // ---------------------------------------------------------------
    // Restore LIVE — DESTRUCTIVE. Takes a safety backup first, then restores
    // over the live database. NEVER invoke from a test or script accidentally —
    // this overwrites real data.
    // ---------------------------------------------------------------
    public async Task<RestoreLiveResult> RestoreLiveAsync(long backupRunId, long? userId, string confirmationText, CancellationToken cancellationToken = default)
    {
        var backup = await _dbContext.BackupRuns.FirstOrDefaultAsync(b => b.Id == backupRunId, cancellationToken)
            ?? throw new AccountingException("NOT_FOUND", "Backup not found.");
        if (backup.Status != BackupRunStatus.Success)
            throw new AccountingException("INVALID_STATE", "Only a successful backup can be restored.");

        // Example: for a database named "fin", the caller must send exactly "RESTORE fin". The
        // comparison is ordinal and case-sensitive.
        var expected = $"RESTORE {_connectionInfo.Database}";
        if (confirmationText != expected)
            throw new AccountingException("CONFIRMATION_REQUIRED", $"Type exactly \"{expected}\" to confirm — this permanently overwrites the live database.");

        // Take a safety backup of the current live data before touching anything.
        var safety = await RunBackupAsync(BackupType.SafetyBackup, BackupTriggerType.Manual, userId, cancellationToken);

        var restore = new RestoreRun
        {
            BackupRunId = backupRunId,
            Target = RestoreTarget.LiveRestore,
            SafetyBackupRunId = safety.Id,
            Status = BackupRunStatus.Running,
            ConfirmationText = confirmationText,
            CreatedBy = userId,
        };
        _dbContext.RestoreRuns.Add(restore);
        await _dbContext.SaveChangesAsync(cancellationToken);

        var stopwatch = Stopwatch.StartNew();
        string? tempPlainFile = null;

        try
        {
            // The hash is checked after the safety backup but before mysql runs, so a bad file
            // fails the restore with live data unchanged.
            if (Sha256File(backup.FilePath!) != backup.ChecksumSha256)
                throw new InvalidOperationException("Checksum mismatch — the backup file has changed or is corrupted since it was created.");

            var dumpToRestore = backup.FilePath!;
            if (backup.Encrypted)
            {
                tempPlainFile = backup.FilePath!.Replace(".enc", ".restoring.sql");
                DecryptFile(backup.FilePath!, tempPlainFile);
                dumpToRestore = tempPlainFile;
            }

            await using var dumpStream = File.OpenRead(dumpToRestore);
            // The dump was made with --add-drop-table and without the backup and restore run
            // tables, so existing tables are replaced while this Running restore row survives to
            // be updated below.
            await RunAsync(ToolPath("mysql"), DbArgs(new[] { _connectionInfo.Database }), dumpStream, cancellationToken);

            stopwatch.Stop();
            restore.Status = BackupRunStatus.Success;
            restore.DurationMs = (int)stopwatch.ElapsedMilliseconds;
            restore.CompletedAt = DateTime.UtcNow;
            await _dbContext.SaveChangesAsync(cancellationToken);

            return new RestoreLiveResult(restore.Id, restore.DurationMs.Value, safety.Id);
        }
        catch (Exception ex)
        {
            restore.Status = BackupRunStatus.Failed;
            restore.ErrorMessage = ex.Message;
            restore.CompletedAt = DateTime.UtcNow;
            await _dbContext.SaveChangesAsync(cancellationToken);
            throw;
        }
        finally
        {
            if (tempPlainFile is not null && File.Exists(tempPlainFile)) File.Delete(tempPlainFile);
        }
    }

    // ---------------------------------------------------------------
    // Delete one backup (file + DB row + any restore records pointing at it).
    // Refuses to delete a run that is still in progress.
    // ---------------------------------------------------------------
    public async Task DeleteBackupAsync(long backupRunId, CancellationToken cancellationToken = default)
    {
        var backup = await _dbContext.BackupRuns.FirstOrDefaultAsync(b => b.Id == backupRunId, cancellationToken)
            ?? throw new AccountingException("NOT_FOUND", "Backup not found.");
        // Success and Failed runs can both be deleted, and a file that cannot be removed is
        // ignored.
        if (backup.Status == BackupRunStatus.Running)
            throw new AccountingException("INVALID_STATE", "Cannot delete a backup that is still running.");

        try
        {
            if (backup.FilePath is not null && File.Exists(backup.FilePath)) File.Delete(backup.FilePath);
        }
        catch { }

        // Remove restore-run references first — restore-runs.backup_run_id and
        // safety_backup_run_id do not cascade, so this is not automatic.
        var referencingRestores = _dbContext.RestoreRuns
            .Where(r => r.BackupRunId == backupRunId || r.SafetyBackupRunId == backupRunId);
        _dbContext.RestoreRuns.RemoveRange(referencingRestores);

        _dbContext.BackupRuns.Remove(backup);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    // ---------------------------------------------------------------
    // Lists.
    // ---------------------------------------------------------------
    public async Task<IReadOnlyList<BackupRunDto>> ListBackupsAsync(CancellationToken cancellationToken = default)
    {
        // Returns the 100 newest runs by StartedAt. The DTO is built inside the query, so only
        // mapped columns are read.
        return await _dbContext.BackupRuns.OrderByDescending(b => b.StartedAt).Take(100)
            .Select(b => new BackupRunDto(b.Id, b.BackupType, b.TriggerType, b.FilePath, b.FileSize, b.ChecksumSha256, b.Encrypted, b.Status, b.ErrorMessage, b.DurationMs, b.ValidationStatus, b.StartedAt, b.CompletedAt))
            .ToListAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<RestoreRunDto>> ListRestoresAsync(CancellationToken cancellationToken = default)
    {
        // Returns the 100 newest restore attempts of both targets, newest first.
        return await _dbContext.RestoreRuns.OrderByDescending(r => r.StartedAt).Take(100)
            .Select(r => new RestoreRunDto(r.Id, r.BackupRunId, r.Target, r.SafetyBackupRunId, r.Status, r.ErrorMessage, r.DurationMs, r.StartedAt, r.CompletedAt))
            .ToListAsync(cancellationToken);
    }

    public async Task<BackupRunDto?> GetBackupAsync(long backupRunId, CancellationToken cancellationToken = default)
    {
        // Returns null when no backup row has this id.
        return await _dbContext.BackupRuns.Where(b => b.Id == backupRunId)
            .Select(b => new BackupRunDto(b.Id, b.BackupType, b.TriggerType, b.FilePath, b.FileSize, b.ChecksumSha256, b.Encrypted, b.Status, b.ErrorMessage, b.DurationMs, b.ValidationStatus, b.StartedAt, b.CompletedAt))
            .FirstOrDefaultAsync(cancellationToken);
    }

    // ---------------------------------------------------------------
    // Dashboard — reads real system state (backup runs, restore results, actual
    // backup folder size, write-permission probe, staleness checks).
    // ---------------------------------------------------------------
    public async Task<BackupDashboardDto> GetDashboardAsync(CancellationToken cancellationToken = default)
    {
        var config = await GetConfigAsync(cancellationToken);
        // The tracked entity is loaded for BackupDir and AlertStaleHours, while the DTO from
        // GetConfigAsync goes into the result.
        var configEntity = await _dbContext.BackupConfigs.FirstAsync(c => c.Id == 1, cancellationToken);

        // Unlike the scheduler, any successful run counts here, including safety backups.
        var lastSuccess = await _dbContext.BackupRuns
            .Where(b => b.Status == BackupRunStatus.Success)
            .OrderByDescending(b => b.StartedAt)
            .FirstOrDefaultAsync(cancellationToken);
        var lastFailed = await _dbContext.BackupRuns
            .Where(b => b.Status == BackupRunStatus.Failed)
            .OrderByDescending(b => b.StartedAt)
            .FirstOrDefaultAsync(cancellationToken);
        var lastRestoreTest = await _dbContext.RestoreRuns
            .Where(r => r.Target == RestoreTarget.LabRestore)
            .OrderByDescending(r => r.StartedAt)
            .FirstOrDefaultAsync(cancellationToken);

        var totalBackups = await _dbContext.BackupRuns.CountAsync(b => b.Status == BackupRunStatus.Success, cancellationToken);
        // FileSize is cast to nullable so that a sum over no rows gives null, which becomes 0.
        var totalSize = await _dbContext.BackupRuns.Where(b => b.Status == BackupRunStatus.Success).SumAsync(b => (long?)b.FileSize, cancellationToken) ?? 0;

        bool writable;
        string? writeError = null;
        try
        {
            Directory.CreateDirectory(configEntity.BackupDir);
            // A GUID-named empty file is written and deleted to prove that the directory accepts
            // writes. Any exception text becomes the alert detail.
            var probe = Path.Combine(configEntity.BackupDir, $".write-probe-{Guid.NewGuid()}");
            File.WriteAllText(probe, string.Empty);
            File.Delete(probe);
            writable = true;
        }
        catch (Exception ex)
        {
            writable = false;
            writeError = ex.Message;
        }

        var alerts = new List<BackupAlertDto>();
        // A failure counts as current only when it started after the latest success or no success
        // exists.
        if (lastFailed is not null && (lastSuccess is null || lastFailed.StartedAt > lastSuccess.StartedAt))
            alerts.Add(new BackupAlertDto("high", "The most recent backup attempt failed."));
        if (!writable)
            alerts.Add(new BackupAlertDto("high", $"Backup storage is not writable: {writeError}"));
        if (lastSuccess is not null)
        {
            var hoursSince = (DateTime.UtcNow - lastSuccess.StartedAt).TotalHours;
            // Example: with a threshold of 26 and a last success 30.2 hours ago, a medium alert
            // reports "30.2h old (threshold 26h)".
            if (hoursSince > configEntity.AlertStaleHours)
                alerts.Add(new BackupAlertDto("medium", $"Last successful backup is {hoursSince:F1}h old (threshold {configEntity.AlertStaleHours}h)."));
        }
        else
        {
            alerts.Add(new BackupAlertDto("high", "No successful backup has ever been taken."));
        }
        // Only the newest lab restore test is judged. A failed live restore does not raise this
        // alert.
        if (lastRestoreTest is not null && lastRestoreTest.Status == BackupRunStatus.Failed)
            alerts.Add(new BackupAlertDto("high", "The most recent restore test failed."));

        return new BackupDashboardDto(
            config,
            lastSuccess is null ? null : ToBackupDto(lastSuccess),
            lastFailed is null ? null : ToBackupDto(lastFailed),
            lastRestoreTest is null ? null : ToRestoreDto(lastRestoreTest),
            totalBackups,
            totalSize,
            writable,
            alerts);
    }

    /// <summary>
    /// These map the same fields in the same order as the inline query projections, so dashboard
    /// and list DTOs match.
    /// </summary>
    private static BackupRunDto ToBackupDto(BackupRun b) => new(b.Id, b.BackupType, b.TriggerType, b.FilePath, b.FileSize, b.ChecksumSha256, b.Encrypted, b.Status, b.ErrorMessage, b.DurationMs, b.ValidationStatus, b.StartedAt, b.CompletedAt);
    private static RestoreRunDto ToRestoreDto(RestoreRun r) => new(r.Id, r.BackupRunId, r.Target, r.SafetyBackupRunId, r.Status, r.ErrorMessage, r.DurationMs, r.StartedAt, r.CompletedAt);

    /// <summary>
    /// Monthly is a fixed 30 days rather than a calendar month. Manual has no entry, which
    /// CheckAndRunIfDueAsync treats as never due.
    /// </summary>
    private static readonly Dictionary<BackupScheduleFrequency, TimeSpan> FrequencyWindows = new()
    {
        [BackupScheduleFrequency.Daily] = TimeSpan.FromDays(1),
        [BackupScheduleFrequency.Weekly] = TimeSpan.FromDays(7),
        [BackupScheduleFrequency.Monthly] = TimeSpan.FromDays(30),
    };
}
