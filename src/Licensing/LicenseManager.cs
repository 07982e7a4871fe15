using TalroTix.Commands;

namespace TalroTix.Licensing
{
    /// <summary>
    /// Licence and tier handling. Not finished yet (the start issue): the members are declared and
    /// throw NotImplementedException.
    /// </summary>
    public static class LicenseManager
    {
        public static void Initialize() => throw new NotImplementedException();
        public static int GetCurrentArtifactCount() => throw new NotImplementedException();
        public static CommandResult GetInstanceKey() => throw new NotImplementedException();
        public static CommandResult LoadAndValidateLicense(string path) => throw new NotImplementedException();
        public static CommandResult InstallLicenseFromBase64(string content) => throw new NotImplementedException();
    }
}
