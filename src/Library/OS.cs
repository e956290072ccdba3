/*
 * Recognises Windows releases by matching the NT platform together with an exact major and minor
 * version number, and exposes the service-pack string and the full version text.
 */
using System;

namespace Ixledor.Library
{
    public class OS
    {
        public static bool IsXP()
        {
            // NT 5.1 and 5.2 both count as XP, so either version returns true.
            return IsWindowsNT(5, 1) || IsWindowsNT(5, 2);
        }

        public static bool IsVista()
        {
            return IsWindowsNT(6, 0);
        }

        public static bool IsWin7()
        {
            return IsWindowsNT(6, 1);
        }

        public static bool IsWin8()
        {
            // Versions 6.2 and 6.3 both count here.
            return IsWindowsNT(6, 2) || IsWindowsNT(6, 3);
        }

        public static string ServicePackVersion()
        {
            return Environment.OSVersion.ServicePack;
        }

        public static string Version()
        {
            return Environment.OSVersion.Version.ToString();
        }

        private static bool IsWindowsNT(int major, int minor)
        {
            OperatingSystem os = Environment.OSVersion;
            // On a non-NT platform this is false whatever the numbers, so every IsXXX check
            // returns false there.
            return os.Platform == PlatformID.Win32NT && os.Version.Major == major && os.Version.Minor == minor;
        }
    }
}
