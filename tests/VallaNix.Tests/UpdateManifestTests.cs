/*
 * Checks how the update manifest picks one package and a set of components for a runtime
 * identifier, with case-insensitive matching and an exact runtime preferred over "any".
 */
namespace VallaNix.Tests;

public class UpdateManifestTests
{
    [Fact]
    public void SelectPackagePrefersTheExactRuntimeOverAny()
    {
        var manifest = new UpdateManifest { Packages = [new UpdatePackage { Runtime = "any" }, new UpdatePackage { Runtime = "LINUX-x64" }] };

        // The mixed-case entry still wins, so runtime matching ignores case. win-x64 has no exact
        // entry and falls back to "any".
        Assert.Equal("LINUX-x64", manifest.SelectPackage("linux-x64")!.Runtime);
        Assert.Equal("any", manifest.SelectPackage("win-x64")!.Runtime);
    }

    [Fact]
    public void SelectComponentsKeepsUpdaterOwnedAskedProductsExactRuntimeFirstAndEngineFirst()
    {
        var manifest = new UpdateManifest
        {
            Components =
            [
                new UpdateComponent { Product = "Core", Version = "any", Runtime = "any", InstallOwner = "updater" },
                new UpdateComponent { Product = "Core", Version = "exact", Runtime = "linux-x64", InstallOwner = "updater" },
                new UpdateComponent { Product = "GarrobexEngineV2", Version = "engine", Runtime = "any", InstallOwner = "Updater" },
                new UpdateComponent { Product = "Tray", Version = "installer", Runtime = "any", InstallOwner = "installer" },
                new UpdateComponent { Product = "Other", Version = "unasked", Runtime = "any", InstallOwner = "updater" },
                new UpdateComponent { Product = "Agent", Version = "wrong-runtime", Runtime = "win-x64", InstallOwner = "updater" }
            ]
        };

        var selected = manifest.SelectComponents("linux-x64", "core", "GarrobexEngineV2", "Tray", "Agent");

        // Tray is dropped because its owner is the installer, Other was not asked for, Agent
        // targets win-x64, and the "any" Core loses to the exact one. "Updater" and "core" match
        // despite their case, and the engine comes first.
        Assert.Equal(["engine", "exact"], selected.Select(component => component.Version));
    }
}
