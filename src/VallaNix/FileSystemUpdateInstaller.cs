/*
 * Installs update packages delivered as zip files: each package is extracted into a staging folder
 * under the cache, its payload is mapped to components (engine, core, a configured tray or other
 * configured products), and each component's install directory is replaced in place. Both install
 * entry points follow the same path: check that the expected executables exist, stop services in
 * StopOrder, back up and swap files per component while keeping preserved files, write version
 * markers, then start services in StartOrder. A component whose service will not stop is dropped
 * from the cycle rather than failing it. On failure, the backups of components already touched are
 * restored and stopped services are restarted, with telemetry sent at each stage.
 */
using System.IO.Compression;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System.Runtime.Versioning;
using System.Text.Json;

namespace VallaNix;

public sealed class FileSystemUpdateInstaller
{
    /// <summary>
    /// Product key used to find the tray entry in the updater configuration and to trigger the
    /// tray's Windows-only post-install steps.
    /// </summary>
    private const string OneTrayProduct = "GarrobexOneTray";
    /// <summary>
    /// Value name written under the machine-wide Run registry key, so a later registration
    /// overwrites the same entry instead of adding another.
    /// </summary>
    private const string OneTrayRunValueName = "GarrobexOneTray";
    private readonly UpdaterOptions _options;
    private readonly ServiceControl _serviceControl;
    private readonly UpdateTelemetryClient _telemetry;
    private readonly ILogger<FileSystemUpdateInstaller> _logger;

    public FileSystemUpdateInstaller(
        UpdaterOptions options,
        ServiceControl serviceControl,
        UpdateTelemetryClient telemetry,
        ILogger<FileSystemUpdateInstaller> logger)
    {
        _options = options;
        _serviceControl = serviceControl;
        _telemetry = telemetry;
        _logger = logger;
    }

    /// <summary>
    /// Reads the main InstallDir marker, trimmed. When no marker exists it returns "0.0.0", so any
    /// higher parseable version counts as newer.
    /// </summary>
    public string ReadCurrentVersion()
    {
        var versionFile = Path.Combine(_options.InstallDir, _options.CurrentVersionFile);
        return File.Exists(versionFile) ? File.ReadAllText(versionFile).Trim() : "0.0.0";
    }

    /// <summary>
    /// Installs when the available version is newer, or on any difference when AllowDowngrade is
    /// set. Example: current "1.2.0" and available "1.1.0" compare as negative, so this returns
    /// false unless downgrades are allowed; equal versions never install.
    /// </summary>
    public bool ShouldInstall(string currentVersion, string availableVersion)
    {
        var comparison = CompareVersions(availableVersion, currentVersion);
        return comparison > 0 || (_options.AllowDowngrade && comparison != 0);
    }

    /// <summary>
    /// Core is resolved from the deployed app's version.json first, then from its marker file.
    /// Other products read the marker in their configured InstallDir, and products without
    /// configuration fall back to the main InstallDir.
    /// </summary>
    public string ReadCurrentComponentVersion(UpdateComponent component)
    {
        if (component.Product.Equals("Core", StringComparison.OrdinalIgnoreCase))
        {
            var installedCoreVersion = TryReadCoreAppVersion();
            if (!string.IsNullOrWhiteSpace(installedCoreVersion))
            {
                return installedCoreVersion;
            }

            var coreMarkerVersion = ReadVersionMarker(_options.CoreInstallDir);
            // Migration guard: a runtime version found in the Core marker is treated as unknown.
            if (LooksLikeRuntimeVersion(coreMarkerVersion) && LooksLikeCoreAppVersion(component.Version))
            {
                return "0.0.0";
            }

            return coreMarkerVersion;
        }

        var managedComponent = _options.FindComponent(component.Product);
        return managedComponent is null ? ReadVersionMarker(_options.InstallDir) : ReadVersionMarker(managedComponent.InstallDir);
    }

    /// <summary>
    /// Uses the same decision rule as ShouldInstall, applied to the component's own installed
    /// version.
    /// </summary>
    public bool ShouldInstallComponent(UpdateComponent component)
    {
        var currentVersion = ReadCurrentComponentVersion(component);
        var comparison = CompareVersions(component.Version, currentVersion);
        return comparison > 0 || (_options.AllowDowngrade && comparison != 0);
    }

