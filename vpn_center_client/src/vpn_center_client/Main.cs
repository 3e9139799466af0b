/*
 * Runs the client as a tray-only form. The constructor sets the culture, wires the updater's
 * events, enables the service status timer, hides the window and calls Login. Login builds a
 * Connect from the arguments and, when it yields a client, runs InitInterface on the UI thread.
 * InitInterface checks the VPNBox configuration and the user's rights, picks a Point To Point or
 * Single Lan panel, and creates the AdminServiceVPN. From then on, menu handlers act on the panel
 * and refresh the labels through UpdateConnectionData and UpdateServiceVPNLabels, while the timer
 * polls the OpenVPN service state. Closing asks for confirmation, then tears everything down.
 */
using it.dratefen.updater;
using it.dratefen.utility;
using it.dratefen.vpnbox.api;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Windows.Forms;
using vpnbox_workspace;
using vpn_center.controls;
using vpn_center_api.commands;
using vpn_center_api.controls;
using vpn_center_client;
using vpn_center_client.Properties;
using vpn_center_login;
using it.dratefen.logger;

namespace vpn_center_client
{
	public partial class Main : Form
	{
		/// <summary>
		/// Null until InitInterface reaches its last step; most handlers test it for null before
		/// use.
		/// </summary>
		AdminServiceVPN svpn = null;
		Updater updater;

		/// <summary>
		/// Command line handed to Connect; Login replaces it whenever it is given a non-empty
		/// array.
		/// </summary>
		String[] args;
		/// <summary>
		/// Client id returned by the login; while null, InitInterface has never run.
		/// </summary>
		String client = null;
		public String Client { get { return client; } }

		/// <summary>
		/// ClientP2P or ClientSL, built in InitInterface; null before that, which many handlers
		/// check for.
		/// </summary>
		public IClient panel = null;
		
		/// <summary>
		/// The static Main references are assigned before Login, so they already point at this form
		/// while the login runs.
		/// </summary>
		public Main(String[] args)
		{
			Workspace.SetCulture();
			InitializeComponent();
			this.Text += " - " + ConnectionManager.Version;
			this.args = args;
			ConnectionManager.Main = this;
			ServiceVPNConnectionManager.Main = this;
			HelperDialog.DialogTitle = this.Text;
			toolStripTextBoxVersion.Text += " " + ConnectionManager.Version;

			// The timer is enabled only at run time, so the designer never polls the service.
			if (LicenseManager.UsageMode != LicenseUsageMode.Designtime)
			{
				timerStatus.Enabled = true;
			}

			// Handlers are attached before Login because InitInterface calls updater.Check, which
			// can raise them.
			updater = Workspace.getUpdater(true);                
			updater.OnUpdateAvailable += new OnUpdateAvailableHandler(OnUpdateAvailableHandler);
			updater.OnUpdateDownloaded += new OnUpdateDownloadCompleteHandler(OnUpdateDownloaded);

			WindowState = FormWindowState.Minimized;
			ShowInTaskbar = false;

			Login();
		}

		/// <summary>
		/// A null or empty myArgs keeps the stored args. For example, AutoLogin() with no arguments
		/// logs in again with the constructor's command line.
		/// </summary>
		private void Login(String[] myArgs = null)
		{
			if (myArgs != null && myArgs.Length > 0)
			{
				if (ApiParser.Debug)
				{
					Logger.Add(LogLevel.INFO, $"MY ARGS : {String.Join(" ", myArgs)}");
				}
				args = myArgs;
			}

			if (ApiParser.Debug)
			{
				Logger.Add(LogLevel.INFO, $"MAIN ARGS : {String.Join(" ", args)}");
			}

			Connect login = new Connect(ConnectionManager.Version, 1, args);
			client = login.Client;

			if (client != null)
			{
				// Login may run off the UI thread, and InitInterface touches controls, so it is
				// marshalled with Invoke.
				if (this.InvokeRequired)
				{
					this.Invoke(new Action(InitInterface));
				}
				else
				{
					InitInterface();
				}
			}
		}

