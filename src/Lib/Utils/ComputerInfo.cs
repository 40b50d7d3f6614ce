/*
 * Reads Windows build details from the local machine's CurrentVersion registry key. The key is
 * reopened on each property access, and an empty string is returned when the key or value is
 * missing or the read fails.
 */
using Microsoft.Win32;

namespace CalvaRia.Framework
{
    /// <summary>
    /// Windows version details read from the registry
    /// </summary>
    public static class ComputerInfo
    {
        private static readonly string CURRENT_VERSION_PATH = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/windows/desktop/ms724832
        /// </summary>
        public static string BuildLab => TryGetRegistryKey(CURRENT_VERSION_PATH, "BuildLab", out object value)
            ? value.ToString()
            : string.Empty;

        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/windows/desktop/ms724832
        /// </summary>
        public static string Edition => TryGetRegistryKey(CURRENT_VERSION_PATH, "EditionID", out object value)
            ? value.ToString()
            : string.Empty;

        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/windows/desktop/ms724832
        /// </summary>
        public static string ReleaseId => TryGetRegistryKey(CURRENT_VERSION_PATH, "ReleaseId", out object value)
            ? value.ToString()
            : string.Empty;

        /// <summary>
        /// Returns false, with value null, for a missing key, a missing value name or any exception
        /// such as denied access; the key handle is disposed on every path.
        /// </summary>
        private static bool TryGetRegistryKey(string path, string key, out object value)
        {
            value = null;
            try
            {
                using (var rk = Registry.LocalMachine.OpenSubKey(path))
                {
                    if (rk == null) return false;
                    value = rk.GetValue(key);
                    return value != null;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
