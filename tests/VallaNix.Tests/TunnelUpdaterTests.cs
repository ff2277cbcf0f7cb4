/*
 * Tests the tunnel updater against temporary directories and zip archives built by the shared test
 * helpers. Extraction must accept exactly the tray and agent entries. Restore must check the
 * backup before it writes to the install folder. The private health wait is reached through
 * reflection to check how it fails.
 */
using System.Reflection;
using static VallaNix.Tests.TestSupport;

namespace VallaNix.Tests;

public class TunnelUpdaterTests
{
    /// <summary>
    /// These are the entry paths the payload must hold. The agent path has a subfolder, so nested
    /// zip entries are covered too.
    /// </summary>
    private const string Tray = "GarrobexTunnel.exe";
    private const string Agent = "service/Garrobex.Tunnel.Agent.exe";

    [Fact]
    public void ExtractPayloadTakesExactlyTheTwoExpectedFiles()
    {
        var root = NewDirectory();
        var staging = Path.Combine(root, "stage");

        TunnelUpdater.ExtractPayload(WriteZip(Path.Combine(root, "ok.zip"), (Tray, "tray"), (Agent, "agent")), staging);

        Assert.Equal("agent", File.ReadAllText(Path.Combine(staging, Agent)));
        // Counting recursively shows that nothing beyond the two entries was written.
        Assert.Equal(2, Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories).Count());
        // Both failure cases reuse the staging folder that is already filled. The IOException type
        // must match exactly, so a derived exception would fail the assertion.
        Assert.Throws<IOException>(() => TunnelUpdater.ExtractPayload(WriteZip(Path.Combine(root, "extra.zip"), (Tray, "t"), (Agent, "a"), ("evil.dll", "e")), staging));
        Assert.Throws<IOException>(() => TunnelUpdater.ExtractPayload(WriteZip(Path.Combine(root, "missing.zip"), (Tray, "t")), staging));
    }

    [Fact]
    public void RestorePayloadRefusesAnIncompleteBackupBeforeTouchingTheInstall()
    {
        var root = NewDirectory();
        var install = Path.Combine(root, "install");
        var backup = Path.Combine(root, "backup");
        Directory.CreateDirectory(Path.Combine(install, "service"));
        Directory.CreateDirectory(backup);
        File.WriteAllText(Path.Combine(install, Tray), "new tray");
        File.WriteAllText(Path.Combine(install, Agent), "new agent");
        File.WriteAllText(Path.Combine(backup, Tray), "old tray");

        Assert.Throws<IOException>(() => TunnelUpdater.RestorePayload(backup, install));
        // The tray content is unchanged, which shows the incomplete backup was rejected before any
        // file was copied over the install.
        Assert.Equal("new tray", File.ReadAllText(Path.Combine(install, Tray)));

        Directory.CreateDirectory(Path.Combine(backup, "service"));
        File.WriteAllText(Path.Combine(backup, Agent), "old agent");
        TunnelUpdater.RestorePayload(backup, install);
        Assert.Equal("old agent", File.ReadAllText(Path.Combine(install, Agent)));
    }

    [Fact]
    public async Task HealthWaitWithNoServiceAnsweringFailsAsUnhealthyNotAsCancelled()
    {
        // The method is private and static, so a rename makes GetMethod return null and the test
        // fails before any assertion.
        var wait = typeof(TunnelUpdater).GetMethod("WaitHealthyAsync", BindingFlags.NonPublic | BindingFlags.Static)!;

        // ThrowsAsync matches the exact type, so a cancellation exception here would fail the
        // test.
        var failure = await Assert.ThrowsAsync<IOException>(() => (Task)wait.Invoke(null, ["1.2.0", CancellationToken.None])!);

        Assert.Equal("Novo servico nao confirmou saude.", failure.Message);
    }
}
