/*
 * Runs a single-LAN VPN connection and can install it as a service. A device from ClientDevices
 * arrives through OnConnect. Unless the device is in use, a session is already held or export is
 * requested, its config is written to a temporary file and passed to the static ConnectionClient,
 * whose events set ClientDevices.Connected directly, with no ping stage. InstallVpnAsAService
 * stops the service and runs Connect on a worker, then saves the service config and starts the
 * service. UninstallVpnAsAService sets manual start and removes that config.
 */
using it.dratefen.utility;
using it.dratefen.vpnbox.api;
using System;
using vpn_center_api.commands;
using vpn_center_client;

namespace vpn_center.controls
{
    public class ClientSL : IClient, IVpnAsAService, IVpnData, IWebInterface
    {
        /// <summary>
        /// Held device; null means no session. InstallVpnAsAService fills it with a SINGLE-LAN
        /// device when empty, so the service config has one to use.
        /// </summary>
        private Device device;
        private System.Collections.Generic.Dictionary<string, string> config;
        private Manager manager;

        public ClientDevices ClientDevices;
        public string Name { get; set; }
        public string Description { get; set; }
        public string Client { get { return ClientDevices.Search; } set { ClientDevices.Search = value; } }
        /// <summary>
        /// Same layer 2 or layer 3 choice as in the point-to-point client, and it likewise needs a
        /// held device.
        /// </summary>
        public string VPNData
        {
            get
            {
                if (device.l2 == 1)
                {
                    return string.Format(vpn_center_client.Properties.Resources.VPN_DATA_LAYER2, device.ip, device.netmask);
                }
                else
                {
                    if (string.IsNullOrEmpty(device.vpn)) return string.Empty;
                    else return string.Format(vpn_center_client.Properties.Resources.VPN_DATA_LAYER3, device.vpn);
                }
            }
        }
        public string ConnectedPingIp
        {
            get { return device.PingIP; }
        }

        private System.Windows.Forms.FolderBrowserDialog folderBrowser = new System.Windows.Forms.FolderBrowserDialog();

        /// <summary>
        /// Same setup order as the point-to-point client: the device list is reloaded after
        /// OnConnect is attached, then ConnectionClient is cleaned and this instance's handlers are
        /// attached to its static events.
        /// </summary>
        public ClientSL()
        {
            vpnbox_workspace.Workspace.SetCulture();
            manager = new Manager(vpnbox_workspace.Workspace.DocumentsFolder);
            ClientDevices = new ClientDevices();
            this.ClientDevices.OnConnect += new OnConnectEventHandler(clientDevices_OnConnect);
            ClientDevices.Reload();

            vpn_center_client.ConnectionClient.Clean();
            vpn_center_client.ConnectionClient.onConnect += new EventHandler(onConnect);
            vpn_center_client.ConnectionClient.onRestart += new EventHandler(onRestart);
            vpn_center_client.ConnectionClient.onData += new EventHandler<vpn_center_client.DataEventArgs>(onData);
            vpn_center_client.ConnectionClient.onError += new EventHandler<vpn_center_client.ErrorEventArgs>(onError);
            vpn_center_client.ConnectionClient.onDisconnect += new System.EventHandler(onDisconnect);
        }

        /// <summary>
        /// Checks run in order: a device already in use is refused first, then a session already
        /// held. Unlike the point-to-point client, there is no same-network notice, no online check
        /// and no timer pause.
        /// </summary>
        private void clientDevices_OnConnect(object sender, DeviceEventArgs e)
        {
            if (e.inuse)
            {
                HelperDialog.ErrorDialog(vpn_center_client.Properties.Resources.SINGLE_LAN_CONNESSIONE_ATTIVA, null);
                return;
            }

            if (device != null)
            {
                HelperDialog.ErrorDialog(vpn_center_client.Properties.Resources.CONNESSIONE_IN_CORSO, null);
                return;
            }

            HelperLog.AppendInfoLog("OVPN", "Trying to connect in SINGLE LAN ...");

            device = e.device;
            config = e.config;

            // Mode 2 saves the config to a chosen folder and clears the device whether or not a
            // folder was picked.
            if (e.mode == 2)
            {
                if (folderBrowser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    vpn_center_client.PTP.SaveUserConfig(device, config, folderBrowser.SelectedPath);
                    HelperDialog.InfoDialog(string.Format(vpn_center_client.Properties.Resources.EXPORT_OK, folderBrowser.SelectedPath));
                }
                device = null;
                return;
            }
            // The connection starts from the temporary config, and the connecting message is
            // logged only after Start returns.
            vpn_center_client.ConnectionClient.Start(vpn_center_client.PTP.SaveTempConfig(device, config));
            HelperLog.AppendInfoLog("OVPN", string.Format("Connecting to VPN Device {0}...", device.tag));

        }

