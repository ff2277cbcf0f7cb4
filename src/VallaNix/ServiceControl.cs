/*
 * Stops, starts, checks and installs operating-system services by running sc.exe on Windows and
 * systemctl elsewhere, then reading their text output. Each command goes through RunAsync, which
 * returns stdout and stderr joined together and throws on a nonzero exit code unless failure is
 * allowed. The existence and state checks then search that text for fixed strings. On Windows,
 * stop and start poll sc.exe query until the wanted state appears, while elsewhere the single
 * systemctl call is awaited with no polling. Stopping a missing service is skipped, but starting
 * one throws, so on Windows the service must exist, for example through EnsureInstalledAsync,
 * before StartAsync is called.
 */
using System.Diagnostics;
using System.Text;

namespace VallaNix;

public sealed class ServiceControl
{
    private readonly UpdaterOptions _options;
    private readonly ILogger<ServiceControl> _logger;

    public ServiceControl(UpdaterOptions options, ILogger<ServiceControl> logger)
    {
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// Acts on the single ServiceName from UpdaterOptions.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await StopAsync(_options.ServiceName, cancellationToken);
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        await StartAsync(_options.ServiceName, cancellationToken);
    }

    /// <summary>
    /// Blank names are skipped, and the others are handled one after another in list order. An
    /// exception from one service leaves the later ones untouched.
    /// </summary>
    public async Task StopAsync(IEnumerable<string> serviceNames, CancellationToken cancellationToken)
    {
        foreach (var serviceName in serviceNames.Where(name => !string.IsNullOrWhiteSpace(name)))
        {
            await StopAsync(serviceName, cancellationToken);
        }
    }

    public async Task StartAsync(IEnumerable<string> serviceNames, CancellationToken cancellationToken)
    {
        foreach (var serviceName in serviceNames.Where(name => !string.IsNullOrWhiteSpace(name)))
        {
            await StartAsync(serviceName, cancellationToken);
        }
    }

    /// <summary>
    /// Returns false for a blank name without running any command.
    /// </summary>
    public async Task<bool> ExistsAsync(string serviceName, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(serviceName))
        {
            return false;
        }

