/*
 * Tests drive the release builder in two ways: through the command line via Fixture.Build and
 * Fixture.Run, which parse the printed JSON report lines, and directly through Builder.Build. Each
 * build is then read back from release.json through Fixture.Read, which verifies the signature
 * against the fixture key. The tests cover the manifest file list and hashes, pack hashes, delta
 * reuse of base packs, metadata taken from an artifact manifest, the analyze command, trust store
 * output, tamper detection and the builder's refusals. Every test works in fresh temporary
 * folders, so only the shared key in Fixture carries between tests.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
namespace VelviRex.Patching.Tests;
public class BuildTests
{
    [Fact]
    public async Task BuildWritesSignedChunkedRelease()
    {
        // Random content keeps the two files from sharing any data.
        var game = Fixture.Game(("Game.exe", Fixture.Random(100)), ("Data/level.bin", Fixture.Random(200_000)));
        var (output, reports) = await Fixture.Build(game, "r1", 1);
        var manifest = Fixture.Read(output);
        // version.dat is not in the source folder, so the build adds it. The expected list is in
        // sorted order, which puts Data/level.bin before Game.exe.
        Assert.Equal(["Data/level.bin", "Game.exe", "version.dat"], manifest.Files.Select(x => x.Path));
        // Because of that order, Files[0] is level.bin, and its recorded hash must equal the hash
        // of the source file.
        Assert.Equal(Format.HashFile(Path.Combine(game, "Data/level.bin")), manifest.Files[0].Sha256);
        // Each pack key is a path relative to the output folder, and its recorded hash must match
        // the file actually written there.
        Assert.All(manifest.Packs, pack => Assert.Equal(pack.Value.Sha256, Format.HashFile(Path.Combine(output, pack.Key))));
        // The last report line is the build summary.
        Assert.Equal("built", reports[^1].GetProperty("operation").GetString());
    }

    [Fact]
    public async Task DeltaBuildReferencesBasePacks()
    {
        var level = Fixture.Random(4 * 65536);
        var game = Fixture.Game(("Game.exe", Fixture.Random(100)), ("Data/level.bin", level));
        var (r1, _) = await Fixture.Build(game, "r1", 1);
        // XOR with 1 flips the lowest bit of the final byte, so only the end of the file changes
        // between r1 and r2.
        level[^1] ^= 1; File.WriteAllBytes(Path.Combine(game, "Data/level.bin"), level);
        var (r2, reports) = await Fixture.Build(game, "r2", 2, "--base-manifest", Path.Combine(r1, "release.json"));
        // The packReuse report counts base packs that the new manifest references instead of
        // rewriting.
        Assert.Equal(1, reports.Single(x => x.GetProperty("operation").GetString() == "packReuse").GetProperty("reused").GetInt32());
        var packs = Fixture.Read(r2).Packs.Keys;
        // The r2 manifest lists two packs: one still stored in r1's folder and one newly written
        // into r2's. The two Assert.Single checks require exactly one of each.
        Assert.Equal(2, packs.Count);
        Assert.Single(packs, pack => File.Exists(Path.Combine(r1, pack)));
        Assert.Single(packs, pack => File.Exists(Path.Combine(r2, pack)));
    }

    /// <summary>
    /// Writes an artifact manifest on top of the given root fields and returns its path in a fresh
    /// folder. It lists every file under game as "Client/"-prefixed path, size and SHA-256. The
    /// list is taken when this is called, so later edits to the game folder make it stale.
    /// </summary>
    static string Artifact(string game, JsonObject root)
    {
        root["files"] = new JsonArray(Directory.GetFiles(game, "*", SearchOption.AllDirectories).Select(p => (JsonNode)new JsonObject { ["path"] = "Client/" + Path.GetRelativePath(game, p), ["bytes"] = new FileInfo(p).Length, ["sha256"] = Format.HashFile(p) }).ToArray());
        var path = Path.Combine(Fixture.Folder(), "artifact.json"); File.WriteAllText(path, root.ToJsonString()); return path;
    }

    [Fact]
    public async Task BuildTakesSplitReleaseFromArtifact()
    {
        // One hash value fills every compatibility and receipt field. Only contentDatSha256 must
        // be the real hash of content.dat.
        var content = Fixture.Random(1000); var hash = Format.Hash([1]);
        var game = Fixture.Game(("Game.exe", Fixture.Random(100)), ("bundles/content.dat", content));
        var artifact = Artifact(game, new JsonObject
        {
            ["format"] = SplitReleaseInfo.ArtifactFormat, ["schema"] = 1, ["accepted"] = true, ["productId"] = SplitReleaseInfo.Product, ["role"] = "client",
            ["platform"] = "StandaloneWindows64", ["unityVersion"] = "6000.0.23f1", ["playerReleaseId"] = "player-1", ["contentReleaseId"] = "content-1", ["contentApiVersion"] = 1,
            ["playerCompatibilityHash"] = hash, ["contentDatSha256"] = Format.Hash(content), ["components"] = new JsonObject { ["playerReceiptSha256"] = hash, ["contentReceiptSha256"] = hash },
            ["networkCompatibilityVersion"] = 7, ["sharedDataFingerprint"] = hash, ["sourceCommit"] = "abc123",
        });
        // The content release ID, network version and source commit asserted below must travel
        // from the artifact into the signed manifest.
        var manifest = Fixture.Read((await Fixture.Build(game, "r1", 1, "--artifact-manifest", artifact)).Output);
        Assert.Equal("content-1", manifest.SplitRelease!.ContentReleaseId);
        Assert.Equal(7, manifest.NetworkCompatibilityVersion);
        Assert.Equal("abc123", manifest.SourceCommit);
    }

    [Fact]
    public void BuildCarriesCatalogAndRefusesFileThatDiffersFromArtifact()
    {
        var hash = Format.Hash([1]);
        // The catalog carries network compatibility version 5 and the fingerprint. The artifact
        // root passed below is empty, so the manifest can only take these values from this file.
        var game = Fixture.Game(("Game.exe", Fixture.Random(100)), ("bundles/catalog.json", System.Text.Encoding.UTF8.GetBytes($"{{\"schema\":2,\"role\":\"client\",\"networkCompatibilityVersion\":5,\"sharedDataFingerprint\":\"{hash}\"}}")));
        var artifact = Artifact(game, new JsonObject());
        // Verify returns the manifest only if the signature checks against the fixture trust
        // store.
        var manifest = Builder.Build(Fixture.Options(game, "r1") with { ArtifactManifest = artifact }, Fixture.Key).Verify(Fixture.Trust);
        Assert.Equal((5, hash), (manifest.NetworkCompatibilityVersion, manifest.SharedDataFingerprint));
        // Rewriting Game.exe after the artifact was written makes its recorded hash stale, so a
        // build into the new output r2 must fail.
        File.WriteAllBytes(Path.Combine(game, "Game.exe"), Fixture.Random(100));
        Assert.Contains("Artifact verification failed", Assert.Throws<InvalidDataException>(() => Builder.Build(Fixture.Options(game, "r2") with { ArtifactManifest = artifact }, Fixture.Key)).Message);
    }

    [Fact]
    public async Task AnalyzeMeasuresFolderAndZipBaselines()
    {
        // The baseline holds 3 × 65536 bytes. The target keeps that file and adds 65536 new bytes,
        // so it totals 4 × 65536.
        var level = Fixture.Random(3 * 65536);
        var baseline = Fixture.Game(("Data/level.bin", level));
        var zip = Path.Combine(Fixture.Folder(), "baseline.zip"); ZipFile.CreateFromDirectory(baseline, zip);
        var target = Fixture.Game(("Data/level.bin", level), ("Data/new.bin", Fixture.Random(65536)));
        // The same checks run once with the baseline as a folder and once as a zip of that folder.
        foreach (var source in new[] { baseline, zip })
        {
            var (code, reports) = await Fixture.Run("analyze", "--baseline", source, "--target", target, "--algorithm", Chunker.FixedAlgorithm);
            Assert.Equal(0, code);
            var result = reports[^1];
            Assert.Equal((3 * 65536, 4 * 65536), (result.GetProperty("redundantBytes").GetInt64(), result.GetProperty("targetBytes").GetInt64()));
            // The delta estimate must cover at least the 65536 new bytes and stay at most half of
            // the first-patch size.
            Assert.InRange(result.GetProperty("deltaBytesEstimate").GetInt64(), 65536, result.GetProperty("firstPatchBytes").GetInt64() / 2);
        }
    }

    [Fact]
    public async Task TrustStoreVerifiesReleasesOfItsKey()
    {
        var path = Path.Combine(Fixture.Folder(), "trust.json");
        // The trust command writes a store from the private key file.
        Assert.Equal(0, (await Fixture.Run("trust", "--key", Fixture.KeyPath, "--output", path)).Code);
        var signed = Builder.Build(Fixture.Options(Fixture.Game(("Game.exe", Fixture.Random(100))), "r1"), Fixture.Key);
        // A release signed with Fixture.Key must verify against that store.
        Assert.Equal("r1", signed.Verify(Format.Read<TrustStore>(File.ReadAllBytes(path))).ReleaseId);
        // Without --key, the trust command exits with code 1.
        Assert.Equal(1, (await Fixture.Run("trust", "--output", path)).Code);
    }

    [Fact]
    public void SignedManifestRefusesTampering()
    {
        var signed = Builder.Build(Fixture.Options(Fixture.Game(("Game.exe", Fixture.Random(100))), "r1"), Fixture.Key);
        var manifest = signed.Verify(Fixture.Trust); manifest.GameVersion = 9;
        // The manifest is re-encoded as the payload but the signature is left as it was, so
        // verification must fail with this exact message.
        signed.Payload = Convert.ToBase64String(Format.Bytes(manifest));
        Assert.Equal("Release signature mismatch", Assert.Throws<InvalidDataException>(() => signed.Verify(Fixture.Trust)).Message);
    }

    [Fact]
    public void BuilderRefusesPlayerFilesExistingOutputAndForeignBase()
    {
        // A save file, a player log and a DontShip folder each make the build fail when they sit
        // next to Game.exe.
        foreach (var file in new[] { "saves/slot1.sav", "Logs/Player.log", "Data/DontShip/a.txt" })
            Assert.StartsWith("Unexpected player/build-only file", Assert.Throws<InvalidDataException>(() => Builder.Build(Fixture.Options(Fixture.Game(("Game.exe", [1]), (file, [1])), "r1"), Fixture.Key)).Message);
        var game = Fixture.Game(("Game.exe", [1]));
        var r1 = Fixture.Options(game, "r1"); Builder.Build(r1, Fixture.Key);
        // Building the same options twice hits the r1 output folder created by the first build.
        Assert.StartsWith("Release output already exists", Assert.Throws<InvalidDataException>(() => Builder.Build(r1, Fixture.Key)).Message);
        // The base manifest was built for game "demo", while these options name "other".
        Assert.StartsWith("Base manifest belongs to a different game", Assert.Throws<InvalidDataException>(() => Builder.Build(Fixture.Options(game, "r2") with { GameId = "other", BaseManifest = Path.Combine(r1.Output, "release.json") }, Fixture.Key)).Message);
    }
}