        private void onData(object sender, DataEventArgs e)
        {
            it.dratefen.utility.HelperLog.AppendInfoLog("OVPN", e.Data);
        }

        /// <summary>
        /// Connected is set as soon as the tunnel reports up; nothing waits for a ping.
        /// </summary>
        private void onConnect(object sender, EventArgs e)
        {
            ClientDevices.Connected = true;
        }

        /// <summary>
        /// Restart and disconnect clear the Connected flag but not the device, so IsConnected stays
        /// true until Disconnect is called.
        /// </summary>
        private void onRestart(object sender, EventArgs e)
        {
            ClientDevices.Connected = false;
        }

        private void onDisconnect(object sender, EventArgs e)
        {
            ClientDevices.Connected = false;
        }

        /// <summary>
        /// Every error code gets the same generic message. The dialog is skipped when one is
        /// already open, and the error is always logged and Connected cleared.
        /// </summary>
        private void onError(object sender, vpn_center_client.ErrorEventArgs e)
        {
            string msg = vpn_center_client.Properties.Resources.CONNECTION_ERROR_LOG;

            if (!HelperDialog.DialogOpened)
                HelperDialog.ErrorDialog(msg, null);

            HelperLog.AppendErrorLog("OVPN", string.Format("ERROR {0}\r\n", msg));
            ClientDevices.Connected = false;
        }

        /// <summary>
        /// When a service configuration exists, the user is told and no connection starts. Connect
        /// returns normally in that case, without throwing.
        /// </summary>
        public void Connect()
        {
            if (vpn_center_client.PTP.IsServiceConfigured())
            {
                HelperDialog.ErrorDialog(vpn_center_client.Properties.Resources.ACCOUNT_SERVIZIO, null);
                return;
            }
            ClientDevices.Connect();
        }

        /// <summary>
        /// Unlike the point-to-point client, this has no null check and no timer resume. The
        /// temporary config of the current user is removed and the client closed even when no
        /// device was held.
        /// </summary>
        public void Disconnect()
        {
            ClientDevices.Disconnect();
            vpn_center_client.PTP.CleanTempConfig(it.dratefen.vpnbox.api.ConnectionManager.Username);
            HelperLog.AppendInfoLog("OVPN", "DISCONNECTED");
            device = null;
            vpn_center_client.ConnectionClient.Close();
        }

        public bool IsConnected()
        {
            return device != null;
        }

        public System.Collections.Generic.List<Device> Devices()
        {
            return ClientDevices.Devices;
        }
        public void UpdateCommands()
        {
            manager.Import(null);
        }
        public Manager Manager()
        {
            return manager;
        }
        /// <summary>
        /// The refresh timer is paused around the log write and then resumed unconditionally.
        /// </summary>
        public void SaveLog(string f)
        {
            ClientDevices.DisableTimer();
            it.dratefen.logger.Logger.ToFile(f, it.dratefen.logger.LogFilePosition.Append);
            ClientDevices.EnableTimer();
        }

        /// <summary>
        /// Does nothing without a device. On failure it shows a network message that does not name
        /// the device.
        /// </summary>
        public void OpenWebAdmin()
        {
            if (device == null) return;
            if (!device.OpenWebAdmin())
            {
                HelperDialog.ErrorDialog(vpn_center_client.Properties.Resources.RETE_NON_RAGGIUNGIBILE, null);
            }
        }

