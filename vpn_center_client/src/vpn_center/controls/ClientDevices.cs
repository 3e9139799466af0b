/*
 * Keeps a device list refreshed in the background and sends connect and disconnect requests to the
 * device API, raising OnConnect with the API's reply. Every instance subscribes to one static
 * 10-second timer. Each tick starts Reload, which fetches the list on a Worker. When the fetch
 * completes, the handler does one of three things: stops the timer on error, refreshes the
 * connected device's vpn in P2P mode, or re-enables the timer and tries Autoconnect. Connect and
 * Disconnect turn the timer off, and their completion handlers turn it back on, so the timer
 * starts no reloads while a request is running.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using vpn_center_client;

namespace vpn_center.controls
{
    /// <summary>
    /// Carries the result of a connect to OnConnect subscribers: config is the dictionary the
    /// connect call returned, inuse is true when its "already_logged" entry equals "true" ignoring
    /// case, and logged_user is "UNKNOWN" when the reply has no logged_user key.
    /// </summary>
    public class DeviceEventArgs : EventArgs
    {
        public int mode { get; set; }

        public it.dratefen.vpnbox.api.Device device { get; set; }

        public Dictionary<string, string> config { get; set; }
        public bool inuse { get; set; }

        public string logged_user { get; set; }
    }

    public class ClientDevices
    {
        /// <summary>
        /// Autoconnect acts only while this is 0 and sets it to 1, and nothing in this class resets
        /// it, so autoconnect runs at most once per instance.
        /// </summary>
        private int retry = 0;

        private int _mode = 0;
        /// <summary>
        /// Replaced by each successful reload on a worker; null until the first reload completes.
        /// </summary>
        private List<it.dratefen.vpnbox.api.Device> _devices = null;
        private Dictionary<string, string> _connect = null;
        private Dictionary<string, string> _disconnect = null;
        /// <summary>
        /// Target of both connect and disconnect; outside P2P mode Connect fills it with a
        /// placeholder whose id and tag are "SINGLE-LAN".
        /// </summary>
        private it.dratefen.vpnbox.api.Device _connected_device = null;
        private vpn_center_api.commands.Manager manager = null;

        public event OnConnectEventHandler OnConnect;

        public it.dratefen.vpnbox.api.Device ConnectedDevice { get { return _connected_device; } }
        public bool Connected { get; set; }
        public List<it.dratefen.vpnbox.api.Device> Devices { get { return _devices; } }
        public vpn_center_api.commands.Manager Manager() { return manager; }

        public string Search { get; set; }

        /// <summary>
        /// Static, so every instance shares it, and each constructor adds one more Elapsed handler
        /// to it.
        /// </summary>
        private static System.Timers.Timer timerUpdate = new System.Timers.Timer(10000);
        /// <summary>
        /// Gates the timer's Reload; it starts true and nothing in this class changes it.
        /// </summary>
        private bool _status = true;
        
        /// <summary>
        /// Sets the culture and starts the shared timer before the Manager is created.
        /// </summary>
        public ClientDevices()
        {
            vpnbox_workspace.Workspace.SetCulture();

            timerUpdate.Elapsed += timerUpdate_Elapsed;
            timerUpdate.AutoReset = true;
            EnableTimer();
            manager = new vpn_center_api.commands.Manager(vpnbox_workspace.Workspace.DocumentsFolder);
        }

        /// <summary>
        /// Runs on each 10000 ms tick and only starts a new background Reload; it does not wait for
        /// the fetch.
        /// </summary>
        void timerUpdate_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {

            if (it.dratefen.vpnbox.api.ApiParser.Debug)
            {
                it.dratefen.logger.Logger.Add(it.dratefen.logger.LogLevel.DIAG, String.Format("Timer Update elapsed event raised at {0:HH:mm:ss.fff}", e.SignalTime));
            }
            if (_status)
            {
                Reload();
            }
        }

        public void EnableTimer()
        {
            // Keeps the timer off when the class is created in the forms designer.
            if (LicenseManager.UsageMode != LicenseUsageMode.Designtime)
            {
                timerUpdate.Enabled = true;
                if (it.dratefen.vpnbox.api.ApiParser.Debug)
                {
                    it.dratefen.logger.Logger.Add(it.dratefen.logger.LogLevel.DIAG, "Timer enabled");
                }
            }
        }

        public void DisableTimer()
        {
            timerUpdate.Enabled = false;
            if (it.dratefen.vpnbox.api.ApiParser.Debug)
            {
                it.dratefen.logger.Logger.Add(it.dratefen.logger.LogLevel.DIAG, "Timer disabled");
            }
        }

        /// <summary>
        /// The result arrives through worker_Reload_WorkCompleted, not as a return value.
        /// </summary>
        public void Reload()
        {
            Worker w = new Worker(new DoWorkEventHandler(worker_Reload_DoWork), null, new RunWorkerCompletedEventHandler(worker_Reload_WorkCompleted), false);
            w.Run(null);
        }

        private void worker_Reload_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                _devices = it.dratefen.vpnbox.api.VPNBox.ClientDevices();
            }
            catch (Exception ex)
            {
                // The exception is stored rather than thrown so the completion handler can report
                // it.
                e.Result = ex;
            }
        }

        /// <summary>
        /// The parser error is checked before the exception, even when the fetch itself succeeded.
        /// Both error branches leave the timer off, so no further reload runs until something calls
        /// EnableTimer again.
        /// </summary>
        private void worker_Reload_WorkCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (it.dratefen.vpnbox.api.VPNBox.HasParserError)
            {
                DisableTimer();
                it.dratefen.utility.HelperDialog.WarningDialog(String.Format(vpn_center_client.Properties.Resources.PARSER_ERROR, it.dratefen.vpnbox.api.VPNBox.ParserError));
            }
            else if (e.Result != null)
            {
                DisableTimer();
                it.dratefen.utility.HelperDialog.ErrorDialog(String.Format("ERROR: {0}", ((Exception)e.Result).Message), (Exception)e.Result);
                Logging.Dump(((Exception)e.Result).Message, (Exception)e.Result);
            }
            else
            {
                // EnableTimer runs before Autoconnect, so a connection that Autoconnect starts keeps
                // the timer off until it completes.
                if (this.ConnectedDevice == null)
                {
                    EnableTimer();
                    Autoconnect();
                }
                else
                {
                    // The connected device object is kept, and only its vpn is taken from the
                    // fresh entry with the same id. If that id is no longer listed, vpn becomes
                    // null.
                    if (it.dratefen.vpnbox.api.VPNBox.P2P)
                    {
                        //se sono già connesso aggiorno la vpn del dispositivo
                        var dev_vpn = _devices.Find(d => d.id == ConnectedDevice.id);
                        this.ConnectedDevice.vpn = (dev_vpn == null) ? null : dev_vpn.vpn;
                    }
                }
            }
        }

      
        private void worker_connect_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                it.dratefen.logger.Logger.Add(it.dratefen.logger.LogLevel.INFO, String.Format("Connecting to {0} in {1} mode", _connected_device.id, _mode == 1 ? "P2P" : "SL"));
                _connect = it.dratefen.vpnbox.api.VPNBox.Connect(_connected_device.id);
            }
            catch (Exception ex)
            {
                e.Result = ex;
            }
        }

        /// <summary>
        /// The timer is re-enabled whatever the outcome. On success, the reply must hold an
        /// "already_logged" key, because it is indexed directly.
        /// </summary>
        private void worker_connect_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            EnableTimer();
            if (e.Result == null)
            {
                if (OnConnect != null)
                {
                    string lu = "UNKNOWN";
                    if (_connect.ContainsKey("logged_user"))
                    {
                        lu = _connect["logged_user"];
                    }
                    OnConnect(this, new DeviceEventArgs() { config = _connect, device = _connected_device, mode = _mode, inuse = _connect["already_logged"].ToLower() == "true", logged_user = lu });
                }
            }
            else
            {
                it.dratefen.utility.HelperDialog.ErrorDialog(String.Format("ERROR: {0}", ((Exception)e.Result).Message), (Exception)e.Result);
                Logging.Dump(((Exception)e.Result).Message, (Exception)e.Result);
            }
        }

        private void worker_disconnect_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                it.dratefen.logger.Logger.Add(it.dratefen.logger.LogLevel.INFO, String.Format("Disconnecting from {0} in {1} mode", _connected_device.id, _mode == 1 ? "P2P" : "SL"));
                _disconnect = it.dratefen.vpnbox.api.VPNBox.Disconnect(_connected_device.id);
            }
            catch (Exception ex)
            {
                e.Result = ex;
            }
        }

        private void worker_disconnect_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            EnableTimer();
            if (e.Result != null)
            {
                it.dratefen.utility.HelperDialog.ErrorDialog(String.Format("ERROR: {0}", ((Exception)e.Result).Message), (Exception)e.Result);
                Logging.Dump(((Exception)e.Result).Message, (Exception)e.Result);
            }
        }

        /// <summary>
        /// Outside P2P mode, it clears the last reply and falls back to a placeholder device when
        /// none is set. In P2P mode with a search string and a list, it looks up the device again
        /// in the latest list and keeps the previous device if the lookup finds nothing.
        /// </summary>
        public void Connect()
        {
            DisableTimer();
            if (!it.dratefen.vpnbox.api.VPNBox.P2P)
            {
                _connect = null;
                if (_connected_device == null)
                {
                    _connected_device = new it.dratefen.vpnbox.api.Device() { id = "SINGLE-LAN", tag = "SINGLE-LAN" };
                }
            }
            else if (this.Search != null && _devices != null)
            {
                // Point-to-Point connects to the chosen device as the latest list holds it.
                _connected_device = FindDeviceBy(this.Search) ?? _connected_device;
            }
            _mode = 1;
            Worker w = new Worker(new DoWorkEventHandler(worker_connect_DoWork), null, new RunWorkerCompletedEventHandler(worker_connect_RunWorkerCompleted), false);
            w.Run(null);
        }

        /// <summary>
        /// Uses the id of the device already held in _connected_device, so a device must have been
        /// set by an earlier Connect.
        /// </summary>
        public void Disconnect()
        {
            DisableTimer();
            _mode = 1;
            Worker w = new Worker(new DoWorkEventHandler(worker_disconnect_DoWork), null, new RunWorkerCompletedEventHandler(worker_disconnect_RunWorkerCompleted), false);
            w.Run(null);
        }


        /// <summary>
        /// Linear scan returning the first device whose imei, mac or id equals the string. For
        /// example, a search string equal to a device's mac returns that device; it returns null
        /// when nothing matches.
        /// </summary>
        private it.dratefen.vpnbox.api.Device FindDeviceBy(string id)
        {
            foreach (var d in _devices)
            {
                if (d.imei == id || d.mac == id || d.id == id)
                {
                    return d;
                }
            }
            return null;
        }

        private void ConnectTo(it.dratefen.vpnbox.api.Device device)
        {
            if (device == null)
            {
                // The not-found message is formatted with an empty string as its argument.
                it.dratefen.utility.HelperDialog.ErrorDialog(String.Format(vpn_center_client.Properties.Resources.ERROR_DEVICE_NOT_FOUND, ""));
            }
            else
            {
                // Connects only when the device is online and configured. Otherwise it shows
                // an error with the device imei.
                if (device.Online() && device.status == it.dratefen.vpnbox.api.VPNBOX.DEVICE_STATUS_CONFIGURED)
                {
                    _connected_device = device;
                    Connect();
                }
                else
                {
                    it.dratefen.utility.HelperDialog.ErrorDialog(String.Format(vpn_center_client.Properties.Resources.ERROR_DEVICE_NOT_ONLINE, device.imei));
                }
            }
        }

        /// <summary>
        /// With a search string set, it connects to the matching device. Without one, it connects
        /// only when the list holds exactly one device, so a list of two devices does nothing. The
        /// counter is raised before ConnectTo, so a not-found or offline device still uses up the
        /// single attempt.
        /// </summary>
        public void Autoconnect()
        {
            it.dratefen.logger.Logger.Add(it.dratefen.logger.LogLevel.INFO, "Autoconnect");
            if (this.Search != null)
            {
                if (it.dratefen.vpnbox.api.ApiParser.Debug)
                {
                    it.dratefen.logger.Logger.Add(it.dratefen.logger.LogLevel.DIAG, String.Format("Device Search String: {0}", this.Search));
                }
                it.dratefen.vpnbox.api.Device device = FindDeviceBy(this.Search);
                if (retry == 0)
                {
                    retry++;//=1
                    ConnectTo(device);
                }
            }
            else
            {
                if (it.dratefen.vpnbox.api.ApiParser.Debug)
                {
                    it.dratefen.logger.Logger.Add(it.dratefen.logger.LogLevel.DIAG, String.Format("Devices count : {0}", _devices.Count));
                }
                // Esiste solo un dispositivo, autoconnessione
                if (_devices.Count == 1 && retry == 0)
                {
                    retry++;//=1
                    ConnectTo(_devices[0]);
                }
            }
        }
    }
}
