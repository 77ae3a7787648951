/*
 * Splits a stream into chunks, either at content-defined boundaries found with a rolling gear hash
 * or at fixed 64 KiB steps, and yields each chunk's offset with a copy of its bytes.
 */
namespace VelviRex.Patching;
public readonly record struct DataChunk(long Offset,byte[] Bytes);
public static class Chunker
{
    public const string Algorithm="gear-v1"; public const string FixedAlgorithm="fixed64-v1"; public const int MinSize=32*1024,AverageSize=128*1024,MaxSize=512*1024;
    private static readonly ulong[] Gear=MakeTable();
    /// <summary>
    /// The table is derived deterministically from a fixed seed, so boundaries are identical across
    /// runs and machines.
    /// </summary>
    private static ulong[] MakeTable(){var r=new ulong[256];ulong s=0x5255535454484149UL;for(var i=0;i<r.Length;i++){var z=s+=0x9E3779B97F4A7C15UL;z=(z^(z>>30))*0xBF58476D1CE4E5B9UL;z=(z^(z>>27))*0x94D049BB133111EBUL;r[i]=z^(z>>31);}return r;}
    public static IEnumerable<DataChunk> Read(Stream input,string algorithm=Algorithm,CancellationToken token=default)
    {
        Format.Require(algorithm is Algorithm or FixedAlgorithm,"Unknown chunker");
        var read=new byte[1024*1024]; var chunk=new byte[MaxSize];int length=0;long offset=0;ulong rolling=0;
        // Gear cuts at MaxSize, or after MinSize when the masked hash is zero; the wider mask
        // below AverageSize makes early cuts rarer.
        while(true){token.ThrowIfCancellationRequested();var count=input.Read(read);if(count==0)break;for(var i=0;i<count;i++){var b=read[i];chunk[length++]=b;rolling=(rolling<<1)+Gear[b];if((algorithm==FixedAlgorithm?length==65536:(length>=MaxSize||(length>=MinSize&&(rolling&(length<AverageSize?0x3FFFFUL:0xFFFFUL))==0))) ){yield return new(offset,chunk[..length]);offset+=length;length=0;rolling=0;}}}
        if(length>0)yield return new(offset,chunk[..length]);
    }
}
