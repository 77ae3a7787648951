using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace VelviRex.Patching;

public sealed class ReleaseManifest
{
    public int Protocol { get; set; } = 1;
    public int RequiredPatcherVersion { get; set; } = 1;
    public int MinimumLauncherVersion { get; set; } = 4;
    public string GameId { get; set; } = "";
    public string ReleaseId { get; set; } = "";
    public int GameVersion { get; set; }
    public string? SourceCommit { get; set; }
    public string Executable { get; set; } = "";
    public string Chunking { get; set; } = "gear-v1";
    public List<ReleaseFile> Files { get; set; } = new();
    public Dictionary<string, ReleaseChunk> Chunks { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, ReleasePack> Packs { get; set; } = new(StringComparer.Ordinal);
    public int? NetworkCompatibilityVersion { get; set; }
    public string? SharedDataFingerprint { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SplitReleaseInfo? SplitRelease { get; set; }

    public void Validate()
    {
        Format.Require(Protocol == 1 && RequiredPatcherVersion > 0 && RequiredPatcherVersion <= 1, "Unsupported patch protocol/helper version");
        Format.Require(MinimumLauncherVersion >= 4 && GameVersion > 0, "Invalid version requirements");
        Format.Require(Regex.IsMatch(GameId, "^[a-zA-Z0-9][a-zA-Z0-9_-]{0,79}$") && Regex.IsMatch(ReleaseId, "^[a-zA-Z0-9][a-zA-Z0-9._-]{0,119}$"), "Invalid game/release identity");
        Format.Require(Chunking is "gear-v1" or "fixed64-v1", "Unknown chunking algorithm");
        Paths.ValidateRelative(Executable);
        Format.Require(Executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase), "Expected game executable");
        int fileCount = Files.Count;
        Format.Require(fileCount > 0 && fileCount <= 100000 && Chunks.Count <= 1000000 && Packs.Count <= 100000, "Release limits exceeded");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in Files)
        {
            Paths.ValidateRelative(file.Path);
            Format.Require(!Paths.IsPlayerFile(file.Path) && paths.Add(file.Path), "Duplicate or player-owned path: " + file.Path);
            Format.Require(Format.IsHash(file.Sha256) && file.Size is >= 0 and <= 9007199254740991L, "Invalid file integrity data");
            long total = 0;
            foreach (string id in file.Chunks)
            {
                Format.Require(Chunks.ContainsKey(id), "Unknown file chunk");
                total = checked(total + Chunks[id].Size);
            }
            Format.Require(total == file.Size, "File chunk lengths do not match");
            for (var parent = file.Path; !string.IsNullOrEmpty(parent = Path.GetDirectoryName(parent)?.Replace('\\', '/')!);) directories.Add(parent);
        }
        Format.Require(!paths.Overlaps(directories) && paths.Contains(Executable) && paths.Contains("version.dat"), "Conflicting paths or missing executable/version marker");
        foreach (var pack in Packs)
        {
            Paths.ValidateRelative(pack.Key);
            Format.Require(pack.Key == "packs/" + pack.Value.Sha256 + ".bin" && Format.IsHash(pack.Value.Sha256) && pack.Value.Size is > 0 and <= 67108864, "Invalid pack");
        }
        foreach (var kv in Chunks)
        {
            var c = kv.Value;
            Format.Require(Format.IsHash(kv.Key) && c.Size is > 0 and <= 524288 && c.CompressedSize is > 0 and <= 524288 + 4 * 1024, "Invalid chunk");
            Format.Require(Packs.TryGetValue(c.Pack, out var pack) && c.Offset >= 0 && c.Offset <= pack.Size - c.CompressedSize, "Invalid chunk range");
        }
        if (SharedDataFingerprint is not null) Format.Require(Format.IsHash(SharedDataFingerprint) && NetworkCompatibilityVersion > 0, "Invalid network compatibility record");
        bool requireSplit = Files.Any(file => file.Path.Equals("bundles/content.dat", StringComparison.OrdinalIgnoreCase));
        Format.Require(requireSplit == (SplitRelease is not null), "Encrypted content requires its signed split release selection");
        SplitRelease?.Validate(Files, NetworkCompatibilityVersion, SharedDataFingerprint);
    }
}

public sealed class ReleaseFile { public string Path { get; set; } = ""; public string Sha256 { get; set; } = ""; public long Size { get; set; } public List<string> Chunks { get; set; } = new(); }
public sealed class ReleaseChunk { public string Pack { get; set; } = ""; public long Offset { get; set; } public int CompressedSize { get; set; } public int Size { get; set; } }
public sealed class ReleasePack { public string Sha256 { get; set; } = ""; public long Size { get; set; } }

public sealed class SignedRelease
{
    public int Schema { get; set; } = 1;
    public string KeyId { get; set; } = "";
    public string Payload { get; set; } = "";
    public string Signature { get; set; } = "";
    public static SignedRelease Sign(ReleaseManifest manifest, RSA key)
    {
        manifest.Validate(); byte[] bytes = Format.Bytes(manifest);
        return new SignedRelease { KeyId = KeyName(key), Payload = Convert.ToBase64String(bytes), Signature = Convert.ToBase64String(key.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) };
    }
    public ReleaseManifest Verify(TrustStore trust)
    {
        Format.Require(trust.Keys.TryGetValue(KeyId, out string? pem) && Schema == 1 && Payload.Length <= 44739242, "Untrusted release signer/schema");
        using RSA key = RSA.Create(); key.ImportFromPem(pem.AsSpan());
        Format.Require(key.KeySize >= 3072 && KeyName(key) == KeyId, "Invalid trusted key");
        byte[] data = Convert.FromBase64String(Payload);
        Format.Require(key.VerifyData(data, Convert.FromBase64String(Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pss), "Release signature mismatch");
        var manifest = Format.Read<ReleaseManifest>(data); manifest.Validate(); return manifest;
    }
    public static string KeyName(RSA key) => Format.Hash(key.ExportSubjectPublicKeyInfo())[..24];
}
public sealed class TrustStore { public Dictionary<string, string> Keys { get; set; } = new(StringComparer.Ordinal); }

internal static class InstalledReleaseCheck
{
    private const string FileName = "checked-installation.json";