        /// <summary>
        /// A thrown exception becomes the result checked by the completion handler. Connect's
        /// refusal when a service is configured returns without throwing, so the completion handler
        /// still saves and starts the service in that case.
        /// </summary>
        private void worker_connect_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                Connect();
            }
            catch (Exception ex)
            {
                e.Result = ex;
            }
        }

        /// <summary>
        /// Service settings are saved and the service started only if Connect ran without error; on
        /// error it is reported, logged and rethrown. A failure to save or start is reported and
        /// logged.
        /// </summary>
        private void worker_connect_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            if (e.Result == null)
            {
                try
                {
                    vpn_center_client.PTP.SaveServiceConfigAuto(device, this.config);
                    vpn_center_client.OpenVPNBase.StartService();
                }
                catch (Exception ex)
                {
                    HelperDialog.ErrorDialog(string.Format("ERROR: {0}", ex.Message), null);
                    it.dratefen.logger.Logger.Add(it.dratefen.logger.LogLevel.error, string.Format("OPENVPN SERVICE ERROR [{0}]", ex.Message), ex);
                }
            }
            else
            {
                HelperDialog.ErrorDialog(string.Format("ERROR: {0}", ((Exception)e.Result).Message), (Exception)e.Result);
                it.dratefen.logger.Logger.Add(it.dratefen.logger.LogLevel.error, string.Format("OPENVPN SERVICE ERROR [{0}]", ((Exception)e.Result).Message), (Exception)e.Result);
                throw new Exception(string.Format("ERROR: {0}", ((Exception)e.Result).Message));
            }
        }

        /// <summary>
        /// Changes the service start mode, stops the service, makes sure a device is held, then
        /// starts the worker. It returns true once the worker is started. Failures in Connect or in
        /// saving and starting the service are reported later by the completion handler, not
        /// through this return value. It returns false only for exceptions from the steps in this
        /// method.
        /// </summary>
        public bool InstallVpnAsAService()
        {
            try
            {
                vpn_center_client.OpenVPNBase.ChangeServiceStartMode();
                vpn_center_client.OpenVPNBase.StopService();
                // A SINGLE-LAN device is created only when none is held, so SaveServiceConfigAuto
                // receives a device and IsConnected then returns true.
                if (this.device == null) this.device = new Device() { id = "SINGLE-LAN", tag = "SINGLE-LAN" };
                vpn_center_client.Worker w = new vpn_center_client.Worker(
                new System.ComponentModel.DoWorkEventHandler(worker_connect_DoWork),
                null,
                new System.ComponentModel.RunWorkerCompletedEventHandler(worker_connect_RunWorkerCompleted),
                false);
                w.Run(null);
            }
            catch (Exception ex)
            {
                HelperDialog.ErrorDialog(string.Format("ERROR: {0}", ex.Message), null);
                it.dratefen.logger.Logger.Add(it.dratefen.logger.LogLevel.error, string.Format("OPENVPN SERVICE ERROR [{0}]", ex.Message), ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sets the service to manual start, removes the saved service config of the current user,
        /// then stops the service. Any exception is reported and logged, false is returned, and the
        /// remaining steps stay undone.
        /// </summary>
        public bool UninstallVpnAsAService()
        {
            try
            {
                vpn_center_client.OpenVPNBase.ChangeServiceStartManual();
                vpn_center_client.PTP.CleanServiceConfig(it.dratefen.vpnbox.api.ConnectionManager.Username);
                vpn_center_client.OpenVPNBase.StopService();
            }
            catch (Exception ex)
            {
                HelperDialog.ErrorDialog(string.Format("ERROR: {0}", ex.Message), null);
                it.dratefen.logger.Logger.Add(it.dratefen.logger.LogLevel.error, string.Format("OPENVPN SERVICE ERROR [{0}]", ex.Message), ex);
                return false;
            }
            return true;
        }
    }
}