		/// <summary>
		/// Returns early when the box is not configured or the user lacks client rights, leaving
		/// panel and svpn as they were. The header boxes are still filled in the second case. Each
		/// call, Restart included, builds a fresh panel and AdminServiceVPN.
		/// </summary>
		private void InitInterface()
		{
			if (!VPNBox.Configured)
			{
				HelperDialog.ErrorDialog(Resources.VPNBOX_NON_CONFIGURATO);
				return;
			}

			vpnboxNameTextBox.Text = String.Format("{0} ({1})", VPNBox.Name, it.dratefen.vpnbox.api.ConnectionManager.Host);
			connectedUserTextBox.Text = String.Format(Resources.UTENTE_CONNESSO, (VPNBox.P2P) ? "Point To Point" : "Single Lan", it.dratefen.vpnbox.api.ConnectionManager.Username.ToUpper());

			if (!VPNBox.Client)
			{
				HelperDialog.ErrorDialog(Resources.UTENTE_NON_ABILITATO);
				return;
			}

			editorComandiToolStripMenuItem.Enabled = true;
			// The update check runs only after both checks pass.
			updater.Check(false, Assembly.GetExecutingAssembly().GetName().Version);

			if (VPNBox.P2P)
			{
				panel = new ClientP2P() { Name = "DEVICES", Client = client };
				gestioneServizioToolStripMenuItem.Visible = false;
				installCertToolStripMenuItem.Visible = false;
				uninstallCertToolStripMenuItem.Visible = false;
			}
			else
			{
				panel = new ClientSL() { Name = "DEVICES", Client = client };
				gestioneServizioToolStripMenuItem.Visible = true;
				installCertToolStripMenuItem.Visible = true;
				uninstallCertToolStripMenuItem.Visible = true;
			}

			svpn = new AdminServiceVPN();
			svpn.SetupServiceVPN();
		}

		public void AutoLogin(String[] args=null)
		{
			Login(args);
		}

		/// <summary>
		/// Disconnects an active panel, shuts down the service, closes leftover OpenSSL and deletes
		/// the temp config, in that order. An exception skips the remaining steps and is only
		/// logged. e is not read.
		/// </summary>
		public void StopActiveVPNServices(EventArgs e)
		{
			// SPEGNERE TUTTE LE CONNESSIONI VPN ATTIVE
			try
			{
				if (panel != null && panel.IsConnected())
				{
					Logger.Add(LogLevel.WARN, Resources.CONNESSIONE_VPN_ATTIVA);
					panel.Disconnect();
				}

				// SPEGNERE IL SERVICE VPN
				if(svpn!=null)
					svpn.ShutdownServiceVPN();

				// SPEGNERE EVENTUALE OPENSSL
				OpenVPNBase.CloseRemainingOpenSSL();

				// CANCELLARE IL FILE PEM TEMP
				ServiceVPN.CleanTempConfig();
			}
			catch (Exception ex)
			{
				Logger.Add(LogLevel.ERROR, ex.Message, ex);
			}
		}		

		public void StartServiceVPN()
		{
			// The flag is set before the start call; StopServiceVPN clears it.
			AdminServiceVPN.showLogOnScreen = true;
			svpn.StartServiceVPN();
		}

		public void StopServiceVPN()
		{
			AdminServiceVPN.showLogOnScreen = false;
			if (svpn != null)
				svpn.StopServiceVPN();
		}

		/// <summary>
		/// Rebuilds the panel and service objects by running InitInterface again.
		/// </summary>
		public void Restart() // RESTARTA TUTTO DOPO SWITCHING PARAMETRI CONNESSIONE VPNBOX
		{
			InitInterface();
		}


		public void ShowStatus(String label=null)
		{
		}

