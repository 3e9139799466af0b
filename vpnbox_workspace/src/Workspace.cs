/*
 * Extends a workspace base class with the app's language choice, standard folders, update feeds
 * and a version check. SetCulture reads the "Language" entry that SwitchITA and SwitchENG store,
 * and falls back on the thread's current culture when the workspace does not exist. It changes
 * only the calling thread's cultures, so each thread that needs them must call it.
 */
using it.dratefen.logger;
using it.dratefen.updater;
using System;
using System.Reflection;
using System.IO;
using System.Threading;
using System.Globalization;
using System.ComponentModel;

namespace vpnbox_workspace
{
    public class Workspace : it.dratefen.simpleworkspace.Workspace
    {
        ///<summary>
        /// english
        ///</summary>
        private const string eng = "en";
        ///<summary>
        /// italian
        ///</summary>
        private const string ita = "it";
        ///<summary>
        /// english culture
        ///</summary>
        private const string eng_code = "en-GB";
        ///<summary>
        /// italian culture
        ///</summary>
        private const string ita_code = "it-IT";

        public static void SetCulture()
        {
            // In the designer the culture is left alone and nothing is logged.
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
                return;
            if (Workspace.Exists)
            {
                // With a workspace, only a stored "en-GB" forces English; any other stored value
                // keeps the thread's existing culture.
                if (IsEnglish)
                {
                    Thread.CurrentThread.CurrentCulture = EngCulture;
                    Thread.CurrentThread.CurrentUICulture = EngCulture;
                }
            }
            else
            {
                // Without a workspace, every system language other than Italian becomes English:
                // "de" switches, "it" stays.
                if (Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName != ita)
                {
                    Thread.CurrentThread.CurrentCulture = EngCulture;
                    Thread.CurrentThread.CurrentUICulture = EngCulture;
                }
            }

            Logger.Add(LogLevel.DETAILED, "LANGUAGE: " + Thread.CurrentThread.CurrentUICulture.DisplayName);
        }

        /// <summary>
        /// Exact string match, so a missing or differently written value counts as not English.
        /// </summary>
        public static Boolean IsEnglish { get { return Workspace.Read("Language") == eng_code; } }

        public static void SwitchITA()
        {
            Workspace.Store("Language", ita_code);
        }

        public static void SwitchENG()
        {
            Workspace.Store("Language", eng_code);
        }

        /// <summary>
        /// A new CultureInfo is built on each access.
        /// </summary>
        public static CultureInfo EngCulture { get { return CultureInfo.CreateSpecificCulture(eng); } }

        public static CultureInfo ItaCulture { get { return CultureInfo.CreateSpecificCulture(ita); } }

        public static CultureInfo Culture { get { return Thread.CurrentThread.CurrentCulture; } }

        public static String Documents { get { return Environment.GetFolderPath(Environment.SpecialFolder.Personal); } }

        /// <summary>
        /// The separators are the platform's, so that a command started there finds its folder.
        /// </summary>
        public static String DocumentsFolder { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), @"Dratefen\VPN Box 2\".Replace('\\', Path.DirectorySeparatorChar)); } }

        /// <summary>
        /// Ritorna il path dell'exe in esecuzione
        /// </summary>
        public static string AppPath { get { return Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location); } }

        /// <summary>
        /// Crea updater
        /// </summary>
        public static Updater getUpdater(Boolean client)
        {
            // client selects the communicator feed and installer; otherwise the manager's feed and
            // installer are used.
            if (!client)
                return new Updater("https://www.updates.example/Software/VPNBOX/vb_manager_ver.xml", "/vb/version", "/vb/url", "vb_manager_setup.exe");
            return new Updater("https://www.updates.example/Software/VPNBOX2/vb_communicator_nogui_ver.xml", "/vb/version", "/vb/url", "vb_client_setup.exe");
        }

        public static Boolean IsCompatible(String vpnbox, String version)
        {

            String[] v = vpnbox.Split('.');
            String[] vm = version.Split('.');
            // Compares only the major numbers: vpnbox "3.1" with version "5.0" gives 3 == 5 - 2,
            // so they are compatible. A vpnbox major of exactly "2" is compatible with any
            // version. A non-numeric major makes Convert.ToInt16 throw a FormatException.
            Boolean major = Convert.ToInt16(v[0]) == Convert.ToInt16(vm[0]) - 2;
            return major || v[0] == "2";
        }
    }
}
