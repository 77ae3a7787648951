/*
 * Tests build a release, publish it into a site folder and run the install, verify and check
 * modes, either through the command line or through ReleaseManager.InstallAsync. After each run
 * the game folder is compared byte for byte with the source. A loopback HTTP host that serves
 * Range requests covers remote downloads and the download limit. Updates are built with
 * --base-manifest set to the published r1 manifest, and the state folder keeps the installed
 * release receipt between runs.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
namespace VelviRex.Patching.Tests;
public class InstallTests
{
    /// <summary>Publishes a release into one site folder as a publisher does: its packs into the shared packs/, its manifest as ID.json.</summary>
    static string Publish(string site, string release, string releaseId)
    {
        Directory.CreateDirectory(Path.Combine(site, "packs"));
        // Overwrite is allowed because several releases publish into one shared packs folder.
        foreach (var pack in Directory.GetFiles(Path.Combine(release, "packs"))) File.Copy(pack, Path.Combine(site, "packs", Path.GetFileName(pack)), true);
        // The manifest is copied without overwrite and named after the release ID.
        var manifest = Path.Combine(site, releaseId + ".json"); File.Copy(Path.Combine(release, "release.json"), manifest); return manifest;
    }
    static async Task<(string Site, string Manifest, string Source)> Release()
    {
        // old.txt lets an update that deletes it check that dropped files are removed.
        var game = Fixture.Game(("Game.exe", Fixture.Random(100)), ("Data/level.bin", Fixture.Random(4 * 65536)), ("old.txt", [1]));
        var site = Fixture.Folder();
        return (site, Publish(site, (await Fixture.Build(game, "r1", 1)).Output, "r1"), game);
    }
    /// <summary>
    /// A new trust file is written from Fixture.Trust on each call, and any extra arguments are
    /// appended.
    /// </summary>
    static string[] Install(string manifest, string game, string state, params string[] extra) => ["install", "--manifest", manifest, "--game", game, "--state", state, "--game-id", "demo", "--trust", TrustFile(Fixture.Trust), .. extra];
    static string TrustFile(TrustStore trust) { var path = Path.Combine(Fixture.Folder(), "trust.json"); File.WriteAllBytes(path, Format.Bytes(trust)); return path; }
    /// <summary>
    /// Only files present in source are compared, so files the installer adds, such as version.dat,
    /// are not checked here.
    /// </summary>
    static void AssertSameFiles(string source, string game) =>
        Assert.All(Directory.GetFiles(source, "*", SearchOption.AllDirectories), file => Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(game, Path.GetRelativePath(source, file)))));

    [Fact]
    public async Task InstallFillsEmptyGameFromLocalRelease()
    {
        var (_, manifest, source) = await Release(); string game = Fixture.Folder(), state = Fixture.Folder();
        var (code, reports) = await Fixture.Run(Install(manifest, game, state));
        Assert.Equal(0, code);
        AssertSameFiles(source, game);
        // version.dat holds the game version followed by a newline.
        Assert.Equal("1\n", File.ReadAllText(Path.Combine(game, "version.dat")));
        // The state folder keeps an exact copy of the installed manifest bytes.
        Assert.Equal(File.ReadAllBytes(manifest), File.ReadAllBytes(Path.Combine(state, "installed-release.json")));
        Assert.Equal("installed", reports[^1].GetProperty("operation").GetString());
    }

    /// <summary>A loopback host that serves a folder and honours Range requests.</summary>
    sealed class RangeHost : IDisposable
    {
        readonly HttpListener listener = new();
        public readonly string Url;
        public RangeHost(string root)
        {
            // Port 0 lets the OS pick a free port. The probe is stopped so that the HttpListener
            // can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/"; probe.Stop();
            listener.Prefixes.Add(Url); listener.Start();
            // A background loop serves each request in turn for the lifetime of the host.
            _ = Task.Run(async () => { while (true) Serve(root, await listener.GetContextAsync()); });
        }
        static void Serve(string root, HttpListenerContext context)
        {
            // The URL path is mapped to a file under root.
            var bytes = File.ReadAllBytes(Path.Combine(root, context.Request.Url!.AbsolutePath.TrimStart('/')));
            if (context.Request.Headers["Range"] is { } range)
            {
                // Both bounds are parsed and the end is inclusive. For example, "bytes=0-99"
                // returns 100 bytes with the header "bytes 0-99/length", which is why the slice
                // ends at bounds[1] + 1.
                var bounds = range["bytes=".Length..].Split('-').Select(int.Parse).ToArray();
                context.Response.StatusCode = 206; context.Response.Headers["Content-Range"] = $"bytes {bounds[0]}-{bounds[1]}/{bytes.Length}";
                bytes = bytes[bounds[0]..(bounds[1] + 1)];
            }
            context.Response.ContentLength64 = bytes.Length; context.Response.OutputStream.Write(bytes); context.Response.Close();
        }
        public void Dispose() => listener.Close();
    }

    [Fact]
    public async Task InstallDownloadsRangesOverHttpAtTheDownloadLimit()
    {
        var (site, manifest, source) = await Release(); string game = Fixture.Folder(), state = Fixture.Folder();
        using var host = new RangeHost(site);
        var time = Stopwatch.StartNew();
        // The assertion below divides by 512 × 1024, so the limit is in KiB per second.
        var (code, reports) = await Fixture.Run(Install(host.Url + Path.GetFileName(manifest), game, state, "--download-limit", "512"));
        Assert.Equal(0, code);
        AssertSameFiles(source, game);
        // The first report flags the source as remote because the manifest is given as a URL.
        Assert.True(reports[0].GetProperty("remote").GetBoolean());
        // Elapsed time must be at least 80% of downloadedBytes / (512 × 1024) seconds. For
        // example, 262144 bytes gives 0.5 s, so at least 0.4 s.
        Assert.True(time.Elapsed.TotalSeconds >= reports[^1].GetProperty("downloadedBytes").GetInt64() / (512 * 1024.0) * 0.8, "downloads were not paced");
    }

    [Fact]
    public async Task UpdateReusesInstalledChunksAndRemovesDroppedFiles()
    {
        var (site, r1, source) = await Release(); string game = Fixture.Folder(), state = Fixture.Folder();
        Assert.Equal(0, (await Fixture.Run(Install(r1, game, state))).Code);
        // Offset 70000 falls in the second 65536-byte block of level.bin.
        var level = File.ReadAllBytes(Path.Combine(source, "Data/level.bin")); level[70000] ^= 1;
        File.WriteAllBytes(Path.Combine(source, "Data/level.bin"), level); File.Delete(Path.Combine(source, "old.txt"));
        var r2 = Publish(site, (await Fixture.Build(source, "r2", 2, "--base-manifest", r1)).Output, "r2");
        var (code, reports) = await Fixture.Run(Install(r2, game, state));
        Assert.Equal(0, code);
        AssertSameFiles(source, game);
        Assert.False(File.Exists(Path.Combine(game, "old.txt")));
        var installed = reports[^1];
        // Game.exe is the one file kept unchanged: level.bin and version.dat change and old.txt is
        // removed. Three quarters of level.bin, 3 × 65536 bytes, come from the installed copy.
        Assert.Equal((1, 3 * 65536), (installed.GetProperty("keptFiles").GetInt32(), installed.GetProperty("localChunkBytes").GetInt64()));
        // Only the changed part of level.bin needs downloading, between one and two 65536-byte
        // blocks.
        Assert.InRange(installed.GetProperty("downloadedBytes").GetInt64(), 65536, 2 * 65536);
    }

    [Fact]
    public async Task TrustInstalledKeepsListedFileWithoutHashingIt()
    {
        var (site, r1, source) = await Release(); string game = Fixture.Folder(), state = Fixture.Folder();
        await Fixture.Run(Install(r1, game, state));
        var r2 = Publish(site, (await Fixture.Build(source, "r2", 2, "--base-manifest", r1)).Output, "r2");
        // Zeroing Game.exe makes the file differ from the manifest while keeping its listed size.
        File.WriteAllBytes(Path.Combine(game, "Game.exe"), new byte[100]);
        Assert.Equal(0, (await Fixture.Run(Install(r2, game, state, "--trust-installed", "true"))).Code);
        // With --trust-installed the listed file is kept without being hashed, so the zeroed bytes
        // survive.
        Assert.Equal(new byte[100], File.ReadAllBytes(Path.Combine(game, "Game.exe")));
        // A normal install hashes files again and restores Game.exe.
        Assert.Equal(0, (await Fixture.Run(Install(r2, game, state))).Code);
        AssertSameFiles(source, game);
    }

    [Fact]
    public async Task VerifyListsChangedFileAndChangesNothing()
    {
        var (_, manifest, _) = await Release(); string game = Fixture.Folder(), state = Fixture.Folder();
        await Fixture.Run(Install(manifest, game, state));
        File.WriteAllBytes(Path.Combine(game, "Game.exe"), [1]);
        // The install arguments are reused with the command switched to verify.
        var arguments = Install(manifest, game, state); arguments[0] = "verify";
        var (code, reports) = await Fixture.Run(arguments);
        Assert.Equal(1, code);
        Assert.Equal("Game.exe", reports.Single(x => x.GetProperty("operation").GetString() == "differs").GetProperty("path").GetString());
        // Verify reports the difference with exit code 1 but leaves the changed file as it is.
        Assert.Equal([1], File.ReadAllBytes(Path.Combine(game, "Game.exe")));
    }

    [Fact]
    public async Task CheckInstalledAcceptsSavedReceiptWithoutManifestAndRefusesAnotherRelease()
    {
        var (_, manifest, _) = await Release(); string game = Fixture.Folder(), state = Fixture.Folder();
        await Fixture.Run(Install(manifest, game, state));
        // This manifest path never exists, so the check must rely on the receipt saved in state
        // and the given manifest hash.
        var missing = Path.Combine(Fixture.Folder(), "gone.json");
        var check = (string release) => Install(missing, game, state, "--check-installed", "true", "--expected-release", release, "--manifest-sha256", Format.HashFile(manifest), "--expected-executable", "Game.exe");
        var (code, reports) = await Fixture.Run(check("r1"));
        Assert.Equal((0, "installedReleaseChecked"), (code, reports.Single().GetProperty("operation").GetString()));
        // Expecting a release ID other than the installed r1 fails with exit code 1.
        Assert.Equal(1, (await Fixture.Run(check("r2"))).Code);
    }

    [Fact]
    public async Task InstallRefusesUntrustedSignerWrongManifestHashAndCorruptPack()
    {
        var (site, manifest, _) = await Release(); string game = Fixture.Folder(), state = Fixture.Folder();
        var options = new InstallOptions(manifest, game, state, "demo", Fixture.Trust);
        using var other = RSA.Create(3072);
        // This store trusts only another key, so the release signer is unknown.
        var untrusted = options with { Trust = new() { Keys = { [SignedRelease.KeyName(other)] = other.ExportSubjectPublicKeyInfoPem() } } };
        Assert.StartsWith("Untrusted release signer", (await Assert.ThrowsAsync<InvalidDataException>(() => ReleaseManager.InstallAsync(untrusted))).Message);
        Assert.Equal("Manifest SHA-256 mismatch", (await Assert.ThrowsAsync<InvalidDataException>(() => ReleaseManager.InstallAsync(options with { ManifestSha256 = Format.Hash([1]) }))).Message);
        // An r1 build has exactly one pack. Flipping its middle byte makes its content fail its
        // recorded hash.
        var pack = Directory.GetFiles(Path.Combine(site, "packs")).Single(); var bytes = File.ReadAllBytes(pack); bytes[bytes.Length / 2] ^= 0xFF; File.WriteAllBytes(pack, bytes);
        await Assert.ThrowsAsync<InvalidDataException>(() => ReleaseManager.InstallAsync(options));
        // A failed install must leave level.bin unwritten.
        Assert.False(File.Exists(Path.Combine(game, "Data/level.bin")));
    }
}
