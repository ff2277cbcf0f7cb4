/*
 * Tests ManifestClient against the local TestServer. Relative package and component URLs in a
 * fetched manifest must resolve against the manifest's own address, and plain HTTP must be refused
 * when RequireHttps is set. Downloads must be kept in CacheDir only when their SHA-256 matches.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using static VallaNix.Tests.TestSupport;

namespace VallaNix.Tests;

public class ManifestClientTests
{
    [Fact]
    public async Task ManifestResolvesRelativeUrlsAndRefusesHttpWhenHttpsIsRequired()
    {
        using var server = new TestServer();
        var manifest = new UpdateManifest
        {
            Packages = [new UpdatePackage { Runtime = "any", Url = "packages/runtime.zip" }],
            Components = [new UpdateComponent { Product = "Core", Url = "../core.zip" }]
        };
        server.Files["v2/manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(manifest);
        var options = NewOptions(NewDirectory());
        options.ManifestUrl = server.Url + "v2/manifest.json";

        var fetched = await NewClient(options).GetManifestAsync(CancellationToken.None);

        // packages/runtime.zip resolves beside v2/manifest.json, while ../core.zip climbs out of
        // v2 to the server root.
        Assert.Equal(new Uri(server.Url + "v2/packages/runtime.zip"), fetched!.Packages[0].ResolvedUri);
        Assert.Equal(new Uri(server.Url + "core.zip"), fetched.Components[0].ResolvedUri);
        options.RequireHttps = true;
        // The request count staying at 1 shows the HTTP refusal happens before any request is
        // sent.
        await Assert.ThrowsAsync<InvalidOperationException>(() => NewClient(options).GetManifestAsync(CancellationToken.None));
        Assert.Equal(1, server.Requests);
    }

    [Fact]
    public async Task DownloadKeepsOnlyFilesWhoseSha256Matches()
    {
        var root = NewDirectory();
        using var server = new TestServer();
        server.Files["runtime.zip"] = [1, 2, 3];
        var options = NewOptions(root);
        var client = NewClient(options);
        var uri = new Uri(server.Url + "runtime.zip");

        // The same three bytes serve both the package download and the component download.
        var package = await client.DownloadPackageAsync(new UpdatePackage { Runtime = "linux-x64", Sha256 = Sha256([1, 2, 3]), ResolvedUri = uri }, "1.0.0", CancellationToken.None);
        var component = await client.DownloadComponentAsync(new UpdateComponent { Product = "Core", Version = "1.0.0", Runtime = "any", Sha256 = Sha256([1, 2, 3]), ResolvedUri = uri }, CancellationToken.None);

        // Full packages are cached as GarrobexEngineV2-{version}-{runtime}.zip.
        Assert.Equal(Path.Combine(options.CacheDir, "GarrobexEngineV2-1.0.0-linux-x64.zip"), package);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(component));
        File.Delete(package);
        File.Delete(component);
        // A hash of different bytes must make both downloads throw and leave nothing behind in the
        // cache, not even a partial file.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.DownloadPackageAsync(new UpdatePackage { Runtime = "linux-x64", Sha256 = Sha256([9]), ResolvedUri = uri }, "1.0.0", CancellationToken.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.DownloadComponentAsync(new UpdateComponent { Product = "Core", Version = "1.0.0", Runtime = "any", Sha256 = Sha256([9]), ResolvedUri = uri }, CancellationToken.None));
        Assert.Empty(Directory.EnumerateFileSystemEntries(options.CacheDir));
    }

    private static ManifestClient NewClient(UpdaterOptions options) => new(new HttpClient(), options, NullLogger<ManifestClient>.Instance);
}
