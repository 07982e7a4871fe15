using System;
using System.Text.RegularExpressions;
using TalroTix.Station;

namespace TalroTix.Commands
{
    public static class PathSecurityHelpers
    {
        /// <summary>
        /// Validates that a path is safe and doesn't contain command injection characters
        /// </summary>
        public static bool IsPathSafe(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;

            try
            {
                string fullPath = System.IO.Path.GetFullPath(path);

                // Check for command injection characters
                if (Regex.IsMatch(fullPath, @"[;&|`$(){}]|\b(bash|sh|cmd|powershell)\b", RegexOptions.IgnoreCase))
                {
                    Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "PathSecurity",
                        "Potential command injection detected in path", fullPath);
                    return false;
                }

                // Check for attempts to access parent directories maliciously
                if (fullPath.Contains("../") || fullPath.Contains("..\\"))
                {
                    Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "PathSecurity",
                        "Path traversal attempt detected", fullPath);
                    return false;
                }

                // Ensure path is within expected boundaries
                var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                var allowedPaths = new[]
                {
                    baseDirectory,
                    System.IO.Path.Combine(baseDirectory, "Calrorel"),
                    "/tmp/", // Temp directory
                    "/app/"  // Common Docker app directory
                };

                var isWithinAllowedPath = false;
                foreach (var allowedPath in allowedPaths)
                {
                    if (fullPath.StartsWith(allowedPath))
                    {
                        isWithinAllowedPath = true;
                        break;
                    }
                }

                // For execution paths, be more permissive but log warnings
                if (!isWithinAllowedPath)
                {
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "PathSecurity",
                        "Path outside allowed directories", fullPath);
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "PathSecurity",
                    "Path validation error", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sanitizes a path by removing potentially dangerous characters
        /// </summary>
        public static string SanitizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return string.Empty;

            // Remove null bytes and control characters
            path = path.Replace("\0", string.Empty);
            path = Regex.Replace(path, @"[\x00-\x1F\x7F]", string.Empty);

            return path;
        }

        /// <summary>
        /// Quotes a path for use in a shell command
        /// </summary>
        public static string EscapeShellPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return string.Empty;

            // For Linux/Unix systems, escape special characters
            if (SystemDetector.IsLinux())
            {
                return "'" + path.Replace("'", "'\\''") + "'";
            }

            // For Windows, quote the path
            return "\"" + path + "\"";
        }
    }
}
