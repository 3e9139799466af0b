/*
 * Runs a point-to-point VPN session to one selected device. A device chosen in ClientDevices
 * arrives through OnConnect, its config is written to a temporary file and handed to the static
 * ConnectionClient, and when that reports the tunnel up a worker polls the device until it answers
 * ping or the timeout passes. The device field is the session state: it is set on connect, cleared
 * on export, on an offline device or by Disconnect, and IsConnected tests only that field. The
 * ClientDevices refresh timer is paused while a connection is set up and resumed when ping
 * succeeds, the attempt ends, or Disconnect runs.
 */
using it.dratefen.utility;
using it.dratefen.vpnbox.api;
using System;
using vpn_center_api.commands;
using vpn_center_client;

namespace vpn_center.controls
{
    public class ClientP2P : IClient, IVpnData, IWebInterface
    {
        /// <summary>
        /// Device of the current or pending session; null means no session, and
        /// clientDevices_OnConnect refuses a new device while this is set.
        /// </summary>
        private Device device;
        /// <summary>
        /// Config received with the device; it is passed along with the device when the temporary
        /// or exported config is written.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, string> config;
        private Manager manager;

        /// <summary>
        /// Source of the device list and of the OnConnect event that starts a session; this class
        /// drives its Connected flag and its refresh timer.
        /// </summary>
        public ClientDevices ClientDevices;
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Client has no storage of its own: it reads and writes the ClientDevices search text.
        /// </summary>
        public string Client { get { return ClientDevices.Search; } set { ClientDevices.Search = value; } }
        public bool PingOk { get; set; }

        /// <summary>
        /// Layer 2 devices (l2 == 1) report IP and netmask, while others report the vpn value, or
        /// an empty string when that is null or empty. The getter reads device directly, so it
        /// assumes a device is held.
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

        public Manager Manager()
        {
            return manager;
        }

        /// <summary>
        /// One dialog instance is reused for every export.
        /// </summary>
        private System.Windows.Forms.FolderBrowserDialog folderBrowser = new System.Windows.Forms.FolderBrowserDialog();

        /// <summary>
        /// Reload fills the device list after the OnConnect handler is attached. ConnectionClient
        /// events are static, so Clean is called before this instance attaches its five handlers.
        /// </summary>
        public ClientP2P()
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
        /// Each data event from the connection is copied into the info log.
        /// </summary>
        private void onData(object sender, vpn_center_client.DataEventArgs e)
        {
            it.dratefen.utility.HelperLog.AppendInfoLog("OVPN", e.Data);
        }

        /// <summary>
        /// Polls PingTest in a tight loop, recomputing the elapsed seconds since start. It stops
        /// when ping succeeds, the device becomes null, or the elapsed time reaches the timeout.
        /// PingOk is then elapsed &lt; timeout. With a timeout of 30, a reply at 4.2 s gives true,
        /// but still failing at 30.0 s gives false. A null device also ends the loop early with
        /// PingOk true, and the completion handler then marks the client not connected.
        /// </summary>
        private void worker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                vpn_center_client.ConnectionManager.MessageTray("Waiting for PING", 5000);
                int timeout = VPNBOX.DEVICE_PING_TIMEOUT;
                double waiting = 0;
                DateTime s = DateTime.Now.ToLocalTime();

                while (device?.PingTest() == false && waiting < timeout)
                    waiting = (DateTime.Now.ToLocalTime() - s).TotalSeconds;

