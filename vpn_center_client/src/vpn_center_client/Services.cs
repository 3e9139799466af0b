/*
 * Provides a window for managing the VPN service. A one-second timer shows the service status,
 * buttons start, stop, restart, install or uninstall it, and a read-only box shows and saves the
 * current user's log. Install runs in two stages: the click handler starts a Worker whose
 * background work connects a fixed device, and the completion handler saves the configuration and
 * starts the service. Most action errors are shown in a dialog and also written to the logger.
 */
using it.dratefen.logger;
using it.dratefen.utility;
using it.dratefen.vpnbox.api;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.ServiceProcess;
using System.Windows.Forms;
using vpnbox_workspace;

namespace vpn_center_client
{
	public class Services : Form
	{
		/// <summary>
		/// Holds the device to connect and the dictionary returned by VPNBox.Connect. Both are
		/// filled for the install worker and read by its completion handler on the UI thread.
		/// </summary>
		private Device _connect_device = null;
		private Dictionary<string, string> _connect = null;

		private IContainer components = null;
		private Button brtnStop;
		private Button btnRestart;
		private Button btnInstall;
		private Button btnUpdate;
		private GroupBox groupBoxConfiguration;
		private GroupBox groupBoxLogs;
		private TextBox textBoxStatus;
		private Timer timerStatus;
		private Label labelStatus;
		private Label label2;
		private Label label1;
		private Button btnUninstall;
		private GroupBox groupBoxService;
		private Button btnStart;
		private Button btnSave;

		public Services()
		{
			vpnbox_workspace.Workspace.SetCulture();
			InitializeComponent();

			// The timer starts only outside the Windows Forms designer, so the designer never
			// polls the service.
			if (LicenseManager.UsageMode != LicenseUsageMode.Designtime)
			{
				timerStatus.Enabled = true;
			}

			// Fills the log box when the form opens if the current user's log already exists. No
			// dialog is shown when it doesn't.
			if (File.Exists(LogFileName()))
			{
				textBoxStatus.Text = this.LoadFile(LogFileName());
			}
		}

