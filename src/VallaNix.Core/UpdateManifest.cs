/*
 * Models the JSON update manifest and selects what to install for one runtime id. Both selection
 * methods prefer an entry whose Runtime equals the requested id, compared case-insensitively, and
 * fall back to an entry whose Runtime is "any". ResolvedUri on packages and components is excluded
 * from JSON, so it is never read from or written to the manifest text.
 */
using System.Text.Json.Serialization;

namespace VallaNix;

public sealed class UpdateManifest
{
    public string Product { get; set; } = "GarrobexEngineV2";
    public string Version { get; set; } = string.Empty;
    public string? Notes { get; set; }
    public DateTimeOffset? PublishedAt { get; set; }

    public UpdatePackage[] Packages { get; set; } = [];
    public UpdateComponent[] Components { get; set; } = [];

    /// <summary>
    /// Returns the first exact runtime match, otherwise the first "any" package, otherwise null.
    /// Example: packages [win-x64, any] with runtimeId "WIN-X64" yields the first; with "linux-x64"
    /// it yields the second.
    /// </summary>
    public UpdatePackage? SelectPackage(string runtimeId)
    {
        if (Packages.Length == 0) return null;
        return Packages.FirstOrDefault(package => package.Runtime.Equals(runtimeId, StringComparison.OrdinalIgnoreCase)) ??
            Packages.FirstOrDefault(package => package.Runtime.Equals("any", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Keeps components whose product is listed in products, whose InstallOwner is "updater" and
    /// whose runtime is exact or "any", then keeps one per product: the first exact match, else the
    /// first "any". First cannot throw, because a group with no exact match holds only "any"
    /// entries. The stable OrderBy moves the product equal to Product's default value to the front
    /// and leaves the others in first-appearance order. An empty products list yields an empty
    /// array.
    /// </summary>
    public UpdateComponent[] SelectComponents(string runtimeId, params string[] products)
    {
        if (Components.Length == 0) return [];
        var allowedProducts = new HashSet<string>(products, StringComparer.OrdinalIgnoreCase);
        return Components
            .Where(component => allowedProducts.Contains(component.Product) &&
                component.InstallOwner.Equals("updater", StringComparison.OrdinalIgnoreCase) &&
                (component.Runtime.Equals(runtimeId, StringComparison.OrdinalIgnoreCase) ||
                 component.Runtime.Equals("any", StringComparison.OrdinalIgnoreCase)))
            .GroupBy(component => component.Product, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.FirstOrDefault(component => component.Runtime.Equals(runtimeId, StringComparison.OrdinalIgnoreCase)) ??
                group.First(component => component.Runtime.Equals("any", StringComparison.OrdinalIgnoreCase)))
            .OrderBy(component => component.Product.Equals("GarrobexEngineV2", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ToArray();
    }
}

public sealed class UpdatePackage
{
    public string Runtime { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    public long? SizeBytes { get; set; }

    [JsonIgnore]
    public Uri? ResolvedUri { get; set; }
}

public sealed class UpdateComponent
{
    public string Product { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string Runtime { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    public string InstallOwner { get; set; } = string.Empty;

    [JsonIgnore]
    public Uri? ResolvedUri { get; set; }
}