                PingOk = waiting < timeout;
                if (PingOk) vpn_center_client.ConnectionManager.MessageTray("Ping OK", 5000);
                else vpn_center_client.ConnectionManager.MessageTray(vpn_center_client.Properties.Resources.VPN_DEV_UNREACHABLE, 5000);

            }
            catch (Exception ex)
            {
                // The exception becomes the worker result, which the completion handler shows in a
                // dialog and dumps.
                e.Result = ex;
            }
        }

        /// <summary>
        /// Only a successful ping with a device still held marks ClientDevices connected, runs
        /// autostart for that device id and resumes the refresh timer. A failed ping only logs, so
        /// the timer stays paused and the device stays held.
        /// </summary>
        private void worker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            if (PingOk)
            {
                if (device != null)
                {
                    ClientDevices.Connected = true;
                    manager.Autostart(device.id);
                    HelperLog.AppendInfoLog("OVPN", "Ping OK.");
                    ClientDevices.EnableTimer();
                }
                else
                {
                    ClientDevices.Connected = false;
                }
            }
            else
            {
                HelperLog.AppendErrorLog("OVPN", "Unreachable.");
            }
            // An exception from the ping stage is reported after the ping outcome has been
            // handled.
            if (e.Result != null)
            {
                HelperDialog.ErrorDialog(string.Format("ERROR: {0}", ((Exception)e.Result).Message), (Exception)e.Result);
                vpn_center_client.Logging.Dump(((Exception)e.Result).Message, (Exception)e.Result);
            }
        }

        /// <summary>
        /// Raised by ConnectionClient when the tunnel is up. The ping check is handed to a Worker
        /// that has both DoWork and completion handlers.
        /// </summary>
        private void onConnect(object sender, EventArgs e)
        {
            HelperLog.AppendInfoLog("OVPN", "Waiting for ping.");
            vpn_center_client.Worker w = new vpn_center_client.Worker(
                new System.ComponentModel.DoWorkEventHandler(worker_DoWork),
                null,
                new System.ComponentModel.RunWorkerCompletedEventHandler(worker_RunWorkerCompleted),
                false);
            w.Run(null);
        }

        /// <summary>
        /// Restart and disconnect events only clear the Connected flag. The device stays set, so
        /// IsConnected keeps returning true until Disconnect is called.
        /// </summary>
        private void onRestart(object sender, EventArgs e)
        {
            HelperLog.AppendInfoLog("OVPN", "RESTART");
            ClientDevices.Connected = false;
        }

        private void onDisconnect(object sender, EventArgs e)
        {
            HelperLog.AppendInfoLog("OVPN", "DISCONNECTED");
            ClientDevices.Connected = false;
        }

        /// <summary>
        /// Error code 2 gives a message that includes the device port, and every other code uses
        /// the generic log message. The dialog is skipped while another is open, so repeated errors
        /// do not stack, but the error is always logged.
        /// </summary>
        private void onError(object sender, vpn_center_client.ErrorEventArgs e)
        {
            string msg = null;
            if (e.code == 2)
            {
                msg = string.Format(vpn_center_client.Properties.Resources.CONNECTION_ERROR, device.port);

                if (!HelperDialog.DialogOpened)
                    HelperDialog.ErrorDialog(msg, null);
            }
            else
            {
                msg = vpn_center_client.Properties.Resources.CONNECTION_ERROR_LOG;

                if (!HelperDialog.DialogOpened)
                    HelperDialog.ErrorDialog(msg, null);
            }
            HelperLog.AppendErrorLog("OVPN", string.Format("ERROR {0}\r\n", msg));
        }

        /// <summary>
        /// Steps run in order: ClientDevices, the temporary config of the current user, the held
        /// device, the Connected flag, then ConnectionClient. With no device it logs a warning and
        /// returns before the timer line, so the timer is not resumed on that path. An exception is
        /// only logged, and any steps not yet reached stay undone.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                if (device == null)
                {
                    HelperLog.AppendErrorLog("VPNB", string.Format("WARNING: {0}\r\n", "Device already disconnected"));
                    return;
                }

                ClientDevices.Disconnect();
                vpn_center_client.PTP.CleanTempConfig(it.dratefen.vpnbox.api.ConnectionManager.Username);
                this.device = null;
                ClientDevices.Connected = false;
                vpn_center_client.ConnectionClient.Close();
            }
            catch (Exception ex)
            {
                HelperLog.AppendErrorLog("VPNB", string.Format("ERROR: {0}\r\n", ex.Message));
            }
            ClientDevices.EnableTimer();
        }

        public void Connect()
        {
            ClientDevices.Connect();
        }

        /// <summary>
        /// True from the moment clientDevices_OnConnect accepts a device, even before ping has
        /// succeeded.
        /// </summary>
        public bool IsConnected()
        {
            return device != null;
        }

        /// <summary>
        /// Does nothing without a device. When the device fails to open its web admin, the error
        /// names the device by its tag, or by its imei if the tag is empty.
        /// </summary>
        public void OpenWebAdmin()
        {
            if (device == null) return;
            if (!device.OpenWebAdmin())
            {
                HelperDialog.ErrorDialog(string.Format(vpn_center_client.Properties.Resources.NON_RAGGIUNGIBILE, (!string.IsNullOrEmpty(device.tag) ? device.tag : device.imei)), null);
            }
        }

        public System.Collections.Generic.List<Device> Devices()
        {
            return ClientDevices.Devices;
        }

        public void UpdateCommands()
        {
            manager.Import(null);
        }

        /// <summary>
        /// Refuses a second device while one is held. When ISCompatibleIP returns a non-null value,
        /// that value is shown with the device tag in an info dialog, but the connection still goes
        /// ahead.
        /// </summary>
        private void clientDevices_OnConnect(object sender, DeviceEventArgs e)
        {
            if (device != null)
            {
                HelperDialog.ErrorDialog(vpn_center_client.Properties.Resources.CONNESSIONE_IN_CORSO, null);
                return;
            }

            string sameNet = HelperValidator.ISCompatibleIP(e.device.ip);
            if (sameNet != null)
            {
                HelperDialog.InfoDialog(string.Format(vpn_center_client.Properties.Resources.STESSA_RETE, e.device.tag, sameNet));
            }

            device = e.device;
            config = e.config;

            HelperLog.AppendInfoLog("OVPN", string.Format("Connecting to VPN Device {0}...", device.tag));
            // The refresh timer stays off until ping succeeds or Disconnect turns it back on; the
            // export and offline paths, which hold no device, turn it back on.
            ClientDevices.DisableTimer();

            // Mode 2 exports instead of connecting. The config is saved to the chosen folder, and
            // the device is cleared and the timer resumed whether or not a folder was picked.
            if (e.mode == 2)
            {
                if (folderBrowser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    vpn_center_client.PTP.SaveUserConfig(device, config, folderBrowser.SelectedPath);
                    HelperDialog.InfoDialog(string.Format(vpn_center_client.Properties.Resources.EXPORT_OK, folderBrowser.SelectedPath));
                }
                device = null;
                ClientDevices.EnableTimer();
                return;
            }

            // An offline device is rejected before any temporary config is written.
            if (!device.Online())
            {
                HelperDialog.ErrorDialog(vpn_center_client.Properties.Resources.DEVICE_NOT_CONNECTED, null);
                device = null;
                ClientDevices.EnableTimer();
                return;
            }

            // Start receives the return value of SaveTempConfig. ConnectionClient then raises
            // onConnect or onError, which continue the session.
            vpn_center_client.ConnectionClient.Start(vpn_center_client.PTP.SaveTempConfig(device, config));
            HelperLog.AppendInfoLog("OVPN", string.Format("Connecting ... LAN IP ADDRESS {0} ...", device.ip));

            HelperLog.AppendInfoLog("OVPN", string.Format("Connecting ... VPN IP TYPE (L3/L2): {0}", (device.l2 == 1 ? "LAYER 2" : device.vpn)));
        }

        /// <summary>
        /// The refresh timer is paused while the log is appended to file f and resumed afterwards,
        /// even if it was paused before this call.
        /// </summary>
        public void SaveLog(string f)
        {
            ClientDevices.DisableTimer();
            it.dratefen.logger.Logger.ToFile(f, it.dratefen.logger.LogFilePosition.Append);
            ClientDevices.EnableTimer();
        }
    }
}
