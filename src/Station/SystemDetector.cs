/*
 * Reports the operating system and process architecture from RuntimeInformation and maps them to
 * an OS enum and an asset label. GetOperatingSystemAsset stores its answer in the public
 * DetectedOS field and returns it.
 */
using System;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TalroTix.Station
{
    public static class SystemDetector
    {
        /// <summary>
        /// Holds the last label set by GetOperatingSystemAsset; it stays null until a branch there
        /// matches.
        /// </summary>
        public static string DetectedOS;
        public static bool IsWindows()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        }

        public static bool IsMacOS()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
        }
        public static bool IsLinux()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
        }
        public static bool IsArm()
        {
            // This is the process architecture, not the OS's: a 32-bit process on 64-bit Windows
            // reports X86 rather than X64.
            if (RuntimeInformation.ProcessArchitecture == Architecture.Arm)
            {
                return true;
            }
            else
            {
                return false;
            }

        }
        public static bool IsArm64()
        {
            if (RuntimeInformation.ProcessArchitecture == Architecture.Arm64)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public static bool IsX86()
        {
            if (RuntimeInformation.ProcessArchitecture == Architecture.X86)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        public static bool IsX64()
        {
            if (RuntimeInformation.ProcessArchitecture == Architecture.X64)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Enum representing operating system types.
        /// </summary>
        public enum osType
        {
            windows,
            linux,
            mac
        }
        /// <summary>
        /// Gets the operating system enum.
        /// </summary>
        /// <returns>The operating system enum representing the current operating system.</returns>
        /// <remarks>
        /// This function determines the current operating system using utility methods and returns the corresponding enum value.
        /// </remarks>
        public static osType GetOperatingSystemEnum()
        {
            // Any OS other than Windows or macOS is reported as linux, including systems that
            // aren't Linux.
            if (IsWindows())
            {
                return osType.windows;
            }
            else if (IsMacOS())
            {
                return osType.mac;
            }
            else if (IsLinux())
            {
                return osType.linux;
            }
            else
            {
                return osType.linux;
            }
        }

        public static string GetOperatingSystemAsset()
        {
            if (IsWindows())
            {
                // Only one architecture test can be true, so the order of these ifs doesn't
                // matter. A Windows architecture outside the four leaves DetectedOS as it was.
                if (IsX64())
                {
                    DetectedOS = "Win-x64";
                }
                if (IsX86())
                {
                    DetectedOS = "Win-x86";
                }
                if (IsArm())
                {
                    DetectedOS = "Win-Arm";
                }
                if (IsArm64())
                {
                    DetectedOS = "Win-Arm64";
                }
            }
            if (IsMacOS())
            {
                // Every macOS process gets this label, whatever its architecture.
                DetectedOS = "OSX-x64";
            }
            if (IsLinux())
            {
                // Arm64 is tested before Arm. Any non-Arm Linux architecture, x86 included, maps
                // to Linux-x64.
                if (IsArm() || IsArm64())
                {
                    if (IsArm64())
                    {
                        DetectedOS = "Linux-Arm64";
                    }
                    else
                    {
                        DetectedOS = "Linux-Arm";
                    }
                }
                else
                {
                    DetectedOS = "Linux-x64";
                }
            }
            // Returns null on a platform none of the three branches match, unless an earlier call
            // already set a value.
            return DetectedOS;
        }
    }
}