		public void HideStatus()
		{
		}

		/// <summary>
		/// Calls itself through Invoke when reached from another thread, so the form properties and
		/// the icon are set on the UI thread.
		/// </summary>
		public void ShowTray()
		{
			if (this.InvokeRequired)
			{
				this.Invoke(new Action(ShowTray));
			}
			else
			{
			    WindowState = FormWindowState.Minimized;
				ShowInTaskbar = false;

				notifyIcon.Visible = true;
				notifyIcon.Text = "VPN Client Communicator for VPNBOX2 [no GUI]";
			}
		}

		public void HideTray()
		{
		}

		/// <summary>
		/// The message text is also passed on, because UpdateNotifyIcon may pick the connected icon
		/// from its wording.
		/// </summary>
		public void MessageTray(String message, int timeout)
		{
			notifyIcon.ShowBalloonTip(timeout, "VPN Client Communicator", message, ToolTipIcon.Info);
			UpdateNotifyIcon(message);
		}

		/// <summary>
		/// Order of precedence: a connected panel wins. Otherwise a message containing "Ping OK" in
		/// P2P mode, or "Connected" in SL mode, selects the connected icon. For example, in P2P
		/// mode, not connected, "Ping OK" gives the connected icon. The default "" makes the icon
		/// follow panel state only.
		/// </summary>
		private void UpdateNotifyIcon(String message="")
		{
			if (panel!=null && panel.IsConnected())
				notifyIcon.Icon = Resources.VPN_Center_connected;
			else if (VPNBox.P2P && message.Contains("Ping OK"))
				notifyIcon.Icon = Resources.VPN_Center_connected;
			else if (VPNBox.SL && message.Contains("Connected"))
				notifyIcon.Icon = Resources.VPN_Center_connected;
			else
				notifyIcon.Icon = Resources.VPN_Center;
		}

		/// <summary>
		/// A non-empty newConnectionLabel replaces the composed menu text in both branches.
		/// </summary>
		public void UpdateConnectionData(String newConnectionLabel=null)
		{
			if (panel != null)
			{
				if (panel.IsConnected())
				{
					// In Point To Point mode the label shows the tag of the device whose id equals
					// Client, none when the list no longer holds it; in Single Lan mode it shows a
					// fixed name.
					connectToolStripMenuItem.Text = String.Format(Resources.CONNECTED_TO, 
						(VPNBox.P2P) ?
							panel.Devices().Where(d => d.id.Equals(this.Client)).FirstOrDefault()?.tag :
							"SINGLE LAN NETWORK"
					);

					// VPNData is appended after " - " only when non-empty, as in "...  - data".
					connectToolStripMenuItem.Text += (!String.IsNullOrEmpty((panel as IVpnData).VPNData)) ? (" - " + (panel as IVpnData).VPNData) : "";

					if (!String.IsNullOrEmpty(newConnectionLabel))
					{
						connectToolStripMenuItem.Text = newConnectionLabel;
					} 
					disconnectToolStripMenuItem.Enabled = true;
					apriWebServerToolStripMenuItem.Enabled = true;
				}
				else
				{
					// Both early returns skip UpdateNotifyIcon as well as the menu changes.
					if (panel.Devices().Count == 0)
						return;

					// If the device whose id equals Client is offline or not in the list, this returns
					// and leaves the menu and icon as they were.
					if (panel.Devices().Find(d => d.id.Equals(this.Client))?.Online() != true)
						return;

					connectToolStripMenuItem.Text = (!String.IsNullOrEmpty(newConnectionLabel)) ? newConnectionLabel : Resources.CONNECT_TO;

					if (!String.IsNullOrEmpty(Client))
						connectToolStripMenuItem.Enabled = true;
					disconnectToolStripMenuItem.Enabled = false;
					apriWebServerToolStripMenuItem.Enabled = false;
				}
			}
			UpdateNotifyIcon();
		}

