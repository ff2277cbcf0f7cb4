/*
 * Runs the built VallaNix.dll as a separate process, with settings passed on the command line.
 * TestServer serves the manifest and archives, and each test then checks the files the program
 * leaves on disk. Both service names are passed empty, and each run is killed once its finish
 * condition holds or time runs out.
 */
using System.Text.Json;
using static VallaNix.Tests.TestSupport;

namespace VallaNix.Tests;

public class ProgramTests
{
    [Fact]
    public async Task ProgramInstallsThePublishedPackage()
    {
        var root = NewDirectory();
        using var server = new TestServer();
        // The archive is written to disk first. Its bytes then serve both as the download and as
        // the input to the manifest hash.
        var zip = File.ReadAllBytes(WriteZip(Path.Combine(root, "runtime.zip"),
            ("app/engine/GarrobexEngineV2", "engine 1.0.0"), ("app/core/Core.Api", "core 1.0.0")));
        // RuntimeId.Current makes the package match the machine running the test.
        var manifest = new UpdateManifest { Version = "1.0.0", Packages = [new UpdatePackage { Runtime = RuntimeId.Current(), Url = "runtime.zip", Sha256 = Sha256(zip) }] };
        server.Files["manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(manifest);
        server.Files["runtime.zip"] = zip;

        // Core's version.txt appearing is the finish signal for this run.
        await RunProgramAsync(_ => File.Exists(Path.Combine(root, "core", "version.txt")), ProgramSettings(server, root));

        Assert.Equal("engine 1.0.0", File.ReadAllText(Path.Combine(root, "engine", "GarrobexEngineV2")));
        Assert.Equal("core 1.0.0", File.ReadAllText(Path.Combine(root, "core", "Core.Api")));
        Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(root, "engine", "version.txt")));
        Assert.True(File.Exists(Path.Combine(root, "engine", "last-update-manifest.json")));
    }

    [Fact]
    public async Task ProgramInstallsPublishedComponentsInsteadOfThePackage()
    {
        var root = NewDirectory();
        using var server = new TestServer();
        var zip = File.ReadAllBytes(WriteZip(Path.Combine(root, "core.zip"), ("core/Core.Api", "core 1.2.0")));
        // The package URL names a file the server does not have, so the install succeeds only when
        // the component path is taken. The engine folder must never be created.
        var manifest = new UpdateManifest
        {
            Version = "2.0.0",
            Packages = [new UpdatePackage { Runtime = "any", Url = "missing.zip" }],
            Components = [new UpdateComponent { Product = "Core", Version = "1.2.0", Runtime = "any", InstallOwner = "updater", Url = "core.zip", Sha256 = Sha256(zip) }]
        };
        server.Files["manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(manifest);
        server.Files["core.zip"] = zip;

        await RunProgramAsync(_ => File.Exists(Path.Combine(root, "core", "version.txt")), ProgramSettings(server, root));

        Assert.Equal("core 1.2.0", File.ReadAllText(Path.Combine(root, "core", "Core.Api")));
        Assert.Equal("1.2.0", File.ReadAllText(Path.Combine(root, "core", "version.txt")));
        Assert.False(Directory.Exists(Path.Combine(root, "engine")));
    }

    [Fact]
    public async Task FailingCycleIsLoggedAndTheNextCycleRuns()
    {
        var root = NewDirectory();
        // This port was found free and then released, so connections to it are refused and every
        // cycle fails.
        var manifestUrl = $"http://127.0.0.1:{TestServer.FreePort()}/manifest.json";

        // Split yielding more than two parts means the failure message appeared at least twice, so
        // a second cycle ran after the first failed. The 0.2 second CheckInterval keeps this
        // quick.
        var output = await RunProgramAsync(
            text => text.Split("Falha no ciclo de atualizacao").Length > 2,
            ["ManifestUrl=" + manifestUrl, "RequireHttps=false", "CheckInterval=00:00:00.2", "InstallDir=" + Path.Combine(root, "engine")]);

        Assert.True(output.Split("Falha no ciclo de atualizacao").Length > 2, output);
    }

    /// <summary>
    /// Each entry becomes a --VallaNix:Name=value argument in RunProgramAsync. CheckInterval uses
    /// TimeSpan text, here one second.
    /// </summary>
    private static string[] ProgramSettings(TestServer server, string root) =>
    [
        "ManifestUrl=" + server.Url + "manifest.json",
        "RequireHttps=false",
        "CheckInterval=00:00:01",
        "InstallDir=" + Path.Combine(root, "engine"),
        "CoreInstallDir=" + Path.Combine(root, "core"),
        "CacheDir=" + Path.Combine(root, "cache"),
        "BackupDir=" + Path.Combine(root, "backup"),
        "ServiceName=",
        "CoreServiceName="
    ];
}
