// Stand-in for CalrorelAPI.Content.Models, the result types of the maker's asset store client library
// (not served by any registry). Written from the callers in src/Commands/CLICommands.cs; the stand-in
// Asset never fills them, since it installs nothing.
namespace CalrorelAPI.Content.Models
{
    public class InstallResult
    {
        public bool AssetInstalled { get; set; }
        public string BinaryName { get; set; } = "";
        public byte[] BlackImage { get; set; } = Array.Empty<byte>();
        public byte[] ColorImage { get; set; } = Array.Empty<byte>();
    }

    public class AssetData
    {
        public Guid AssetGuid { get; set; }
        public string FullAssetPath { get; set; } = "";
    }
}
