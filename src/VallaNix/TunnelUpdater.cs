/*
 * Checks a remote release description and, when it is newer than the installed executable's file
 * version, replaces the two payload files of a Windows service and its tray app, with rollback
 * driven by a journal file. CheckAsync takes an exclusive lock and downloads into a staging
 * folder. It verifies the SHA-256 and the zip contents, then asks the running service for an
 * "update-lease" over a named pipe before it backs up, stops, copies, restarts and waits for a
 * status reply carrying the new version. If any step after the journal is written fails,
 * RecoverAsync restores the backup. A journal left on disk makes the next CheckAsync recover
 * instead of update. RejectLinks screens every touched path for reparse points.
 */
using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;

namespace VallaNix;

public sealed class TunnelUpdater(ServiceControl services, ILogger<TunnelUpdater> logger)
{
    const string Service = "GarrobexTunnelAgent";
    const string ManifestUrl = "https://apk.tunnel-vendor.example/engine/v2/tunnel-update.json";
    /// <summary>
    /// Root holds the lock, journal, marker, backup, staging, owner.sid and installed-service.json
    /// files.
    /// </summary>
    static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GarrobexTunnel");
    static readonly string Install = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Garrobex Tunnel");
    readonly ServiceControl services = services;
    readonly ILogger<TunnelUpdater> logger = logger;
    /// <summary>
    /// Relative payload paths. The zip must contain exactly these, and backup, copy and restore
    /// iterate them. Files[0] is the executable whose file version counts as the local version.
    /// </summary>
    static readonly string[] Files = ["GarrobexTunnel.exe", "service/Garrobex.Tunnel.Agent.exe"];
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Shape of the remote JSON. It is also serialized as the journal content.
    /// </summary>
    public sealed record Release(string Version, int Protocol, string Url, string Sha256);

