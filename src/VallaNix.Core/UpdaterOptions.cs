/*
 * Holds the updater's settings and the list of extra managed components. Normalize fills any blank
 * install, core, cache or backup directory with a per-platform default and turns all four into
 * full paths. It changes this instance in place and returns it, so it can be chained after an
 * object initializer. FindComponent looks up a configured component by product name, ignoring
 * case.
 */
namespace VallaNix;

public sealed class UpdaterOptions
{
    public string ManifestUrl { get; set; } = string.Empty;
    public string TelemetryUrl { get; set; } = string.Empty;
    public bool RequireHttps { get; set; } = true;
    /// <summary>
    /// Wait between update cycles when configuration sets none.
    /// </summary>
    public TimeSpan CheckInterval { get; set; } = TimeSpan.FromMinutes(30);
    public string CacheDir { get; set; } = string.Empty;
    public string BackupDir { get; set; } = string.Empty;
    public string InstallDir { get; set; } = string.Empty;
    public string CoreInstallDir { get; set; } = string.Empty;
    public string CurrentVersionFile { get; set; } = "version.txt";
    public bool AllowDowngrade { get; set; }
    /// <summary>
    /// Names of files in InstallDir whose local copy survives a full replacement. The installer
    /// tests expect appsettings.json to keep its local contents over the shipped one.
    /// </summary>
    public string[] PreserveFiles { get; set; } = [];
    public string[] CorePreserveFiles { get; set; } = [];
    public string ServiceName { get; set; } = "GarrobexEngineV2";
    public string CoreServiceName { get; set; } = "GarrobexCore";
    public bool TunnelOnly { get; set; }
    public ManagedComponentOptions[] Components { get; set; } = [];

    /// <summary>
    /// Returns null when no component matches. When the array holds duplicates, the first match
    /// wins.
    /// </summary>
    public ManagedComponentOptions? FindComponent(string product)
    {
        return Components.FirstOrDefault(component => component.Product.Equals(product, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Only these four directories are touched; component InstallDirs and CurrentVersionFile are
    /// left as given. Path.GetFullPath resolves relative values against the current working
    /// directory. For example, on Linux a blank InstallDir becomes /opt/garrobex/engine and a blank
    /// CacheDir becomes /var/lib/vallanix/cache.
    /// </summary>
    public UpdaterOptions Normalize()
    {
        var garrobexRoot = OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Garrobex")
            : "/opt/garrobex";
        var dataRoot = OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VallaNix")
            : "/var/lib/vallanix";

        InstallDir = AbsoluteOrDefault(InstallDir, Path.Combine(garrobexRoot, "engine"));
        CoreInstallDir = AbsoluteOrDefault(CoreInstallDir, Path.Combine(garrobexRoot, "core"));
        CacheDir = AbsoluteOrDefault(CacheDir, Path.Combine(dataRoot, "cache"));
        BackupDir = AbsoluteOrDefault(BackupDir, Path.Combine(dataRoot, "backup"));
        return this;
    }

    /// <summary>
    /// A whitespace-only value counts as unset. A relative value such as "engine" becomes an
    /// absolute path under the working directory.
    /// </summary>
    private static string AbsoluteOrDefault(string directory, string defaultDirectory)
    {
        return Path.GetFullPath(string.IsNullOrWhiteSpace(directory) ? defaultDirectory : directory);
    }
}

public sealed class ManagedComponentOptions
{
    public string Product { get; set; } = string.Empty;
    public string InstallDir { get; set; } = string.Empty;
    public string[] PreserveFiles { get; set; } = [];
    public string ServiceName { get; set; } = string.Empty;
    public string ExpectedExecutable { get; set; } = string.Empty;
    public string[] ProcessNames { get; set; } = [];
    public int StopOrder { get; set; } = 50;
    public int StartOrder { get; set; } = 50;
    public string PayloadSubdirectory { get; set; } = string.Empty;
}