		/// <summary>
		/// The item is disabled first, so it ends up enabled only when the service is running and a
		/// panel exists that is not connected.
		/// </summary>
		public void UpdateServiceVPNLabels()
		{
			if (svpn == null)
				return;

			RestartServiceVPNToolStripMenuItem.Enabled = false;

			if (svpn.IsRunningServiceVPN() && panel != null && !panel.IsConnected())
			{
				RestartServiceVPNToolStripMenuItem.Enabled = true;
			}
		}

		
		/// <summary>
		/// A right click opens the menu at the cursor; any other mouse button hides it.
		/// </summary>
		private void notifyIcon_Click(object sender, EventArgs e)
		{
			MouseEventArgs me = e as MouseEventArgs;
			if (me != null && me.Button == MouseButtons.Right)
			{
				contextMenu.Show(Cursor.Position);
			}
			else if (me != null) // Mono raises Click with plain EventArgs once the menu has opened
			{
				contextMenu.Hide();
			}
		}

		/// <summary>
		/// Close raises Main_FormClosing, where the user may still cancel; the logs are dumped
		/// either way.
		/// </summary>
		private void esciToolStripMenuItem_Click(object sender, EventArgs e)
		{
			Logging.Dump("SAVING LOGS ...");
			Close();
		}

		/// <summary>
		/// Runs for every close, including the one from esciToolStripMenuItem; answering No cancels
		/// the close.
		/// </summary>
		private void Main_FormClosing(object sender, FormClosingEventArgs e)
		{
			if(!HelperDialog.YesNoDialog(Resources.SICURO_DI_USCIRE))
			{
				e.Cancel = true;
				return;
			}

			StopActiveVPNServices(e);
		}

		private void Main_Resize(object sender, EventArgs e)
		{
			// Minimizing sends the form back to the tray.
			if (this.WindowState == FormWindowState.Minimized) ShowTray();
		}

		/// <summary>
		/// The download needs three things: an available update, a version compatible with
		/// VPNBox.Version, and the user's consent.
		/// </summary>
		private void OnUpdateAvailableHandler(Object sender, OnUpdateAvailableHandlerEventArgs e)
		{
			if (!e.Available) return;
			if (!Workspace.IsCompatible(VPNBox.Version, e.Version.ToString())) return;
			if (HelperDialog.YesNoDialog(String.Format(Resources.UPDATE_AVAILABLE, e.Version.ToString())))
				updater.Download();
		}

		private void OnUpdateDownloaded(Object sender, OnUpdateDownloadCompleteHandlerEventArgs e)
		{
			// On success, the downloaded executable is started through ProcessStarter.Open.
			if (e.Error)
			{
				HelperDialog.ErrorDialog(Resources.UPDATER_DOWNLOAD_ERROR);
				return;
			}
			ProcessStarter.Open(e.Exe, true);
		}

		private void saveLogToolStripMenuItem_Click(object sender, EventArgs e)
		{
			try
			{
				SaveFileDialog saveFileDialog = new SaveFileDialog();
				saveFileDialog.Filter = "Logs|*.log";
				saveFileDialog.Title = Resources.LOG_SAVE_TITLE;
				if (saveFileDialog.ShowDialog() == DialogResult.OK)
				{
					try
					{
						// If SaveLog throws (a null panel throws here too), a warning is dumped
						// and the logger appends to the chosen file instead. The info dialog shows
						// in both cases.
						panel.SaveLog(saveFileDialog.FileName);
					}
					catch (Exception ex)
					{
						Logging.Dump(String.Format(Resources.GENERAL_WARNING, "NO VPNBOX2 INSTANCE CONNECTED"), ex);
						Logger.ToFile(saveFileDialog.FileName, LogFilePosition.APPEND);
					}

					HelperDialog.InfoDialog(Resources.LOG_SAVE_MESSAGE);
				}
			}
			catch (Exception ex)
			{
				// The outer catch covers failures of the dialog itself and of the fallback write.
				HelperDialog.ErrorDialog(String.Format(Resources.GENERAL_ERROR, ex.Message, ex));
			}
		}

