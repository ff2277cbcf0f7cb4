/*
 * Shared helpers for the tests. A module initializer puts the repository's stubs folder first on
 * PATH. Factories give isolated temp folders, options and installers, plus zip and hash builders.
 * Other helpers check Linux processes through /proc, clean up stub-registered services, run the
 * built program, and serve files from a minimal HttpListener server. The process and service
 * helpers rely on /proc, /etc/systemd/system and a POSIX shell, so they hold only on Linux.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;

namespace VallaNix.Tests;

internal static class TestSupport
{
    /// <summary>
    /// Shell script that writes its own pid to started.pid in the folder it runs from. It then
    /// replaces itself with sleep through exec, so the recorded pid stays that of the running
    /// process.
    /// </summary>
    public const string Runnable = "#!/bin/sh\necho $$ > started.pid\nexec sleep 600\n";

    /// <summary>
    /// Runs before any test. It walks up from the test binaries to the folder holding VallaNix.slnx
    /// and prepends its stubs folder, using the Unix ':' separator.
    /// </summary>
    [ModuleInitializer]
    internal static void PutStubsFirstOnPath()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "VallaNix.slnx")))
        {
            root = Path.GetDirectoryName(root)!;
        }

        Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    public static string NewDirectory()
    {
        // A GUID-named folder under the temp path, so no two tests share files.
        var path = Path.Combine(Path.GetTempPath(), "vallanix-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Service names are empty, and Normalize resolves the four folders under root.
    /// </summary>
    public static UpdaterOptions NewOptions(string root) => new UpdaterOptions
    {
        RequireHttps = false,
        InstallDir = Path.Combine(root, "engine"),
        CoreInstallDir = Path.Combine(root, "core"),
        CacheDir = Path.Combine(root, "cache"),
        BackupDir = Path.Combine(root, "backup"),
        ServiceName = string.Empty,
        CoreServiceName = string.Empty
    }.Normalize();

    public static FileSystemUpdateInstaller NewInstaller(UpdaterOptions options) => new(
        options,
        new ServiceControl(options, NullLogger<ServiceControl>.Instance),
        new UpdateTelemetryClient(new HttpClient(), options, NullLogger<UpdateTelemetryClient>.Instance),
        NullLogger<FileSystemUpdateInstaller>.Instance);

    public static string WriteZip(string path, params (string Name, string Content)[] entries)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            foreach (var (name, content) in entries)
            {
                var entry = archive.CreateEntry(name);
                // Stores Unix mode 100755 in the high 16 bits of the entry's external attributes,
                // so extraction on Unix can mark payload files executable.
                entry.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
                using var writer = new StreamWriter(entry.Open());
                writer.Write(content);
            }
        }

        return path;
    }

    /// <summary>
    /// Uppercase hex of the SHA-256 digest, as Convert.ToHexString produces.
    /// </summary>
    public static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

    public static bool IsRunning(int pid)
    {
        var stat = $"/proc/{pid}/stat";
        // The state letter follows the last ')' in /proc/pid/stat, because the command name in
        // parentheses may contain spaces or ')'. A zombie (Z) or dead (X) process counts as not
        // running.
        return File.Exists(stat) && File.ReadAllText(stat).Split(')')[^1].Trim()[0] is not ('Z' or 'X');
    }

    public static int WaitForPid(string directory)
    {
        var pidFile = Path.Combine(directory, "started.pid");
        // Polls up to 50 times at 100 ms, about five seconds. If the file never appears,
        // File.ReadAllText below throws.
        for (var attempt = 0; attempt < 50 && !File.Exists(pidFile); attempt++)
        {
            Thread.Sleep(100);
        }

        var pid = int.Parse(File.ReadAllText(pidFile));
        // Deleting the file lets a later call wait for the next start instead of reading a stale
        // pid.
        File.Delete(pidFile);
        return pid;
    }

    public static async Task RemoveServiceAsync(ServiceControl serviceControl, string serviceName)
    {
        // Stops first, so the script's sleep process ends before its unit and marker files are
        // removed.
        await serviceControl.StopAsync(serviceName, CancellationToken.None);
        File.Delete($"/etc/systemd/system/{serviceName}.service");
        foreach (var file in Directory.EnumerateFiles("/var/lib/systemctl-stub", serviceName + ".*"))
        {
            File.Delete(file);
        }
    }

    public static async Task<string> RunProgramAsync(Func<string, bool> until, params string[] settings)
    {
        // The working directory is the test output folder, where VallaNix.dll sits.
        var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory };
        startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "VallaNix.dll"));
        foreach (var setting in settings)
        {
            startInfo.ArgumentList.Add("--VallaNix:" + setting);
        }

        var output = new StringBuilder();
        using var process = Process.Start(startInfo)!;
        // Output lines arrive on another thread, so every access to the builder takes its lock.
        process.OutputDataReceived += (_, line) => { lock (output) output.AppendLine(line.Data); };
        process.BeginOutputReadLine();
        // Checks until every 100 ms for up to 300 rounds, about 30 seconds, then kills the program
        // whatever the outcome. Callers assert on the returned output.
        for (var waited = 0; waited < 300 && !until(Read(output)); waited++)
        {
            await Task.Delay(100);
        }

        process.Kill();
        await process.WaitForExitAsync();
        return Read(output);
    }

    private static string Read(StringBuilder output)
    {
        lock (output) return output.ToString();
    }
}

/// <summary>
/// Serves Files by path over loopback HTTP, records POST bodies and counts every request.
/// </summary>
internal sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public TestServer()
    {
        Url = $"http://127.0.0.1:{FreePort()}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = ServeAsync();
    }

    public string Url { get; }
    public Dictionary<string, byte[]> Files { get; } = new();
    public List<string> Posts { get; } = new();
    public int Requests;

    /// <summary>
    /// Binding port 0 lets the OS pick a free port, which is then released for the caller.
    /// </summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                // Closing the listener in Dispose makes GetContextAsync throw, which ends the
                // serve loop.
                return;
            }

            Interlocked.Increment(ref Requests);
            // The body is read for every request but kept only for POSTs.
            var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            if (context.Request.HttpMethod == "POST")
            {
                lock (Posts) Posts.Add(body);
            }

            // The lookup key is the URL path without its leading slash, matching keys such as
            // v2/manifest.json.
            if (Files.TryGetValue(context.Request.Url!.AbsolutePath.TrimStart('/'), out var file))
            {
                await context.Response.OutputStream.WriteAsync(file);
            }
            else
            {
                // A POST to an unknown path answers 204, so telemetry posts succeed; any other
                // unknown path gets 404.
                context.Response.StatusCode = context.Request.HttpMethod == "POST" ? 204 : 404;
            }

            context.Response.Close();
        }
    }
}
