/*
 * Tests FileSystemUpdateInstaller against temporary directories. They cover full-package installs
 * that replace the engine and core folders while keeping preserved files, and rollback when a
 * payload is incomplete, a copy fails or a restarted service does not come up. They also cover
 * installs of configured components from a payload subfolder and the rules for comparing and
 * reading versions. Each test builds its own options through TestSupport, so tests share no files;
 * the rollback test registers services through the stubs placed on PATH.
 */
using Microsoft.Extensions.Logging.Abstractions;
using static VallaNix.Tests.TestSupport;

namespace VallaNix.Tests;

public class InstallerTests
{
    /// <summary>
    /// Manifest for installs that only need a target version; it carries no packages.
    /// </summary>
    private static readonly UpdateManifest Version2 = new() { Version = "2.0.0" };

    [Fact]
    public async Task FullPackageReplacesEngineAndCoreAndKeepsPreservedFiles()
    {
        // A full package holds the engine under app/engine and the core under app/core. InstallDir
        // must be replaced wholesale, so old.dll disappears, yet appsettings.json must come back
        // from the old install. The install must also write version.txt into the core folder and
        // record the manifest in last-update-manifest.json.
        var root = NewDirectory();
        var options = NewOptions(root);
        options.PreserveFiles = ["appsettings.json"];
        Directory.CreateDirectory(options.InstallDir);
        File.WriteAllText(Path.Combine(options.InstallDir, "appsettings.json"), "local");
        File.WriteAllText(Path.Combine(options.InstallDir, "old.dll"), "old");
        var package = WriteZip(Path.Combine(root, "runtime.zip"),
            ("app/engine/GarrobexEngineV2", "engine 2"), ("app/engine/appsettings.json", "shipped"), ("app/core/Core.Api", "core 2"));

        await NewInstaller(options).InstallAsync(package, Version2, CancellationToken.None);

        Assert.Equal("local", File.ReadAllText(Path.Combine(options.InstallDir, "appsettings.json")));
        Assert.False(File.Exists(Path.Combine(options.InstallDir, "old.dll")));
        Assert.Equal("engine 2", File.ReadAllText(Path.Combine(options.InstallDir, "GarrobexEngineV2")));
        Assert.Equal("core 2", File.ReadAllText(Path.Combine(options.CoreInstallDir, "Core.Api")));
        Assert.Equal("2.0.0", File.ReadAllText(Path.Combine(options.CoreInstallDir, "version.txt")));
        Assert.Contains("2.0.0", File.ReadAllText(Path.Combine(options.InstallDir, "last-update-manifest.json")));
        Assert.Equal("2.0.0", NewInstaller(options).ReadCurrentVersion());
    }

    [Fact]
    public async Task PayloadWithoutItsExecutableOrAFailedReplaceLeavesTheInstallAsItWas()
    {
        var root = NewDirectory();
        var options = NewOptions(root);
        Directory.CreateDirectory(options.InstallDir);
        File.WriteAllText(Path.Combine(options.InstallDir, "GarrobexEngineV2"), "engine 1");
        // This engine payload has no GarrobexEngineV2 file. The install must throw and leave the
        // folder holding only the old executable.
        var package = WriteZip(Path.Combine(root, "runtime.zip"), ("app/engine/Engine.dll", "engine 2"));

        await Assert.ThrowsAsync<InvalidOperationException>(() => NewInstaller(options).InstallAsync(package, Version2, CancellationToken.None));

        Assert.Equal(["GarrobexEngineV2"], Directory.EnumerateFiles(options.InstallDir).Select(Path.GetFileName));
        Assert.Equal("engine 1", File.ReadAllText(Path.Combine(options.InstallDir, "GarrobexEngineV2")));

        // The kept file "config" is a folder in the new payload: the copy fails after the old files are gone.
        options.PreserveFiles = ["config"];
        // Here config is a plain file in the old install, while the new payload brings a folder
        // named config. The assertion below checks that the old engine file is back after the
        // failure.
        File.WriteAllText(Path.Combine(options.InstallDir, "config"), "local");
        var reshaped = WriteZip(Path.Combine(root, "reshaped.zip"), ("app/engine/GarrobexEngineV2", "engine 2"), ("app/engine/config/app.json", "{}"));
        await Assert.ThrowsAnyAsync<IOException>(() => NewInstaller(options).InstallAsync(reshaped, Version2, CancellationToken.None));
        Assert.Equal("engine 1", File.ReadAllText(Path.Combine(options.InstallDir, "GarrobexEngineV2")));
    }

