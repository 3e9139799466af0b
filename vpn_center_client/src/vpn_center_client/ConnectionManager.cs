/*
 * Sends the base connection manager's waiter calls and its own static tray helpers to the static
 * Main instance, and reports the running assembly's version. Main must be assigned before any of
 * these calls.
 */
using it.dratefen.logger;
using it.dratefen.utility;
using System;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using vpn_center_client.Properties;
using it.dratefen.vpnbox.api;

namespace vpn_center_client
{
    class ConnectionManager : it.dratefen.vpnbox.api.ConnectionManager
    {
        public static Main Main = null;

        public static String Version
        {
            get
            {
                System.Version version = Assembly.GetExecutingAssembly().GetName().Version;
                return string.Format("{0}.{1}.{2}.{3}", version.Major, version.Minor, version.Build, version.Revision);
            }
        }

        public override void ShowWaiter()
        {
            // Passes null as the status text.
            Main.ShowStatus(null);
        }

        public override void HideWaiter()
        {
            Main.HideStatus();
        }

        public static void ShowTray()
        {
            Main.ShowTray();
        }

        public static void HideTray()
        {
            Main.HideTray();
        }

        public static void MessageTray(String message, int timeout = 5000)
        {
            Main.MessageTray(message, timeout);
        }
    }
}
