/*
 * Drives the backup feature end to end through its web forms against the shared test application:
 * saving a configuration that points at a private temporary folder, running a dump, validating it
 * by restoring into a scratch database, deleting it, restoring it over the live database,
 * encrypting it, and letting the scheduled check run it. Each test signs in and posts the
 * configuration, then reads the results straight from the database through a fresh scope. The
 * configuration is a single row, so the tests that change it put the defaults back in a finally
 * block.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;
using RenreRa.Tests.Support;
using RenreRa.Web.Services;
using Xunit;

namespace RenreRa.Tests.Backup;

/// <summary>Backups through the web forms: mysqldump into a temp folder, a restore test into a scratch database, delete, live restore, encryption.</summary>
[Collection(nameof(AppCollection))]
public sealed class BackupTests(AppFactory factory) : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, named with eight hex characters of a fresh GUID, so
    /// files written by one test never appear in another test's directory listing. Dispose removes
    /// the folder together with its contents.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "renrera-backups-" + Guid.NewGuid().ToString("N")[..8]);

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task The_configured_folder_receives_a_dump_with_its_checksum()
    {
        var client = await ConfigureAsync();
        var run = await RunAsync(client);

        // The configuration is a single row, so SingleAsync also proves the post did not leave a
        // second one.
        Assert.Equal(_dir, (await QueryAsync(db => db.BackupConfigs.SingleAsync())).BackupDir);
        Assert.Equal(BackupRunStatus.Success, run.Status);
        Assert.StartsWith(_dir, run.FilePath);
        // The stored checksum must be the lowercase hex SHA-256 of the file as written.
        Assert.Equal(Sha256(run.FilePath!), run.ChecksumSha256);
        Assert.Contains("CREATE TABLE `tbl_fin_ledger`", await File.ReadAllTextAsync(run.FilePath!));
        Assert.Contains($"Backup #{run.Id} completed", await client.GetStringAsync("/Backup"));
    }

    [Fact]
    public async Task Validation_restores_the_backup_into_a_scratch_database_and_counts_its_tables()
    {
        var client = await ConfigureAsync();
        var run = await RunAsync(client);

        await PostAsync(client, $"/Backup/Validate/{run.Id}");

        var validated = await QueryAsync(db => db.BackupRuns.SingleAsync(b => b.Id == run.Id));
        Assert.Equal(BackupValidationStatus.Success, validated.ValidationStatus);
        // The validation detail is JSON; more than fifty tables in the restored copy shows that a
        // full schema came back, not an empty database.
        Assert.True(JsonDocument.Parse(validated.ValidationDetail!).RootElement.GetProperty("tablesInRestoredDb").GetInt64() > 50);
        Assert.True(await QueryAsync(db => db.RestoreRuns.AnyAsync(r => r.BackupRunId == run.Id && r.Target == RestoreTarget.LabRestore && r.Status == BackupRunStatus.Success)));
        Assert.Contains($"Validated backup #{run.Id}", WebUtility.HtmlDecode(await client.GetStringAsync("/Backup")));
    }

    [Fact]
    public async Task Deleting_a_backup_removes_its_file_and_its_row()
    {
        var client = await ConfigureAsync();
        var run = await RunAsync(client);

        await PostAsync(client, $"/Backup/Delete/{run.Id}");

        Assert.False(File.Exists(run.FilePath));
        Assert.False(await QueryAsync(db => db.BackupRuns.AnyAsync(b => b.Id == run.Id)));
    }

    [Fact]
    public async Task A_live_restore_refuses_a_wrong_confirmation_then_takes_a_safety_backup_and_removes_a_ledger_made_after_the_backup()
    {
        var client = await ConfigureAsync();
        var run = await RunAsync(client);
        // A unique ledger code is created after the backup. It must survive the refused restore,
        // disappear after the real one, and appear in the safety dump.
        var code = "BKP" + Guid.NewGuid().ToString("N")[..8];
        await QueryAsync(async db =>
        {
            var cash = await db.Ledgers.FirstAsync(l => l.Code == "CASH");
            db.Ledgers.Add(new Ledger { CompanyId = cash.CompanyId, AccountGroupId = cash.AccountGroupId, Code = code, Name = "After backup " + code, LedgerType = LedgerType.General });
            return await db.SaveChangesAsync();
        });

        // Lower-case confirmation text is refused: the redirect goes back to the restore page
        // instead of the list, and nothing is restored.
        var refused = await PostAsync(client, "/Backup/Restore", new() { ["BackupId"] = $"{run.Id}", ["ConfirmationText"] = "restore " + factory.DatabaseName }, $"/Backup/Restore/{run.Id}");
        Assert.EndsWith($"/Backup/Restore/{run.Id}", refused.Headers.Location!.OriginalString);
        Assert.Contains($"Type exactly \"RESTORE {factory.DatabaseName}\"", WebUtility.HtmlDecode(await client.GetStringAsync($"/Backup/Restore/{run.Id}")));
        Assert.True(await QueryAsync(db => db.Ledgers.AnyAsync(l => l.Code == code)));

        var restored = await PostAsync(client, "/Backup/Restore", new() { ["BackupId"] = $"{run.Id}", ["ConfirmationText"] = "RESTORE " + factory.DatabaseName }, $"/Backup/Restore/{run.Id}");
        Assert.EndsWith("/Backup", restored.Headers.Location!.OriginalString);
        Assert.False(await QueryAsync(db => db.Ledgers.AnyAsync(l => l.Code == code)));
        var restore = await QueryAsync(db => db.RestoreRuns.SingleAsync(r => r.BackupRunId == run.Id && r.Target == RestoreTarget.LiveRestore));
        Assert.Equal(BackupRunStatus.Success, restore.Status);
        var safety = await QueryAsync(db => db.BackupRuns.SingleAsync(b => b.Id == restore.SafetyBackupRunId));
        Assert.Equal((BackupType.SafetyBackup, BackupRunStatus.Success), (safety.BackupType, safety.Status));
        // The safety dump holds the ledger that the restore removed, so it was taken from the
        // database as it stood just before the restore.
        Assert.Contains(code, await File.ReadAllTextAsync(safety.FilePath!));

        // The app still works on the restored database: a fresh sign-in and the backup list.
        Assert.Contains($"safety backup #{safety.Id} taken first", await client.GetStringAsync("/Backup"));
        // A new session can still sign in and open the ledger list on the restored database.
        Assert.Equal(HttpStatusCode.OK, (await (await factory.SignInAsync()).GetAsync("/Ledger")).StatusCode);
    }

    [Fact]
    public async Task An_encrypted_backup_holds_no_plain_sql_and_validates_with_the_passphrase()
    {
        const string Variable = "BACKUP_ENCRYPTION_PASSPHRASE";
        // The passphrase comes from the environment. The previous value is kept so the finally
        // block can put it back, and the GUID makes each run's passphrase different.
        var previous = Environment.GetEnvironmentVariable(Variable);
        Environment.SetEnvironmentVariable(Variable, "test-passphrase-" + Guid.NewGuid());
        try
        {
            var client = await ConfigureAsync(encrypt: true);
            var run = await RunAsync(client);

            Assert.True(run.Encrypted);
            Assert.EndsWith(".sql.enc", run.FilePath);
            Assert.Equal(Sha256(run.FilePath!), run.ChecksumSha256);
            // No SQL text may be readable in the encrypted file, and only one file may be in the
            // folder, so no plain dump is left beside it.
            Assert.DoesNotContain("CREATE TABLE", await File.ReadAllTextAsync(run.FilePath!));
            Assert.Single(Directory.GetFiles(_dir));

            await PostAsync(client, $"/Backup/Validate/{run.Id}");
            Assert.Equal(BackupValidationStatus.Success, (await QueryAsync(db => db.BackupRuns.SingleAsync(b => b.Id == run.Id))).ValidationStatus);
        }
        finally
        {
            Environment.SetEnvironmentVariable(Variable, previous);
            // Reconfiguring with the defaults turns encryption off again for the tests that
            // follow.
            await ConfigureAsync();
        }
    }

    [Fact]
    public async Task A_daily_schedule_is_run_by_the_background_check_when_due_and_not_again()
    {
        await ConfigureAsync(frequency: "Daily");
        try
        {
            // Runs made by the other tests are moved back two days, so the daily schedule is due.
            await QueryAsync(db => db.BackupRuns.ExecuteUpdateAsync(s => s.SetProperty(b => b.StartedAt, b => b.StartedAt.AddDays(-2))));
            // The scheduled check is found among the registered hosted services and called
            // directly, twice. A single scheduled run afterwards shows that the second call
            // skipped because a fresh run already existed.
            var check = factory.Services.GetServices<IHostedService>().OfType<ScheduledBackupService>().Single();
            await check.CheckAsync(CancellationToken.None);
            await check.CheckAsync(CancellationToken.None);
            var scheduled = await QueryAsync(db => db.BackupRuns.Where(b => b.TriggerType == BackupTriggerType.Scheduled).ToListAsync());
            Assert.Equal((BackupRunStatus.Success, _dir), (Assert.Single(scheduled).Status, Path.GetDirectoryName(scheduled[0].FilePath)));
        }
        finally { await ConfigureAsync(); }
    }

    /// <summary>
    /// Signs in and saves the backup settings with this instance's folder. The defaults, a manual
    /// schedule and no encryption, are what the finally blocks restore.
    /// </summary>
    private async Task<HttpClient> ConfigureAsync(bool encrypt = false, string frequency = "Manual")
    {
        var client = await factory.SignInAsync();
        await PostAsync(client, "/Backup/Config", new()
        {
            ["BackupDir"] = _dir, ["ScheduleFrequency"] = frequency, ["RetentionCount"] = "50", ["AlertStaleHours"] = "48",
            ["EncryptionEnabled"] = encrypt ? "true" : "false",
        });
        return client;
    }

    private async Task<BackupRun> RunAsync(HttpClient client)
    {
        await PostAsync(client, "/Backup/Run");
        // The run just made is taken to be the one with the highest Id.
        return await QueryAsync(db => db.BackupRuns.OrderByDescending(b => b.Id).FirstAsync());
    }

    private static async Task<HttpResponseMessage> PostAsync(HttpClient client, string url, Dictionary<string, string>? fields = null, string formPage = "/Backup")
    {
        // The config form is read from its own page; every other post uses the backup list page
        // unless a form page is given.
        var response = await AppFactory.PostFormAsync(client, url, fields ?? [], url == "/Backup/Config" ? url : formPage);
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return response;
    }

    private async Task<T> QueryAsync<T>(Func<FinanceDbContext, Task<T>> query)
    {
        // Each query gets its own scope and context, so it reads what the requests committed
        // rather than entities tracked earlier.
        await using var scope = factory.Scope();
        return await query(scope.ServiceProvider.GetRequiredService<FinanceDbContext>());
    }

    /// <summary>
    /// Lowercase hex of the SHA-256 of the file's bytes, the same form as the stored checksum.
    /// </summary>
    private static string Sha256(string path) => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));
}