		private void editorComandiToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// The editor needs a panel with at least one device; after OK the panel reloads its
			// commands.
			if (panel == null)
				return;

			if (panel.Devices().Count == 0)
				return;

			ClientCommands comandi = new ClientCommands(Workspace.DocumentsFolder, panel.Devices());
			if (comandi.ShowDialog() == DialogResult.OK)
			{
				panel.UpdateCommands();
			}
		}

		private void disconnectToolStripMenuItem_Click(object sender, EventArgs e)
		{
			panel.Disconnect();
			// Labels are refreshed right after the state change rather than waiting for the next
			// menu opening.
			UpdateConnectionData();
			UpdateServiceVPNLabels();
		}

		private void connectToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// Does nothing before InitInterface or while already connected.
			if (panel == null || panel.IsConnected())
				return;

			panel.Connect();
			UpdateConnectionData();
			UpdateServiceVPNLabels();
		}

		private void contextMenu_Opening(object sender, CancelEventArgs e)
		{
			// Refreshed on each opening, so the menu shows the current connection and service
			// state.
			UpdateConnectionData();
			UpdateServiceVPNLabels();
		}

		private void apriWebServerToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// The web admin is opened only while connected.
			if (panel == null || !panel.IsConnected())
				return;

			(panel as IWebInterface).OpenWebAdmin();
		}

		/// <summary>
		/// Same conditions that enable the item in UpdateServiceVPNLabels, plus a confirmation.
		/// </summary>
		private void restartServiceVPNToolStripMenuItem_Click(object sender, EventArgs e)
		{
			if (panel == null)
				return;

			if (panel.IsConnected()) return;

			if (!HelperDialog.YesNoDialog(Resources.SICURO_DI_RIAVVIARE_SERVICEVPN))
				return;

			if (svpn != null)
				svpn.RestartServiceVPN();
		}

		private void vpnboxNameTextBox_Click(object sender, EventArgs e)
		{
			// Opens the devices page of the connected host in the default browser, once a panel
			// exists.
			if (panel != null)
			{
				String url = String.Format("https://{0}/#/devices", it.dratefen.vpnbox.api.ConnectionManager.Host);
				Process.Start(url);
			}
		}

		/// <summary>
		/// The hover handlers make the name box look like a link only once a panel exists.
		/// </summary>
		private void vpnboxNameTextBox_MouseLeave(object sender, EventArgs e)
		{
			if (panel != null)
			{
				this.vpnboxNameTextBox.BackColor = SystemColors.Window;
				Cursor.Current = Cursors.Default;
			}
		}

		private void vpnboxNameTextBox_MouseEnter(object sender, EventArgs e)
		{
			if (panel != null)
			{
				this.vpnboxNameTextBox.BackColor = SystemColors.MenuHighlight;
				Cursor.Current = Cursors.Hand;
			}
		}

		private void vpnboxNameTextBox_MouseMove(object sender, MouseEventArgs e)
		{
			if (panel != null)
			{
				Cursor.Current = Cursors.Hand;
			}
		}

		private void installCertToolStripMenuItem_Click_1(object sender, EventArgs e)
		{
			// Only Single Lan panels install the service; the result shows in the tray for 5000
			// ms.
			if (!(panel is ClientSL)) return;

			if ((panel as IVpnAsAService).InstallVpnAsAService())
			{
				ConnectionManager.MessageTray(Resources.SERVIZIO_INSTALLATO, 5000);
			}
			else
			{
				ConnectionManager.MessageTray(Resources.SERVIZIO_INSTALLATO_FAIL, 5000);
			}
		}

		private void uninstallCertToolStripMenuItem_Click_1(object sender, EventArgs e)
		{
			// No type check here; the item is visible only in Single Lan mode, set in
			// InitInterface.
			if ((panel as IVpnAsAService).UninstallVpnAsAService())
			{
				ConnectionManager.MessageTray(Resources.SERVIZIO_DISINSTALLATO, 5000);
			}
			else
			{
				ConnectionManager.MessageTray(Resources.SERVIZIO_DISINSTALLATO_FAIL, 5000);
			}
		}

		private void avviaToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// Errors are both shown to the user and logged; the same applies to stop and restart
			// below.
			try
			{
				OpenVPNBase.StartService();
				ConnectionManager.MessageTray(Resources.SERVIZIO_AVVIATO, 5000);
			}
			catch(Exception ex)
			{
				HelperDialog.ErrorDialog(String.Format("ERROR: {0}",ex.Message));
				Logger.Add(LogLevel.ERROR, $"OPENVPN SERVICE ERROR [{ex.Message}]", ex);
			}
		}

		private void fermaToolStripMenuItem_Click(object sender, EventArgs e)
		{
			try
			{
				OpenVPNBase.StopService();
				ConnectionManager.MessageTray(Resources.SERVIZIO_ARRESTATO, 5000);
			}
			catch (Exception ex)
			{
				HelperDialog.ErrorDialog(String.Format("ERROR: {0}", ex.Message));
				Logger.Add(LogLevel.ERROR, $"OPENVPN SERVICE ERROR [{ex.Message}]", ex);
			}
		}

		private void riavviaToolStripMenuItem_Click(object sender, EventArgs e)
		{
			try
			{ 
				OpenVPNBase.RestartService();
				ConnectionManager.MessageTray(Resources.SERVIZIO_RIAVVIATO, 5000);
			}
			catch (Exception ex)
			{
				HelperDialog.ErrorDialog(String.Format("ERROR: {0}", ex.Message));
				Logger.Add(LogLevel.ERROR, $"OPENVPN SERVICE ERROR [{ex.Message}]", ex);
			}
		}

		private void timerStatus_Tick(object sender, EventArgs e)
		{
			// The designer sets no Interval, so the Windows Forms default of 100 ms applies. The
			// default case covers the remaining states, such as PausePending and ContinuePending.
			switch(OpenVPNBase.ServiceStatus())
			{
				case ServiceControllerStatus.Running: // IN ESECUZIONE
				statoToolStripMenuItem.Text = Resources.SERVIZIO_IN_ESECUZIONE;
				statoToolStripMenuItem.ForeColor = System.Drawing.Color.ForestGreen;
				break;
				case ServiceControllerStatus.Stopped: // ARRESTATO
				statoToolStripMenuItem.Text = Resources.SERVIZIO_ARRESTATO;
				statoToolStripMenuItem.ForeColor = System.Drawing.Color.Red;
				break;
				case ServiceControllerStatus.Paused: // IN PAUSA
				statoToolStripMenuItem.Text = Resources.SERVIZIO_IN_PAUSA;
				statoToolStripMenuItem.ForeColor = System.Drawing.Color.Orange;
				break;
				case ServiceControllerStatus.StopPending: // IN ARRESTO
				statoToolStripMenuItem.Text = Resources.SERVIZIO_IN_ARRESTO;
				statoToolStripMenuItem.ForeColor = System.Drawing.Color.LightGoldenrodYellow;
				break;
				case ServiceControllerStatus.StartPending: // IN AVVIO
				statoToolStripMenuItem.Text = Resources.SERVIZIO_IN_AVVIO;
				statoToolStripMenuItem.ForeColor = System.Drawing.Color.Green;
				break;
				default:
				statoToolStripMenuItem.Text = Resources.SERVIZIO_IN_CAMBIO_STATO;
				statoToolStripMenuItem.ForeColor = System.Drawing.Color.OrangeRed;
				break;
			}
		}
	}

}
