using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using TalroTix.Station;
using Newtonsoft.Json;
using Serilog;

namespace TalroTix.Licensing
{
    /// <summary>
    /// Manages the local Growth trial tracker.
    ///
    /// Persistence contract:
    ///   &lt;CFBasePath&gt;/config/trial.dat      — primary operating record (Hmac-protected, embedded secret)
    ///   &lt;CFBasePath&gt;/config/.cf_anchor     — anchor record (created once; InstanceKey-salted SHA256)
    ///
    /// Recovery matrix:
    ///   Both exist,  trial.dat valid   → normal resume
    ///   Both exist,  trial.dat corrupt → Trial Locked state
    ///   trial.dat missing, anchor exists → Trial Locked state
    ///   Both absent                    → First run: starts fresh
    /// </summary>
    internal static class TrialStateManager
    {
        private const string TrialFileName  = "trial.dat";
        private const string AnchorFileName = ".cf_anchor";
        // 30-day trial based on wall-clock (FirstRunUtc), NOT accumulated runtime hours.
        // AccumulatedHours is still tracked for informational purposes.
        private const double TrialDurationDays = 30.0;

        // ── Derived secrets ─────────────────────────────────────────────────
        private const string EmbeddedSecret = "TRIAL_SECRET_PLACEHOLDER";
        private const string AnchorSecret   = "ANCHOR_SECRET_PLACEHOLDER";

        // ── Paths ───────────────────────────────────────────────────────────
        private static string ConfigDir     => Path.Combine(StationRuntime.CFBasePath, "config");
        private static string TrialFilePath  => Path.Combine(ConfigDir, TrialFileName);
        private static string AnchorFilePath => Path.Combine(ConfigDir, AnchorFileName);
        private static string InstanceKeyPath => Path.Combine(ConfigDir, "client_instance.key");

        // ── Public API ───────────────────────────────────────────────────────

        /// <summary>
        /// Loads the current trial state.
        /// Returns null when a tampered / inconsistent state is detected (Trial Locked).
        /// </summary>
        public static TrialStateData? LoadOrCreate()
        {
            bool trialFileExists  = File.Exists(TrialFilePath);
            bool anchorFileExists = File.Exists(AnchorFilePath);

            // A corrupt trial.dat while the anchor exists is treated as tampering. Only when both
            // are unusable does the code fall through to a fresh trial.
            if (trialFileExists)
            {
                // Null here covers every load failure: unreadable file, failed decryption, empty
                // or null JSON, or an HMAC mismatch.
                var data = TryLoad();

                if (data != null)
                {
                    // Normal path: resume existing trial
                    ApplyClockRollbackPenalty(data);
                    // Recreates the anchor if only it was removed, so a valid trial.dat on its own
                    // keeps the trial running.
                    EnsureAnchorExists(data);
                    Save(data);
                    return data;
                }

                // trial.dat exists but is tampered / corrupt
                // → Trial Locked. Paid licence required for Growth level.
                if (anchorFileExists)
                {
                    Log.Warning("TrialStateManager: trial.dat is corrupt/tampered and anchor exists. Trial cannot be restarted — a paid license is required for Growth features.");
                    return null; // signals Trial Locked
                }

                // Anchor is also missing and trial.dat is bad — ambiguous, treat as fresh
                Log.Warning("TrialStateManager: trial.dat is invalid but no anchor found. Treating as fresh install.");
            }
            else if (anchorFileExists)
            {
                // trial.dat was deleted but anchor is intact → Trial Locked
                Log.Warning("TrialStateManager: trial.dat missing but trial anchor exists — trial files were deleted. A paid license is required for Growth features.");
                return null; // signals Trial Locked
            }

            // First run (or clean install after trial period):
            // Start a fresh 30-day Growth trial (wall-clock based from FirstRunUtc).
            Log.Information("TrialStateManager: First run detected. Starting 30-day Growth trial.");

            // Save runs before EnsureAnchorExists, so a failed anchor write still leaves a usable
            // trial.dat. Save logs its own failures and never throws.
            var fresh = CreateFresh();
            Save(fresh);
            EnsureAnchorExists(fresh);
            return fresh;
        }

