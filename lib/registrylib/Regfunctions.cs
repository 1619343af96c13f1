/*
 * Wraps registry reads, writes and deletes so that each catches exceptions, logs them through
 * Logfunctions and returns null or false instead. It uses them for a current-user Run entry that
 * starts the running executable at logon.
 */
using System;
using System.Windows.Forms;
using logmanager;
using Microsoft.Win32;

namespace registrylib
{
    public static class Regfunctions
    {
        /// <summary>
        /// The value as text, or null when the key or value is missing.
        /// </summary>
        public static string GetRegistryValue(RegistryHive hive, string keyPath, string valueName, RegistryView view = RegistryView.Default)
        {
            // OpenSubKey gives null for a missing key and GetValue gives null for a missing value,
            // so both fall through as null without an exception. Other value kinds become text
            // through ToString; for example, a DWORD 1 gives "1".
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (var key = baseKey.OpenSubKey(keyPath))
                    return key?.GetValue(valueName)?.ToString();
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", $"GetRegistryValue {keyPath}\\{valueName}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Writes a string value, creating the key when needed.
        /// </summary>
        public static bool AddRegistryValue(RegistryHive hive, string keyPath, string valueName, string value, RegistryView view = RegistryView.Default)
        {
            try
            {
                // CreateSubKey opens the key writable and creates it when missing; an existing
                // value of any kind is replaced by a string.
                using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (var key = baseKey.CreateSubKey(keyPath))
                    key.SetValue(valueName, value, RegistryValueKind.String);
                return true;
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", $"AddRegistryValue {keyPath}\\{valueName}: {ex.Message}");
                return false;
            }
        }

        public static bool IsValueExisting(RegistryHive hive, string keyPath, string valueName)
        {
            // An empty string value still counts as existing, since only null means missing; the
            // read always uses the default view.
            return GetRegistryValue(hive, keyPath, valueName) != null;
        }

        public static bool IsKeyExisting(RegistryHive hive, string keyPath)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
                using (var key = baseKey.OpenSubKey(keyPath))
                    return key != null;
            }
            catch
            {
                // Unlike the other methods, a failure here is not logged.
                return false;
            }
        }

        public static bool DeleteRegistryValue(RegistryHive hive, string keyPath, string valueName)
        {
            try
            {
                // With a missing key nothing is deleted and true is still returned. DeleteValue is
                // told not to throw on a missing value, so true means the value is absent
                // afterwards, not that one was removed.
                using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
                using (var key = baseKey.OpenSubKey(keyPath, true))
                    key?.DeleteValue(valueName, false);
                return true;
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", $"DeleteRegistryValue {keyPath}\\{valueName}: {ex.Message}");
                return false;
            }
        }
    }

    /// <summary>
    /// The client's run-at-logon entry in the current user's Run key.
    /// </summary>
    public static class Startup
    {
        private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string EntryName = "JalnoTec";

        public static bool Exists()
        {
            return Regfunctions.IsValueExisting(RegistryHive.CurrentUser, RunKey, EntryName);
        }

        public static bool Add(string arguments)
        {
            // The quotes keep a path with spaces as one token. Trim drops the trailing space when
            // arguments is empty or null, leaving just the quoted path.
            return Regfunctions.AddRegistryValue(RegistryHive.CurrentUser, RunKey, EntryName, ("\"" + Application.ExecutablePath + "\" " + arguments).Trim());
        }

        public static bool Delete()
        {
            return Regfunctions.DeleteRegistryValue(RegistryHive.CurrentUser, RunKey, EntryName);
        }
    }
}
