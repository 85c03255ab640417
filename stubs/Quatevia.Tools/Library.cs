/*
 * Stand-in for the maker's Quatevia.Tools assembly: tells which Windows version runs this
 * process, with the members that the network library calls.
 */
using System;

namespace Quatevia.Tools
{
    public enum WindowsVersion
    {
        Unknown,
        Windows7
    }

    public static class Library
    {
        public static WindowsVersion GetSystemVersion()
        {
            OperatingSystem system = Environment.OSVersion;
            if (system.Platform == PlatformID.Win32NT && system.Version.Major == 6 && system.Version.Minor == 1)
                return WindowsVersion.Windows7;
            return WindowsVersion.Unknown;
        }
    }
}
