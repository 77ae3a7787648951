/*
 * Checks release-relative paths, resolves them under a root folder, rejects symbolic links along a
 * path or anywhere inside a tree, and tells player-owned files apart by top-level folder or
 * extension.
 */
namespace VelviRex.Patching;
public static class Paths
{
    static readonly string[] PlayerFolders={"saves","settings","logs","screenshots"}, PlayerExtensions={".sav",".log"};
    /// <summary>
    /// Only forward slashes are accepted, so "a\\b" fails, and "saves//x" or "a/../b" fail on an
    /// empty or dot segment.
    /// </summary>
    public static void ValidateRelative(string relative)=>Format.Require(relative.Length>0&&!Path.IsPathRooted(relative)&&!relative.Contains('\\')&&relative.Split('/').All(s=>s is not (""or"."or"..")),"Invalid release-relative path: "+relative);
    public static string Under(string root,string relative){ValidateRelative(relative);return Path.GetFullPath(Path.Combine(root,relative));}
    /// <summary>
    /// Walks from the full path up through each parent to the filesystem root, so a link in any
    /// ancestor is refused.
    /// </summary>
    public static void NoLinks(string path){for(var p=Path.GetFullPath(path);p is not null;p=Path.GetDirectoryName(p))Format.Require(new FileInfo(p).LinkTarget is null,"Symbolic links are not allowed: "+p);}
    public static string[] Files(string root)
    {
        NoLinks(root);
        // AttributesToSkip=0 keeps hidden and system entries in the scan; directories are checked
        // for links but only files are returned.
        return new DirectoryInfo(root).EnumerateFileSystemInfos("*",new EnumerationOptions{RecurseSubdirectories=true,AttributesToSkip=0}).Where(x=>{Format.Require(x.LinkTarget is null,"Symbolic links are not allowed: "+x.FullName);return x is FileInfo;}).Select(x=>x.FullName).ToArray();
    }
    /// <summary>
    /// Matching ignores case, so "Saves/a.dat" and "data/run.LOG" both count as player files.
    /// </summary>
    public static bool IsPlayerFile(string relative)=>PlayerFolders.Contains(relative.Split('/')[0],StringComparer.OrdinalIgnoreCase)||PlayerExtensions.Contains(Path.GetExtension(relative),StringComparer.OrdinalIgnoreCase);
}