    public static void Invalidate(string state)
    {
        string path = Paths.Under(state, FileName);
        if (File.Exists(path)) File.Delete(path);
    }

    public static bool TryUse(InstallOptions options, string game, string state)
    {
        string marker = Paths.Under(state, FileName), receipt = Paths.Under(state, "installed-release.json");
        if (!File.Exists(marker) || !File.Exists(receipt)) return false;
        try
        {
            if (new FileInfo(marker).Length > 8192 || new FileInfo(receipt).Length > 33554432)
                return false;
            var cache = Format.Read<CheckedInstallation>(File.ReadAllBytes(marker));
            if (cache.Schema != 1 || cache.GameId != options.GameId || cache.ReleaseId != options.ExpectedRelease ||
                cache.ManifestSha256 != options.ManifestSha256 || cache.Executable != options.ExpectedExecutable ||
                !string.Equals(cache.GameRoot, game, StringComparison.OrdinalIgnoreCase)) return false;
            byte[] receiptBytes = File.ReadAllBytes(receipt);
            if (Format.Hash(receiptBytes) != cache.InstalledReceiptSha256) return false;
            var manifest = Format.Read<SignedRelease>(receiptBytes).Verify(options.Trust);
            if (manifest.GameId != options.GameId || manifest.ReleaseId != options.ExpectedRelease ||
                manifest.Executable != options.ExpectedExecutable) return false;
            string executablePath = Paths.Under(game, manifest.Executable);
            ReleaseFile executable = manifest.Files.Single(file => file.Path == manifest.Executable);
            if (!File.Exists(executablePath) || new FileInfo(executablePath).Length != executable.Size) return false;
            ReleaseFile identity = manifest.Files.Single(file => file.Path == "version.dat");
            string identityPath = Paths.Under(game, identity.Path);
            return identity.Size <= 64 && File.Exists(identityPath) && new FileInfo(identityPath).Length == identity.Size && Format.HashFile(identityPath) == identity.Sha256;
        }
        catch (Exception exception) when (exception is IOException or JsonException or CryptographicException or ArgumentException or InvalidOperationException or FormatException or NullReferenceException) { return false; }
    }

    public static ReleaseManifest? TryBaseline(TrustStore trust, string gameId, string game, string state)
    {
        string marker = Paths.Under(state, FileName), receipt = Paths.Under(state, "installed-release.json");
        if (!File.Exists(marker) || !File.Exists(receipt)) return null;
        try
        {
            if (new FileInfo(marker).Length > 8192 || new FileInfo(receipt).Length > 33554432) return null;
            var cache = Format.Read<CheckedInstallation>(File.ReadAllBytes(marker));
            if (cache.Schema != 1 || cache.GameId != gameId ||
                !string.Equals(cache.GameRoot, game, StringComparison.OrdinalIgnoreCase)) return null;
            byte[] receiptBytes = File.ReadAllBytes(receipt);
            if (Format.Hash(receiptBytes) != cache.InstalledReceiptSha256) return null;
            var manifest = Format.Read<SignedRelease>(receiptBytes).Verify(trust);
            return manifest.GameId == gameId && manifest.ReleaseId == cache.ReleaseId && manifest.Executable == cache.Executable ? manifest : null;
        }
        catch (Exception exception) when (exception is IOException or JsonException or CryptographicException or ArgumentException or InvalidOperationException or FormatException or NullReferenceException) { return null; }
    }

    public static void Save(string game, string state, byte[] envelopeBytes, SignedRelease envelope, ReleaseManifest manifest)
    {
        byte[] receipt = Format.Bytes(envelope);
        Format.AtomicWrite(Paths.Under(state, "installed-release.json"), receipt);
        var cache = new CheckedInstallation
        {
            GameRoot = game,
            GameId = manifest.GameId,
            ReleaseId = manifest.ReleaseId,
            Executable = manifest.Executable,
            ManifestSha256 = Format.Hash(envelopeBytes),
            InstalledReceiptSha256 = Format.Hash(receipt)
        };
        Format.AtomicWrite(Paths.Under(state, FileName), Format.Bytes(cache));
    }

    private sealed class CheckedInstallation
    {
        public int Schema { get; set; } = 1;
        public string GameRoot { get; set; } = "";
        public string GameId { get; set; } = "";
        public string ReleaseId { get; set; } = "";
        public string Executable { get; set; } = "";
        public string ManifestSha256 { get; set; } = "";
        public string InstalledReceiptSha256 { get; set; } = "";
    }
}

public sealed record InstallOptions(string ManifestLocation, string GameRoot, string StateRoot, string GameId, TrustStore Trust, bool VerifyOnly = false, int DownloadLimitKBps = 0, string? ManifestSha256 = null, string? ExpectedRelease = null, string? ExpectedExecutable = null, bool CheckInstalledRelease = false, bool TrustInstalled = false);