        return OperatingSystem.IsWindows()
            ? await WindowsServiceExistsAsync(serviceName, cancellationToken)
            : await LinuxServiceExistsAsync(serviceName, cancellationToken);
    }

    public async Task StopAsync(string serviceName, CancellationToken cancellationToken)
    {
        if (OperatingSystem.IsWindows())
        {
            var exists = await WindowsServiceExistsAsync(serviceName, cancellationToken);
            if (!exists)
            {
                _logger.LogInformation("Servico {ServiceName} ainda nao existe; parada ignorada.", serviceName);
                return;
            }

            // Errors from sc.exe stop, such as the service being already stopped, are tolerated
            // because the wait below checks the real final state. That wait throws a
            // TimeoutException after 60 seconds.
            await RunAsync("sc.exe", $"stop {QuoteArgument(serviceName)}", allowFailure: true, cancellationToken);
            await WaitForWindowsStateAsync(serviceName, "STOPPED", cancellationToken);
            return;
        }

        var linuxExists = await LinuxServiceExistsAsync(serviceName, cancellationToken);
        if (!linuxExists)
        {
            _logger.LogInformation("Servico {ServiceName} ainda nao existe; parada ignorada.", serviceName);
            return;
        }

        // On this path a failing systemctl stop throws, and no state polling follows.
        await RunAsync("systemctl", $"stop {QuoteArgument(serviceName)}", allowFailure: false, cancellationToken);
    }

    public async Task StartAsync(string serviceName, CancellationToken cancellationToken)
    {
        if (OperatingSystem.IsWindows())
        {
            var exists = await WindowsServiceExistsAsync(serviceName, cancellationToken);
            if (!exists)
            {
                throw new InvalidOperationException($"Servico {serviceName} nao existe.");
            }

            // Checking first makes a repeated start a no-op. The 1056 check below covers a service
            // that starts between this query and sc.exe start.
            var alreadyRunning = await WindowsServiceIsRunningAsync(serviceName, cancellationToken);
            if (alreadyRunning)
            {
                _logger.LogInformation("Servico {ServiceName} ja esta em execucao; inicio tratado como idempotente.", serviceName);
                return;
            }

            var output = await RunAsync("sc.exe", $"start {QuoteArgument(serviceName)}", allowFailure: true, cancellationToken);
            if (IsWindowsServiceAlreadyRunningError(output))
            {
                _logger.LogInformation("Servico {ServiceName} ja estava em execucao; codigo 1056 tratado como sucesso.", serviceName);
                return;
            }

            // sc.exe start runs with allowFailure, so failure is detected from the text: English
            // "FAILED" or Portuguese "FALHA" anywhere in the output.
            if (output.Contains("FAILED", StringComparison.OrdinalIgnoreCase) ||
                output.Contains("FALHA", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"sc.exe start \"{serviceName}\" falhou: {output}");
            }

            await WaitForWindowsStateAsync(serviceName, "RUNNING", cancellationToken);
            return;
        }

        // This path has no existence check: a missing unit makes systemctl exit nonzero, and
        // RunAsync then throws.
        await RunAsync("systemctl", $"start {QuoteArgument(serviceName)}", allowFailure: false, cancellationToken);
    }

    /// <summary>
    /// Does nothing for a blank name or an existing service, and throws FileNotFoundException
    /// before any command runs when the executable is missing. On Windows it creates an auto-start
    /// service; elsewhere it writes a systemd unit and enables it without starting it.
    /// </summary>
    public async Task EnsureInstalledAsync(string serviceName, string executablePath, string displayName, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(serviceName))
        {
            return;
        }

        if (!File.Exists(executablePath))
        {
            throw new FileNotFoundException($"Executavel do servico {serviceName} nao encontrado.", executablePath);
        }

        if (OperatingSystem.IsWindows())
        {
            var exists = await WindowsServiceExistsAsync(serviceName, cancellationToken);
            if (exists)
            {
                return;
            }

            try
            {
                // sc.exe requires a space after each "option=" token, as in "binPath= ", which is
                // why the argument string uses that spacing.
                await RunAsync(
                    "sc.exe",
                    $"create {QuoteArgument(serviceName)} binPath= {QuotePath(executablePath)} start= auto DisplayName= {QuoteArgument(displayName)}",
                    allowFailure: false,
                    cancellationToken);
            }
            catch (InvalidOperationException exception) when (IsWindowsServiceAlreadyExistsError(exception.Message))
            {
                // Reached when sc.exe create failed with an already-exists message, for example
                // when the service appeared after the query above. RunAsync puts the command
                // output into the exception message that the filter reads.
                _logger.LogInformation("Servico {ServiceName} ja existe; criacao tratada como idempotente.", serviceName);
                return;
            }

            // Setting the description runs with allowFailure, so a failure here does not abort the
            // installation.
            await RunAsync("sc.exe", $"description {QuoteArgument(serviceName)} \"Servico Garrobex gerenciado pelo VallaNix.\"", allowFailure: true, cancellationToken);
            return;
        }

        var linuxExists = await LinuxServiceExistsAsync(serviceName, cancellationToken);
        if (linuxExists)
        {
            return;
        }

        var unitPath = $"/etc/systemd/system/{serviceName}.service";
        // Falls back to /opt/garrobex when GetDirectoryName returns null.
        var workingDirectory = Path.GetDirectoryName(executablePath) ?? "/opt/garrobex";
        // Restart=always with RestartSec=10 makes systemd restart the process ten seconds after
        // any exit. ReplaceLineEndings gives the unit file LF line endings whatever the source
        // file uses.
        var unit = $@"[Unit]
Description={displayName}
After=network-online.target
Wants=network-online.target

[Service]
Type=simple
WorkingDirectory={workingDirectory}
ExecStart=""{executablePath}""
Restart=always
RestartSec=10
Environment=DOTNET_ENVIRONMENT=Production

