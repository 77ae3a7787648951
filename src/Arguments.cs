/*
 * Arguments reads args from index skip as --name value pairs. A missing dash prefix, a missing
 * value or a repeated name fails through Format.Require; lookups then use the name without dashes.
 */
using System.Globalization;
namespace VelviRex.Patching;
public sealed class Arguments
{
    readonly Dictionary<string,string> values=new(StringComparer.Ordinal);
    public Arguments(string[] args,int skip=1){ for(int i=skip;i<args.Length;i+=2) Format.Require(args[i].StartsWith("--",StringComparison.Ordinal)&&i+1<args.Length&&values.TryAdd(args[i][2..],args[i+1]),"Expected unique --name value arguments"); }
    public string Required(string name)=>values.TryGetValue(name,out var v)?v:throw new ArgumentException("Missing --"+name);
    public string? Optional(string name)=>values.GetValueOrDefault(name);
    /// <summary>
    /// Non-integer text throws from int.Parse.
    /// </summary>
    public int Number(string name,int fallback=0)=>values.TryGetValue(name,out var v)?int.Parse(v,CultureInfo.InvariantCulture):fallback;
}
