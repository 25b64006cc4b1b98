/*
 * Manages an autostart value under the current user's Run key, reached through HKEY_USERS by the
 * account's SID. The key path is built once, on first use of the class. SetStartup writes or
 * deletes the value holding this assembly's file path. GetStartup reports whether the stored path
 * matches the current one, ignoring case.
 */
using Microsoft.Win32;
using System;
using System.Reflection;
using System.Security.Principal;

namespace IEProxyManagerWin.Utils
{
    public static class Regedit
    {
        /// <summary>
        /// Computed during type initialisation, so a failed SID lookup surfaces as a
        /// TypeInitializationException on first access.
        /// </summary>
        public static string STARTUP_KEY = GetCurrentSID() + "\\Software\\Microsoft\\Windows\\CurrentVersion\\Run";

        public static void SetStartup(bool enabled)
        {
            RegistryKey registryKey = null;

            try
            {
                registryKey = Registry.Users.OpenSubKey(STARTUP_KEY, true);
                if (enabled)
                {
                    if (registryKey == null)
                    {
                        registryKey = Registry.Users.CreateSubKey(STARTUP_KEY);
                    }
                    registryKey.SetValue("IEProxyManager", Assembly.GetExecutingAssembly().Location, RegistryValueKind.String);
                }
                else if (registryKey != null)
                {
                    // This overload throws if the key exists but the value does not.
                    registryKey.DeleteValue("IEProxyManager");
                }
            }
            finally
            {
                if (registryKey != null)
                {
                    registryKey.Close();
                }
            }
        }

        public static bool GetStartup()
        {
            object value = Registry.GetValue("HKEY_USERS\\" + STARTUP_KEY, "IEProxyManager", null);
            // A missing key or value gives null here, so the result is false.
            return value != null && value.ToString().ToLower().Equals(Assembly.GetExecutingAssembly().Location.ToLower());
        }

        public static string GetCurrentSID(string userName = null)
        {
            NTAccount ntaccount = new NTAccount((userName == null) ? Environment.UserName : userName);
            SecurityIdentifier securityIdentifier = (SecurityIdentifier)ntaccount.Translate(typeof(SecurityIdentifier));
            return securityIdentifier.ToString();
        }
    }
}
