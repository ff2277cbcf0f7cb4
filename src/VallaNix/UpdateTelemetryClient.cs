/*
 * Posts update events as JSON to the optional telemetry endpoint. Every failure is turned into a
 * warning log, so reporting never interrupts the caller. When no TelemetryUrl is configured,
 * nothing is sent.
 */
using System.Net.Http.Json;

namespace VallaNix;

public sealed class UpdateTelemetryClient
{
    private readonly HttpClient _httpClient;
    private readonly UpdaterOptions _options;
    private readonly ILogger<UpdateTelemetryClient> _logger;

    public UpdateTelemetryClient(HttpClient httpClient, UpdaterOptions options, ILogger<UpdateTelemetryClient> logger)
    {
        _httpClient = httpClient;
        _options = options;
        _logger = logger;
    }

    public async Task SendAsync(
        string eventType,
        string status,
        string phase,
        string? serviceName = null,
        string? product = null,
        string? version = null,
        string? message = null,
        Exception? exception = null,
        CancellationToken cancellationToken = default)
    {
        // A blank URL disables telemetry without any log entry.
        if (string.IsNullOrWhiteSpace(_options.TelemetryUrl))
        {
            return;
        }

        try
        {
            // Only the exception's message is serialized, not its type or stack. JSON property
            // names follow the parameter names, such as eventType and phase.
            var telemetryEvent = new { eventType, status, phase, serviceName, product, version, message, exception = exception?.Message };
            using var response = await _httpClient.PostAsJsonAsync(_options.TelemetryUrl, telemetryEvent, cancellationToken);
            // Turns a non-success status into an exception, so the catch below logs it like a
            // network error.
            response.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            // This also catches cancellation of cancellationToken, so callers never need a try
            // block around SendAsync.
            _logger.LogWarning(ex, "Falha ao enviar telemetria {EventType} para {TelemetryUrl}.", eventType, _options.TelemetryUrl);
        }
    }
}
