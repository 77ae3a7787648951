/*
 * Holds the shared protocol limits, camelCase JSON settings, lowercase hex SHA-256 helpers, a
 * validation guard that throws InvalidDataException when a check fails, and an atomic file write.
 */
namespace VelviRex.Patching;
using System.Security.Cryptography; using System.Text.Json;
public static class Format
{
    public const int Protocol=1,PatcherVersion=1,MaxManifestBytes=32*1024*1024; public const long MaxPackBytes=64*1024*1024;
    public static readonly JsonSerializerOptions Json=new() { PropertyNamingPolicy=JsonNamingPolicy.CamelCase };
    public static byte[] Bytes<T>(T value)=>JsonSerializer.SerializeToUtf8Bytes(value,Json);
    public static T Read<T>(byte[] bytes)=>JsonSerializer.Deserialize<T>(bytes,Json)??throw new InvalidDataException("Empty JSON");
    public static string Hash(byte[] bytes)=>Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    public static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
    /// <summary>
    /// Accepts only the 64-character lowercase hex that Hash and HashFile produce.
    /// </summary>
    public static bool IsHash(string value)=>System.Text.RegularExpressions.Regex.IsMatch(value,"^[a-f0-9]{64}$",System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    public static void Require(bool condition,string message){if(!condition)throw new InvalidDataException(message);}
    public static void AtomicWrite(string path,byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!); var temp=path+".tmp-"+Guid.NewGuid().ToString("N");
        // The temporary file sits in the target directory, is flushed to disk and then moved over
        // the target; the finally block removes it if the move never happened.
        try { using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(bytes);stream.Flush(true);} File.Move(temp,path,true); } finally {if(File.Exists(temp))File.Delete(temp);}
    }
}
