/*
 * Build settings; the algorithm, manifests, base trust store and minimum pack utilization have
 * defaults.
 */
namespace VelviRex.Patching;
public sealed record BuildOptions(string Source,string Output,string GameId,string ReleaseId,int GameVersion,string Executable,
    string Algorithm=Chunker.Algorithm,string?ArtifactManifest=null,string?BaseManifest=null,TrustStore?BaseTrust=null,double MinPackUtilization=.5);