    [DllImport("kernel32.dll")]
    static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint processId);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr OpenSCManager(string? machine, string? database, uint access);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr OpenService(IntPtr manager, string name, uint access);
    [DllImport("advapi32.dll")]
    static extern bool QueryServiceStatusEx(IntPtr service, int level, out ServiceStatus status, int size, out int needed);
    [DllImport("advapi32.dll")]
    static extern bool CloseServiceHandle(IntPtr handle);

    /// <summary>
    /// Nine sequential uints filled by QueryServiceStatusEx. ServiceStopped reads State and
    /// ServicePid reads ProcessId.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct ServiceStatus
    {
        public uint Type, State, Accepted, Exit, SpecificExit, CheckPoint, WaitHint, ProcessId, Flags;
    }

    public async Task CheckAsync(CancellationToken token)
    {
        if (!OperatingSystem.IsWindows() || !File.Exists(Path.Combine(Root, "installed-service.json"))) return;
        // Links are checked before TryLock creates update.lock, so the lock file cannot be
        // redirected elsewhere.
        RejectLinks(Root);
        RejectLinks(Install);
        RejectLinks(Path.Combine(Root, "update.lock"));
        // The lock stays held until the method returns. A null result means another run holds it,
        // so this run does nothing.
        using var exclusive = TryLock();
        if (exclusive is null) return;
        var journal = Path.Combine(Root, "update-pending.json");
        var backup = Path.Combine(Root, "UpdateBackup");
        var staging = Path.Combine(Root, "UpdateStage");
        // A journal means an earlier apply never finished, so recovery runs instead of a new
        // update, even when recovery only defers.
        if (File.Exists(journal)) { await RecoverAsync(backup, journal, token); return; }
        var apply = Path.Combine(Install, ".update-in-progress");
        var maintenance = Path.Combine(Root, "maintenance.flag");
        // The success path deletes the journal before the markers, so markers without a journal
        // mean the update was committed but cleanup was interrupted. Finishing that cleanup here
        // also restarts the tray.
        if (File.Exists(apply) && File.ReadAllText(apply) == "Garrobex Updater")
        {
            File.Delete(apply);
            if (File.Exists(maintenance) && File.ReadAllText(maintenance) == "Garrobex Updater") File.Delete(maintenance);
            await StartTrayAsync(token);
        }
        // With redirects off, the download cannot leave the host checked below. Transfers are
        // capped at 5 minutes and 512 MiB.
        using var handler = new HttpClientHandler { AllowAutoRedirect = false };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(5), MaxResponseContentBufferSize = 512L * 1024 * 1024 };
        var release = await http.GetFromJsonAsync<Release>(ManifestUrl, token);
        // A null body, any Protocol other than 3, or an unparsable version ends the check quietly.
        if (release is null || release.Protocol != 3 || !Version.TryParse(release.Version, out var remote)) return;
        var current = FileVersionInfo.GetVersionInfo(Path.Combine(Install, Files[0])).FileVersion;
        if (!Version.TryParse(current, out var local) || remote <= local) return;
        var source = new Uri(release.Url, UriKind.Absolute);
        // The package URL must be https on the same host and path prefix as the manifest, with no
        // user info, and the hash must be 64 characters long. A violation throws rather than
        // returning.
        if (source.Scheme != "https" || source.Host != "apk.tunnel-vendor.example" ||
            !source.AbsolutePath.StartsWith("/engine/v2/", StringComparison.Ordinal) ||
            source.UserInfo.Length != 0 || release.Sha256.Length != 64) throw new IOException("Manifest Tunnel invalido.");
        Directory.CreateDirectory(staging);
        RejectLinks(staging);
        var package = Path.Combine(staging, "package.zip");
        using (var response = await http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, token))
        {
            response.EnsureSuccessStatusCode();
            await using var input = await response.Content.ReadAsStreamAsync(token);
            await using var output = new FileStream(package, FileMode.Create, FileAccess.Write, FileShare.None);
            var buffer = new byte[81920];
            long total = 0;
            // Counts streamed bytes and aborts past 512 MiB regardless of any declared length.
            for (int read; (read = await input.ReadAsync(buffer, token)) > 0;)
            {
                total += read;
                if (total > 512L * 1024 * 1024) throw new IOException("Pacote muito grande.");
                await output.WriteAsync(buffer.AsMemory(0, read), token);
            }
        }
        // Hashing runs after the output stream above is closed. The comparison ignores case
        // because ToHexString emits uppercase.
        await using (var stream = File.OpenRead(package))
        {
            var digest = await SHA256.HashDataAsync(stream, token);
            if (!Convert.ToHexString(digest).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("SHA256 Tunnel divergente.");
        }
        // Extraction happens before the lease is requested, so the service stays in maintenance
        // only for the swap.
        ExtractPayload(package, staging);
        // The open pipe is the lease and is kept until the method ends. Null means nothing has
        // been changed yet and the update is postponed.
        using var lease = await ConnectAsync("update-lease", token);
        if (lease is null) { logger.LogInformation("Tunnel: update adiado, conexoes em andamento ou agente sem suporte a manutencao."); return; }
        Directory.CreateDirectory(backup);
        RejectLinks(backup);
        // The backup is taken before the journal exists, so an existing journal implies a complete
        // backup.
        foreach (var name in Files) Copy(Install, backup, name);
        // The journal and markers are written through to disk before the service stops, so a crash
        // during the swap still leaves recovery its trigger.
        WriteDurable(journal, JsonSerializer.Serialize(release, Json));
        WriteDurable(Path.Combine(Root, "maintenance.flag"), "Garrobex Updater");
        WriteDurable(Path.Combine(Install, ".update-in-progress"), "Garrobex Updater");
        try
        {
            await services.StopAsync(Service, token);
            await CloseUiAsync(token);
            foreach (var name in Files) Copy(staging, Install, name);
            await services.StartAsync(Service, token);
            await WaitHealthyAsync(release.Version, token);
            File.Delete(journal);
            File.Delete(Path.Combine(Root, "maintenance.flag"));
            File.Delete(Path.Combine(Install, ".update-in-progress"));
            await StartTrayAsync(token);
            logger.LogInformation("Tunnel atualizado para {Version}; identidades e autorizacoes preservadas.", release.Version);
        }
        catch when (File.Exists(journal))
        {
            // The lease is released before RecoverAsync, which asks for its own lease or proceeds
            // if the service is stopped. CancellationToken.None keeps a cancelled caller from
            // aborting the rollback, and the original exception is rethrown afterwards.
            lease.Dispose();
            await RecoverAsync(backup, journal, CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Rejects the zip unless it has exactly Files.Length entries, with case-insensitively distinct
    /// names, each equal (ordinal) to one of Files and at most 400 MiB uncompressed. Example: an
    /// extra readme.txt fails the count check. Because names must match Files exactly, no entry can
    /// point outside staging.
    /// </summary>
    public static void ExtractPayload(string package, string staging)
    {
        using var archive = ZipFile.OpenRead(package);
        if (archive.Entries.Count != Files.Length || archive.Entries.Select(e => e.FullName).Distinct(StringComparer.OrdinalIgnoreCase).Count() != Files.Length ||
            archive.Entries.Any(e => !Files.Contains(e.FullName, StringComparer.Ordinal) || e.Length > 400L * 1024 * 1024))
            throw new IOException("Conteudo inesperado no update Tunnel.");
        foreach (var entry in archive.Entries)
        {
            var target = Path.Combine(staging, entry.FullName);
            RejectLinks(target);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, true);
        }
    }
    /// <summary>
    /// FileShare.None makes a second opener get IOException, which becomes null. The lock file
    /// itself is left in place.
    /// </summary>
    static FileStream? TryLock()
    {
        try { return new(Path.Combine(Root, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { return null; }
    }
    /// <summary>
    /// Proceeds only if the service grants a lease or is already stopped. Otherwise it logs and
    /// keeps the journal, so a later CheckAsync retries.
    /// </summary>
    async Task RecoverAsync(string backup, string journal, CancellationToken token)
    {
        using var lease = await ConnectAsync("update-lease", token);
        if (!ServiceStopped() && lease is null) { logger.LogWarning("Tunnel: recuperacao aguardando manutencao segura."); return; }
        await services.StopAsync(Service, token);
        await CloseUiAsync(token);
        RestorePayload(backup, Install);
        await services.StartAsync(Service, token);
        // The expected version is read from the restored executable, so health means the old
        // version is answering.
        var expected = FileVersionInfo.GetVersionInfo(Path.Combine(Install, Files[0])).FileVersion;
        await WaitHealthyAsync(expected, token);
        File.Delete(journal);
        File.Delete(Path.Combine(Root, "maintenance.flag"));
        File.Delete(Path.Combine(Install, ".update-in-progress"));
        await StartTrayAsync(token);
    }

    public static void RestorePayload(string backup, string install)
    {
        // Todos os arquivos são validados e somente então restaurados.
        foreach (var name in Files)
        {
            var source = Path.Combine(backup, name);
            RejectLinks(source);
            RejectLinks(Path.Combine(install, name));
            if (!File.Exists(source)) throw new IOException("Backup Tunnel incompleto. Recuperacao automatica suspensa.");
        }
        // A failed check above throws before any copy, so the journal survives and each later
        // CheckAsync retries recovery.
        foreach (var name in Files) Copy(backup, install, name);
    }
    /// <summary>
    /// Creates the parent folder, which the nested service/ path needs, and overwrites the target.
    /// </summary>
    static void Copy(string sourceRoot, string targetRoot, string relative)
    {
        var source = Path.Combine(sourceRoot, relative);
        var target = Path.Combine(targetRoot, relative);
        RejectLinks(source);
        RejectLinks(target);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(source, target, true);
    }
    static void RejectLinks(string path)
    {
        for (string? cursor = Path.GetFullPath(path); !string.IsNullOrEmpty(cursor); cursor = Path.GetDirectoryName(cursor))
            if ((File.Exists(cursor) || Directory.Exists(cursor)) && (File.GetAttributes(cursor) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Caminho vinculado recusado.");
    }
    /// <summary>
    /// FileMode.Create truncates. WriteThrough plus Flush(true) push the bytes to disk before the
    /// next step.
    /// </summary>
    static void WriteDurable(string path, string value)
    {
        RejectLinks(path);
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough);
        using var writer = new StreamWriter(stream);
        writer.Write(value);
        writer.Flush();
        stream.Flush(true);
    }
    static async Task CloseUiAsync(CancellationToken token)
    {
        // Mata apenas a instância deste sistema e aguarda a saída real antes de alterar qualquer
        // executável. Nunca matar por nome isoladamente; o caminho evita fechar uma cópia de teste
        // sem causar corrida entre encerramento e substituição de arquivos.
        foreach (var process in Process.GetProcessesByName("GarrobexTunnel"))
            using (process)
            if (string.Equals(process.MainModule?.FileName, Path.Combine(Install, Files[0]), StringComparison.OrdinalIgnoreCase))
            {
                process.Kill();
                await process.WaitForExitAsync(token);
            }
    }
    /// <summary>
    /// Runs the scheduled task named after the SID stored in owner.sid. It waits for schtasks.exe
    /// to exit, not for the tray, and throws if owner.sid is missing.
    /// </summary>
    static async Task StartTrayAsync(CancellationToken token)
    {
        var owner = File.ReadAllText(Path.Combine(Root, "owner.sid")).Trim();
        using var process = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "schtasks.exe"))
        {
            UseShellExecute = false, CreateNoWindow = true,
            ArgumentList = { "/Run", "/TN", "GarrobexTunnel-Tray-" + owner }
        });
        if (process is not null) await process.WaitForExitAsync(token);
    }
    /// <summary>
    /// Polls the status command every 500 ms for up to 30 s, requiring the reported version to
    /// match. Failed attempts are swallowed, and cancellation of the caller's token propagates. On
    /// timeout it throws IOException, which in CheckAsync triggers rollback.
    /// </summary>
    static async Task WaitHealthyAsync(string? version, CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(30));
        while (!deadline.IsCancellationRequested)
        {
            try
            {
                using var connection = await ConnectAsync("status", deadline.Token, version);
                if (connection is not null) return;
            }
            catch (IOException) { }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
            await Task.Delay(500, token);
        }
        throw new IOException("Novo servico nao confirmou saude.");
    }
    static async Task<NamedPipeClientStream?> ConnectAsync(string command, CancellationToken token, string? version = null)
    {
        var pipe = new NamedPipeClientStream(".", "GarrobexTunnel.Control.v1", PipeDirection.InOut, PipeOptions.Asynchronous, System.Security.Principal.TokenImpersonationLevel.Impersonation);
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(TimeSpan.FromSeconds(5));
            await pipe.ConnectAsync(3000, deadline.Token);
            // The pipe server's process id must be nonzero and equal the service's id, so another
            // process that owns the same pipe name is refused. ServicePid returning 0 on failure
            // also fails this check.
            if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var serverPid) || serverPid == 0 || serverPid != ServicePid()) throw new IOException("Canal nao pertence ao servico.");
            var body = JsonSerializer.SerializeToUtf8Bytes(new { command });
            var size = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(size, body.Length);
            await pipe.WriteAsync(size, deadline.Token);
            await pipe.WriteAsync(body, deadline.Token);
            await pipe.FlushAsync(deadline.Token);
            await pipe.ReadExactlyAsync(size, deadline.Token);
            var length = BinaryPrimitives.ReadInt32LittleEndian(size);
            // The length is validated before the response buffer is allocated.
            if (length is < 1 or > 64 * 1024) throw new IOException("Resposta invalida.");
            var response = new byte[length];
            await pipe.ReadExactlyAsync(response, deadline.Token);
            using var document = JsonDocument.Parse(response);
            bool success = document.RootElement.GetProperty("success").GetBoolean();
            if (version is not null)
                success &= document.RootElement.TryGetProperty("version", out var actual) &&
                           Version.TryParse(actual.GetString(), out var installed) && Version.TryParse(version, out var expected) &&
                           installed.Major == expected.Major && installed.Minor == expected.Minor && installed.Build == expected.Build &&
                           Math.Max(0, installed.Revision) == Math.Max(0, expected.Revision);
            if (success) return pipe;
        }
        catch (Exception exception) when (exception is IOException or TimeoutException or OperationCanceledException or JsonException)
        {
            // Rethrows only when the caller's token was cancelled. The internal 5 s timeout and
            // protocol errors yield null instead.
            if (token.IsCancellationRequested) { pipe.Dispose(); throw; }
        }
        pipe.Dispose();
        return null;
    }
    /// <summary>
    /// Returns false when the service manager or service cannot be opened or the query fails, so
    /// recovery then needs a lease.
    /// </summary>
    static bool ServiceStopped()
    {
        var manager = OpenSCManager(null, null, 1);
        if (manager == IntPtr.Zero) return false;
        try
        {
            var service = OpenService(manager, Service, 4);
            if (service == IntPtr.Zero) return false;
            try { return QueryServiceStatusEx(service, 0, out var status, Marshal.SizeOf<ServiceStatus>(), out _) && status.State == 1; }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(manager); }
    }
    /// <summary>
    /// Returns 0 on any failure to open or query the service.
    /// </summary>
    static uint ServicePid()
    {
        var manager = OpenSCManager(null, null, 1);
        if (manager == IntPtr.Zero) return 0;
        try
        {
            var service = OpenService(manager, Service, 4);
            if (service == IntPtr.Zero) return 0;
            try { return QueryServiceStatusEx(service, 0, out var status, Marshal.SizeOf<ServiceStatus>(), out _) ? status.ProcessId : 0; }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(manager); }
    }
}
