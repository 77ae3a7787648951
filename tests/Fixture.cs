/*
 * Shared test helpers. A single 3072-bit RSA key is created once and written as a PKCS#8 PEM file,
 * and a fresh trust store built for that key comes back on each access. Folder gives a new
 * temporary directory on every call, and Game fills one with the given files. Run swaps
 * Console.Out to capture what the program prints, and Build wraps Run with the standard build
 * arguments.
 */
using System.Security.Cryptography;
using System.Text.Json;
[assembly: CollectionBehavior(DisableTestParallelization = true)]
namespace VelviRex.Patching.Tests;
static class Fixture
{
    public static readonly RSA Key = RSA.Create(3072);
    public static readonly string KeyPath = KeyFile(Key);
    /// <summary>
    /// The store is keyed by SignedRelease.KeyName and holds the public key as SPKI PEM.
    /// </summary>
    public static TrustStore Trust => new() { Keys = { [SignedRelease.KeyName(Key)] = Key.ExportSubjectPublicKeyInfoPem() } };
    public static string Folder() => Directory.CreateTempSubdirectory("velvirex-").FullName;
    public static byte[] Random(int size) => RandomNumberGenerator.GetBytes(size);
    public static string Game(params (string Path, byte[] Data)[] files)
    {
        var root = Folder();
        foreach (var (path, data) in files) { var full = Path.Combine(root, path); Directory.CreateDirectory(Path.GetDirectoryName(full)!); File.WriteAllBytes(full, data); }
        return root;
    }
    public static string KeyFile(RSA key) { var path = Path.Combine(Folder(), "signing.pem"); File.WriteAllText(path, key.ExportPkcs8PrivateKeyPem()); return path; }
    /// <summary>
    /// The output is a path under a new temp folder that is not created here, so the builder's
    /// check for an existing output passes. The game ID "demo", executable and fixed chunker match
    /// what Build passes on the command line.
    /// </summary>
    public static BuildOptions Options(string source, string releaseId, int version = 1) => new(source, Path.Combine(Folder(), releaseId), "demo", releaseId, version, "Game.exe", Chunker.FixedAlgorithm);
    public static ReleaseManifest Read(string release) => Format.Read<SignedRelease>(File.ReadAllBytes(Path.Combine(release, "release.json"))).Verify(Trust);
    public static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value, Format.Json);

    /// <summary>Runs the program as its command line does and returns its exit code and the JSON lines it printed.</summary>
    public static async Task<(int Code, List<JsonElement> Reports)> Run(params string[] args)
    {
        var output = new StringWriter(); var previous = Console.Out; Console.SetOut(output);
        // Each non-empty printed line is parsed as its own JSON document. The finally block
        // restores the console even when Main throws.
        try { var code = await Program.Main(args); return (code, output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(x => JsonDocument.Parse(x).RootElement).ToList()); }
        finally { Console.SetOut(previous); }
    }
    public static async Task<(string Output, List<JsonElement> Reports)> Build(string game, string releaseId, int version, params string[] extra)
    {
        var output = Path.Combine(Folder(), releaseId);
        // Any extra arguments go after the standard build arguments.
        var (code, reports) = await Run(["build", "--source", game, "--output", output, "--game-id", "demo", "--release-id", releaseId, "--game-version", version.ToString(), "--executable", "Game.exe", "--key", KeyPath, "--algorithm", Chunker.FixedAlgorithm, .. extra]);
        Assert.Equal(0, code);
        return (output, reports);
    }
}