		string LogFileName()
		{
			return Path.Combine(Path.Combine(OpenVPNBase.PATH_INSTALL(), @"log\"), it.dratefen.vpnbox.api.ConnectionManager.Username + ".log");
		}

		private void EnableUI(bool status)
		{

		}

		/// <summary>
		/// Runs off the UI thread. Any exception is stored in e.Result rather than thrown, so a
		/// null Result tells the completion handler that the connect succeeded.
		/// </summary>
		private void worker_connect_DoWork(object sender, DoWorkEventArgs e)
		{
			try
			{
				_connect = VPNBox.Connect(_connect_device.id);
			}
			catch (Exception ex)
			{
				e.Result = ex;
			}
		}

		/// <summary>
		/// On success, saves the service configuration for the device with the connect result and
		/// then starts the service, reporting and logging either step's failure. A stored connect
		/// exception is reported and logged instead.
		/// </summary>
		private void worker_connect_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			this.EnableUI(true);

			if (e.Result == null)
			{
				try
				{
					PTP.SaveServiceConfigAuto(_connect_device, _connect);
					OpenVPNBase.StartService();
					HelperDialog.InfoDialog(Properties.Resources.SERVIZIO_INSTALLATO);
				}
				catch (Exception ex)
				{
					HelperDialog.ErrorDialog(string.Format("ERROR: {0}", ex.Message));
					Logger.Add(LogLevel.ERROR, string.Format("OPENVPN SERVICE ERROR [{0}]", ex.Message), ex);
				}
			}
			else
			{
				HelperDialog.ErrorDialog(string.Format("ERROR: {0}", ((Exception)e.Result).Message), (Exception)e.Result);
				Logger.Add(LogLevel.ERROR, string.Format("OPENVPN SERVICE ERROR [{0}]", ((Exception)e.Result).Message), (Exception)e.Result);
			}
		}

		private void btnRestart_Click(object sender, EventArgs e)
		{
			try
			{
				OpenVPNBase.RestartService();
				HelperDialog.InfoDialog(Properties.Resources.SERVIZIO_RIAVVIATO);
			}
			catch (Exception ex)
			{
				HelperDialog.ErrorDialog(string.Format("ERROR: {0}", ex.Message));
				Logger.Add(LogLevel.ERROR, string.Format("OPENVPN SERVICE ERROR [{0}]", ex.Message), ex);
			}
		}

		private void brtnStop_Click(object sender, EventArgs e)
		{
			try
			{
				OpenVPNBase.StopService();
				HelperDialog.InfoDialog(Properties.Resources.SERVIZIO_ARRESTATO);
			}
			catch (Exception ex)
			{
				HelperDialog.ErrorDialog(string.Format("ERROR: {0}", ex.Message));
				Logger.Add(LogLevel.ERROR, string.Format("OPENVPN SERVICE ERROR [{0}]", ex.Message), ex);
			}
		}

		private void btnUpdate_Click(object sender, EventArgs e)
		{
			if (File.Exists(LogFileName()))
			{
				textBoxStatus.Text = this.LoadFile(LogFileName());
			}
			else
				HelperDialog.ErrorDialog(Properties.Resources.LOG_NOT_EXIST);
		}

		private string LoadFile(string filename)
		{
			try
			{
				// FileShare.ReadWrite lets the log be read while another process still has it open
				// for writing.
				using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				using (StreamReader sr = new StreamReader(fs))
				{
					return sr.ReadToEnd();
				}
			}
			catch (Exception ex)
			{
				HelperDialog.ErrorDialog(string.Format("Error loading log file: {0}", ex.Message));
				Logger.Add(LogLevel.ERROR, string.Format("OPENVPN SERVICE ERROR [{0}]", ex.Message), ex);
			}

			// Reached only after an error has been shown and logged. Assigning this null to a
			// TextBox leaves it empty.
			return null;
		}

		private void btnInstall_Click_1(object sender, EventArgs e)
		{
			try
			{
				// The install order is to set the start mode, stop the service, then connect on
				// the worker. The configuration is saved, the service started and the install
				// reported only in the completion handler.
				OpenVPNBase.ChangeServiceStartMode();
				OpenVPNBase.StopService();

				// The install always connects the fixed SINGLE-LAN device.
				this._connect_device = new Device() { id = "SINGLE-LAN", tag = "SINGLE-LAN" };
				// Passes false as useUI to HelperWorker, unlike Worker's default of true.
				Worker worker = new Worker(new DoWorkEventHandler(this.worker_connect_DoWork), null, new RunWorkerCompletedEventHandler(this.worker_connect_RunWorkerCompleted), false);
				worker.Run(null);
			}
			catch (Exception ex)
			{
				HelperDialog.ErrorDialog(string.Format("ERROR: {0}", ex.Message));
				Logger.Add(LogLevel.ERROR, string.Format("OPENVPN SERVICE ERROR [{0}]", ex.Message), ex);
			}
		}

		/// <summary>
		/// Called every 1000 ms by timerStatus. Any status not listed, such as ContinuePending,
		/// falls through to the default Status Changing text.
		/// </summary>
		private void timerStatus_Tick(object sender, EventArgs e)
		{
			switch (OpenVPNBase.ServiceStatus())
			{
				case ServiceControllerStatus.Running:
					{
						labelStatus.Text = "Running";
						labelStatus.ForeColor = Color.ForestGreen;
						break;
					}
				case ServiceControllerStatus.Stopped:
					{
						labelStatus.Text = "Stopped";
						labelStatus.ForeColor = Color.Red;
						break;
					}
				case ServiceControllerStatus.Paused:
					{
						labelStatus.Text = "Paused";
						labelStatus.ForeColor = Color.Orange;
						break;
					}
				case ServiceControllerStatus.StopPending:
					{
						labelStatus.Text = "Stopping";
						labelStatus.ForeColor = Color.LightGoldenrodYellow;
						break;
					}
				case ServiceControllerStatus.StartPending:
					{
						labelStatus.Text = "Starting";
						labelStatus.ForeColor = Color.Green;
						break;
					}
				default:
					{
						labelStatus.Text = "Status Changing";
						labelStatus.ForeColor = Color.OrangeRed;
						break;
					}
			}
		}

		private void btnUninstall_Click(object sender, EventArgs e)
		{
			try
			{
				// Sets manual start mode first, then removes the current user's service
				// configuration, and only then stops the service.
				OpenVPNBase.ChangeServiceStartManual();
				PTP.CleanServiceConfig(it.dratefen.vpnbox.api.ConnectionManager.Username);
				OpenVPNBase.StopService();
				HelperDialog.InfoDialog(Properties.Resources.SERVIZIO_DISINSTALLATO);
			}
			catch (Exception ex)
			{
				HelperDialog.ErrorDialog(string.Format("ERROR: {0}", ex.Message));
				Logger.Add(LogLevel.ERROR, string.Format("OPENVPN SERVICE ERROR [{0}]", ex.Message), ex);
			}
		}

		private void btnStart_Click(object sender, EventArgs e)
		{
			try
			{
				OpenVPNBase.StartService();
				HelperDialog.InfoDialog(Properties.Resources.SERVIZIO_AVVIATO);
			}
			catch (Exception ex)
			{
				HelperDialog.ErrorDialog(string.Format("ERROR: {0}", ex.Message));
				Logger.Add(LogLevel.ERROR, string.Format("OPENVPN SERVICE ERROR [{0}]", ex.Message), ex);
			}
		}

		private void btnSaves_Click(object sender, EventArgs e)
		{
			try
			{
				SaveFileDialog sf = new SaveFileDialog
				{
					Filter = "Logs|*.log",
					Title = Properties.Resources.LOG_SAVE_TITLE
				};

				if (sf.ShowDialog() == DialogResult.OK)
				{
					// Writes the text as currently shown, which may be older than the file if it
					// wasn't reloaded.
					File.WriteAllText(sf.FileName, textBoxStatus.Text);
					HelperDialog.InfoDialog(Properties.Resources.LOG_SAVE_MESSAGE);
				}
			} catch (Exception ex)
			{
				HelperDialog.ErrorDialog(string.Format(Properties.Resources.GENERAL_ERROR, ex.Message, ex));
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Most text, sizes and positions come from the form's resources through ApplyResources.
		/// The code here sets images, names, click handlers and the timer interval.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new Container();
			ComponentResourceManager resources = new ComponentResourceManager(typeof(Services));
			this.groupBoxConfiguration = new GroupBox();
			this.label2 = new Label();
			this.label1 = new Label();
			this.btnUninstall = new Button();
			this.btnInstall = new Button();
			this.groupBoxLogs = new GroupBox();
			this.btnSave = new Button();
			this.textBoxStatus = new TextBox();
			this.btnUpdate = new Button();
			this.timerStatus = new Timer(this.components);
			this.labelStatus = new Label();
			this.groupBoxService = new GroupBox();
			this.btnStart = new Button();
			this.brtnStop = new Button();
			this.btnRestart = new Button();
			this.groupBoxConfiguration.SuspendLayout();
			this.groupBoxLogs.SuspendLayout();
			this.groupBoxService.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBoxConfiguration
			// 
			resources.ApplyResources(this.groupBoxConfiguration, "groupBoxConfiguration");
			this.groupBoxConfiguration.Controls.Add(this.label2);
			this.groupBoxConfiguration.Controls.Add(this.label1);
			this.groupBoxConfiguration.Controls.Add(this.btnUninstall);
			this.groupBoxConfiguration.Controls.Add(this.btnInstall);
			this.groupBoxConfiguration.Name = "groupBoxConfiguration";
			this.groupBoxConfiguration.TabStop = false;
			// 
			// label2
			// 
			resources.ApplyResources(this.label2, "label2");
			this.label2.Name = "label2";
			// 
			// label1
			// 
			resources.ApplyResources(this.label1, "label1");
			this.label1.Name = "label1";
			// 
			// btnUninstall
			// 
			this.btnUninstall.Image = Properties.Resources.StatusAnnotationRed_No_16xMD;
			resources.ApplyResources(this.btnUninstall, "btnUninstall");
			this.btnUninstall.Name = "btnUninstall";
			this.btnUninstall.UseVisualStyleBackColor = true;
			this.btnUninstall.Click += new EventHandler(this.btnUninstall_Click);
			// 
			// btnInstall
			// 
			this.btnInstall.Image = Properties.Resources.Library_6213;
			resources.ApplyResources(this.btnInstall, "btnInstall");
			this.btnInstall.Name = "btnInstall";
			this.btnInstall.UseVisualStyleBackColor = true;
			this.btnInstall.Click += new EventHandler(this.btnInstall_Click_1);
			// 
			// groupBoxLogs
			// 
			resources.ApplyResources(this.groupBoxLogs, "groupBoxLogs");
			this.groupBoxLogs.Controls.Add(this.btnSave);
			this.groupBoxLogs.Controls.Add(this.textBoxStatus);
			this.groupBoxLogs.Controls.Add(this.btnUpdate);
			this.groupBoxLogs.Name = "groupBoxLogs";
			this.groupBoxLogs.TabStop = false;
			// 
			// btnSave
			// 
			resources.ApplyResources(this.btnSave, "btnSave");
			this.btnSave.Image = Properties.Resources.save_16xMD;
			this.btnSave.Name = "btnSave";
			this.btnSave.UseVisualStyleBackColor = true;
			this.btnSave.Click += new EventHandler(this.btnSaves_Click);
			// 
			// textBoxStatus
			// 
			resources.ApplyResources(this.textBoxStatus, "textBoxStatus");
			this.textBoxStatus.BackColor = SystemColors.ButtonHighlight;
			this.textBoxStatus.Name = "textBoxStatus";
			this.textBoxStatus.ReadOnly = true;
			// 
			// btnUpdate
			// 
			resources.ApplyResources(this.btnUpdate, "btnUpdate");
			this.btnUpdate.Image = Properties.Resources.ZoomNeutral_16xlG;
			this.btnUpdate.Name = "btnUpdate";
			this.btnUpdate.UseVisualStyleBackColor = true;
			this.btnUpdate.Click += new EventHandler(this.btnUpdate_Click);
			// 
			// timerStatus
			// 
			this.timerStatus.Interval = 1000;
			this.timerStatus.Tick += new EventHandler(this.timerStatus_Tick);
			// 
			// labelStatus
			// 
			resources.ApplyResources(this.labelStatus, "labelStatus");
			this.labelStatus.BackColor = Color.White;
			this.labelStatus.Name = "labelStatus";
			// 
			// groupBoxService
			// 
			resources.ApplyResources(this.groupBoxService, "groupBoxService");
			this.groupBoxService.Controls.Add(this.btnStart);
			this.groupBoxService.Controls.Add(this.brtnStop);
			this.groupBoxService.Controls.Add(this.btnRestart);
			this.groupBoxService.Controls.Add(this.labelStatus);
			this.groupBoxService.Name = "groupBoxService";
			this.groupBoxService.TabStop = false;
			// 
			// btnStart
			// 
			this.btnStart.Image = Properties.Resources.StatusAnnotations_Play_16xLG_color;
			resources.ApplyResources(this.btnStart, "btnStart");
			this.btnStart.Name = "btnStart";
			this.btnStart.UseVisualStyleBackColor = true;
			this.btnStart.Click += new EventHandler(this.btnStart_Click);
			// 
			// brtnStop
			// 
			this.brtnStop.Image = Properties.Resources.StatusAnnotations_Stop_16xLG_color;
			resources.ApplyResources(this.brtnStop, "brtnStop");
			this.brtnStop.Name = "brtnStop";
			this.brtnStop.UseVisualStyleBackColor = true;
			this.brtnStop.Click += new EventHandler(this.brtnStop_Click);
			// 
			// btnRestart
			// 
			this.btnRestart.Image = Properties.Resources.StandardRefresh_16xMD;
			resources.ApplyResources(this.btnRestart, "btnRestart");
			this.btnRestart.Name = "btnRestart";
			this.btnRestart.UseVisualStyleBackColor = true;
			this.btnRestart.Click += new EventHandler(this.btnRestart_Click);
			// 
			// Services
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = AutoScaleMode.Font;
			this.Controls.Add(this.groupBoxService);
			this.Controls.Add(this.groupBoxLogs);
			this.Controls.Add(this.groupBoxConfiguration);
			this.Name = "Services";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.groupBoxConfiguration.ResumeLayout(false);
			this.groupBoxConfiguration.PerformLayout();
			this.groupBoxLogs.ResumeLayout(false);
			this.groupBoxLogs.PerformLayout();
			this.groupBoxService.ResumeLayout(false);
			this.ResumeLayout(false);
		}
	}
}
