/*
 * Checks that UpdateTelemetryClient posts its arguments as JSON and swallows a refused connection.
 * The first send reaches TestServer; the second targets a port with nothing listening.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;

namespace VallaNix.Tests;

public class TelemetryTests
{
    [Fact]
    public async Task SendPostsTheValuesAsJsonAndNeverThrows()
    {
        using var server = new TestServer();
        var options = new UpdaterOptions { TelemetryUrl = server.Url + "telemetry" };
        var telemetry = new UpdateTelemetryClient(new HttpClient(), options, NullLogger<UpdateTelemetryClient>.Instance);

        await telemetry.SendAsync("service_stop_failed", "warning", "service_stop", "GarrobexCore", "Core", "1.2.0", "Servico nao parou.", new TimeoutException("prazo esgotado"));
        options.TelemetryUrl = $"http://127.0.0.1:{TestServer.FreePort()}/telemetry";
        await telemetry.SendAsync("update_cycle_failed", "error", "install");

        // Assert.Single shows the second send produced no post and did not throw. Only the
        // exception's message is expected in the payload.
        var sent = JsonDocument.Parse(Assert.Single(server.Posts)).RootElement;
        Assert.Equal("service_stop_failed", sent.GetProperty("eventType").GetString());
        Assert.Equal("service_stop", sent.GetProperty("phase").GetString());
        Assert.Equal("GarrobexCore", sent.GetProperty("serviceName").GetString());
        Assert.Equal("1.2.0", sent.GetProperty("version").GetString());
        Assert.Equal("prazo esgotado", sent.GetProperty("exception").GetString());
    }
}