    /// <summary>
    /// Full-package install: one zip whose payload can hold engine, core and tray folders, all
    /// stamped with the manifest version.
    /// </summary>
    public async Task InstallAsync(string packagePath, UpdateManifest manifest, CancellationToken cancellationToken)
    {
        // The staging and backup names carry a UTC timestamp to the second. The preserve folder
        // uses a GUID, so it is unique per run.
        var stagingRoot = Path.Combine(_options.CacheDir, "staging-" + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss"));
        var backupPath = Path.Combine(_options.BackupDir, "backup-" + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss"));
        var preservePath = Path.Combine(_options.CacheDir, "preserve-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stagingRoot);
        Directory.CreateDirectory(_options.BackupDir);
        Directory.CreateDirectory(preservePath);

        // These three are declared outside the try so the outer catch can see how far the install
        // got. originalComponents stays empty if failure happens before validation, and
        // stoppedServices stays empty until services are actually stopped.
        IReadOnlyList<ComponentUpdate> originalComponents = [];
        IReadOnlyList<string> stoppedServices = [];
        var componentsToRestore = new List<ComponentUpdate>();

        try
        {
            ZipFile.ExtractToDirectory(packagePath, stagingRoot);
            var payloadRoot = ResolvePayloadRoot(stagingRoot);
            // Package components carry no version of their own, so every component is stamped with
            // the manifest version for telemetry.
            var components = ResolveComponents(payloadRoot)
                .Select(component => component with { Version = manifest.Version })
                .ToArray();
            // Runs before any service is stopped, so a package missing an executable fails without
            // touching the running install.
            ValidatePayload(components);
            originalComponents = components;
            await SendCycleTelemetryAsync("update_cycle_started", "in_progress", "service_stop", components, "Iniciando atualizacao do runtime Garrobex.", cancellationToken);

            var stopOutcome = await StopServicesAsync(components, cancellationToken);
            stoppedServices = stopOutcome.StoppedServices;
            components = stopOutcome.Components;
            // Every component was excluded because its service would not stop. The cycle ends with
            // a deferred event and no files are changed.
            if (components.Length == 0)
            {
                await SendCycleTelemetryAsync(
                    "update_cycle_deferred",
                    "warning",
                    "service_stop",
                    stopOutcome.OriginalComponents,
                    "Nenhum componente Garrobex ficou apto para atualizacao neste ciclo.",
                    cancellationToken);
                return;
            }

            // Components are installed one at a time. Each one is added to componentsToRestore
            // before its files are replaced, so a failure part-way restores every component
            // touched so far.
            foreach (var component in components)
            {
                await InstallComponentPayloadAsync(component, preservePath, backupPath, componentsToRestore, cancellationToken);
            }

            // Markers are written only after all files are swapped but before services start, so a
            // failed start still leaves markers that the rollback's directory restore may
            // overwrite.
            WriteInstalledVersion(manifest);

            try
            {
                await StartServicesAsync(stoppedServices, components, cancellationToken);
                // Cleared once the start succeeds, so later handlers see no services left to
                // recover.
                stoppedServices = [];
                await SendCycleTelemetryAsync("update_cycle_completed", "success", "completed", components, $"Runtime Garrobex atualizado para {manifest.Version}.", cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError("Novo runtime Garrobex nao iniciou. Restaurando backup {BackupPath}.", backupPath);
                await SendCycleTelemetryAsync("update_cycle_failed", "error", "service_start", components, "Novo runtime Garrobex nao iniciou. Restaurando backup.", cancellationToken, ex);
                // Stops every component's service, not only the ones stopped earlier, because the
                // new binaries may have started partially.
                await _serviceControl.StopAsync(StopOrder(components), CancellationToken.None);
                foreach (var component in components)
                {
                    // Restores each updated component from its own backup subfolder, named after
                    // ComponentUpdate.Name.
                    RestoreBackup(component, Path.Combine(backupPath, component.Name));
                }
                // Cleared so the outer catch does not restore the same backups a second time after
                // the rethrow.
                componentsToRestore.Clear();
                // Uses the original component list so StartOrder values are known for services
                // whose component was dropped after stopping.
                await TryStartStoppedServicesAsync(stoppedServices, stopOutcome.OriginalComponents, "rollback_service_start", ex, cancellationToken);
                throw;
            }
        }
        catch (Exception ex)
        {
            // Recovery runs with CancellationToken.None so that a cancelled cycle still restores
            // files and restarts services.
            TryRestoreBackups(componentsToRestore, backupPath);
            await TryStartStoppedServicesAsync(stoppedServices, originalComponents, "install_recovery", ex, CancellationToken.None);
            await _telemetry.SendAsync(
                "update_cycle_failed",
                "error",
                "install",
                message: "Falha ao instalar pacote completo do runtime Garrobex.",
                exception: ex,
                cancellationToken: CancellationToken.None);
            throw;
        }
        finally
        {
            // Staging and preserved copies are always deleted. The backup folder is kept.
            DeleteDirectory(stagingRoot);
            DeleteDirectory(preservePath);
        }
    }

    /// <summary>
    /// A top-level "app" folder in the package is treated as the payload root; otherwise the
    /// extraction folder itself is used.
    /// </summary>
    private string ResolvePayloadRoot(string stagingRoot)
    {
        var appRoot = Path.Combine(stagingRoot, "app");
        return Directory.Exists(appRoot) ? appRoot : stagingRoot;
    }

    /// <summary>
    /// Builds components from the known subfolders "engine", "core" and "tray". The tray is added
    /// only when the updater configuration has an entry for OneTrayProduct; otherwise its folder is
    /// ignored.
    /// </summary>
    private ComponentUpdate[] ResolveComponents(string payloadRoot)
    {
        var engineRoot = Path.Combine(payloadRoot, "engine");
        var coreRoot = Path.Combine(payloadRoot, "core");
        var trayRoot = Path.Combine(payloadRoot, "tray");
        var components = new List<ComponentUpdate>();

        if (Directory.Exists(engineRoot))
        {
            components.Add(new ComponentUpdate(
                "GarrobexEngineV2",
                string.Empty,
                "engine",
                engineRoot,
                _options.InstallDir,
                _options.PreserveFiles,
                _options.ServiceName,
                OperatingSystem.IsWindows() ? "GarrobexEngineV2.exe" : "GarrobexEngineV2",
                ["GarrobexEngineV2"],
                StopOrder: 10,
                StartOrder: 20));
        }

        if (Directory.Exists(coreRoot))
        {
            components.Add(new ComponentUpdate(
                "Core",
                string.Empty,
                "core",
                coreRoot,
                _options.CoreInstallDir,
                _options.CorePreserveFiles,
                _options.CoreServiceName,
                OperatingSystem.IsWindows() ? "Core.Api.exe" : "Core.Api",
                ["Core.Api"],
                StopOrder: 20,
                StartOrder: 10));
        }

        if (Directory.Exists(trayRoot))
        {
            var trayComponent = _options.FindComponent(OneTrayProduct);
            if (trayComponent is not null)
            {
                components.Add(new ComponentUpdate(
                    trayComponent.Product,
                    string.Empty,
                    "garrobexonetray",
                    trayRoot,
                    trayComponent.InstallDir,
                    trayComponent.PreserveFiles,
                    trayComponent.ServiceName,
                    trayComponent.ExpectedExecutable,
                    trayComponent.ProcessNames,
                    trayComponent.StopOrder,
                    trayComponent.StartOrder));
            }
        }

        // A package without any known subfolder is treated as a flat engine payload, with the
        // whole payload root as its source.
        if (components.Count == 0)
        {
            components.Add(new ComponentUpdate(
                "GarrobexEngineV2",
                string.Empty,
                "engine",
                payloadRoot,
                _options.InstallDir,
                _options.PreserveFiles,
                _options.ServiceName,
                OperatingSystem.IsWindows() ? "GarrobexEngineV2.exe" : "GarrobexEngineV2",
                ["GarrobexEngineV2"],
                StopOrder: 10,
                StartOrder: 20));
        }

        return components.ToArray();
    }

    /// <summary>
    /// Per-component install: each package is a separate zip for one product, carrying the version
    /// from its manifest entry. It uses the same stop, swap, start and rollback sequence as
    /// InstallAsync.
    /// </summary>
    public async Task InstallComponentsAsync(
        IReadOnlyList<ComponentPackage> packages,
        UpdateManifest manifest,
        CancellationToken cancellationToken)
    {
        // An empty list returns before any folder is created or any service is touched.
        if (packages.Count == 0)
        {
            return;
        }

        var stagingRoot = Path.Combine(_options.CacheDir, "components-" + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss"));
        var backupPath = Path.Combine(_options.BackupDir, "backup-" + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss"));
        var preservePath = Path.Combine(_options.CacheDir, "preserve-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stagingRoot);
        Directory.CreateDirectory(_options.BackupDir);
        Directory.CreateDirectory(preservePath);

        IReadOnlyList<ComponentUpdate> originalComponents = [];
        IReadOnlyList<string> stoppedServices = [];
        var componentsToRestore = new List<ComponentUpdate>();

        try
        {
            var components = new List<ComponentUpdate>();
            foreach (var package in packages)
            {
                // Each package is extracted into its own folder named after its product. Two
                // packages for the same product land in the same folder, and ExtractToDirectory
                // without overwrite throws when a file already exists.
                var extractRoot = Path.Combine(stagingRoot, SafeFileSegment(package.Component.Product));
                Directory.CreateDirectory(extractRoot);
                ZipFile.ExtractToDirectory(package.PackagePath, extractRoot);
                var payloadDir = ResolveComponentPayloadDir(extractRoot, package.Component);
                components.Add(BuildComponentUpdate(package.Component, payloadDir));
            }

            // Validation runs after every package has been extracted and before any service stops,
            // so one bad package blocks the whole batch.
            ValidatePayload(components);
            originalComponents = components.ToArray();
            await SendCycleTelemetryAsync("update_cycle_started", "in_progress", "service_stop", components, "Iniciando atualizacao dos componentes Garrobex.", cancellationToken);

            var stopOutcome = await StopServicesAsync(components, cancellationToken);
            stoppedServices = stopOutcome.StoppedServices;
            components = stopOutcome.Components.ToList();
            if (components.Count == 0)
            {
                await SendCycleTelemetryAsync(
                    "update_cycle_deferred",
                    "warning",
                    "service_stop",
                    stopOutcome.OriginalComponents,
                    "Nenhum componente Garrobex ficou apto para atualizacao neste ciclo.",
                    cancellationToken);
                return;
            }

            foreach (var component in components)
            {
                await InstallComponentPayloadAsync(component, preservePath, backupPath, componentsToRestore, cancellationToken);
            }

            // Unlike InstallAsync, each component gets a marker with its own version in its own
            // InstallDir, plus a copy of the full manifest.
            WriteInstalledComponentVersions(components, manifest);

            try
            {
                await StartServicesAsync(stoppedServices, components, cancellationToken);
                stoppedServices = [];
                await SendCycleTelemetryAsync("update_cycle_completed", "success", "completed", components, "Componentes Garrobex atualizados.", cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError("Novo runtime Garrobex nao iniciou. Restaurando backup {BackupPath}.", backupPath);
                await SendCycleTelemetryAsync("update_cycle_failed", "error", "service_start", components, "Novo runtime Garrobex nao iniciou. Restaurando backup.", cancellationToken, ex);
                await _serviceControl.StopAsync(StopOrder(components), CancellationToken.None);
                foreach (var component in components)
                {
                    RestoreBackup(component, Path.Combine(backupPath, component.Name));
                }
                // Prevents the outer catch from restoring these components again once this
                // exception is rethrown.
                componentsToRestore.Clear();
                await TryStartStoppedServicesAsync(stoppedServices, stopOutcome.OriginalComponents, "rollback_service_start", ex, cancellationToken);
                throw;
            }
        }
        catch (Exception ex)
        {
            TryRestoreBackups(componentsToRestore, backupPath);
            await TryStartStoppedServicesAsync(stoppedServices, originalComponents, "install_recovery", ex, CancellationToken.None);
            await _telemetry.SendAsync(
                "update_cycle_failed",
                "error",
                "install",
                message: "Falha ao instalar componentes Garrobex.",
                exception: ex,
                cancellationToken: CancellationToken.None);
            throw;
        }
        finally
        {
            DeleteDirectory(stagingRoot);
            DeleteDirectory(preservePath);
        }
    }

    /// <summary>
    /// The first parameter is the package's extraction folder. Lookup order: the conventional
    /// subfolder named by ComponentName (e.g. "core"), then the configured PayloadSubdirectory,
    /// then the payload root itself.
    /// </summary>
    private string ResolveComponentPayloadDir(string stagingRoot, UpdateComponent component)
    {
        var payloadRoot = ResolvePayloadRoot(stagingRoot);
        var componentName = ComponentName(component.Product);
        var conventionalPath = Path.Combine(payloadRoot, componentName);
        if (Directory.Exists(conventionalPath))
        {
            return conventionalPath;
        }

        var managed = _options.FindComponent(component.Product);
        if (!string.IsNullOrWhiteSpace(managed?.PayloadSubdirectory))
        {
            var managedPath = Path.Combine(payloadRoot, managed.PayloadSubdirectory);
            if (Directory.Exists(managedPath))
            {
                return managedPath;
            }
        }

        return payloadRoot;
    }

    /// <summary>
    /// Core and engine use built-in settings. Any other product must be present in the updater
    /// configuration.
    /// </summary>
    private ComponentUpdate BuildComponentUpdate(UpdateComponent component, string payloadDir)
    {
        var componentName = ComponentName(component.Product);
        return componentName switch
        {
            "core" => new ComponentUpdate(
                "Core",
                component.Version,
                "core",
                payloadDir,
                _options.CoreInstallDir,
                _options.CorePreserveFiles,
                _options.CoreServiceName,
                OperatingSystem.IsWindows() ? "Core.Api.exe" : "Core.Api",
                ["Core.Api"],
                StopOrder: 20,
                StartOrder: 10),
            "engine" => new ComponentUpdate(
                "GarrobexEngineV2",
                component.Version,
                "engine",
                payloadDir,
                _options.InstallDir,
                _options.PreserveFiles,
                _options.ServiceName,
                OperatingSystem.IsWindows() ? "GarrobexEngineV2.exe" : "GarrobexEngineV2",
                ["GarrobexEngineV2"],
                StopOrder: 10,
                StartOrder: 20),
            _ => BuildManagedComponentUpdate(component, componentName, payloadDir)
        };
    }

    /// <summary>
    /// Throws when the product is not configured or has no InstallDir, so an unknown component
    /// fails the batch before services are stopped.
    /// </summary>
    private ComponentUpdate BuildManagedComponentUpdate(UpdateComponent component, string componentName, string payloadDir)
    {
        var managed = _options.FindComponent(component.Product)
            ?? throw new InvalidOperationException($"Componente nao configurado no updater: {component.Product}.");

        if (string.IsNullOrWhiteSpace(managed.InstallDir))
        {
            throw new InvalidOperationException($"Componente {component.Product} sem InstallDir configurado no updater.");
        }

        return new ComponentUpdate(
            managed.Product,
            component.Version,
            componentName,
            payloadDir,
            managed.InstallDir,
            managed.PreserveFiles,
            managed.ServiceName,
            managed.ExpectedExecutable,
            managed.ProcessNames,
            managed.StopOrder,
            managed.StartOrder);
    }

    private static void ValidatePayload(IReadOnlyList<ComponentUpdate> components)
    {
        foreach (var component in components)
        {
            // Falls back to the product name, with ".exe" on Windows, when no executable is
            // configured. Example: product "Tool" with no ExpectedExecutable on Windows must ship
            // "Tool.exe".
            var executable = string.IsNullOrWhiteSpace(component.ExpectedExecutable)
                ? OperatingSystem.IsWindows() ? component.Product + ".exe" : component.Product
                : component.ExpectedExecutable;
            var executablePath = Path.Combine(component.PayloadDir, executable);
            if (!File.Exists(executablePath))
            {
                throw new InvalidOperationException($"Pacote invalido: {executable} nao encontrado em {component.PayloadDir}.");
            }
        }
    }

    /// <summary>
    /// Service names sorted by ascending StopOrder, with blanks removed and case-insensitive
    /// duplicates collapsed to their first occurrence. Components sharing a service stop it once.
    /// </summary>
    private string[] StopOrder(IReadOnlyList<ComponentUpdate> components)
    {
        return components
            .OrderBy(component => component.StopOrder)
            .Select(ServiceNameFor)
            .Where(service => !string.IsNullOrWhiteSpace(service))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Same shape as StopOrder, sorted by StartOrder instead. Example: engine (20) and core (10)
    /// give core first, then engine.
    /// </summary>
    private string[] StartOrder(IReadOnlyList<ComponentUpdate> components)
    {
        return components
            .OrderBy(component => component.StartOrder)
            .Select(ServiceNameFor)
            .Where(service => !string.IsNullOrWhiteSpace(service))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Stops services one by one. Missing services are skipped without blocking anything. A failed
    /// stop gets one forced attempt; if that also fails, the service is marked blocked and its
    /// components are excluded from this cycle. Cancellation always propagates.
    /// </summary>
    private async Task<ServiceStopOutcome> StopServicesAsync(IReadOnlyList<ComponentUpdate> components, CancellationToken cancellationToken)
    {
        var stopOrder = StopOrder(components);
        var stoppedServices = new List<string>();
        var blockedServices = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var service in stopOrder)
        {
            var component = ComponentForService(components, service);
            var exists = await _serviceControl.ExistsAsync(service, cancellationToken);
            if (!exists)
            {
                // A service that does not exist yet (e.g. a first install) is not recorded as
                // stopped, so it is not restarted from this list later.
                _logger.LogInformation("Servico {ServiceName} ainda nao existe; parada ignorada no ciclo de update.", service);
                await _telemetry.SendAsync("service_stop_skipped", "success", "service_stop", service, component?.Product, component?.Version, $"Servico {service} ainda nao existe; nada para parar neste ciclo.", cancellationToken: cancellationToken);
                continue;
            }

            await _telemetry.SendAsync("service_stop_started", "in_progress", "service_stop", service, component?.Product, component?.Version, $"Parando servico {service} para atualizar {component?.Product ?? "runtime Garrobex"}.", cancellationToken: cancellationToken);
            try
            {
                await _serviceControl.StopAsync(service, cancellationToken);
                stoppedServices.Add(service);
                await _telemetry.SendAsync("service_stop_completed", "success", "service_stop", service, component?.Product, component?.Version, $"Servico {service} parado.", cancellationToken: cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                var forcedStop = await TryForceStopServiceAsync(service, component, ex, cancellationToken);
                if (forcedStop)
                {
                    stoppedServices.Add(service);
                    await _telemetry.SendAsync("service_stop_completed", "success", "service_stop", service, component?.Product, component?.Version, $"Servico {service} parado apos encerrar processo residual.", cancellationToken: cancellationToken);
                    continue;
                }

                blockedServices.Add(service);
                _logger.LogWarning(ex, "Servico {ServiceName} nao parou; componente {Product} sera ignorado neste ciclo.", service, component?.Product);
                // Sent with CancellationToken.None so the failure is reported even if the cycle's
                // token is cancelled right after.
                await _telemetry.SendAsync("service_stop_failed", "warning", "service_stop", service, component?.Product, component?.Version, $"Servico {service} nao parou; {component?.Product ?? "componente"} sera tentado novamente em outro ciclo.", ex, CancellationToken.None);
            }
        }

        // Components without a service are always kept. Components whose service is blocked are
        // dropped. The outcome keeps the full list as well, for telemetry and restarts.
        var updatableComponents = components
            .Where(component => string.IsNullOrWhiteSpace(ServiceNameFor(component)) || !blockedServices.Contains(ServiceNameFor(component)))
            .ToArray();

        return new ServiceStopOutcome(components.ToArray(), updatableComponents, stoppedServices.ToArray());
    }

    /// <summary>
    /// Windows only, and only for a component known for this service. It kills processes running
    /// from the component's InstallDir, then retries the stop once. True means the retry succeeded;
    /// any non-cancellation failure returns false.
    /// </summary>
    private async Task<bool> TryForceStopServiceAsync(
        string service,
        ComponentUpdate? component,
        Exception stopException,
        CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows() || component is null)
        {
            return false;
        }

        _logger.LogWarning(stopException, "Servico {ServiceName} nao parou no prazo. Tentando encerrar processo residual de {Product}.", service, component.Product);
        await _telemetry.SendAsync(
            "service_stop_forced",
            "warning",
            "service_stop",
            service,
            component.Product,
            component.Version,
            $"Servico {service} nao parou no prazo. Encerrando processo residual de {component.Product}.",
            stopException,
            CancellationToken.None);

        TerminateProcessesUsingInstallDir(component);

        try
        {
            await _serviceControl.StopAsync(service, cancellationToken);
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception retryEx)
        {
            _logger.LogWarning(retryEx, "Servico {ServiceName} continuou ativo apos tentativa de encerramento forcado de {Product}.", service, component.Product);
            return false;
        }
    }

    /// <summary>
    /// Starts the services that were stopped earlier plus every updated component's service. The
    /// merged list is deduplicated case-insensitively and ordered by the owning component's
    /// StartOrder. Services with no matching component get 50; OrderBy is stable, so ties keep
    /// their merged order.
    /// </summary>
    private async Task StartServicesAsync(IReadOnlyList<string> servicesToStart, IReadOnlyList<ComponentUpdate> components, CancellationToken cancellationToken)
    {
        var startOrder = servicesToStart
            .Concat(StartOrder(components))
            .Where(service => !string.IsNullOrWhiteSpace(service))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(service => ComponentForService(components, service)?.StartOrder ?? 50)
            .ToArray();
        foreach (var service in startOrder)
        {
            var component = ComponentForService(components, service);
            var exists = await _serviceControl.ExistsAsync(service, cancellationToken);
            // A service that still does not exist after the install is skipped, not treated as a
            // failure.
            if (!exists)
            {
                _logger.LogInformation("Servico {ServiceName} ainda nao existe; inicio ignorado no ciclo de update.", service);
                await _telemetry.SendAsync("service_start_skipped", "success", "service_start", service, component?.Product, component?.Version, $"Servico {service} ainda nao existe; nada para iniciar neste ciclo.", cancellationToken: cancellationToken);
                continue;
            }

            await _telemetry.SendAsync("service_start_started", "in_progress", "service_start", service, component?.Product, component?.Version, $"Iniciando servico {service}.", cancellationToken: cancellationToken);
            // A start failure throws out of the loop, so later services are not attempted. The
            // callers turn this into a rollback or a logged recovery failure.
            await _serviceControl.StartAsync(service, cancellationToken);
            await _telemetry.SendAsync("service_start_completed", "success", "service_start", service, component?.Product, component?.Version, $"Servico {service} iniciado.", cancellationToken: cancellationToken);
        }
    }

    /// <summary>
    /// Best-effort restart used after failures. It does nothing when no service was stopped. Start
    /// errors are logged and reported together with the original cause, and are never rethrown;
    /// only cancellation escapes.
    /// </summary>
    private async Task TryStartStoppedServicesAsync(
        IReadOnlyList<string> stoppedServices,
        IReadOnlyList<ComponentUpdate> components,
        string phase,
        Exception cause,
        CancellationToken cancellationToken)
    {
        if (stoppedServices.Count == 0)
        {
            return;
        }

        try
        {
            await StartServicesAsync(stoppedServices, components, cancellationToken);
        }
        catch (Exception startEx) when (startEx is not OperationCanceledException)
        {
            _logger.LogError(startEx, "Falha ao recuperar servicos Garrobex parados apos erro em {Phase}.", phase);
            await _telemetry.SendAsync(
                "service_recovery_failed",
                "error",
                phase,
                message: "Falha ao religar servicos Garrobex apos erro no updater.",
                exception: new AggregateException(cause, startEx),
                cancellationToken: CancellationToken.None);
        }
    }

    /// <summary>
    /// Step order matters. Preserved files and the backup are copied while the old install is
    /// intact. Processes are killed so files can be deleted. The component is registered for
    /// rollback before any file is removed. Preserved files are written back over the new payload.
    /// </summary>
    private async Task InstallComponentPayloadAsync(ComponentUpdate component, string preserveRoot, string backupRoot, ICollection<ComponentUpdate> componentsToRestore, CancellationToken cancellationToken)
    {
        try
        {
            await _telemetry.SendAsync(
                "component_update_started",
                "in_progress",
                "replace_files",
                ServiceNameFor(component),
                component.Product,
                component.Version,
                $"Comecando update de {component.Product} {component.Version}.",
                cancellationToken: cancellationToken);

            PreserveLocalFiles(component, Path.Combine(preserveRoot, component.Name));
            BackupCurrentInstall(component, Path.Combine(backupRoot, component.Name));
            TerminateProcessesUsingInstallDir(component);
            componentsToRestore.Add(component);
            await ReplaceInstallFilesAsync(component, cancellationToken);
            RestoreLocalFiles(component, Path.Combine(preserveRoot, component.Name));
            await ApplyPostInstallActionsAsync(component, cancellationToken);

            await _telemetry.SendAsync(
                "component_update_completed",
                "success",
                "replace_files",
                ServiceNameFor(component),
                component.Product,
                component.Version,
                $"{component.Product} {component.Version} atualizado.",
                cancellationToken: cancellationToken);
        }
        catch (Exception ex)
        {
            await _telemetry.SendAsync(
                "component_update_failed",
                "error",
                "replace_files",
                ServiceNameFor(component),
                component.Product,
                component.Version,
                $"Falha ao atualizar {component.Product} {component.Version}.",
                ex,
                CancellationToken.None);
            // Rethrown after reporting so the caller's rollback runs. The failed component is
            // already in componentsToRestore if replacement had begun.
            throw;
        }
    }

    /// <summary>
    /// Registers or updates the component's service to point at its new executable. For the tray
    /// product on Windows, it also checks the executable, registers it to run at startup and tries
    /// to launch it.
    /// </summary>
    private async Task ApplyPostInstallActionsAsync(ComponentUpdate component, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(component.ServiceName))
        {
            var serviceExecutableRaw = Path.Combine(component.InstallDir, component.ExpectedExecutable);
            await _serviceControl.EnsureInstalledAsync(component.ServiceName, serviceExecutableRaw, component.Product, cancellationToken);
        }

        if (!component.Product.Equals(OneTrayProduct, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (!OperatingSystem.IsWindows()) {
            return;
        }

        var trayExe = Path.Combine(component.InstallDir, "GarrobexOneTray.exe");
        if (!File.Exists(trayExe))
        {
            // Throwing here fails the component, which triggers the caller's rollback even though
            // the files were copied.
            throw new InvalidOperationException($"{OneTrayProduct} atualizado, mas executavel nao encontrado em {trayExe}.");
        }

        RegisterOneTrayStartup(trayExe);
        await _telemetry.SendAsync("component_post_install_completed", "success", "startup_registration", null, component.Product, component.Version, "Garrobex One bandeja registrado para iniciar com o Windows.", null, cancellationToken);
        TryStartOneTrayInteractive(component, trayExe);
    }

    [SupportedOSPlatform("windows")]
    private static void RegisterOneTrayStartup(string trayExe)
    {
        // Opens the Run key under HKLM for writing, or creates it when it is missing. Writing
        // under LocalMachine applies to every user and needs administrative rights.
        using var runKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", writable: true)
            ?? Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
        // The path is quoted so that an install directory containing spaces is read as a single
        // executable path.
        runKey?.SetValue(OneTrayRunValueName, QuotePath(trayExe), RegistryValueKind.String);
    }

    /// <summary>
    /// Launches the tray only when the updater runs in an interactive session and no tray process
    /// is already running from the install directory. Launch errors are logged at debug level and
    /// never fail the update.
    /// </summary>
    private void TryStartOneTrayInteractive(ComponentUpdate component, string trayExe)
    {
        if (!Environment.UserInteractive || IsProcessRunningFromPath(component.InstallDir, "GarrobexOneTray"))
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(trayExe)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = component.InstallDir
            });
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Nao foi possivel iniciar GarrobexOneTray em sessao interativa.");
        }
    }

    /// <summary>
    /// Sends one event for a set of components. Products and non-blank versions are each joined
    /// with ", ". Example: components A 1.4.0 and B with an empty version give products "A, B" and
    /// versions "1.4.0". No single service is named.
    /// </summary>
    private async Task SendCycleTelemetryAsync(
        string eventType,
        string status,
        string phase,
        IReadOnlyList<ComponentUpdate> components,
        string message,
        CancellationToken cancellationToken,
        Exception? exception = null)
    {
        await _telemetry.SendAsync(
            eventType,
            status,
            phase,
            null,
            string.Join(", ", components.Select(component => component.Product)),
            string.Join(", ", components.Select(component => component.Version).Where(version => !string.IsNullOrWhiteSpace(version))),
            message,
            exception,
            cancellationToken);
    }

    /// <summary>
    /// Single mapping from component to service name, used by ordering, lookups and telemetry.
    /// </summary>
    private string ServiceNameFor(ComponentUpdate component) => component.ServiceName;

    /// <summary>
    /// Case-insensitive lookup; the first match wins. Returns null when no component owns the
    /// service, and callers fall back to defaults in that case.
    /// </summary>
    private ComponentUpdate? ComponentForService(IReadOnlyList<ComponentUpdate> components, string serviceName)
    {
        return components.FirstOrDefault(component => serviceName.Equals(ServiceNameFor(component), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Copies each configured relative path that exists in the install directory into the preserve
    /// folder, keeping its subfolders. Missing files are skipped, so nothing is restored for them
    /// later.
    /// </summary>
    private void PreserveLocalFiles(ComponentUpdate component, string preservePath)
    {
        foreach (var relativePath in component.PreserveFiles)
        {
            var sourcePath = Path.Combine(component.InstallDir, relativePath);
            if (!File.Exists(sourcePath))
            {
                continue;
            }

            var targetPath = Path.Combine(preservePath, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
            File.Copy(sourcePath, targetPath, overwrite: true);
        }
    }

    /// <summary>
    /// Copies every preserved file back over the freshly installed payload, recreating subfolders.
    /// It relies on the preserve folder holding only files from PreserveLocalFiles.
    /// </summary>
    private void RestoreLocalFiles(ComponentUpdate component, string preservePath)
    {
        if (!Directory.Exists(preservePath))
        {
            return;
        }

        foreach (var sourcePath in Directory.EnumerateFiles(preservePath, "*", SearchOption.AllDirectories))
        {
            var relativePath = Path.GetRelativePath(preservePath, sourcePath);
            var targetPath = Path.Combine(component.InstallDir, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
            File.Copy(sourcePath, targetPath, overwrite: true);
        }
    }

    /// <summary>
    /// Copies the whole current install into the backup folder. When the install directory does not
    /// exist yet, no backup is made, and RestoreBackup will then leave the new files in place.
    /// </summary>
    private static void BackupCurrentInstall(ComponentUpdate component, string backupPath)
    {
        if (!Directory.Exists(component.InstallDir))
        {
            return;
        }

        CopyDirectory(component.InstallDir, backupPath, overwrite: true);
    }

    /// <summary>
    /// Deletes every top-level entry except those whose name matches a PreserveFiles entry, then
    /// copies the payload while skipping preserved relative paths. Nested preserved paths are
    /// deleted along with their folder and brought back afterwards by RestoreLocalFiles.
    /// </summary>
    private async Task ReplaceInstallFilesAsync(ComponentUpdate component, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(component.InstallDir);

        foreach (var entry in Directory.EnumerateFileSystemEntries(component.InstallDir))
        {
            var relativeName = Path.GetFileName(entry);
            if (component.PreserveFiles.Contains(relativeName, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            // Each retry kills processes running from the install directory first, since locked
            // files are the usual reason a delete fails.
            await DeleteFileSystemEntryWithRetryAsync(entry, () => TerminateProcessesUsingInstallDir(component), cancellationToken);
        }

        CopyDirectory(component.PayloadDir, component.InstallDir, overwrite: true, skipRelativeFiles: component.PreserveFiles);
    }

    /// <summary>
    /// Windows only. It first checks processes with the configured names (or the executable name
    /// without extension), then scans all processes. Only those whose main module lies under the
    /// component's InstallDir are killed; the shared visited set keeps each process id from being
    /// examined twice.
    /// </summary>
    private void TerminateProcessesUsingInstallDir(ComponentUpdate component)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        var processNames = component.ProcessNames.Length == 0
            ? [Path.GetFileNameWithoutExtension(component.ExpectedExecutable)]
            : component.ProcessNames;

        var visitedProcessIds = new HashSet<int>();
        foreach (var processName in processNames)
        {
            foreach (var process in Process.GetProcessesByName(processName))
            {
                TryTerminateProcessUsingInstallDir(process, component, visitedProcessIds, processName);
            }
        }

        foreach (var process in Process.GetProcesses())
        {
            TryTerminateProcessUsingInstallDir(process, component, visitedProcessIds, process.ProcessName);
        }
    }

    /// <summary>
    /// Takes ownership of the Process and disposes it. The id is marked visited before the path is
    /// read, so a process whose path cannot be read is not retried in the second scan. Errors such
    /// as access denied or an exit during the check are only logged.
    /// </summary>
    private void TryTerminateProcessUsingInstallDir(
        Process process,
        ComponentUpdate component,
        ISet<int> visitedProcessIds,
        string processName)
    {
        using (process)
        {
            try
            {
                if (!visitedProcessIds.Add(process.Id))
                {
                    return;
                }

                var path = process.MainModule?.FileName;
                if (string.IsNullOrWhiteSpace(path) || !IsUnderDirectory(path, component.InstallDir))
                {
                    return;
                }

                _logger.LogWarning("Encerrando processo residual {ProcessName} ({ProcessId}) em {Path}.", process.ProcessName, process.Id, path);
                // Kills the whole process tree so that child processes holding files in the
                // directory go too, then waits up to 10 seconds for exit.
                process.Kill(entireProcessTree: true);
                process.WaitForExit(10_000);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Nao foi possivel encerrar processo residual {ProcessName}.", processName);
            }
        }
    }

    /// <summary>
    /// True when any process with this name runs from under the directory. A missing directory
    /// returns false at once, and processes whose path cannot be read are skipped.
    /// </summary>
    private static bool IsProcessRunningFromPath(string directory, string processName)
    {
        if (!Directory.Exists(directory))
        {
            return false;
        }

        foreach (var process in Process.GetProcessesByName(processName))
        {
            using (process)
            {
                try
                {
                    var path = process.MainModule?.FileName;
                    if (!string.IsNullOrWhiteSpace(path) && IsUnderDirectory(path, directory))
                    {
                        return true;
                    }
                }
                catch
                {
                    // Ignore processes that cannot expose their path.
                }
            }
        }

        return false;
    }

    private static string QuotePath(string path) => $"\"{path}\"";

    /// <summary>
    /// Up to 12 attempts. After each of attempts 1 to 11 that fails with an IO or access error,
    /// attributes are cleared, the callback runs and the loop waits: 1 s after attempts 1 to 3 and
    /// 2 s after attempts 4 to 11, about 19 s in total. A failure on attempt 12, or any other
    /// exception type, propagates.
    /// </summary>
    private static async Task DeleteFileSystemEntryWithRetryAsync(string entry, Action beforeRetry, CancellationToken cancellationToken)
    {
        const int attempts = 12;

        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            try
            {
                PrepareFileSystemEntryForDelete(entry);

                if (Directory.Exists(entry))
                {
                    Directory.Delete(entry, recursive: true);
                    return;
                }

                if (File.Exists(entry))
                {
                    File.Delete(entry);
                }

                // An entry that vanished between enumeration and deletion counts as done.
                return;
            }
            catch (Exception ex) when (IsRetriableFileSystemException(ex) && attempt < attempts)
            {
                PrepareFileSystemEntryForDelete(entry);
                beforeRetry();
                await Task.Delay(TimeSpan.FromSeconds(attempt <= 3 ? 1 : 2), cancellationToken);
            }
        }
    }

    /// <summary>
    /// On Windows, clears the attributes that can block deletion on the entry and, for a folder, on
    /// every descendant. Errors are swallowed so that the delete attempt itself reports the
    /// failure.
    /// </summary>
    private static void PrepareFileSystemEntryForDelete(string entry)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            if (File.Exists(entry))
            {
                ClearDeleteBlockingAttributes(entry);
                return;
            }

            if (!Directory.Exists(entry))
            {
                return;
            }

            ClearDeleteBlockingAttributes(entry);

            foreach (var child in Directory.EnumerateFileSystemEntries(entry, "*", SearchOption.AllDirectories))
            {
                ClearDeleteBlockingAttributes(child);
            }
        }
        catch
        {
            // The concrete operation below owns retry and error reporting.
        }
    }

    private static void ClearDeleteBlockingAttributes(string path)
    {
        try
        {
            var attributes = File.GetAttributes(path);
            // Example: ReadOnly|Archive becomes Archive. The file is written only when something
            // changed.
            var cleaned = attributes & ~FileAttributes.ReadOnly & ~FileAttributes.Hidden & ~FileAttributes.System;

            if (cleaned != attributes)
            {
                File.SetAttributes(path, cleaned);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// File-in-use and access-denied errors can clear once locking processes exit, so only these
    /// two exception types are retried.
    /// </summary>
    private static bool IsRetriableFileSystemException(Exception ex)
    {
        return ex is IOException or UnauthorizedAccessException;
    }

    /// <summary>
    /// A separator is appended to the directory before the prefix test, so "/opt/app2/x" is not
    /// treated as inside "/opt/app". Comparison ignores case on Windows only.
    /// </summary>
    private static bool IsUnderDirectory(string path, string directory)
    {
        var fullPath = Path.GetFullPath(path);
        var fullDirectory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return fullPath.StartsWith(fullDirectory, OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal);
    }

    /// <summary>
    /// Without a backup folder nothing happens. Otherwise the install directory is removed
    /// entirely, so files added by the update disappear, and the backup is copied back. Unlike the
    /// install, this has no retry for locked files.
    /// </summary>
    private static void RestoreBackup(ComponentUpdate component, string backupPath)
    {
        if (!Directory.Exists(backupPath))
        {
            return;
        }

        if (Directory.Exists(component.InstallDir))
        {
            Directory.Delete(component.InstallDir, recursive: true);
        }

        CopyDirectory(backupPath, component.InstallDir, overwrite: true);
    }

    /// <summary>
    /// Each component is restored independently, and a failure is logged so that the remaining
    /// components are still restored.
    /// </summary>
    private void TryRestoreBackups(IEnumerable<ComponentUpdate> components, string backupPath)
    {
        foreach (var component in components)
        {
            try
            {
                RestoreBackup(component, Path.Combine(backupPath, component.Name));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Falha ao restaurar backup de {Product} em {InstallDir}.", component.Product, component.InstallDir);
            }
        }
    }

    /// <summary>
    /// Writes the manifest version and the full manifest JSON into the main install directory. It
    /// writes them into CoreInstallDir as well when that path differs as a string
    /// (case-insensitively), whichever components the package contained.
    /// </summary>
    private void WriteInstalledVersion(UpdateManifest manifest)
    {
        Directory.CreateDirectory(_options.InstallDir);
        File.WriteAllText(Path.Combine(_options.InstallDir, _options.CurrentVersionFile), manifest.Version);
        File.WriteAllText(
            Path.Combine(_options.InstallDir, "last-update-manifest.json"),
            JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));

        if (!string.Equals(_options.CoreInstallDir, _options.InstallDir, StringComparison.OrdinalIgnoreCase))
        {
            Directory.CreateDirectory(_options.CoreInstallDir);
            File.WriteAllText(Path.Combine(_options.CoreInstallDir, _options.CurrentVersionFile), manifest.Version);
            File.WriteAllText(
                Path.Combine(_options.CoreInstallDir, "last-update-manifest.json"),
                JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    private void WriteInstalledComponentVersions(IReadOnlyList<ComponentUpdate> components, UpdateManifest manifest)
    {
        foreach (var component in components)
        {
            Directory.CreateDirectory(component.InstallDir);
            File.WriteAllText(Path.Combine(component.InstallDir, _options.CurrentVersionFile), component.Version);
            File.WriteAllText(
                Path.Combine(component.InstallDir, "last-update-manifest.json"),
                JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    /// <summary>
    /// Returns the trimmed marker contents, or "0.0.0" when the marker is absent.
    /// </summary>
    private string ReadVersionMarker(string installDir)
    {
        var versionFile = Path.Combine(installDir, _options.CurrentVersionFile);
        return File.Exists(versionFile) ? File.ReadAllText(versionFile).Trim() : "0.0.0";
    }

    /// <summary>
    /// Reads "version" from the deployed app's wwwroot/version.json and appends a non-blank
    /// "build_number" as build metadata, e.g. "1.4.0" with "17" becomes "1.4.0+17". Returns null
    /// when the file, the property or its value is missing, or when the JSON is malformed.
    /// </summary>
    private string? TryReadCoreAppVersion()
    {
        var appVersionFile = Path.Combine(_options.CoreInstallDir, "wwwroot", "version.json");
        if (!File.Exists(appVersionFile))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(appVersionFile));
            if (!document.RootElement.TryGetProperty("version", out var versionElement))
            {
                return null;
            }

            var version = versionElement.GetString();
            if (string.IsNullOrWhiteSpace(version))
            {
                return null;
            }

            if (document.RootElement.TryGetProperty("build_number", out var buildElement))
            {
                var build = buildElement.GetString();
                if (!string.IsNullOrWhiteSpace(build))
                {
                    return $"{version}+{build}";
                }
            }

            return version;
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Nao foi possivel ler a versao atual do CORE em {Path}.", appVersionFile);
            return null;
        }
    }

    /// <summary>
    /// Recreates the folder tree first, then copies files by relative path, skipping the given
    /// relative paths. Matching ignores case on Windows and is exact elsewhere. Existing target
    /// files that are absent from the source are left untouched.
    /// </summary>
    private static void CopyDirectory(string sourceDir, string targetDir, bool overwrite, IEnumerable<string>? skipRelativeFiles = null)
    {
        var skip = new HashSet<string>(skipRelativeFiles ?? [], OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

        foreach (var directory in Directory.EnumerateDirectories(sourceDir, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(sourceDir, directory);
            Directory.CreateDirectory(Path.Combine(targetDir, relative));
        }

        foreach (var file in Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(sourceDir, file);
            if (skip.Contains(relative))
            {
                continue;
            }

            var target = Path.Combine(targetDir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite);
        }
    }

    private static void DeleteDirectory(string path)
    {
        if (Directory.Exists(path))
        {
            Directory.Delete(path, recursive: true);
        }
    }

    /// <summary>
    /// Numeric comparison when both strings parse; otherwise an ordinal case-insensitive string
    /// comparison. A positive result means left is newer.
    /// </summary>
    private static int CompareVersions(string left, string right)
    {
        if (TryParseComparableVersion(left, out var leftVersion) && TryParseComparableVersion(right, out var rightVersion))
        {
            return leftVersion.CompareTo(rightVersion);
        }

        return string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryParseComparableVersion(string version, out Version parsed)
    {
        var coreVersion = version.Split(['-', '+'])[0];
        var parts = coreVersion.Split('.', StringSplitOptions.RemoveEmptyEntries).ToList();
        while (parts.Count < 3)
        {
            parts.Add("0");
        }

        var buildMetadata = version.Contains('+', StringComparison.Ordinal)
            ? version[(version.IndexOf('+') + 1)..].Split(['-', '.'])[0]
            : "0";

        parts.Add(int.TryParse(buildMetadata, out var build) ? build.ToString(System.Globalization.CultureInfo.InvariantCulture) : "0");
        return Version.TryParse(string.Join('.', parts), out parsed!);
    }

    /// <summary>
    /// Checks only the prefix; the migration guard in ReadCurrentComponentVersion relies on it.
    /// </summary>
    private static bool LooksLikeRuntimeVersion(string version)
    {
        return version.StartsWith("2.", StringComparison.OrdinalIgnoreCase);
    }

    private static bool LooksLikeCoreAppVersion(string version)
    {
        return version.StartsWith("1.", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Core and the engine map to fixed folder names; other products map to their trimmed lowercase
    /// name. For example, OneTrayProduct maps to "garrobexonetray", the same Name that
    /// ResolveComponents gives the tray.
    /// </summary>
    private static string ComponentName(string product)
    {
        if (product.Equals("Core", StringComparison.OrdinalIgnoreCase))
        {
            return "core";
        }

        if (product.Equals("GarrobexEngineV2", StringComparison.OrdinalIgnoreCase))
        {
            return "engine";
        }

        return product.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Trims the value, then replaces invalid file-name characters and whitespace with '-'.
    /// Example: " My Tray " becomes "My-Tray".
    /// </summary>
    private static string SafeFileSegment(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var chars = value.Trim()
            .Select(character => invalid.Contains(character) || char.IsWhiteSpace(character) ? '-' : character)
            .ToArray();
        return new string(chars);
    }

    /// <summary>
    /// Pairs a manifest component with the path of its downloaded zip.
    /// </summary>
    public sealed record ComponentPackage(UpdateComponent Component, string PackagePath);

    /// <summary>
    /// One unit of work. Name selects the subfolder under the backup and preserve roots, PayloadDir
    /// is the extracted source, InstallDir the target, and StopOrder/StartOrder sort ascending.
    /// </summary>
    private sealed record ComponentUpdate(
        string Product,
        string Version,
        string Name,
        string PayloadDir,
        string InstallDir,
        string[] PreserveFiles,
        string ServiceName,
        string ExpectedExecutable,
        string[] ProcessNames,
        int StopOrder,
        int StartOrder);

    /// <summary>
    /// OriginalComponents is every component before filtering, Components those still updatable,
    /// and StoppedServices the services actually stopped, which are the ones restarted on success
    /// or recovery.
    /// </summary>
    private sealed record ServiceStopOutcome(
        IReadOnlyList<ComponentUpdate> OriginalComponents,
        ComponentUpdate[] Components,
        string[] StoppedServices);
}
