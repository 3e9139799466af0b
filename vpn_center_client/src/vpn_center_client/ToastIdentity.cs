/*
 * Gives the process a fixed Windows app identity for notifications and, on first run, marks that
 * identity's notifications as enabled in the current user's registry. Both methods log failures as
 * warnings instead of throwing. SETTINGS_KEY ends with the same ID that Declare sets, so both
 * methods act on one identity.
 */
using System;
using Microsoft.Win32;

namespace vpn_center_client
{
    // Identità di app visibile a Windows per le notifiche Windows 10/11.
    internal static class ToastIdentity
    {
        public const string APP_USER_MODEL_ID = "Dratefen.VpnClientCommunicator2";

        /// <summary>
        /// With PreserveSig false, a failing HRESULT becomes an exception, which Declare catches
        /// and logs.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, PreserveSig = false)]
        private static extern void SetCurrentProcessExplicitAppUserModelID(
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string appID);

        private const string SETTINGS_KEY =
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Notifications\Settings\" + APP_USER_MODEL_ID;

        public static void Declare()
        {
            try
            {
                SetCurrentProcessExplicitAppUserModelID(APP_USER_MODEL_ID);
            }
            catch (Exception ex)
            {
                it.dratefen.logger.Logger.Add(
                    it.dratefen.logger.LogLevel.WARN,
                    string.Format("AppUserModelID non impostato [{0}]", ex.Message), ex);
            }
        }

        // Attiva le notifiche dell'app al primo avvio, preservando una scelta
        // esplicita dell'utente.
        public static void SeedNotificationsEnabled()
        {
            try
            {
                // CreateSubKey opens the key, or creates it if it is missing.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SETTINGS_KEY))
                {
                    if (key == null) return;
                    // Any existing Enabled value, including a 0 set by the user, is left
                    // untouched, so the seed takes effect only once.
                    if (key.GetValue("Enabled") != null) return;

                    key.SetValue("Enabled", 1, RegistryValueKind.DWord);
                    it.dratefen.logger.Logger.Add(
                        it.dratefen.logger.LogLevel.INFO,
                        "Notifiche di sistema predisposte come attive (primo avvio)");
                }
            }
            catch (Exception ex)
            {
                it.dratefen.logger.Logger.Add(
                    it.dratefen.logger.LogLevel.WARN,
                    string.Format("Preferenza notifiche non impostata [{0}]", ex.Message), ex);
            }
        }
    }
}
