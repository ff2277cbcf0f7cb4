/*
 * Builds a runtime identifier of the form "os-arch" from the running operating system and process
 * architecture, such as "win-x64" or "linux-arm64", and throws on any system other than Windows,
 * Linux or macOS.
 */
using System.Runtime.InteropServices;

namespace VallaNix;

public static class RuntimeId
{
    public static string Current()
    {
        var os = OperatingSystem.IsWindows()
            ? "win"
            : OperatingSystem.IsLinux()
                ? "linux"
                : OperatingSystem.IsMacOS()
                    ? "osx"
                    : throw new PlatformNotSupportedException("Sistema operacional nao suportado pelo updater.");

        // Architectures without a named case fall back to the lowercase enum name, so
        // Architecture.S390x becomes "s390x".
        var arch = RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X64 => "x64",
            Architecture.Arm64 => "arm64",
            Architecture.X86 => "x86",
            Architecture.Arm => "arm",
            _ => RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant()
        };

        return $"{os}-{arch}";
    }
}
