using TalroTix.Actions;
using TalroTix.Commands;
using TalroTix.LOT;
using TalroTix.Models;
using TalroTix.Python;
using TalroTix.Station;
using TalroTix.Visus;
using Serilog;

namespace TalroTix.Licensing
{
    /// <summary>
    /// Licence and tier handling. The station runs the 30-day Growth trial of TrialStateManager and
    /// falls back to Community when it has ended or is locked. A licence file is bound to the
    /// ClientInstanceKey (config/client_instance.key); this build carries no key to verify one, so
    /// every licence offered or installed is refused.
    /// </summary>
    public static class LicenseManager
    {
        private static string ConfigDir => Path.Combine(StationRuntime.CFBasePath, "config");
        private static string InstanceKeyPath => Path.Combine(ConfigDir, "client_instance.key");
        private static string LicenseFilePath => Path.Combine(ConfigDir, "client.license");

        /// <summary>
        /// Creates the instance key on the first start (before the trial files, whose keys derive
        /// from it), refuses an installed licence that cannot be verified, runs the trial and sets
        /// TierLimits for the tier it yields.
        /// </summary>
        public static void Initialize()
        {
            ReadOrCreateInstanceKey();

            if (File.Exists(LicenseFilePath))
            {
                var check = VerifyLicense(File.ReadAllText(LicenseFilePath));
                Log.Warning("LicenseManager: installed licence refused. {Reason}", check.Message);
            }

            LicenseType tier;
            var trial = TrialStateManager.LoadOrCreate();
            if (trial == null)
            {
                Log.Warning("LicenseManager: Trial Locked. Community tier applies.");
                tier = LicenseType.Community;
            }
            else if (TrialStateManager.IsTrialActive(trial))
            {
                Log.Information("LicenseManager: Growth trial, {Days:F1} day(s) left.", TrialStateManager.GetTrialDaysRemaining(trial));
                tier = LicenseType.Trial;
            }
            else
            {
                Log.Warning("LicenseManager: the trial has ended. Community tier applies.");
                tier = LicenseType.Community;
            }

            ApplyTierLimits(tier);
        }

        /// <summary>
        /// Models, actions and panels count one artifact each; a Python script counts two.
        /// </summary>
        public static int GetCurrentArtifactCount()
        {
            return ModelHandler.Models.Count
                + ActionHandler.Actions.Count
                + VisusHandler.CompiledPanels.Count
                + 2 * PythonExecutor.GetRegisteredScripts().Count();
        }

        public static CommandResult GetInstanceKey()
        {
            try
            {
                return new CommandResult { Success = true, Message = ReadOrCreateInstanceKey() };
            }
            catch (Exception ex)
            {
                return new CommandResult { Success = false, Message = ex.Message };
            }
        }

        public static CommandResult LoadAndValidateLicense(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return new CommandResult { Success = false, Message = "No licence file given." };
            if (!File.Exists(path))
                return new CommandResult { Success = false, Message = $"Licence file not found: {path}" };

            return InstallLicenseFromBase64(File.ReadAllText(path));
        }

        /// <summary>
        /// Installs a licence given as the text of a .license file once it is verified.
        /// </summary>
        public static CommandResult InstallLicenseFromBase64(string content)
        {
            var check = VerifyLicense(content);
            if (!check.Success)
                return check;

            Directory.CreateDirectory(ConfigDir);
            File.WriteAllText(LicenseFilePath, content.Trim());
            return check;
        }

        /// <summary>
        /// A licence is base64 text sealed for this station's ClientInstanceKey. The verification
        /// key is not part of this build, so a licence is never taken as genuine.
        /// </summary>
        private static CommandResult VerifyLicense(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
                return new CommandResult { Success = false, Message = "No licence content given." };

            var raw = new byte[content.Length];
            if (!Convert.TryFromBase64String(content.Trim(), raw, out _))
                return new CommandResult { Success = false, Message = "The licence is not a licence file's content (not base64)." };

            return new CommandResult { Success = false, Message = "The licence cannot be verified: this build has no licence verification key. The licence is refused." };
        }

        private static string ReadOrCreateInstanceKey()
        {
            if (File.Exists(InstanceKeyPath))
                return File.ReadAllText(InstanceKeyPath).Trim();

            string key = Guid.NewGuid().ToString("N").ToUpperInvariant();
            Directory.CreateDirectory(ConfigDir);
            File.WriteAllText(InstanceKeyPath, key);
            return key;
        }

        /// <summary>
        /// The trial gives Growth's limits; any other tier gets Community's (the TierLimits defaults).
        /// </summary>
        private static void ApplyTierLimits(LicenseType tier)
        {
            switch (tier)
            {
                case LicenseType.Growth:
                case LicenseType.Trial:
                    TierLimits.ActionLimit = 100;
                    TierLimits.ModelLimit = 100;
                    TierLimits.RuleLimit = 100;
                    TierLimits.RouteLimit = 50;
                    TierLimits.VisuLimit = 30;
                    TierLimits.ArtifactLimit = 300;
                    TierLimits.RBACEnabled = true;
                    TierLimits.AdvancedRoutesEnabled = true;
                    break;
                default:
                    TierLimits.ActionLimit = 10;
                    TierLimits.ModelLimit = 10;
                    TierLimits.RuleLimit = 40; // the 29 default rules and a few of the user's own
                    TierLimits.RouteLimit = 5;
                    TierLimits.VisuLimit = 3;
                    TierLimits.ArtifactLimit = 30;
                    TierLimits.RBACEnabled = false;
                    TierLimits.AdvancedRoutesEnabled = false;
                    break;
            }
        }
    }
}