[Install]
WantedBy=multi-user.target".ReplaceLineEndings("\n");

        await File.WriteAllTextAsync(unitPath, unit, cancellationToken);
        // daemon-reload makes systemd read the new unit before enable links it to
        // multi-user.target, which starts it at boot.
        await RunAsync("systemctl", "daemon-reload", allowFailure: false, cancellationToken);
        await RunAsync("systemctl", $"enable {QuoteArgument(serviceName)}", allowFailure: false, cancellationToken);
    }

    /// <summary>
    /// A service counts as present when sc.exe query prints SERVICE_NAME and no FAILED text.
    /// </summary>
    private async Task<bool> WindowsServiceExistsAsync(string serviceName, CancellationToken cancellationToken)
    {
        var output = await RunAsync("sc.exe", $"query {QuoteArgument(serviceName)}", allowFailure: true, cancellationToken);
        return output.Contains("SERVICE_NAME", StringComparison.OrdinalIgnoreCase) &&
               !output.Contains("FAILED", StringComparison.OrdinalIgnoreCase);
    }

    private async Task<bool> WindowsServiceIsRunningAsync(string serviceName, CancellationToken cancellationToken)
    {
        var output = await RunAsync("sc.exe", $"query {QuoteArgument(serviceName)}", allowFailure: true, cancellationToken);
        // Any occurrence of RUNNING in the query output counts as running.
        return output.Contains("RUNNING", StringComparison.OrdinalIgnoreCase);
    }

    private async Task<bool> LinuxServiceExistsAsync(string serviceName, CancellationToken cancellationToken)
    {
        // systemctl cat prints the unit file. The service counts as present only when that text
        // has a [Service] section and neither not-found message.
        var output = await RunAsync("systemctl", $"cat {QuoteArgument(serviceName)}", allowFailure: true, cancellationToken);
        return !output.Contains("No files found", StringComparison.OrdinalIgnoreCase) &&
               !output.Contains("not found", StringComparison.OrdinalIgnoreCase) &&
               output.Contains("[Service]", StringComparison.OrdinalIgnoreCase);
    }

    private async Task WaitForWindowsStateAsync(string serviceName, string expectedState, CancellationToken cancellationToken)
    {
        // Polls every 2 seconds for up to 60 seconds, about 30 queries, and matches expectedState
        // anywhere in the query output. Cancellation stops both the query and the delay.
        var deadline = DateTimeOffset.UtcNow.AddSeconds(60);
        while (DateTimeOffset.UtcNow < deadline)
        {
            var output = await RunAsync("sc.exe", $"query {QuoteArgument(serviceName)}", allowFailure: true, cancellationToken);
            if (output.Contains(expectedState, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
        }

        throw new TimeoutException($"Servico {serviceName} nao chegou ao estado {expectedState}.");
    }

    private async Task<string> RunAsync(string fileName, string arguments, bool allowFailure, CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo(fileName, arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException($"Nao foi possivel iniciar {fileName}.");

        // Both pipes are read at the same time before waiting for exit, so a child that fills one
        // pipe buffer cannot block while this method waits on the other.
        var outputTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var errorTask = process.StandardError.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken);

        var output = await outputTask;
        var error = await errorTask;
        // Blank streams are dropped, so a command with no stderr returns just its stdout, and a
        // silent command returns an empty string.
        var combined = string.Join(Environment.NewLine, new[] { output, error }.Where(s => !string.IsNullOrWhiteSpace(s)));

        // The exception message carries the exit code and output, which lets callers such as
        // EnsureInstalledAsync inspect it.
        if (process.ExitCode != 0 && !allowFailure)
        {
            throw new InvalidOperationException($"{fileName} {arguments} falhou com codigo {process.ExitCode}: {combined}");
        }

        if (!string.IsNullOrWhiteSpace(combined))
        {
            _logger.LogDebug("{CommandOutput}", combined);
        }

        return combined;
    }

    /// <summary>
    /// Wraps the path in literal quotes and then quotes the result, so C:\App\svc.exe becomes
    /// "\"C:\App\svc.exe\"" and sc.exe receives binPath with its quotes kept.
    /// </summary>
    private static string QuotePath(string path)
    {
        return QuoteArgument($"\"{path}\"");
    }

    /// <summary>
    /// A quote gets one backslash plus double the backslashes that come before it. Backslashes
    /// before other characters stay as they are, and trailing backslashes are doubled before the
    /// closing quote. For example, say "hi" becomes "say \"hi\"", dir\ becomes "dir\\", and null
    /// gives "".
    /// </summary>
    private static string QuoteArgument(string value)
    {
        var builder = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var character in value ?? string.Empty)
        {
            if (character == '\\')
            {
                backslashes++;
                continue;
            }

            builder.Append('\\', character == '"' ? backslashes * 2 + 1 : backslashes);
            builder.Append(character);
            backslashes = 0;
        }

        builder.Append('\\', backslashes * 2);
        builder.Append('"');
        return builder.ToString();
    }

    /// <summary>
    /// Matches Windows error code 1073, or English or Portuguese already-exists text, anywhere in
    /// the message.
    /// </summary>
    private static bool IsWindowsServiceAlreadyExistsError(string message)
    {
        return message.Contains("1073", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("already exists", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("ja existe", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("já existe", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches Windows error code 1056, or English or Portuguese already-running text with and
    /// without accents.
    /// </summary>
    private static bool IsWindowsServiceAlreadyRunningError(string message)
    {
        return message.Contains("1056", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("already running", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("ja esta sendo executada", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("ja esta em execucao", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("já está sendo executada", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("já está em execução", StringComparison.OrdinalIgnoreCase);
    }
}
