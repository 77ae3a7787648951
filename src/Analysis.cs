/*
 * Compare estimates how much of a target a patch must carry over a baseline. It first chunks and
 * hashes the baseline, then chunks each target file and looks up every chunk hash in that set.
 * Target bytes whose chunk already exists in the baseline count as redundant. Each distinct target
 * chunk is gzip-compressed once: its size adds to firstPatchBytes, and also to deltaBytesEstimate
 * when the baseline lacks it. After each file, report receives the running byte total.
 */
using System.Diagnostics;
namespace VelviRex.Patching;
public static class Analysis
{
    public static object Compare(string baseline, string target, string algorithm, Action<object>? report = null)
    {
        var sw = Stopwatch.StartNew();
        var hashes = new HashSet<string>(StringComparer.Ordinal); long baselineBytes = 0; long readTarget=0, redundant=0, firstNew=0, delta=0;
        // An existing file at the baseline path is read as a zip archive, skipping directory
        // entries; any other path goes through Paths.Files.
        if(File.Exists(baseline)) {
            using var z = System.IO.Compression.ZipFile.OpenRead(baseline);
            foreach(var entry in z.Entries.Where(x=>!x.FullName.EndsWith('/'))) {
                Paths.ValidateRelative(entry.FullName);
                using var s = entry.Open(); Scan(s, hashes, algorithm, ref baselineBytes);
                report?.Invoke(new{schema="analysis",phase="baseline",file=entry.FullName,observedBytes=baselineBytes});
            }
        } else foreach(var p in Paths.Files(baseline)) {
            using var s=File.OpenRead(p); Scan(s, hashes, algorithm, ref baselineBytes);
            report?.Invoke(new{schema="analysis",phase="baseline",file=p,observedBytes=baselineBytes});
        }
        var seenTarget=new HashSet<string>(StringComparer.Ordinal);
        foreach(var p in Paths.Files(target)) {
            using var s=File.OpenRead(p);
            foreach(var c in Chunker.Read(s, algorithm)) {
                readTarget+=c.Bytes.Length; var h=Format.Hash(c.Bytes); bool old=hashes.Contains(h);
                if(old) redundant+=c.Bytes.Length;
                // Add returns false for a repeated hash, so a chunk seen twice in the target is
                // compressed only once. If that chunk is also in the baseline, redundant grows by
                // both lengths while delta stays unchanged.
                if(seenTarget.Add(h)) {
                    // leaveOpen keeps ms usable after disposing gz flushes the compressed data, so
                    // its length is complete.
                    using var ms=new MemoryStream(); using(var gz=new System.IO.Compression.GZipStream(ms,System.IO.Compression.CompressionLevel.Fastest,true))gz.Write(c.Bytes); var n=ms.Length; firstNew+=n; if(!old)delta+=n;
                }
            }
            report?.Invoke(new{schema="analysis",phase="target",file=p,observedBytes=readTarget});
        }
        return new{schema="analysisResult",algorithm,baselineBytes,targetBytes=readTarget,redundantBytes=redundant,deltaBytesEstimate=delta,firstPatchBytes=firstNew,seconds=sw.Elapsed.TotalSeconds,baselinePath=Path.GetFullPath(baseline),targetPath=Path.GetFullPath(target)};
    }
    /// <summary>
    /// Totals accumulate through ref across every baseline file or entry.
    /// </summary>
    static void Scan(Stream s, HashSet<string> hashes, string algorithm, ref long baselineBytes)
    {
        foreach(var c in Chunker.Read(s, algorithm)) {hashes.Add(Format.Hash(c.Bytes));baselineBytes+=c.Bytes.Length;}
    }
}
