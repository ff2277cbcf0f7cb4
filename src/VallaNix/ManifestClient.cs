/*
 * Fetches a JSON update manifest, resolves each package and component URL against the manifest
 * address, and downloads those files into a cache directory while checking their SHA-256 hashes.
 * GetManifestAsync has to run first, because it fills in the ResolvedUri that both download
 * methods need and refuse to work without. Each download goes to a ".tmp" file that is hashed
 * before it replaces the final zip, so a file left under the target name by these methods has
 * passed the hash check. UpdaterOptions supplies the manifest URL, the cache directory and the
 * HTTPS rule.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace VallaNix;

public sealed class ManifestClient
{
    private readonly HttpClient _httpClient;
    private readonly UpdaterOptions _options;
    private readonly ILogger<ManifestClient> _logger;

    public ManifestClient(HttpClient httpClient, UpdaterOptions options, ILogger<ManifestClient> logger)
    {
        _httpClient = httpClient;
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// Returns null when no manifest URL is set or the JSON body deserializes to null. Throws when
    /// any resolved URL breaks the HTTPS rule, so one bad entry rejects the whole manifest.
    /// </summary>
    public async Task<UpdateManifest?> GetManifestAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_options.ManifestUrl))
        {
            _logger.LogWarning("VallaNix: ManifestUrl nao configurado.");
            return null;
        }

        // UriKind.Absolute makes a relative ManifestUrl throw here. The absolute URI is also
        // needed as the base for the relative package and component URLs below.
        var manifestUri = new Uri(_options.ManifestUrl, UriKind.Absolute);
        EnsureAllowedUri(manifestUri);
        var manifest = await _httpClient.GetFromJsonAsync<UpdateManifest>(manifestUri, cancellationToken);
        if (manifest is null)
        {
            return null;
        }

        foreach (var package in manifest.Packages)
        {
            if (string.IsNullOrWhiteSpace(package.Url))
            {
                continue;
            }

            package.ResolvedUri = new Uri(manifestUri, package.Url);
            EnsureAllowedUri(package.ResolvedUri);
        }

        foreach (var component in manifest.Components)
        {
            if (string.IsNullOrWhiteSpace(component.Url))
            {
                continue;
            }

            component.ResolvedUri = new Uri(manifestUri, component.Url);
            EnsureAllowedUri(component.ResolvedUri);
        }

        return manifest;
    }

    /// <summary>
    /// The cached file name comes from the version and the package runtime. For example, version
    /// "1.2.0" and runtime "linux-x64" give GarrobexEngineV2-1.2.0-linux-x64.zip under CacheDir,
    /// and that path is returned only after the hash matched.
    /// </summary>
    public async Task<string> DownloadPackageAsync(UpdatePackage package, string version, CancellationToken cancellationToken)
    {
        if (package.ResolvedUri is null)
        {
            throw new InvalidOperationException("Pacote sem URL resolvida.");
        }

        Directory.CreateDirectory(_options.CacheDir);
        var safeVersion = SafeFileSegment(version);
        var safeRuntime = SafeFileSegment(package.Runtime);
        var target = Path.Combine(_options.CacheDir, $"GarrobexEngineV2-{safeVersion}-{safeRuntime}.zip");
        var temp = target + ".tmp";

        // The using block closes the output stream before hashing, so the temp file is fully
        // written and no longer held open when it is read again.
        await using (var input = await _httpClient.GetStreamAsync(package.ResolvedUri, cancellationToken))
        await using (var output = File.Create(temp))
        {
            await input.CopyToAsync(output, cancellationToken);
        }

        var actualHash = await ComputeSha256Async(temp, cancellationToken);
        // Convert.ToHexString yields uppercase hex, so the compare ignores case to accept a
        // lowercase Sha256 from the manifest.
        if (!actualHash.Equals(package.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(temp);
            throw new InvalidOperationException($"Hash SHA256 invalido para o pacote {package.ResolvedUri}. Esperado {package.Sha256}, obtido {actualHash}.");
        }

        // File.Move without an overwrite flag throws when the destination exists, so an earlier
        // file with the same name is removed first.
        if (File.Exists(target))
        {
            File.Delete(target);
        }

        File.Move(temp, target);
        return target;
    }

    /// <summary>
    /// Follows the same temp-download, hash and move steps as DownloadPackageAsync, but builds the
    /// file name from the component's product, version and runtime.
    /// </summary>
    public async Task<string> DownloadComponentAsync(UpdateComponent component, CancellationToken cancellationToken)
    {
        if (component.ResolvedUri is null)
        {
            throw new InvalidOperationException($"Componente {component.Product} sem URL resolvida.");
        }

        Directory.CreateDirectory(_options.CacheDir);
        var safeProduct = SafeFileSegment(component.Product);
        var safeVersion = SafeFileSegment(component.Version);
        var safeRuntime = SafeFileSegment(component.Runtime);
        var target = Path.Combine(_options.CacheDir, $"{safeProduct}-{safeVersion}-{safeRuntime}.zip");
        var temp = target + ".tmp";

        await using (var input = await _httpClient.GetStreamAsync(component.ResolvedUri, cancellationToken))
        await using (var output = File.Create(temp))
        {
            await input.CopyToAsync(output, cancellationToken);
        }

        var actualHash = await ComputeSha256Async(temp, cancellationToken);
        if (!actualHash.Equals(component.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(temp);
            throw new InvalidOperationException($"Hash SHA256 invalido para o componente {component.Product} em {component.ResolvedUri}. Esperado {component.Sha256}, obtido {actualHash}.");
        }

        if (File.Exists(target))
        {
            File.Delete(target);
        }

        File.Move(temp, target);
        return target;
    }

    private void EnsureAllowedUri(Uri uri)
    {
        // With RequireHttps off, any scheme passes; with it on, only https is accepted.
        if (_options.RequireHttps && uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException($"URL insegura recusada pelo updater: {uri}. Use HTTPS ou configure RequireHttps=false apenas em rede controlada.");
        }
    }

    /// <summary>
    /// Returns the digest as uppercase hexadecimal, 64 characters for SHA-256.
    /// </summary>
    private static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Trims the value and turns each whitespace or invalid file-name character into '-', so " 1.0
    /// beta " becomes "1.0-beta". The invalid set comes from Path.GetInvalidFileNameChars and so
    /// depends on the operating system.
    /// </summary>
    private static string SafeFileSegment(string value)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        var safe = value.Trim().Select(character => invalidChars.Contains(character) || char.IsWhiteSpace(character) ? '-' : character).ToArray();
        return new string(safe);
    }
}
