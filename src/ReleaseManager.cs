/*
 * Checks a signed release manifest and installs the release into a game folder. A manifest lists
 * files, and each file is built from chunks keyed by their SHA-256. Each chunk sits at a byte
 * range inside a pack blob. SignedRelease keeps the exact serialized manifest bytes with an
 * RSA-PSS signature, and those bytes are checked against a TrustStore before they are parsed.
 * InstallAsync rebuilds each file that differs by reusing chunks from the file already on disk or
 * downloading and gunzipping them, then moves the result into place. InstalledReleaseCheck stores
 * a receipt and a marker in the state folder so later runs can skip the work or know which files
 * the last release owned.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace VelviRex.Patching;

/// <summary>
/// Comes from the signed payload, so none of its values should be acted on until Validate passes.
/// Verify calls Validate after the signature check.
/// </summary>
public sealed class ReleaseManifest
{
    public int Protocol { get; set; } = Format.Protocol;
    public int RequiredPatcherVersion { get; set; } = Format.PatcherVersion;
    public int MinimumLauncherVersion { get; set; } = 4;
    public string GameId { get; set; } = "";
    public string ReleaseId { get; set; } = "";
    public int GameVersion { get; set; }
    public string? SourceCommit { get; set; }
    public string Executable { get; set; } = "";
    public string Chunking { get; set; } = Chunker.Algorithm;
    public List<ReleaseFile> Files { get; set; } = new();
    public Dictionary<string, ReleaseChunk> Chunks { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, ReleasePack> Packs { get; set; } = new(StringComparer.Ordinal);
    public int? NetworkCompatibilityVersion { get; set; }
    public string? SharedDataFingerprint { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SplitReleaseInfo? SplitRelease { get; set; }

    public void Validate()
    {
        // Protocol must match exactly. RequiredPatcherVersion can be any positive value up to this
        // patcher's own version.
        Format.Require(Protocol == Format.Protocol && RequiredPatcherVersion > 0 && RequiredPatcherVersion <= Format.PatcherVersion, "Unsupported patch protocol/helper version");
        Format.Require(MinimumLauncherVersion >= 4 && GameVersion > 0, "Invalid version requirements");
        // Each identity must start with a letter or digit. GameId is at most 80 characters and
        // ReleaseId at most 120, and only ReleaseId may contain dots.
        Format.Require(Regex.IsMatch(GameId, "^[a-zA-Z0-9][a-zA-Z0-9_-]{0,79}$") && Regex.IsMatch(ReleaseId, "^[a-zA-Z0-9][a-zA-Z0-9._-]{0,119}$"), "Invalid game/release identity");
        Format.Require(Chunking is Chunker.Algorithm or Chunker.FixedAlgorithm, "Unknown chunking algorithm");
        Paths.ValidateRelative(Executable);
        Format.Require(Executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase), "Expected game executable");
        Format.Require(Files.Count > 0 && Files.Count <= 100000 && Chunks.Count <= 1000000 && Packs.Count <= 100000, "Release limits exceeded");
        // Both sets ignore case, so "Data/a.pak" and "data/A.pak" are rejected as duplicates.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in Files)
        {
            Paths.ValidateRelative(file.Path);
            Format.Require(!Paths.IsPlayerFile(file.Path) && paths.Add(file.Path), "Duplicate or player-owned path: " + file.Path);
            Format.Require(Format.IsHash(file.Sha256) && file.Size is >= 0 and <= 9007199254740991L, "Invalid file integrity data");
            // Chunk sizes are summed in checked arithmetic, so an overflow throws instead of
            // wrapping. Chunks of 4 and 6 bytes need Size 10, and an empty chunk list fits only a
            // zero-length file.
            long total = 0;
            foreach (string id in file.Chunks)
            {
                Format.Require(Chunks.ContainsKey(id), "Unknown file chunk");
                total = checked(total + Chunks[id].Size);
            }
            Format.Require(total == file.Size, "File chunk lengths do not match");
            // Collects every ancestor folder, so "a/b/c.txt" adds "a/b" and then "a". The loop
            // ends when GetDirectoryName gives an empty string or null, and backslashes are turned
            // into slashes so both sets compare alike.
            for (var parent = file.Path; !string.IsNullOrEmpty(parent = Path.GetDirectoryName(parent)?.Replace('\\', '/')!);) directories.Add(parent);
        }
        // A path that is both a file and an ancestor folder of another file cannot exist on disk.
        // version.dat must be listed because InstalledReleaseCheck.TryUse compares it.
        Format.Require(!paths.Overlaps(directories) && paths.Contains(Executable) && paths.Contains("version.dat"), "Conflicting paths or missing executable/version marker");
        foreach (var pack in Packs)
        {
            Paths.ValidateRelative(pack.Key);
            // The pack key must be built from the pack's own hash, so a name cannot point at
            // different content.
            Format.Require(pack.Key == "packs/" + pack.Value.Sha256 + ".bin" && Format.IsHash(pack.Value.Sha256) && pack.Value.Size is > 0 and <= Format.MaxPackBytes, "Invalid pack");
        }
        foreach (var kv in Chunks)
        {
            var c = kv.Value;
            // A chunk's key is its hash, which the installer compares with the decompressed bytes.
            // The compressed size may go up to 4 KiB over the largest chunk size, which leaves
            // room for compression overhead.
            Format.Require(Format.IsHash(kv.Key) && c.Size is > 0 and <= Chunker.MaxSize && c.CompressedSize is > 0 and <= Chunker.MaxSize + 4 * 1024, "Invalid chunk");
            // Comparing the offset with pack size minus compressed size keeps the range inside the
            // pack without an addition that could overflow. With a 100-byte pack and a 30-byte
            // chunk, the offset can be at most 70.
            Format.Require(Packs.TryGetValue(c.Pack, out var pack) && c.Offset >= 0 && c.Offset <= pack.Size - c.CompressedSize, "Invalid chunk range");
        }
        // When NetworkCompatibilityVersion is null, the comparison with 0 is false, so a
        // fingerprint without a version fails.
        if (SharedDataFingerprint is not null) Format.Require(Format.IsHash(SharedDataFingerprint) && NetworkCompatibilityVersion > 0, "Invalid network compatibility record");
        bool requireSplit = Files.Any(file => file.Path.Equals(SplitReleaseInfo.ContentPath, StringComparison.OrdinalIgnoreCase));
        // The split release record must be present exactly when the file list contains its content
        // path.
        Format.Require(requireSplit == (SplitRelease is not null), "Encrypted content requires its signed split release selection");
        SplitRelease?.Validate(Files, NetworkCompatibilityVersion, SharedDataFingerprint);
    }
}

/// <summary>
/// Path uses slashes and is relative to the game root. Chunks are listed in the order their bytes
/// are written.
/// </summary>
public sealed class ReleaseFile { public string Path { get; set; } = ""; public string Sha256 { get; set; } = ""; public long Size { get; set; } public List<string> Chunks { get; set; } = new(); }
/// <summary>
/// Offset and CompressedSize mark the gzip range inside the pack. Size is the length after
/// decompression.
/// </summary>
public sealed class ReleaseChunk { public string Pack { get; set; } = ""; public long Offset { get; set; } public int CompressedSize { get; set; } public int Size { get; set; } }
public sealed class ReleasePack { public string Sha256 { get; set; } = ""; public long Size { get; set; } }

/// <summary>
/// Payload holds the exact bytes that were signed, in base64. The signature is checked over those
/// bytes, not over a re-serialization of the manifest.
/// </summary>
public sealed class SignedRelease
{
    public int Schema { get; set; } = 1;
    public string KeyId { get; set; } = "";
    public string Payload { get; set; } = "";
    public string Signature { get; set; } = "";
    public static SignedRelease Sign(ReleaseManifest manifest, RSA key)
    {
        // The manifest is validated before it is serialized, so an invalid manifest is never
        // signed.
        manifest.Validate(); byte[] bytes = Format.Bytes(manifest);
        return new SignedRelease { KeyId = KeyName(key), Payload = Convert.ToBase64String(bytes), Signature = Convert.ToBase64String(key.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) };
    }
    public ReleaseManifest Verify(TrustStore trust)
    {
        // The payload length is capped before base64 decoding, which bounds the memory that
        // decoding can use.
        Format.Require(trust.Keys.TryGetValue(KeyId, out string? pem) && Schema == 1 && Payload.Length <= 44739242, "Untrusted release signer/schema");
        using RSA key = RSA.Create(); key.ImportFromPem(pem);
        // Recomputing the name from the imported key rejects a store entry whose PEM was filed
        // under the wrong id.
        Format.Require(key.KeySize >= 3072 && KeyName(key) == KeyId, "Invalid trusted key");
        byte[] data = Convert.FromBase64String(Payload);
        Format.Require(key.VerifyData(data, Convert.FromBase64String(Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pss), "Release signature mismatch");
        // The payload is parsed only after the signature matches, then checked again with this
        // side's Validate.
        var manifest = Format.Read<ReleaseManifest>(data); manifest.Validate(); return manifest;
    }
    /// <summary>
    /// The id is the first 24 characters of the hash of the DER public key, so it depends only on
    /// the public half.
    /// </summary>
    public static string KeyName(RSA key) => Format.Hash(key.ExportSubjectPublicKeyInfo())[..24];
}
public sealed class TrustStore { public Dictionary<string, string> Keys { get; set; } = new(StringComparer.Ordinal); }

/// <summary>
/// Keeps two files in the state folder. installed-release.json is the re-serialized envelope of the
/// last finished install. checked-installation.json is a small marker that ties that receipt's hash
/// to the game root and the release identity.
/// </summary>
internal static class InstalledReleaseCheck
{
    private const string FileName = "checked-installation.json";

    /// <summary>
    /// Removes only the marker and leaves the receipt. Without the marker, both TryUse and
    /// TryBaseline decline.
    /// </summary>
    public static void Invalidate(string state)
    {
        string path = Paths.Under(state, FileName);
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// Returns true only when the marker matches every expected value and the receipt hash matches.
    /// The receipt must also verify again, and the executable size and the version.dat hash must
    /// match the manifest. Any parse, crypto or IO failure gives false, so the caller falls back to
    /// a full install.
    /// </summary>
    public static bool TryUse(InstallOptions options, string game, string state)
    {
        string marker = Paths.Under(state, FileName), receipt = Paths.Under(state, "installed-release.json");
        if (!File.Exists(marker) || !File.Exists(receipt)) return false;
        try
        {
            // Size caps on both files are checked before either one is read into memory.
            if (new FileInfo(marker).Length > 8192 || new FileInfo(receipt).Length > Format.MaxManifestBytes)
                return false;
            var cache = Format.Read<CheckedInstallation>(File.ReadAllBytes(marker));
            // When options.ManifestSha256 is null, it never equals the stored hash, so a caller
            // that pins no manifest hash never takes this shortcut.
            if (cache.Schema != 1 || cache.GameId != options.GameId || cache.ReleaseId != options.ExpectedRelease ||
                cache.ManifestSha256 != options.ManifestSha256 || cache.Executable != options.ExpectedExecutable ||
                !string.Equals(cache.GameRoot, game, StringComparison.OrdinalIgnoreCase)) return false;
            byte[] receiptBytes = File.ReadAllBytes(receipt);
            if (Format.Hash(receiptBytes) != cache.InstalledReceiptSha256) return false;
            var manifest = Format.Read<SignedRelease>(receiptBytes).Verify(options.Trust);
            if (manifest.GameId != options.GameId || manifest.ReleaseId != options.ExpectedRelease ||
                manifest.Executable != options.ExpectedExecutable) return false;
            string executablePath = Paths.Under(game, manifest.Executable);
            // Single throws when no file matches. The catch below turns that into false.
            ReleaseFile executable = manifest.Files.Single(file => file.Path == manifest.Executable);
            if (!File.Exists(executablePath) || new FileInfo(executablePath).Length != executable.Size) return false;
            ReleaseFile identity = manifest.Files.Single(file => file.Path == "version.dat");
            string identityPath = Paths.Under(game, identity.Path);
            // version.dat is the only file hashed here, and it is capped at 64 bytes. The
            // executable is checked only by its size.
            return identity.Size <= 64 && File.Exists(identityPath) && new FileInfo(identityPath).Length == identity.Size && Format.HashFile(identityPath) == identity.Sha256;
        }
        catch (Exception exception) when (exception is IOException or JsonException or CryptographicException or ArgumentException or InvalidOperationException or FormatException or NullReferenceException) { return false; }
    }

    /// <summary>
    /// Checks the same receipt and marker as TryUse but not an expected release. It returns the
    /// previously installed manifest, or null, for use as the baseline of the next install.
    /// </summary>
    public static ReleaseManifest? TryBaseline(TrustStore trust, string gameId, string game, string state)
    {
        string marker = Paths.Under(state, FileName), receipt = Paths.Under(state, "installed-release.json");
        if (!File.Exists(marker) || !File.Exists(receipt)) return null;
        try
        {
            if (new FileInfo(marker).Length > 8192 || new FileInfo(receipt).Length > Format.MaxManifestBytes) return null;
            var cache = Format.Read<CheckedInstallation>(File.ReadAllBytes(marker));
            if (cache.Schema != 1 || cache.GameId != gameId ||
                !string.Equals(cache.GameRoot, game, StringComparison.OrdinalIgnoreCase)) return null;
            byte[] receiptBytes = File.ReadAllBytes(receipt);
            if (Format.Hash(receiptBytes) != cache.InstalledReceiptSha256) return null;
            var manifest = Format.Read<SignedRelease>(receiptBytes).Verify(trust);
            // The verified receipt must agree with the release and executable recorded in the
            // marker.
            return manifest.GameId == gameId && manifest.ReleaseId == cache.ReleaseId && manifest.Executable == cache.Executable ? manifest : null;
        }
        catch (Exception exception) when (exception is IOException or JsonException or CryptographicException or ArgumentException or InvalidOperationException or FormatException or NullReferenceException) { return null; }
    }

    /// <summary>
    /// Writes the receipt first and the marker second, because the marker holds the receipt's hash.
    /// ManifestSha256 is the hash of the downloaded envelope bytes, the same value callers pass in
    /// InstallOptions.
    /// </summary>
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

/// <summary>
/// A DownloadLimitKBps of 0 or less means no throttle. TrustInstalled lets files recorded in the
/// previous receipt skip hashing.
/// </summary>
public sealed record InstallOptions(string ManifestLocation, string GameRoot, string StateRoot, string GameId, TrustStore Trust, bool VerifyOnly = false, int DownloadLimitKBps = 0, string? ManifestSha256 = null, string? ExpectedRelease = null, string? ExpectedExecutable = null, bool CheckInstalledRelease = false, bool TrustInstalled = false);

public static class ReleaseManager
{
    /// <summary>
    /// Returns true when the release is installed or confirmed, and false only in verify-only mode
    /// when some files differ. Any integrity failure throws.
    /// </summary>
    public static async Task<bool> InstallAsync(InstallOptions options, Action<object>? report = null, CancellationToken token = default)
    {
        // Full paths keep the GameRoot stored in the marker comparable between runs.
        string game = Path.GetFullPath(options.GameRoot), state = Path.GetFullPath(options.StateRoot);
        Paths.NoLinks(game); Paths.NoLinks(state);
        if (options.CheckInstalledRelease && InstalledReleaseCheck.TryUse(options, game, state))
        {
            report?.Invoke(new { operation = "installedReleaseChecked", releaseId = options.ExpectedRelease, game });
            return true;
        }
        using var source = new ReleaseSource(options.ManifestLocation);
        // The limit is read through a lambda on each call, not copied once.
        if (options.DownloadLimitKBps > 0) source.Throttle = new TransferThrottle(() => options.DownloadLimitKBps).Account;
        byte[] envelopeBytes = await source.Manifest(token);
        // The optional pin covers the raw envelope bytes before any of them are parsed.
        Format.Require(options.ManifestSha256 is null || Format.Hash(envelopeBytes) == options.ManifestSha256, "Manifest SHA-256 mismatch");
        var envelope = Format.Read<SignedRelease>(envelopeBytes);
        var manifest = envelope.Verify(options.Trust);
        Format.Require(manifest.GameId == options.GameId && (options.ExpectedRelease is null || manifest.ReleaseId == options.ExpectedRelease) &&
            (options.ExpectedExecutable is null || manifest.Executable == options.ExpectedExecutable), "Release does not match the expected game, release or executable");
        report?.Invoke(new { operation = "manifest", releaseId = manifest.ReleaseId, files = manifest.Files.Count, remote = source.IsRemote });
        // Verify-only mode reports each file that differs but never writes to the game or state
        // folders.
        if (options.VerifyOnly)
        {
            int differing = 0;
            foreach (var file in manifest.Files.Where(file => !Matches(Paths.Under(game, file.Path), file)))
            {
                differing++;
                report?.Invoke(new { operation = "differs", path = file.Path, missing = !File.Exists(Paths.Under(game, file.Path)) });
            }
            report?.Invoke(new { operation = "verified", releaseId = manifest.ReleaseId, files = manifest.Files.Count, differing });
            return differing == 0;
        }
        // The baseline must be read before Invalidate deletes the marker that TryBaseline needs.
        var previous = InstalledReleaseCheck.TryBaseline(options.Trust, options.GameId, game, state);
        InstalledReleaseCheck.Invalidate(state);
        // With no baseline the dictionary is empty, so no file is trusted and none is removed.
        var installed = previous?.Files.ToDictionary(file => file.Path, StringComparer.Ordinal) ?? new();
        long downloaded = 0, local = 0; int kept = 0;
        foreach (var file in manifest.Files)
        {
            string path = Paths.Under(game, file.Path);
            // A trusted file is checked on disk only by size. Its content hash comes from the old
            // verified receipt.
            bool trusted = options.TrustInstalled && installed.TryGetValue(file.Path, out var old) && old.Sha256 == file.Sha256 && old.Size == file.Size && File.Exists(path) && new FileInfo(path).Length == file.Size;
            if (trusted || Matches(path, file)) { kept++; continue; }
            // Maps each chunk hash of the current file to its first offset. The manifest's
            // chunking algorithm is used so the boundaries can line up with the manifest's chunk
            // ids.
            var current = new Dictionary<string, long>(StringComparer.Ordinal);
            if (File.Exists(path))
                using (var stream = File.OpenRead(path))
                    foreach (var chunk in Chunker.Read(stream, manifest.Chunking, token)) current.TryAdd(Format.Hash(chunk.Bytes), chunk.Offset);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The temporary file sits in the same folder as the target, so the final move replaces
            // the target by renaming it.
            string temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                using (var output = new FileStream(temporary, FileMode.CreateNew))
                using (var existing = current.Count > 0 ? File.OpenRead(path) : null)
                    foreach (string id in file.Chunks)
                    {
                        var chunk = manifest.Chunks[id]; var bytes = new byte[chunk.Size];
                        if (existing is not null && current.TryGetValue(id, out long offset))
                        {
                            // A reused chunk is read from the old file at its recorded offset and
                            // counted as local bytes, not downloaded.
                            existing.Position = offset; existing.ReadExactly(bytes); local += chunk.Size;
                        }
                        else
                        {
                            byte[] packed = await source.Range(chunk.Pack, chunk.Offset, chunk.CompressedSize, manifest.Packs[chunk.Pack].Size, token);
                            downloaded += packed.Length;
                            using var gzip = new GZipStream(new MemoryStream(packed), CompressionMode.Decompress);
                            // ReadExactly throws when the data is short, and the extra ReadByte
                            // rejects any bytes beyond the declared size.
                            gzip.ReadExactly(bytes); Format.Require(gzip.ReadByte() < 0, "Chunk larger than its manifest size: " + id);
                        }
                        // Chunk bytes are checked against their id whether they were reused or
                        // downloaded.
                        Format.Require(Format.Hash(bytes) == id, "Chunk integrity mismatch: " + id);
                        output.Write(bytes);
                    }
                // The whole file is hashed before it replaces the target, so a failure leaves the
                // old file as it was.
                Format.Require(Format.HashFile(temporary) == file.Sha256, "File integrity mismatch: " + file.Path);
                File.Move(temporary, path, true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
            report?.Invoke(new { operation = "installFile", path = file.Path, bytes = file.Size });
        }
        // The set ignores case, so a file whose name changed only in case is not deleted below.
        var paths = manifest.Files.Select(file => file.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only files owned by the previous verified release are removed. Files the release never
        // listed are left alone.
        foreach (var file in installed.Values.Where(file => !paths.Contains(file.Path) && File.Exists(Paths.Under(game, file.Path))))
        {
            File.Delete(Paths.Under(game, file.Path));
            report?.Invoke(new { operation = "removeFile", path = file.Path });
        }
        // The marker is written back only after every file is in place, so an interrupted install
        // leaves no marker.
        InstalledReleaseCheck.Save(game, state, envelopeBytes, envelope, manifest);
        report?.Invoke(new { operation = "installed", releaseId = manifest.ReleaseId, baseReleaseId = previous?.ReleaseId, files = manifest.Files.Count, keptFiles = kept, downloadedBytes = downloaded, localChunkBytes = local, releasePackBytes = manifest.Packs.Values.Sum(pack => pack.Size) });
        return true;
    }

    /// <summary>
    /// The size check comes first and avoids hashing a file whose length is already wrong.
    /// </summary>
    private static bool Matches(string path, ReleaseFile file) => File.Exists(path) && new FileInfo(path).Length == file.Size && Format.HashFile(path) == file.Sha256;
}
