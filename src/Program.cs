/*
 * Builds a generic host that can run as a Windows service or under systemd, binds the "VallaNix"
 * configuration section to updater options, registers the update components, and runs Worker as
 * the hosted service until shutdown.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using VallaNix;

internal class Program
{
  static void Main(string[] args)
  {
    var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder(args);

    builder.Services.AddWindowsService(options =>
    {
      // A missing TunnelOnly value reads as false, so the service name defaults to "VallaNix".
      options.ServiceName = builder.Configuration.GetValue<bool>("VallaNix:TunnelOnly")
        ? "GarrobexTunnelUpdater"
        : "VallaNix";
    });

    builder.Services.AddSystemd();

    builder.Services.Configure<UpdaterOptions>(
        builder.Configuration.GetSection("VallaNix"));

    // Components injecting UpdaterOptions directly receive the Normalize() result, not the raw
    // bound value.
    builder.Services.AddSingleton<UpdaterOptions>(sp =>
        sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<UpdaterOptions>>().Value.Normalize());

    builder.Services.AddHttpClient<ManifestClient>();
    builder.Services.AddHttpClient<UpdateTelemetryClient>();
    builder.Services.AddSingleton<ServiceControl>();
    builder.Services.AddSingleton<TunnelUpdater>();
    builder.Services.AddSingleton<FileSystemUpdateInstaller>();
    builder.Services.AddHostedService<Worker>();

    var host = builder.Build();
    // Blocks until the host shuts down.
    host.Run();
  }
}