        /// <summary>
        /// Adds <paramref name="hours"/> of usage to AccumulatedHours and persists the file.
        /// Also updates LastCheckUtc.
        /// </summary>
        public static void AddHours(TrialStateData data, double hours)
        {
            // There is no range check on hours; a negative value lowers the total. The counter is
            // informational only and does not affect IsTrialActive.
            data.AccumulatedHours += hours;
            data.LastCheckUtc      = DateTime.UtcNow;
            Save(data);
        }

        /// <summary>Returns true when the trial window (based on FirstRunUtc) has not yet elapsed.</summary>
        public static bool IsTrialActive(TrialStateData data)
        {
            // This uses a strict less-than, so the trial ends exactly 30.0 days after FirstRunUtc.
            // A FirstRunUtc in the future keeps the trial active.
            return (DateTime.UtcNow - data.FirstRunUtc).TotalDays < TrialDurationDays;
        }

        /// <summary>Days remaining based on wall-clock since FirstRunUtc.</summary>
        public static double GetTrialDaysRemaining(TrialStateData data)
        {
            // Clamped at zero, so it reports 0 rather than a negative number after expiry. For
            // example, 31.5 days elapsed gives 0, and 12.25 days elapsed gives 17.75.
            return Math.Max(0.0, TrialDurationDays - (DateTime.UtcNow - data.FirstRunUtc).TotalDays);
        }

        // ── Persistence ───────────────────────────────────────────────────────

        public static void Save(TrialStateData data)
        {
            try
            {
                // LastCheckUtc is stamped before the HMAC is computed because it is one of the
                // signed fields. Changing this order would make every saved file fail validation
                // on the next load.
                data.LastCheckUtc = DateTime.UtcNow;
                data.Hmac         = ComputeHmac(data);
                string json       = JsonConvert.SerializeObject(data);
                string encrypted  = Encrypt(json, EmbeddedSecret);

                Directory.CreateDirectory(ConfigDir);
                File.WriteAllText(TrialFilePath, encrypted);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "TrialStateManager: Failed to save trial state.");
            }
        }

        // ── Anchor management ────────────────────────────────────────────────

        /// <summary>Creates the anchor file if it does not yet exist.  Idempotent.</summary>
        private static void EnsureAnchorExists(TrialStateData data)
        {
            // Once the anchor exists it is never rewritten, so it keeps the FirstRunUtc of the
            // first trial even if trial.dat is later recreated.
            if (File.Exists(AnchorFilePath))
                return;

            try
            {
                string? instanceKey = ReadInstanceKeyRaw();
                // Without an instance key, the fixed text "unknown" is hashed instead, so the
                // anchor is still written.
                string keyForHash   = instanceKey ?? "unknown";

                var anchorPayload = new
                {
                    FirstRunUtc = data.FirstRunUtc,
                    Sha256      = ComputeSha256(keyForHash),
                };

                string json      = JsonConvert.SerializeObject(anchorPayload);
                string encrypted = Encrypt(json, AnchorSecret);

                Directory.CreateDirectory(ConfigDir);
                File.WriteAllText(AnchorFilePath, encrypted);
                Log.Debug("TrialStateManager: Trial anchor created.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "TrialStateManager: Failed to create trial anchor.");
            }
        }

        // ── Trial data initialisation ─────────────────────────────────────────

        private static TrialStateData CreateFresh()
        {
            var now = DateTime.UtcNow;
            return new TrialStateData
            {
                FirstRunUtc      = now,
                AccumulatedHours = 0.0,
                LastCheckUtc     = now,
                Version          = 1,
            };
        }

        private static TrialStateData? TryLoad()
        {
            try
            {
                string encrypted = File.ReadAllText(TrialFilePath);
                string json      = Decrypt(encrypted, EmbeddedSecret);

                if (string.IsNullOrEmpty(json))
                    return null;

                var data = JsonConvert.DeserializeObject<TrialStateData>(json);
                if (data == null)
                    return null;

                // Validate HMAC
                string expectedHmac = ComputeHmac(data);
                // This is an ordinal comparison of Base64 strings. A null Hmac in the file never
                // matches, so that file counts as tampered.
                if (!string.Equals(data.Hmac, expectedHmac, StringComparison.Ordinal))
                {
                    Log.Warning("TrialStateManager: HMAC mismatch — trial file has been tampered with.");
                    return null;
                }

                return data;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "TrialStateManager: Could not read trial file.");
                return null;
            }
        }

