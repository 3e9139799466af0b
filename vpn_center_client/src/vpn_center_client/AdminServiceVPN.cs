/*
 * Drives the single service VPN connection through the static ConnectionServiceVPN.
 * SetupServiceVPN gets a config from VPNBox, attaches the event handlers and starts the link;
 * Start, Stop, Restart and IsRunning then act on that same connection. Before each start, the kept
 * config is written out again by ServiceVPN.SaveTempConfig. Every status message and connection
 * event goes through AppendLog, which always logs and also shows a waiter while showLogOnScreen is
 * true. ShutdownServiceVPN drops the config, so Setup must run again before Start has any effect.
 */
using System;
using System.Collections.Generic;
using vpn_center_client.Properties;
using it.dratefen.vpnbox.api;
using it.dratefen.logger;

namespace vpn_center_client
{
    public class AdminServiceVPN
    {
        /// <summary>
        /// Null until SetupServiceVPN and again after ShutdownServiceVPN; StartServiceVPN does
        /// nothing while it is null.
        /// </summary>
        private Dictionary<String, String> config = null;
        /// <summary>
        /// Static, so it is shared by every instance; setup, start and restart set it and stop
        /// clears it.
        /// </summary>
        public static bool showLogOnScreen = false;

        public void SetupServiceVPN()
        {
            // showLogOnScreen is raised only further down, so this first message reaches the
            // screen only if the flag was already true.
            AppendLog("SERVICE VPN", " SETUP AND START ...");
            config = VPNBox.CreateServiceVpn();
            // Called before the handlers are attached below.
            ConnectionServiceVPN.Clean();
            ConnectionServiceVPN.onConnect += onConnect;
            ConnectionServiceVPN.onRestart += onRestart;
            ConnectionServiceVPN.onData += onData;
            ConnectionServiceVPN.onError += onError;
            ConnectionServiceVPN.onDisconnect += onDisconnect;
            showLogOnScreen = true;
            // When the connection already runs, Start is not called again.
            if (!ConnectionServiceVPN.Running)
            {
                ConnectionServiceVPN.Start(ServiceVPN.SaveTempConfig(config));
            }
        }

        public void StartServiceVPN()
        {
            showLogOnScreen = true;
            AppendLog("SERVICE VPN", " START ...");
            if (config != null)
            {
                if (!ConnectionServiceVPN.Running)
                {
                    ConnectionServiceVPN.Start(ServiceVPN.SaveTempConfig(config));
                }
            }            
        }

        public void StopServiceVPN()
        {
            AppendLog("SERVICE VPN", " STOP ...");
            // Passes false, where RestartServiceVPN passes true.
            ConnectionServiceVPN.Stop(false);
            showLogOnScreen = false;
        }

        public void ShutdownServiceVPN()
        {
            ConnectionServiceVPN.Close();
            ConnectionServiceVPN.Clean();
            config = null;
        }

        public bool IsRunningServiceVPN()
        {
            return ConnectionServiceVPN.Running;
        }

        public void RestartServiceVPN()
        {
            showLogOnScreen = true;
            // The screen flag is raised first, so the stop and the message after it are shown.
            ConnectionServiceVPN.Stop(true);
            AppendLog("SERVICE VPN", " RESTARTED ...");
        }

        private void AppendLog(String tag, String data)
        {
            Logger.Add(LogLevel.INFO, String.Format("[{0}] {1}\r\n", tag, data), null);
            if (showLogOnScreen)
            {
                // A new ServiceVPNConnectionManager is created for each message.
                new ServiceVPNConnectionManager().ShowWaiter(tag + " " + data);
            }
        }

        private void onData(object sender, DataEventArgs e)
        {
            AppendLog("SERVICE VPN", e.Data);
        }

        private void onConnect(object sender, EventArgs e)
        {
            AppendLog("SERVICE VPN", "CONNECT ...");
        }

        private void onRestart(object sender, EventArgs e)
        {
            AppendLog("SERVICE VPN", "RESTART ...");
        }

        private void onDisconnect(object sender, EventArgs e)
        {
            AppendLog("SERVICE VPN", "DISCONNECT ...");
        }

        private void onError(object sender, ErrorEventArgs e)
        {
            // The fields of e are not read, so every error logs the same resource text.
            String error = Resources.CONNECTION_ERROR_LOG;
            AppendLog("SERVICE VPN", String.Format("ERROR {0}\r\n", error));
        }
    }
}
