/*
 * Exercises ServiceControl on Linux through the stubs placed first on PATH. The tests check the
 * unit file written under /etc/systemd/system, an enabled marker in /var/lib/systemctl-stub, and
 * start and stop of a real script process.
 */
using Microsoft.Extensions.Logging.Abstractions;
using static VallaNix.Tests.TestSupport;

namespace VallaNix.Tests;

public class ServiceControlTests
{
    [Fact]
    public async Task ServiceIsInstalledEnabledStartedAndStopped()
    {
        // The space in the folder name checks that ExecStart quotes the executable path.
        var directory = Path.Combine(NewDirectory(), "Garrobex Engine");
        Directory.CreateDirectory(directory);
        var executable = Path.Combine(directory, "GarrobexEngineV2");
        File.WriteAllText(executable, Runnable);
        // Gives the owner read, write and execute, so the script can be launched directly.
        File.SetUnixFileMode(executable, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var serviceName = "VallaNixTest" + Guid.NewGuid().ToString("N")[..8];
        var serviceControl = new ServiceControl(new UpdaterOptions(), NullLogger<ServiceControl>.Instance);
        try
        {
            await serviceControl.EnsureInstalledAsync(serviceName, executable, "Garrobex Engine", CancellationToken.None);
            Assert.Contains($"ExecStart=\"{executable}\"", File.ReadAllText($"/etc/systemd/system/{serviceName}.service"));
            Assert.True(File.Exists($"/var/lib/systemctl-stub/{serviceName}.enabled"));
            Assert.True(await serviceControl.ExistsAsync(serviceName, CancellationToken.None));

            await serviceControl.StartAsync(serviceName, CancellationToken.None);
            var pid = WaitForPid(directory);
            Assert.True(IsRunning(pid));
            await serviceControl.StopAsync(serviceName, CancellationToken.None);
            Assert.False(IsRunning(pid));
        }
        finally
        {
            await RemoveServiceAsync(serviceControl, serviceName);
        }
    }

    [Fact]
    public async Task MissingServiceIsNotStoppedAndMissingExecutableIsNotInstalled()
    {
        var serviceName = "VallaNixTest" + Guid.NewGuid().ToString("N")[..8];
        var serviceControl = new ServiceControl(new UpdaterOptions(), NullLogger<ServiceControl>.Instance);

        Assert.False(await serviceControl.ExistsAsync(serviceName, CancellationToken.None));
        // Stopping a service that does not exist must complete without throwing.
        await serviceControl.StopAsync(serviceName, CancellationToken.None);
        // A missing executable must throw FileNotFoundException, and no unit file may be left
        // behind.
        await Assert.ThrowsAsync<FileNotFoundException>(() => serviceControl.EnsureInstalledAsync(serviceName, Path.Combine(NewDirectory(), "missing"), serviceName, CancellationToken.None));
        Assert.False(File.Exists($"/etc/systemd/system/{serviceName}.service"));
    }
}