        /// <summary>
        /// If the system clock has been rolled back, adds a clock-skew penalty to
        /// AccumulatedHours and shifts FirstRunUtc back by the same amount so the
        /// trial duration calculation stays consistent.
        /// </summary>
        private static void ApplyClockRollbackPenalty(TrialStateData data)
        {
            DateTime now = DateTime.UtcNow;

            // If LastCheckUtc is in the future relative to now, clock was rolled back
            if (data.LastCheckUtc > now)
            {
                // For example, if LastCheckUtc is 10:00 and now is 07:30, skewHours is 2.5. That
                // adds 2.5 to AccumulatedHours and moves FirstRunUtc 2.5 h earlier, so the trial
                // ends 2.5 h sooner.
                double skewHours = (data.LastCheckUtc - now).TotalHours;
                Log.Warning("TrialStateManager: Clock rollback detected ({Penalty:F2} h). Adding penalty to trial counter and shifting FirstRunUtc.", skewHours);
                data.AccumulatedHours += skewHours;

                // Shift FirstRunUtc back by the penalty so the wall-clock-based
                // trial duration reflects the attempted shortcut
                data.FirstRunUtc = data.FirstRunUtc.AddHours(-skewHours);
            }
        }

        /// <summary>Reads raw (trimmed) InstanceKey without touching cache state.</summary>
        private static string? ReadInstanceKeyRaw()
        {
            try
            {
                // Trimmed so that trailing newlines in the key file do not change the derived keys
                // or the anchor hash.
                return File.Exists(InstanceKeyPath) ? File.ReadAllText(InstanceKeyPath).Trim() : null;
            }
            catch { return null; }
        }

        // ── Crypto helpers ──

        private static byte[] DeriveKey(string secret)
        {
            string? instanceKey = ReadInstanceKeyRaw();
            // The key depends on the instance key file, or on the machine name when that file is
            // missing. If the key file is created, changed or removed later, existing files no
            // longer decrypt and the HMAC no longer validates, which locks the trial if the anchor
            // exists.
            string keySource = (instanceKey ?? Environment.MachineName) + secret;
            using var sha = SHA256.Create();
            // SHA-256 gives 32 bytes, which selects AES-256 in Encrypt and Decrypt.
            return sha.ComputeHash(Encoding.UTF8.GetBytes(keySource));
        }

        private static string ComputeHmac(TrialStateData data)
        {
            // The "O" and "R" formats give round-trip text, so a date or double that survives JSON
            // reproduces the same payload. Any new field must be added here and in the same order,
            // or older files will fail validation.
            string payload = $"{data.FirstRunUtc:O}|{data.AccumulatedHours:R}|{data.LastCheckUtc:O}|{data.Version}";
            using var hmac = new HMACSHA256(DeriveKey(EmbeddedSecret));
            return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload)));
        }

        private static string ComputeSha256(string input)
        {
            using var sha = SHA256.Create();
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(input));
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        private static string Encrypt(string plainText, string secret)
        {
            byte[] key = DeriveKey(secret);
            byte[] iv  = new byte[16]; // fixed zero IV — key is machine-specific so IV reuse is acceptable

            using var aes       = Aes.Create();
            aes.Key             = key;
            aes.IV              = iv;
            aes.Padding         = PaddingMode.PKCS7;
            using var encryptor = aes.CreateEncryptor();
            using var ms        = new MemoryStream();
            using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
            using (var sw = new StreamWriter(cs))
                sw.Write(plainText);
            return Convert.ToBase64String(ms.ToArray());
        }

        private static string Decrypt(string cipherText, string secret)
        {
            byte[] key = DeriveKey(secret);
            byte[] iv  = new byte[16];
            // Throws FormatException on non-Base64 text and CryptographicException on a wrong key
            // or bad padding. TryLoad catches both as a load failure.
            byte[] raw = Convert.FromBase64String(cipherText);

            using var aes       = Aes.Create();
            aes.Key             = key;
            aes.IV              = iv;
            aes.Padding         = PaddingMode.PKCS7;
            using var decryptor = aes.CreateDecryptor();
            using var ms        = new MemoryStream(raw);
            using var cs        = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);
            using var sr        = new StreamReader(cs);
            return sr.ReadToEnd();
        }
    }
}
