/*
 * Command-line entry point that picks build, analyze, trust, install or verify from the first
 * argument and reads named options through Arguments. Results go to standard output as JSON
 * through report, while any exception prints only its message to standard error and yields exit
 * code 1.
 */
using System.Globalization; using System.Security.Cryptography;
namespace VelviRex.Patching;
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        try
        {
            Format.Require(args.Length>0,"Expected a command: build, analyze, trust, install or verify");
            var a=new Arguments(args); Action<object> report=x=>Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(x,Format.Json));
            switch(args[0])
            {
                // Numbers are parsed with the invariant culture; algorithm defaults to
                // Chunker.Algorithm and minimum pack utilization to 0.5. The private key is
                // disposed once Build returns.
                case "build": { using var key=Key(a.Required("key")); Builder.Build(new BuildOptions(a.Required("source"),a.Required("output"),a.Required("game-id"),a.Required("release-id"),int.Parse(a.Required("game-version"),CultureInfo.InvariantCulture),a.Required("executable"),a.Optional("algorithm")??Chunker.Algorithm,a.Optional("artifact-manifest"),a.Optional("base-manifest"),a.Optional("base-trust") is {} trust?Trust(trust):null,double.Parse(a.Optional("min-pack-utilization")??"0.5",CultureInfo.InvariantCulture)),key,report); return 0; }
                case "analyze": report(Analysis.Compare(a.Required("baseline"),a.Required("target"),a.Optional("algorithm")??Chunker.Algorithm,report)); return 0;
                // Writes a trust store holding one entry, named by SignedRelease.KeyName, with
                // only the public key in PEM form.
                case "trust": { using var key=Key(a.Required("key")); var store=new TrustStore(); store.Keys.Add(SignedRelease.KeyName(key),key.ExportSubjectPublicKeyInfoPem()); File.WriteAllBytes(a.Required("output"),Format.Bytes(store)); return 0; }
                case "install": case "verify":
                    // Verify runs the same path as install with the verify flag set; a true result
                    // gives exit code 0, false gives 1. bool.Parse accepts only "true" or "false",
                    // ignoring case.
                    return await ReleaseManager.InstallAsync(new InstallOptions(a.Required("manifest"),a.Required("game"),a.Required("state"),a.Required("game-id"),Trust(a.Required("trust")),args[0]=="verify",a.Number("download-limit"),a.Optional("manifest-sha256"),a.Optional("expected-release"),a.Optional("expected-executable"),bool.Parse(a.Optional("check-installed")??"false"),bool.Parse(a.Optional("trust-installed")??"false")),report)?0:1;
                default: throw new ArgumentException("Unknown command: "+args[0]);
            }
        }
        catch(Exception e){ Console.Error.WriteLine(e.Message); return 1; }
    }
    /// <summary>
    /// The caller owns the returned key and must dispose it.
    /// </summary>
    static RSA Key(string path){ var key=RSA.Create(); key.ImportFromPem(File.ReadAllText(path)); return key; }
    static TrustStore Trust(string path)=>Format.Read<TrustStore>(File.ReadAllBytes(path));
}