    [Fact]
    public async Task ManagedComponentIsInstalledFromItsPayloadSubdirectoryAndUnknownProductsAreRefused()
    {
        var root = NewDirectory();
        var options = NewOptions(root);
        // The agent files sit under bin/agent in the archive, so only what lies below that folder
        // should land in the agent InstallDir. The component's version is written to version.txt
        // there.
        options.Components = [new ManagedComponentOptions { Product = "Agent", InstallDir = Path.Combine(root, "agent"), ExpectedExecutable = "agentd", PayloadSubdirectory = "bin/agent", PreserveFiles = ["config"] }];
        var agent = new UpdateComponent { Product = "Agent", Version = "3.1.0" };
        var package = WriteZip(Path.Combine(root, "agent.zip"), ("bin/agent/agentd", "agent 3.1"));

        await NewInstaller(options).InstallComponentsAsync([new(agent, package)], Version2, CancellationToken.None);

        Assert.Equal("agent 3.1", File.ReadAllText(Path.Combine(root, "agent", "agentd")));
        Assert.Equal("3.1.0", File.ReadAllText(Path.Combine(root, "agent", "version.txt")));
        File.WriteAllText(Path.Combine(root, "agent", "config"), "local");
        // This repeats the file-versus-folder conflict for a managed component; agent 3.1 must
        // remain in place.
        var reshaped = WriteZip(Path.Combine(root, "reshaped.zip"), ("bin/agent/agentd", "agent 3.2"), ("bin/agent/config/app.json", "{}"));
        await Assert.ThrowsAnyAsync<IOException>(() => NewInstaller(options).InstallComponentsAsync([new(agent, reshaped)], Version2, CancellationToken.None));
        Assert.Equal("agent 3.1", File.ReadAllText(Path.Combine(root, "agent", "agentd")));
        // A product matching no configured component must be refused with
        // InvalidOperationException.
        var unknown = new UpdateComponent { Product = "Unknown", Version = "1.0.0" };
        await Assert.ThrowsAsync<InvalidOperationException>(() => NewInstaller(options).InstallComponentsAsync([new(unknown, package)], Version2, CancellationToken.None));
    }

