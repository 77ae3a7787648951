/*
 * Describes a release split into a player part and a content part, and checks it against a file
 * inventory and compatibility inputs. FromArtifact builds an instance from a JSON descriptor,
 * rejects descriptors whose format, schema or accepted flag do not match, and takes the two
 * receipt hashes from a nested components object. A property missing from the JSON makes
 * GetProperty throw. Validate then checks every field and the inventory.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VelviRex.Patching;

/// <summary>Immutable, native-accepted split release descriptor.</summary>
public sealed class SplitReleaseInfo {
    public const string Product = "survivalproworld";
    public const string ArtifactFormat = "survivalproworld-split-release-v1";
    public const string ContentPath = "bundles/content.dat";

    /// <summary>
    /// FromArtifact never sets this, so its instances keep the default of 1, which Validate
    /// requires.
    /// </summary>
    public int Schema { get; set; } = 1;
    public int ContentApiVersion { get; set; }
    public string ProductId { get; set; } = "";
    public string Role { get; set; } = "";
    public string Platform { get; set; } = "";
    public string UnityVersion { get; set; } = "";
    public string PlayerReleaseId { get; set; } = "";
    public string ContentReleaseId { get; set; } = "";
    public string PlayerCompatibilityHash { get; set; } = "";
    public string ContentDatSha256 { get; set; } = "";
    public string PlayerReceiptSha256 { get; set; } = "";
    public string ContentReceiptSha256 { get; set; } = "";

    public void Validate(IEnumerable<ReleaseFile> files, int? networkVersion, string? sharedData) {
        Format.Require(Schema == 1 && ProductId == Product && Role == "client" && Platform == "StandaloneWindows64",
            "Unsupported split release product/role/platform/schema");
        // Accepts versions such as 2022.3.10f1: three numeric parts, one of the letters a, b, f or
        // p, then a number.
        Format.Require(Regex.IsMatch(UnityVersion, @"^[0-9]+\.[0-9]+\.[0-9]+[abfp][0-9]+$", RegexOptions.CultureInvariant),
            "Invalid split release Unity version");
        // Each identity must be 1 to 128 characters and must start with a letter or digit.
        foreach (var identity in new[] { PlayerReleaseId, ContentReleaseId })
            Format.Require(Regex.IsMatch(identity, "^[a-zA-Z0-9][a-zA-Z0-9._-]{0,127}$", RegexOptions.CultureInvariant),
                "Invalid component release identity");
        // The network version and shared data hash come from the caller; a null for either fails
        // validation.
        Format.Require(ContentApiVersion > 0 && networkVersion is > 0 && sharedData is not null && Format.IsHash(sharedData), "Invalid split release compatibility contract");
        foreach (var hash in new[] { PlayerCompatibilityHash, ContentDatSha256, PlayerReceiptSha256, ContentReceiptSha256 })
            Format.Require(Format.IsHash(hash), "Invalid split release integrity field");
        // Matching ignores case, but the single match must then have the exact casing, so an entry
        // such as Bundles/Content.dat, or a second entry differing only in case, fails.
        var content = files.Where(file => file.Path.Equals(ContentPath, StringComparison.OrdinalIgnoreCase)).ToArray();
        Format.Require(content.Length == 1 && content[0].Path == ContentPath && content[0].Sha256 == ContentDatSha256,
            "Split release content.dat hash/path does not match file inventory");
        Format.Require(!files.Any(file => IsPlainMetadata(file.Path)), "Split release must not distribute plaintext bundle metadata");
    }
    /// <summary>
    /// Both names are compared without regard to case.
    /// </summary>
    public static bool IsPlainMetadata(string path) => path.Equals("bundles/catalog.json", StringComparison.OrdinalIgnoreCase) ||
        path.Equals("bundles/manifest.txt", StringComparison.OrdinalIgnoreCase);
    internal static SplitReleaseInfo FromArtifact(JsonElement root) {
        Format.Require(root.GetProperty("format").GetString() == ArtifactFormat && root.GetProperty("schema").GetInt32() == 1, "Unsupported split artifact descriptor");
        // The property must be the JSON literal true; a string "true" or the number 1 is rejected.
        Format.Require(root.GetProperty("accepted").ValueKind == JsonValueKind.True, "Split composition has not passed its bound native acceptance");
        var c=root.GetProperty("components");
        return new(){ProductId=root.GetProperty("productId").GetString()!,Role=root.GetProperty("role").GetString()!,Platform=root.GetProperty("platform").GetString()!,
            UnityVersion=root.GetProperty("unityVersion").GetString()!,PlayerReleaseId=root.GetProperty("playerReleaseId").GetString()!,ContentReleaseId=root.GetProperty("contentReleaseId").GetString()!,
            ContentApiVersion=root.GetProperty("contentApiVersion").GetInt32(),PlayerCompatibilityHash=root.GetProperty("playerCompatibilityHash").GetString()!,ContentDatSha256=root.GetProperty("contentDatSha256").GetString()!,
            PlayerReceiptSha256=c.GetProperty("playerReceiptSha256").GetString()!,ContentReceiptSha256=c.GetProperty("contentReceiptSha256").GetString()!};
    }
}
