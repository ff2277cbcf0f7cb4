/*
 * Runs the update loop as a hosted background service. In tunnel-only mode each cycle only calls
 * the tunnel updater. Otherwise it fetches the manifest and installs per-component packages when
 * any match this runtime, falling back to the single full runtime package when none do. A failing
 * cycle is logged and retried after CheckInterval; only stopping the host ends the loop.
 */
namespace VallaNix;

public sealed class Worker : BackgroundService
{
    /// <summary>
    /// The two built-in products always requested from the manifest, ahead of any configured extra
    /// components.
    /// </summary>
    private static readonly string[] RuntimeProducts = ["GarrobexEngineV2", "Core"];
    private readonly UpdaterOptions _options;
    private readonly ManifestClient _manifestClient;
    private readonly FileSystemUpdateInstaller _installer;
    private readonly TunnelUpdater _tunnelUpdater;
    private readonly ILogger<Worker> _logger;

    public Worker(
        UpdaterOptions options,
        ManifestClient manifestClient,
        FileSystemUpdateInstaller installer,
        TunnelUpdater tunnelUpdater,
        ILogger<Worker> logger)
    {
        _options = options;
        _manifestClient = manifestClient;
        _installer = installer;
        _tunnelUpdater = tunnelUpdater;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The delay runs after success and failure alike, so cycles start CheckInterval apart plus
        // each cycle's own duration.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await RunCycleAsync(stoppingToken);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                // During shutdown the filter is false, so the exception leaves ExecuteAsync
                // instead of being logged as a cycle failure.
                _logger.LogError(ex, "Falha no ciclo de atualizacao; nova tentativa em {CheckInterval}.", _options.CheckInterval);
            }

            // Throws OperationCanceledException once stopping is requested, which ends the loop.
            await Task.Delay(_options.CheckInterval, stoppingToken);
        }
    }

    private async Task RunCycleAsync(CancellationToken cancellationToken)
    {
        // Tunnel-only mode skips the manifest and both install paths completely.
        if (_options.TunnelOnly)
        {
            await _tunnelUpdater.CheckAsync(cancellationToken);
            return;
        }

        var manifest = await _manifestClient.GetManifestAsync(cancellationToken);
        // A null manifest ends the cycle quietly with no install.
        if (manifest is null)
        {
            return;
        }

        var runtimeId = RuntimeId.Current();
        var products = RuntimeProducts.Concat(_options.Components.Select(component => component.Product)).ToArray();
        // Component mode wins whenever any component matches this runtime and product list, even
        // if the manifest also has a full package.
        var components = manifest.SelectComponents(runtimeId, products);
        if (components.Length > 0)
        {
            var packages = new List<FileSystemUpdateInstaller.ComponentPackage>();
            // Components the installer reports as current are neither downloaded nor passed on.
            // The installer still receives the list even when it ends up empty.
            foreach (var component in components.Where(_installer.ShouldInstallComponent))
            {
                _logger.LogInformation("Baixando {Product} {Version} para {RuntimeId}.", component.Product, component.Version, runtimeId);
                packages.Add(new(component, await _manifestClient.DownloadComponentAsync(component, cancellationToken)));
            }

            // Every download finishes before installation starts, so a failed download throws here
            // and leaves installed files untouched.
            await _installer.InstallComponentsAsync(packages, manifest, cancellationToken);
            return;
        }

        var package = manifest.SelectPackage(runtimeId);
        if (package is null)
        {
            _logger.LogInformation("Manifest {Version} sem pacote para {RuntimeId}.", manifest.Version, runtimeId);
            return;
        }

        // The installer tests show that build metadata takes part in this comparison and that
        // downgrades need AllowDowngrade.
        if (!_installer.ShouldInstall(_installer.ReadCurrentVersion(), manifest.Version))
        {
            return;
        }

        _logger.LogInformation("Baixando runtime Garrobex {Version} para {RuntimeId}.", manifest.Version, runtimeId);
        var packagePath = await _manifestClient.DownloadPackageAsync(package, manifest.Version, cancellationToken);
        await _installer.InstallAsync(packagePath, manifest, cancellationToken);
        _logger.LogInformation("Runtime Garrobex {Version} instalado.", manifest.Version);
    }
}
