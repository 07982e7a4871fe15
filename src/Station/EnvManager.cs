/*
 * Keeps two stores of named settings for the process: plain variables read from and written back
 * to a .env file, and secrets kept AES-GCM encrypted in a JSON file. Initialize must run once
 * first. It fixes the encryption key, fills both in-memory dictionaries from disk and copies the
 * .env values into the process environment. Every public read and write takes the same lock, and
 * each write updates memory first and then rewrites the whole file. The command handlers parse a
 * text argument, call these methods and wrap the outcome in a CommandResult instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using TalroTix.Commands;
using static TalroTix.MQTT.Config;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace TalroTix.Station
{
    /// <summary>
    /// Manages environment variables (unencrypted) and secrets (encrypted) for Calrorel.
    /// Environment variables are stored in the system environment (.env file or actual env).
    /// Secrets are stored in an encrypted JSON file using AES-GCM.
    /// </summary>
    public static class EnvManager
    {
        // Lock object for thread safety
        private static readonly object _lock = new object();

        // Cached environment variables (loaded from .env file or system)
        private static Dictionary<string, string> _envVars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Cached secrets (decrypted on demand)
        private static Dictionary<string, SecretEntry> _secrets = new Dictionary<string, SecretEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Plaintext copies of secrets already decrypted or set in this process, so GetSecret
        /// decrypts each name at most once while decryption succeeds. SetSecret and DeleteSecret
        /// keep it in step with _secrets.
        /// </summary>
        private static Dictionary<string, string> _decryptedSecretsCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Whether EnvManager has been initialized
        private static bool _initialized = false;
        // Set when secrets.json exists but failed to load, so SaveSecrets does not overwrite it
        private static bool _secretsLoadFailed = false;
        /// <summary>
        /// Set once by Initialize and null before that, so EncryptValue and DecryptValue need
        /// Initialize to have run. AesGcm accepts only a 16, 24 or 32 byte key, so a configured key
        /// of another length makes every encrypt and decrypt throw.
        /// </summary>
        private static byte[] _encryptionKey;

        // File paths — resolved lazily from configuration (which is loaded asynchronously at startup)
        private static string EnvFilePath
        {
            // Re-evaluated on every access, so a change to the configured path moves where the
            // next load or save goes.
            get
            {
                // The null-conditional covers a missing config. Example: EnvsPath "/data/cfg"
                // gives /data/cfg/.env, while a null, empty or whitespace path falls back to .env
                // under the runtime base path.
                if (!string.IsNullOrWhiteSpace(MQTTConfig?.EnvsPath))
                    return Path.Combine(MQTTConfig.EnvsPath, ".env");
                return Path.Combine(StationRuntime.CFBasePath, ".env");
            }
        }

        private static string SecretsFilePath
        {
            get
            {
                // Same rule as the .env path: the configured secrets folder if it is non-blank,
                // otherwise secrets.json under the runtime base path.
                if (!string.IsNullOrWhiteSpace(MQTTConfig?.SecretsPath))
                    return Path.Combine(MQTTConfig.SecretsPath, "secrets.json");
                return Path.Combine(StationRuntime.CFBasePath, "secrets.json");
            }
        }

        #region Initialization

        /// <summary>
        /// Initializes EnvManager and loads environment variables and secrets.
        /// Should be called during Calrorel startup.
        /// </summary>
        public static void Initialize()
        {
            // The flag is tested inside the lock so two concurrent callers can't both load. A
            // failed attempt leaves it false, so a later call starts over from the key.
            lock (_lock)
            {
                if (_initialized)
                    return;

                // The key comes first, but LoadSecrets only reads stored entries and decryption
                // waits until GetSecret, so a wrong key shows up only when a secret is read.
                try
                {
                    // Derive encryption key
                    _encryptionKey = DeriveEncryptionKey();

                    // Load .env file
                    LoadEnvFile();

                    // Load secrets
                    LoadSecrets();

                    // Apply environment variables from .env file to system environment
                    foreach (var kvp in _envVars)
                    {
                        // Process scope only: the values reach this process and children it
                        // starts, not user or machine settings. A name already present in the
                        // environment is overwritten by the .env value.
                        Environment.SetEnvironmentVariable(kvp.Key, kvp.Value, EnvironmentVariableTarget.Process);
                    }

                    // Reached only after key, both files and the environment copy all succeeded.
                    _initialized = true;
                    Log.Information("EnvManager initialized. Loaded {EnvCount} env vars and {SecretCount} secrets", 
                        _envVars.Count, _secrets.Count);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Failed to initialize EnvManager");
                    // Rethrown so startup sees the failure; the dictionaries may be partly filled
                    // at this point.
                    throw;
                }
            }
        }

        /// <summary>
        /// Derives the AES-256 encryption key.
        /// Priority: 1) CALROREL_SECRET_KEY env var, 2) secret.key file, 3) Machine-derived key
        /// </summary>
        private static byte[] DeriveEncryptionKey()
        {
            // 1. Try environment variable
            var keyFromEnv = Environment.GetEnvironmentVariable("CALROREL_SECRET_KEY");
            // A missing or empty variable goes straight to the key file. The decoded bytes become
            // the key unchanged, with no length check here.
            if (!string.IsNullOrEmpty(keyFromEnv))
            {
                try
                {
                    return Convert.FromBase64String(keyFromEnv);
                }
                catch
                {
                    // Any base64 parse error lands here; the key file is still tried next, before
                    // derivation.
                    Log.Warning("CALROREL_SECRET_KEY is not valid base64, falling back to derived key");
                }
            }

            // 2. Try secret.key file
            var secretKeyPath = Path.Combine(StationRuntime.CFBasePath, "secret.key");
            // The key file is always looked for under the runtime base path, not under the
            // configured secrets path.
            if (File.Exists(secretKeyPath))
            {
                try
                {
                    // Surrounding whitespace and a trailing newline are trimmed before base64
                    // decoding.
                    var keyText = File.ReadAllText(secretKeyPath).Trim();
                    return Convert.FromBase64String(keyText);
                }
                catch
                {
                    Log.Warning("secret.key file is not valid base64, falling back to derived key");
                }
            }

            // 3. Derive from machine identifier
            Log.Warning("Using derived encryption key. For production, set CALROREL_SECRET_KEY environment variable or create secret.key file");

            // Tied to the machine, so a secrets file copied to another machine can't be decrypted
            // with the derived key.
            var machineId = GetMachineIdentifier();
            // The salt includes the base path, so running from a different base path derives a
            // different key and existing secrets fail to decrypt.
            var salt = Encoding.UTF8.GetBytes("CalrorelSecrets_v1_" + StationRuntime.CFBasePath);
            using var pbkdf2 = new Rfc2898DeriveBytes(machineId, salt, 100000, HashAlgorithmName.SHA256);
            // PBKDF2 with SHA-256 and 100000 iterations, taking 32 bytes for an AES-256 key. The
            // same identifier and base path always give the same key, which lets secrets written
            // in one run be read in the next.
            return pbkdf2.GetBytes(32);
        }

        /// <summary>
        /// Gets a machine-specific identifier for key derivation
        /// </summary>
        private static string GetMachineIdentifier()
        {
            // Sources are tried in order: the Windows registry machine GUID, the Linux machine-id
            // file, then machine name plus processor count. Any exception drops to the catch
            // below.
            try
            {
                // Try to get machine GUID (Windows)
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                {
                    using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                    if (key != null)
                    {
                        var machineGuid = key.GetValue("MachineGuid")?.ToString();
                        if (!string.IsNullOrEmpty(machineGuid))
                            return machineGuid;
                    }
                }

                // Try to read /etc/machine-id (Linux)
                if (File.Exists("/etc/machine-id"))
                {
                    // Trimmed so the file's trailing newline is not part of the identifier.
                    return File.ReadAllText("/etc/machine-id").Trim();
                }

                // Fallback to machine name
                return Environment.MachineName + "_" + Environment.ProcessorCount;
            }
            catch
            {
                // This differs from the normal fallback string, so a start that throws here and
                // one that doesn't derive two different keys.
                return Environment.MachineName + "_fallback";
            }
        }

        #endregion

        #region Environment Variables (.env)

        /// <summary>
        /// Loads environment variables from .env file
        /// </summary>
        private static void LoadEnvFile()
        {
            // Cleared first, so a missing file leaves no stale values from an earlier load.
            _envVars.Clear();

            if (!File.Exists(EnvFilePath))
            {
                Log.Debug("No .env file found at {Path}", EnvFilePath);
                return;
            }

            try
            {
                var lines = File.ReadAllLines(EnvFilePath);
                foreach (var line in lines)
                {
                    var trimmed = line.Trim();
                    // Only whole-line comments are skipped; a # later in a line stays part of the
                    // value.
                    if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith("#"))
                        continue;

                    var equalsIndex = trimmed.IndexOf('=');
                    // A line with no = (index -1) or starting with = (index 0) is skipped.
                    // Example: FOO = bar gives name FOO and value bar, since both sides are
                    // trimmed, and A=b=c gives name A and value b=c.
                    if (equalsIndex <= 0)
                        continue;

                    var name = trimmed.Substring(0, equalsIndex).Trim();
                    var value = trimmed.Substring(equalsIndex + 1).Trim();

                    // Remove quotes if present
                    if ((value.StartsWith("\"") && value.EndsWith("\"")) || 
                        (value.StartsWith("'") && value.EndsWith("'")))
                    {
                        // Only one matching outer pair of quotes is removed; inside double quotes
                        // the \" that SaveEnvFile writes is read back as ". A lone quote character
                        // passes both checks and becomes an empty string.
                        var doubleQuoted = value.StartsWith("\"");
                        value = value.Substring(1, value.Length - 2);
                        if (doubleQuoted) value = value.Replace("\\\"", "\"");
                    }

                    // A repeated name keeps its last occurrence; the dictionary ignores case, so
                    // Foo and FOO are one entry.
                    _envVars[name] = value;
                }

                Log.Debug("Loaded {Count} environment variables from .env file", _envVars.Count);
            }
            catch (Exception ex)
            {
                // Read errors are logged and not rethrown; lines parsed before the error stay in
                // the cache.
                Log.Error(ex, "Failed to load .env file");
            }
        }

        /// <summary>
        /// Saves environment variables to .env file
        /// </summary>
        private static void SaveEnvFile()
        {
            try
            {
                var sb = new StringBuilder();
                // The file is rebuilt in full on every save, so hand-written comments and ordering
                // are lost. The header lines start with # and are skipped when loading.
                sb.AppendLine("# Calrorel Environment Variables");
                sb.AppendLine($"# Last updated: {DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}");
                sb.AppendLine();

                // Names are written in sorted order.
                foreach (var kvp in _envVars.OrderBy(k => k.Key))
                {
                    var value = kvp.Value;
                    // Quote values containing spaces or special characters
                    if (value.Contains(" ") || value.Contains("\"") || value.Contains("'"))
                    {
                        // Example: the value a "b" is written as "a \"b\"", which LoadEnvFile
                        // reads back as a "b".
                        value = $"\"{value.Replace("\"", "\\\"")}\"";
                    }
                    // Values without a space or quote are written bare, for example PORT=1883.
                    sb.AppendLine($"{kvp.Key}={value}");
                }

                // Exceptions are logged and rethrown to the caller, whose change to the cache and
                // process environment is already made by then.
                File.WriteAllText(EnvFilePath, sb.ToString());
                Log.Debug("Saved {Count} environment variables to .env file", _envVars.Count);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to save .env file");
                throw;
            }
        }

        /// <summary>
        /// Checks if an environment variable is set
        /// </summary>
        public static bool IsEnvSet(string name)
        {
            // Goes through GetEnv, so a variable set to empty counts as not set, and a value found
            // only in the system environment counts as set.
            var value = GetEnv(name);
            return !string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// Checks if a secret is set
        /// </summary>
        public static bool IsSecretSet(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;

            lock (_lock)
            {
                // Only the stored entry is checked; a secret that fails to decrypt still counts as
                // set.
                return _secrets.ContainsKey(name);
            }
        }

        /// <summary>
        /// Gets an environment variable value
        /// Priority: 1) Cached .env values, 2) System environment
        /// </summary>
        public static string GetEnv(string name)
        {
            // Missing names give an empty string, never null, so callers can't tell unset from
            // set-to-empty.
            if (string.IsNullOrEmpty(name))
                return string.Empty;

            // The cache wins, so a .env value is returned even if the process variable was later
            // changed outside this class. After it come the process, user and machine scopes,
            // taking the first non-null.
            lock (_lock)
            {
                // Check cached .env values first
                if (_envVars.TryGetValue(name, out var cachedValue))
                    return cachedValue;

                // Fallback to system environment
                return Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.Process) 
                    ?? Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.User)
                    ?? Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.Machine)
                    ?? string.Empty;
            }
        }

        /// <summary>
        /// Sets an environment variable (persisted to .env file)
        /// </summary>
        public static void SetEnv(string name, string value)
        {
            // An empty name throws here, unlike DeleteEnv, which ignores it.
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("Environment variable name cannot be empty", nameof(name));

            lock (_lock)
            {
                // Null is cached and saved as empty, while the null passed to the process
                // environment removes the variable there.
                _envVars[name] = value ?? string.Empty;
                Environment.SetEnvironmentVariable(name, value, EnvironmentVariableTarget.Process);
                // Saved inside the lock so concurrent writers can't interleave their rewrites of
                // the file.
                SaveEnvFile();
                
                Log.Debug("Environment variable '{Name}' set", name);
                // Audited only after the save; if the save throws, there is no audit entry.
                AuditLogger.LogOperation("SetEnv", "Env", "Internal", "system", "127.0.0.1",
                    success: true, details: "Variable: " + name);
            }
        }

        /// <summary>
        /// Deletes an environment variable
        /// </summary>
        public static void DeleteEnv(string name)
        {
            if (string.IsNullOrEmpty(name))
                return;

            lock (_lock)
            {
                // Only names in the .env cache are removed. A variable that exists only in the
                // system environment is left alone and nothing is saved.
                if (_envVars.Remove(name))
                {
                    Environment.SetEnvironmentVariable(name, null, EnvironmentVariableTarget.Process);
                    SaveEnvFile();
                    Log.Debug("Environment variable '{Name}' deleted", name);
                }
            }
        }

        /// <summary>
        /// Lists all environment variables from .env file
        /// </summary>
        public static Dictionary<string, string> ListEnv()
        {
            lock (_lock)
            {
                // A new dictionary, so the caller can change it without touching the cache.
                return new Dictionary<string, string>(_envVars, StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Checks if an environment variable exists
        /// </summary>
        public static bool EnvExists(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;

            lock (_lock)
            {
                // Unlike IsEnvSet, a cached name with an empty value counts as existing, and
                // outside the cache only a non-empty process-scope variable counts.
                return _envVars.ContainsKey(name) || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(name));
            }
        }

        #endregion

        #region Secrets (Encrypted)

        /// <summary>
        /// On-disk shape: {"Version":1,"Secrets":{name:{IV,Value,Created}}}. The deserialized
        /// dictionary is case-sensitive, so names differing only in case collapse to the last one
        /// when copied into _secrets.
        /// </summary>
        private class SecretsFile
        {
            public int Version { get; set; } = 1;
            public Dictionary<string, SecretEntry> Secrets { get; set; } = new Dictionary<string, SecretEntry>();
        }

        /// <summary>
        /// IV holds the base64 12-byte nonce, Value holds base64 ciphertext, a colon and the base64
        /// 16-byte tag, and Created is the UTC time of setting. Base64 never uses a colon, so
        /// entries written here always split into two parts.
        /// </summary>
        private class SecretEntry
        {
            public string IV { get; set; }
            public string Value { get; set; }
            public string Created { get; set; }
        }

        /// <summary>
        /// Loads secrets from secrets.json file
        /// </summary>
        private static void LoadSecrets()
        {
            // Cleared first, as with the .env cache.
            _secrets.Clear();

            if (!File.Exists(SecretsFilePath))
            {
                Log.Debug("No secrets.json file found at {Path}", SecretsFilePath);
                return;
            }

            try
            {
                var json = File.ReadAllText(SecretsFilePath);
                var secretsFile = JsonConvert.DeserializeObject<SecretsFile>(json);
                
                // A file that deserializes to null or has no Secrets object loads nothing and is
                // not treated as a load failure.
                if (secretsFile?.Secrets != null)
                {
                    foreach (var kvp in secretsFile.Secrets)
                    {
                        _secrets[kvp.Key] = kvp.Value;
                    }
                }

                Log.Debug("Loaded {Count} secrets from secrets.json", _secrets.Count);
            }
            catch (Exception ex)
            {
                // A corrupt file is logged and skipped, and SaveSecrets then refuses to overwrite
                // it.
                Log.Error(ex, "Failed to load secrets.json");
                // Nothing in this class clears the flag, so SetSecret and DeleteSecret throw from
                // SaveSecrets for the rest of the process.
                _secretsLoadFailed = true;
            }
        }

        /// <summary>
        /// Saves secrets to secrets.json file
        /// </summary>
        private static void SaveSecrets()
        {
            try
            {
                // Checked before anything is built so the unreadable file stays on disk as it is.
                if (_secretsLoadFailed)
                    throw new InvalidOperationException("secrets.json failed to load and is not overwritten");
                var secretsFile = new SecretsFile
                {
                    Version = 1,
                    Secrets = new Dictionary<string, SecretEntry>(_secrets, StringComparer.OrdinalIgnoreCase)
                };

                var json = JsonConvert.SerializeObject(secretsFile, Formatting.Indented);
                // Every save writes all entries with their stored ciphertexts unchanged; only the
                // entry just set or removed differs from the last file.
                File.WriteAllText(SecretsFilePath, json);

                Log.Debug("Saved {Count} secrets to secrets.json", _secrets.Count);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to save secrets.json");
                // Rethrown so SetSecret and DeleteSecret report the failure.
                throw;
            }
        }

        /// <summary>
        /// Encrypts a value using AES-GCM
        /// </summary>
        private static (byte[] Ciphertext, byte[] IV, byte[] Tag) EncryptValue(string plaintext)
        {
            var plaintextBytes = Encoding.UTF8.GetBytes(plaintext);
            // A fresh random nonce on each call, so setting the same value twice stores different
            // ciphertexts.
            var iv = new byte[12]; // AES-GCM standard IV size
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(iv);
            }

            using var aes = new AesGcm(_encryptionKey, 16); // 16-byte tag
            // GCM adds no padding, so the ciphertext has the plaintext's byte length. Example:
            // "abc" gives 3 ciphertext bytes, which base64 writes as 4 characters.
            var ciphertext = new byte[plaintextBytes.Length];
            var tag = new byte[16];
            aes.Encrypt(iv, plaintextBytes, ciphertext, tag);

            return (ciphertext, iv, tag);
        }

        /// <summary>
        /// Decrypts a value using AES-GCM
        /// </summary>
        private static string DecryptValue(byte[] ciphertext, byte[] iv, byte[] tag)
        {
            using var aes = new AesGcm(_encryptionKey, 16);
            var plaintext = new byte[ciphertext.Length];
            // Throws if the key, nonce, tag or ciphertext don't match what was encrypted;
            // GetSecret catches that and returns empty.
            aes.Decrypt(iv, ciphertext, tag, plaintext);
            return Encoding.UTF8.GetString(plaintext);
        }

        /// <summary>
        /// Gets a decrypted secret value
        /// </summary>
        public static string GetSecret(string name)
        {
            if (string.IsNullOrEmpty(name))
                return string.Empty;

            lock (_lock)
            {
                // Check decrypted cache first
                if (_decryptedSecretsCache.TryGetValue(name, out var cachedValue))
                    return cachedValue;

                // Check if secret exists
                if (!_secrets.TryGetValue(name, out var entry))
                {
                    // Missing secrets are logged at Warning on every call, since nothing is cached
                    // for them.
                    Log.Warning("Secret '{Name}' is not set. Use: KEEP SECRET \"{Name}\" WITH \"<value>\"", name, name);
                    return string.Empty;
                }

                try
                {
                    var parts = entry.Value.Split(':');
                    // Example: an empty secret is stored as a colon followed by the tag, which
                    // splits into an empty first part and the tag. That is still two parts, and
                    // the empty part decodes to zero bytes and decrypts to an empty string.
                    if (parts.Length != 2)
                    {
                        Log.Warning("Invalid secret format for '{Name}'", name);
                        return string.Empty;
                    }

                    var ciphertext = Convert.FromBase64String(parts[0]);
                    var tag = Convert.FromBase64String(parts[1]);
                    var iv = Convert.FromBase64String(entry.IV);

                    var decrypted = DecryptValue(ciphertext, iv, tag);
                    
                    // Cache the decrypted value
                    _decryptedSecretsCache[name] = decrypted;

                    return decrypted;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Failed to decrypt secret '{Name}'", name);
                    // Missing, malformed and undecryptable secrets all return empty, like a secret
                    // set to empty. Failures are not cached, so each call tries again.
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Sets a secret (value is encrypted and stored)
        /// </summary>
        public static void SetSecret(string name, string value)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("Secret name cannot be empty", nameof(name));

            lock (_lock)
            {
                try
                {
                    // Null is stored as an empty secret.
                    var (ciphertext, iv, tag) = EncryptValue(value ?? string.Empty);

                    _secrets[name] = new SecretEntry
                    {
                        IV = Convert.ToBase64String(iv),
                        Value = Convert.ToBase64String(ciphertext) + ":" + Convert.ToBase64String(tag),
                        Created = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
                    };

                    // Cache the plaintext value for this secret
                    _decryptedSecretsCache[name] = value ?? string.Empty;

                    // Memory is updated before the save, so if the save throws, this process still
                    // returns the new value while the file keeps the old one.
                    SaveSecrets();
                    
                    Log.Debug("Secret '{Name}' set (value encrypted)", name);
                    // Audited only after a successful save.
                    AuditLogger.LogOperation("SetSecret", "Secrets", "Internal", "system", "127.0.0.1",
                        success: true, details: "Secret: " + name);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Failed to set secret '{Name}'", name);
                    throw;
                }
            }
        }

        /// <summary>
        /// Deletes a secret
        /// </summary>
        public static void DeleteSecret(string name)
        {
            if (string.IsNullOrEmpty(name))
                return;

            lock (_lock)
            {
                // The secret leaves both dictionaries before saving. A save failure, including the
                // load-failed guard, throws out of this method with the secret already gone from
                // memory.
                if (_secrets.Remove(name))
                {
                    _decryptedSecretsCache.Remove(name);
                    SaveSecrets();
                    Log.Debug("Secret '{Name}' deleted", name);
                }
            }
        }

        /// <summary>
        /// Lists all secret names
        /// </summary>
        public static List<string> ListSecrets()
        {
            lock (_lock)
            {
                // Names only, in a new list; no value is decrypted.
                return _secrets.Keys.ToList();
            }
        }

        /// <summary>
        /// Checks if a secret exists (without decrypting its value)
        /// </summary>
        public static bool SecretExists(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;

            lock (_lock)
            {
                // Same check as IsSecretSet.
                return _secrets.ContainsKey(name);
            }
        }

        #endregion

        #region Command Handlers

        /// <summary>
        /// Handles SET ENV command
        /// </summary>
        public static CommandResult SetEnvCommand(string argument)
        {
            var result = new CommandResult();
            try
            {
                // Splits at the first =, so the value may hold more = signs.
                var equalsIndex = argument.IndexOf('=');
                // No = (index -1) or a leading = (index 0) is rejected without calling SetEnv.
                if (equalsIndex <= 0)
                {
                    result.Success = false;
                    result.Message = "Invalid format. Use: NAME=value";
                    return result;
                }

                var name = argument.Substring(0, equalsIndex).Trim();
                // The name is trimmed but the value is not. Example: " A = b " gives name A and
                // value " b ".
                var value = argument.Substring(equalsIndex + 1);
                // A name of only spaces, as in "  =x", trims to empty, and SetEnv's
                // ArgumentException becomes the failure message below.
                SetEnv(name, value);

                result.Success = true;
                result.Message = $"Environment variable '{name}' set successfully";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                // A null argument throws at IndexOf and is reported the same way.
                result.Errors.Add(ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Handles REMOVE ENV command
        /// </summary>
        public static CommandResult RemoveEnvCommand(string argument)
        {
            var result = new CommandResult();
            try
            {
                var name = argument.Trim();
                // Reports success even when the name didn't exist, since DeleteEnv returns
                // nothing.
                DeleteEnv(name);

                result.Success = true;
                result.Message = $"Environment variable '{name}' removed";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                result.Errors.Add(ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Handles LIST ENV command
        /// </summary>
        public static CommandResult ListEnvCommand(string argument)
        {
            var result = new CommandResult();
            try
            {
                var envVars = ListEnv();
                // The argument is ignored; the result is a JSON object of the cached names and
                // their plain-text values.
                var json = JsonConvert.SerializeObject(envVars, Formatting.Indented);

                result.Success = true;
                result.Message = json;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                result.Errors.Add(ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Handles SET SECRET command
        /// </summary>
        public static CommandResult SetSecretCommand(string argument)
        {
            var result = new CommandResult();
            try
            {
                var equalsIndex = argument.IndexOf('=');
                if (equalsIndex <= 0)
                {
                    result.Success = false;
                    result.Message = "Invalid format. Use: NAME=value";
                    return result;
                }

                var name = argument.Substring(0, equalsIndex).Trim();
                // Parsed like SetEnvCommand; the result message names the secret and never
                // contains its value.
                var value = argument.Substring(equalsIndex + 1);
                SetSecret(name, value);

                result.Success = true;
                result.Message = $"Secret '{name}' set successfully (encrypted)";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                result.Errors.Add(ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Handles REMOVE SECRET command
        /// </summary>
        public static CommandResult RemoveSecretCommand(string argument)
        {
            var result = new CommandResult();
            try
            {
                var name = argument.Trim();
                // A failed save, such as the load-failed guard, lands in the catch below as a
                // failure message.
                DeleteSecret(name);

                result.Success = true;
                result.Message = $"Secret '{name}' removed";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                result.Errors.Add(ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Handles LIST SECRETS command
        /// </summary>
        public static CommandResult ListSecretsCommand(string argument)
        {
            var result = new CommandResult();
            try
            {
                var secrets = ListSecrets();
                // Example shape: {"secrets":["A","B"],"count":2}. Values are never included.
                var json = JsonConvert.SerializeObject(new { secrets, count = secrets.Count }, Formatting.Indented);

                result.Success = true;
                result.Message = json;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                result.Errors.Add(ex.Message);
            }
            return result;
        }

        #endregion
    }
}