    [Fact]
    public async Task EngineThatCannotStartRollsBackToThePreviousFilesAndRestartsCoreFromThem()
    {
        var root = NewDirectory();
        var options = NewOptions(root);
        // Random service names keep parallel runs and earlier leftovers from colliding. The
        // finally block removes both services.
        options.ServiceName = "VallaNixTest" + Guid.NewGuid().ToString("N")[..8];
        options.CoreServiceName = "VallaNixTest" + Guid.NewGuid().ToString("N")[..8];
        var installer = NewInstaller(options);
        // Differs from Runnable only by a trailing shell comment, so it still starts but its
        // contents can be told apart from version 1.
        var coreV2 = Runnable + "# 2\n";
        try
        {
            await installer.InstallAsync(WriteZip(Path.Combine(root, "v1.zip"), ("app/engine/GarrobexEngineV2", Runnable), ("app/core/Core.Api", Runnable)), new UpdateManifest { Version = "1.0.0" }, CancellationToken.None);
            // WaitForPid reads and deletes started.pid, so a later call waits for a fresh start
            // rather than a stale pid.
            var firstPid = WaitForPid(options.InstallDir);
            WaitForPid(options.CoreInstallDir);

            // Core (started first) comes up on the new files; the engine does not.
            var broken = WriteZip(Path.Combine(root, "v2.zip"), ("app/engine/GarrobexEngineV2", "not a program"), ("app/core/Core.Api", coreV2));
            // After the failure, the engine file, the recorded version and both running services
            // must all be back to version 1. The first engine process must be gone, replaced by a
            // new one started from the restored files.
            await Assert.ThrowsAsync<InvalidOperationException>(() => installer.InstallAsync(broken, Version2, CancellationToken.None));

            Assert.Equal(Runnable, File.ReadAllText(Path.Combine(options.InstallDir, "GarrobexEngineV2")));
            Assert.Equal("1.0.0", installer.ReadCurrentVersion());
            Assert.False(IsRunning(firstPid));
            Assert.True(IsRunning(WaitForPid(options.InstallDir)));
            Assert.True(IsRunning(WaitForPid(options.CoreInstallDir)));

            var engine = new UpdateComponent { Product = "GarrobexEngineV2", Version = "2.0.0" };
            var core = new UpdateComponent { Product = "Core", Version = "2.0.0" };
            // In component mode the archives hold their files at the archive root. The core
            // payload is valid, but core must still end up on its old files because the engine in
            // the same batch fails.
            await Assert.ThrowsAsync<InvalidOperationException>(() => installer.InstallComponentsAsync(
                [new(engine, WriteZip(Path.Combine(root, "engine.zip"), ("GarrobexEngineV2", "not a program"))), new(core, WriteZip(Path.Combine(root, "core.zip"), ("Core.Api", coreV2)))],
                Version2,
                CancellationToken.None));
            Assert.Equal(Runnable, File.ReadAllText(Path.Combine(options.CoreInstallDir, "Core.Api")));
            Assert.True(IsRunning(WaitForPid(options.CoreInstallDir)));
        }
        finally
        {
            // Stops and deletes both services even when an assertion failed, so no sleeping script
            // outlives the test.
            var serviceControl = new ServiceControl(options, NullLogger<ServiceControl>.Instance);
            await RemoveServiceAsync(serviceControl, options.ServiceName);
            await RemoveServiceAsync(serviceControl, options.CoreServiceName);
        }
    }

    [Fact]
    public void VersionRulesCountBuildMetadataAndOnlyDowngradeWhenAllowed()
    {
        var options = NewOptions(NewDirectory());
        var installer = NewInstaller(options);

        // Build metadata after the plus sign is compared, so +5 counts as newer than +4.
        Assert.True(installer.ShouldInstall("2.0.0+4", "2.0.0+5"));
        Assert.False(installer.ShouldInstall("2.0.0+5", "2.0.0+4"));
        options.AllowDowngrade = true;
        Assert.True(installer.ShouldInstall("2.0.0+5", "2.0.0+4"));
        // Equal versions never reinstall, even with AllowDowngrade set.
        Assert.False(installer.ShouldInstall("2.0.0", "2.0.0"));
    }

    [Fact]
    public void CoreVersionComesFromItsAppVersionFileAndA2xMarkerCountsAsUnknown()
    {
        var options = NewOptions(NewDirectory());
        var installer = NewInstaller(options);
        var core = new UpdateComponent { Product = "Core", Version = "1.4.0+8" };
        // version.txt alone, holding 2.0.0, must read as 0.0.0 for Core.
        Directory.CreateDirectory(Path.Combine(options.CoreInstallDir, "wwwroot"));
        File.WriteAllText(Path.Combine(options.CoreInstallDir, "version.txt"), "2.0.0");

        Assert.Equal("0.0.0", installer.ReadCurrentComponentVersion(core));
        File.WriteAllText(Path.Combine(options.CoreInstallDir, "wwwroot", "version.json"), """{ "version": "1.4.0", "build_number": "7" }""");
        // A version.json with version 1.4.0 and build_number 7 reads as 1.4.0+7. That is older
        // than the offered 1.4.0+8, so an install is wanted; once the offer equals 1.4.0+7, it is
        // not.
        Assert.Equal("1.4.0+7", installer.ReadCurrentComponentVersion(core));
        Assert.True(installer.ShouldInstallComponent(core));
        core.Version = "1.4.0+7";
        Assert.False(installer.ShouldInstallComponent(core));
    }
}
