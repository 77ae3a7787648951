/*
 * Builds a signed release from a source directory: it validates the file set, optionally checks it
 * against a signed base release and an external artifact descriptor, cuts each file into chunks,
 * and stores new chunks gzip-compressed in pack files named by their SHA-256. Build drives the
 * sequence, AddFile chunks and hashes one file, and PackWriter decides for each chunk between a
 * base pack reference and a new write. All three fill the one shared manifest, and
 * PackWriter.Finish must run before signing so every new chunk has its pack path.
 */
namespace VelviRex.Patching;
using System.IO.Compression; using System.Security.Cryptography;
public static class Builder
{
    public static SignedRelease Build(BuildOptions options, RSA signingKey, Action<object>? report = null)
    {
        var source = Path.GetFullPath(options.Source); var output = Path.GetFullPath(options.Output);
        // The output must not exist, so a release directory is never rewritten. A separator is
        // appended before the prefix test, so with source /r/src an output of /r/src2 passes and
        // /r/src/out fails.
        Paths.NoLinks(source); Paths.NoLinks(output); Format.Require(!Directory.Exists(output) && !File.Exists(output), "Release output already exists; use a new immutable release directory"); Format.Require(!output.StartsWith(source.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase), "Output must be outside source");
        var files = Paths.Files(source).ToDictionary(p => Path.GetRelativePath(source, p).Replace('\\','/'), StringComparer.Ordinal);
        // Names differing only in case, like Data.txt and data.txt, pass the ordinal dictionary
        // but fail here.
        Format.Require(files.Keys.Distinct(StringComparer.OrdinalIgnoreCase).Count() == files.Count, "Case-colliding source filenames");
        foreach (var path in files.Keys) { Paths.ValidateRelative(path); Format.Require(!Paths.IsPlayerFile(path) && !path.Contains("DontShip",StringComparison.OrdinalIgnoreCase) && !path.Contains("DoNotShip",StringComparison.OrdinalIgnoreCase), "Unexpected player/build-only file: " + path); }
        var manifest = new ReleaseManifest { GameId = options.GameId, ReleaseId = options.ReleaseId, GameVersion = options.GameVersion, Executable = options.Executable, Chunking = options.Algorithm };

        ReleaseManifest? baseline = null;
        if (options.BaseManifest is not null)
        {
            // Without a trust store, the base must be signed by the same key that signs this
            // release.
            var trust = options.BaseTrust ?? new TrustStore(); if (options.BaseTrust is null) trust.Keys.Add(SignedRelease.KeyName(signingKey), signingKey.ExportSubjectPublicKeyInfoPem());
            Paths.NoLinks(Path.GetFullPath(options.BaseManifest)); Format.Require(new FileInfo(options.BaseManifest).Length <= Format.MaxManifestBytes, "Base manifest too large"); baseline = Format.Read<SignedRelease>(File.ReadAllBytes(options.BaseManifest)).Verify(trust); Format.Require(baseline.GameId == options.GameId && baseline.Executable == options.Executable && baseline.Chunking == options.Algorithm, "Base manifest belongs to a different game, executable or chunking algorithm"); Format.Require(baseline.ReleaseId != options.ReleaseId, "Use a new release ID");
        }
        // VerifyArtifact may set SplitRelease and the compatibility values, so it runs before the
        // content.dat check.
        var artifactFiles = options.ArtifactManifest is null ? null : VerifyArtifact(options.ArtifactManifest, source, files, manifest);
        // content.dat must ship exactly when the descriptor declared a split release.
        Format.Require(files.Keys.Any(path => path.Equals(SplitReleaseInfo.ContentPath, StringComparison.OrdinalIgnoreCase)) == (manifest.SplitRelease is not null), "content.dat requires an external verified split artifact descriptor");
        if (manifest.SplitRelease is not null) manifest.SplitRelease.Validate(artifactFiles!.Select(pair => new ReleaseFile { Path = pair.Key, Size = pair.Value.Size, Sha256 = pair.Value.Sha256 }), manifest.NetworkCompatibilityVersion, manifest.SharedDataFingerprint);
        // Only catalog schema 1 or 2 with role client is published.
        if (files.TryGetValue("bundles/catalog.json", out var catalogPath)) { using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllBytes(catalogPath)); var catalog=document.RootElement; var schema=catalog.GetProperty("schema").GetInt32(); Format.Require(schema is 1 or 2,"New content catalogs must be sealed as content.dat before publication"); Format.Require(catalog.GetProperty("role").GetString()=="client","Only Client content may be published here"); if(catalog.TryGetProperty("networkCompatibilityVersion",out var compatibility))manifest.NetworkCompatibilityVersion=compatibility.GetInt32(); if(catalog.TryGetProperty("sharedDataFingerprint",out var shared))manifest.SharedDataFingerprint=shared.GetString(); }
        Directory.CreateDirectory(Path.Combine(output,"packs"));
        var utilization = options.MinPackUtilization; Format.Require(double.IsFinite(utilization) && utilization is >=0 and <=1, "Pack utilization threshold must be between 0 and 1");
        HashSet<string>? reusablePacks = null;
        // With a zero threshold or no base, reusablePacks stays null and PackWriter reuses chunks
        // from any base pack.
        if (baseline is not null && options.MinPackUtilization > 0)
        {
            var needed = new HashSet<string>(StringComparer.Ordinal);
            // Chunks every shipped file as the build will, so these ids match the ones AddFile
            // produces; version.dat is skipped because it is regenerated.
            foreach (var entry in files.Where(x=>!x.Key.Equals("version.dat",StringComparison.OrdinalIgnoreCase))) using (var stream = File.OpenRead(entry.Value)) foreach (var chunk in Chunker.Read(stream,manifest.Chunking)) needed.Add(Format.Hash(chunk.Bytes));
            needed.Add(Format.Hash(System.Text.Encoding.UTF8.GetBytes($"{options.GameVersion}\n")));
            // Live bytes per base pack are the compressed sizes of its chunks that are still
            // needed.
            var live = new Dictionary<string,long>(StringComparer.Ordinal); foreach (var entry in baseline.Chunks.Where(x=>needed.Contains(x.Key))) live[entry.Value.Pack]=live.GetValueOrDefault(entry.Value.Pack)+entry.Value.CompressedSize;
            // A pack is kept when its live bytes reach the threshold times its size: at 0.5, a
            // 1000-byte pack with 600 live bytes is reused and one with 400 is not, so its needed
            // chunks are rewritten into new packs.
            reusablePacks = baseline.Packs.Where(x=>live.GetValueOrDefault(x.Key)>= options.MinPackUtilization*x.Value.Size).Select(x=>x.Key).ToHashSet(StringComparer.Ordinal); report?.Invoke(new { operation="packReuse", requestedMinUtilization=options.MinPackUtilization, basePacks=baseline.Packs.Count,reused=reusablePacks.Count,republished=baseline.Packs.Count-reusablePacks.Count,replacedPackBytes=baseline.Packs.Where(x=>!reusablePacks.Contains(x.Key)).Sum(x=>x.Value.Size),republishedBytes=live.Where(x=>!reusablePacks.Contains(x.Key)).Sum(x=>x.Value) });
        }
        Directory.CreateDirectory(Path.Combine(output,"packs"));
        using var packs = new PackWriter(output,manifest,baseline,reusablePacks);
        // Ordinal path order keeps chunk order reproducible. With an artifact, the file just
        // appended is compared with its verified size and hash, which catches a source file that
        // changed after VerifyArtifact read it.
        foreach (var entry in files.Where(x=>!x.Key.Equals("version.dat",StringComparison.OrdinalIgnoreCase)).OrderBy(x=>x.Key, StringComparer.Ordinal)) { using var stream=File.OpenRead(entry.Value); AddFile(manifest,packs,entry.Key,stream); if(artifactFiles is not null){var expected=artifactFiles[entry.Key];var actual=manifest.Files[^1];Format.Require(actual.Size==expected.Size && actual.Sha256==expected.Sha256,"Source changed after artifact verification: "+entry.Key);} report?.Invoke(new { operation="buildFile",path=entry.Key,bytes=stream.Length }); }
        // version.dat is built from GameVersion plus a newline and added last; Finish then names
        // the open pack before signing.
        using (var version=new MemoryStream(System.Text.Encoding.UTF8.GetBytes($"{options.GameVersion}\n"))) AddFile(manifest,packs,"version.dat",version); packs.Finish();
        var signed = SignedRelease.Sign(manifest,signingKey); var bytes=Format.Bytes(signed); Format.Require(bytes.Length<=Format.MaxManifestBytes,"Manifest exceeds limit"); File.WriteAllBytes(Path.Combine(output,"release.json"),bytes);
        report?.Invoke(new { operation="built",releaseId=manifest.ReleaseId,files=manifest.Files.Count,chunks=manifest.Chunks.Count,sourceBytes=manifest.Files.Sum(x=>x.Size),storedPackBytes=manifest.Packs.Values.Sum(x=>x.Size),newPackBytes=packs.NewBytes,reusedPackBytes=manifest.Packs.Values.Sum(x=>x.Size)-packs.NewBytes,baseReleaseId=baseline?.ReleaseId,manifestSha256=Format.Hash(bytes) });
        return signed;
    }
    /// <summary>
    /// The file SHA-256 is built incrementally over the same chunk bytes. A chunk already in the
    /// manifest, from an earlier file or this one, is listed again in file.Chunks but stored once.
    /// </summary>
    private static void AddFile(ReleaseManifest manifest,PackWriter packs,string path,Stream input)
    {
        var file = new ReleaseFile { Path=path };
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var chunk in Chunker.Read(input,manifest.Chunking)) { var id=Format.Hash(chunk.Bytes); hash.AppendData(chunk.Bytes); file.Size += chunk.Bytes.Length; file.Chunks.Add(id); if(!manifest.Chunks.ContainsKey(id)) packs.Add(id,chunk.Bytes); }
        file.Sha256 = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant(); manifest.Files.Add(file);
    }
    private static Dictionary<string,(long Size,string Sha256)> VerifyArtifact(string path,string source,Dictionary<string,string> files,ReleaseManifest manifest)
    {
        path=Path.GetFullPath(path); Paths.NoLinks(path); Format.Require(new FileInfo(path).Length<=Format.MaxManifestBytes,"Artifact manifest exceeds size limit");
        using var doc=System.Text.Json.JsonDocument.Parse(File.ReadAllBytes(path)); var root=doc.RootElement;
        // A split descriptor must sit outside the source tree and list only Client/ entries.
        if(root.TryGetProperty("format",out var artifactFormat)&&artifactFormat.GetString()==SplitReleaseInfo.ArtifactFormat){Format.Require(!path.StartsWith(source.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase),"Split artifact descriptor must stay outside delivered files");manifest.SplitRelease=SplitReleaseInfo.FromArtifact(root);manifest.NetworkCompatibilityVersion=root.GetProperty("networkCompatibilityVersion").GetInt32();manifest.SharedDataFingerprint=root.GetProperty("sharedDataFingerprint").GetString();Format.Require(root.GetProperty("files").EnumerateArray().All(x=>x.GetProperty("path").GetString()!.StartsWith("Client/",StringComparison.Ordinal)),"Split Client descriptor cannot contain another role");}
        if(root.TryGetProperty("sourceCommit",out var commit))manifest.SourceCommit=commit.GetString();
        // The slice drops the seven-character Client/ prefix, so Client/bundles/a.bin maps to
        // bundles/a.bin.
        var artifact=root.GetProperty("files").EnumerateArray().Where(x=>x.GetProperty("path").GetString()!.StartsWith("Client/",StringComparison.Ordinal)).ToDictionary(x=>x.GetProperty("path").GetString()![7..],StringComparer.Ordinal);
        Format.Require(artifact.Count==files.Count && files.Keys.All(artifact.ContainsKey),"Client file set differs from artifact manifest");
        var verified=new Dictionary<string,(long Size,string Sha256)>(StringComparer.Ordinal);
        // Each file is read again from disk and must match the declared size and hash.
        foreach (var entry in files){var expected=artifact[entry.Key];var size=expected.GetProperty("bytes").GetInt64();var hash=expected.GetProperty("sha256").GetString();Format.Require(size>=0 && Format.IsHash(hash!) && new FileInfo(entry.Value).Length==size && Format.HashFile(entry.Value)==hash,"Artifact verification failed: "+entry.Key);verified.Add(entry.Key,(size,hash!));}
        return verified;
    }
    /// <summary>
    /// Writes new compressed chunks to temporary packs, which are renamed packs/&lt;sha256&gt;.bin
    /// when finished; chunks in reusable base packs are referenced in place.
    /// </summary>
    private sealed class PackWriter(string root,ReleaseManifest manifest,ReleaseManifest? baseline,HashSet<string>? reusable):IDisposable
    {
        public long NewBytes { get; private set; }
        /// <summary>
        /// pending holds the records of chunks in the open pack; their Pack stays unset until
        /// Finish names the file.
        /// </summary>
        private FileStream? stream; private readonly List<ReleaseChunk> pending=[]; private string? temporary;
        public void Add(string id,byte[] raw)
        {
            // A reused chunk copies its base location; TryAdd lists the base pack once, however
            // many chunks come from it.
            if(baseline is not null&&baseline.Chunks.TryGetValue(id,out var existing)&&(reusable is null||reusable.Contains(existing.Pack))){Format.Require(existing.Size==raw.Length,"Base chunk size differs for the same hash");manifest.Chunks.Add(id,new ReleaseChunk{Pack=existing.Pack,Offset=existing.Offset,Size=existing.Size,CompressedSize=existing.CompressedSize});var pack=baseline.Packs[existing.Pack];manifest.Packs.TryAdd(existing.Pack,new ReleasePack{Size=pack.Size,Sha256=pack.Sha256});return;}
            // If the Fastest gzip output exceeds MaxSize plus 4 KiB, the chunk is stored in
            // uncompressed gzip framing; the limit is then required either way.
            using var compressed=new MemoryStream(); using(var gzip=new GZipStream(compressed,CompressionLevel.Fastest,true))gzip.Write(raw); var packed=compressed.ToArray(); if(packed.Length>Chunker.MaxSize+4*1024){compressed.SetLength(0);compressed.Position=0;using(var stored=new GZipStream(compressed,CompressionLevel.NoCompression,true))stored.Write(raw);packed=compressed.ToArray();} Format.Require(packed.Length>0&&packed.Length<=Chunker.MaxSize+4*1024,"Compressed chunk exceeds protocol limit");
            // A pack holding 63 MiB is finished before a 2 MiB chunk is added, and that chunk
            // starts a new pack, which keeps packs within MaxPackBytes.
            if(stream!=null&&stream.Length+packed.Length>Format.MaxPackBytes)Finish();if(stream==null){temporary=Path.Combine(root,"packs",Guid.NewGuid().ToString("N")+".tmp");stream=new FileStream(temporary,FileMode.CreateNew);}
            // Offset is taken before the write, so Offset plus CompressedSize spans this chunk's
            // gzip data.
            var chunk=new ReleaseChunk{Offset=stream.Position,Size=raw.Length,CompressedSize=packed.Length}; stream.Write(packed); pending.Add(chunk); manifest.Chunks.Add(id,chunk);
        }
        public void Finish()
        {
            // Does nothing when no pack is open; data is flushed to disk before hashing.
            if(stream is null)return; var size=stream.Length;stream.Flush(true); stream.Dispose();stream=null;
            // Pending chunks receive the content-hash path, then the list is cleared for the next
            // pack.
            var hash=Format.HashFile(temporary!); var relative="packs/"+hash+".bin";File.Move(temporary!,Paths.Under(root,relative));manifest.Packs.Add(relative,new ReleasePack{Sha256=hash,Size=size});NewBytes+=size; foreach(var chunk in pending)chunk.Pack=relative;pending.Clear();
        }
        public void Dispose(){stream?.Dispose();}
    }
}
