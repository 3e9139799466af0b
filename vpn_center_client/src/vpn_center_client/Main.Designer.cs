namespace vpn_center_client
{
	partial class Main
	{
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Main));
			this.contextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.vpnboxNameTextBox = new System.Windows.Forms.ToolStripTextBox();
			this.connectedUserTextBox = new System.Windows.Forms.ToolStripTextBox();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.connectToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.apriWebServerToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.disconnectToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.editorComandiToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.gestioneServizioToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.avviaToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.fermaToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.riavviaToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.statoToolStripMenuItem = new System.Windows.Forms.ToolStripTextBox();
			this.RestartServiceVPNToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.saveLogToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.SeparatorToolStripMenuItem = new System.Windows.Forms.ToolStripSeparator();
			this.toolStripTextBoxVersion = new System.Windows.Forms.ToolStripTextBox();
			this.esciToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
			this.timerStatus = new System.Windows.Forms.Timer(this.components);
			this.installCertToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.uninstallCertToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.contextMenu.SuspendLayout();
			this.SuspendLayout();
			// 
			// contextMenu
			// 
			this.contextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.vpnboxNameTextBox,
			this.connectedUserTextBox,
			this.toolStripSeparator1,
			this.connectToolStripMenuItem,
			this.apriWebServerToolStripMenuItem,
			this.disconnectToolStripMenuItem,
			this.editorComandiToolStripMenuItem,
			this.gestioneServizioToolStripMenuItem,
			this.RestartServiceVPNToolStripMenuItem,
			this.saveLogToolStripMenuItem,
			this.SeparatorToolStripMenuItem,
			this.toolStripTextBoxVersion,
			this.esciToolStripMenuItem});
			this.contextMenu.Name = "contextMenuSave";
			resources.ApplyResources(this.contextMenu, "contextMenu");
			this.contextMenu.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenu_Opening);
			// 
			// vpnboxNameTextBox
			// 
			this.vpnboxNameTextBox.BackColor = System.Drawing.SystemColors.Window;
			this.vpnboxNameTextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
			resources.ApplyResources(this.vpnboxNameTextBox, "vpnboxNameTextBox");
			this.vpnboxNameTextBox.Name = "vpnboxNameTextBox";
			this.vpnboxNameTextBox.ReadOnly = true;
			this.vpnboxNameTextBox.Click += new System.EventHandler(this.vpnboxNameTextBox_Click);
			this.vpnboxNameTextBox.MouseEnter += new System.EventHandler(this.vpnboxNameTextBox_MouseEnter);
			this.vpnboxNameTextBox.MouseLeave += new System.EventHandler(this.vpnboxNameTextBox_MouseLeave);
			this.vpnboxNameTextBox.MouseMove += new System.Windows.Forms.MouseEventHandler(this.vpnboxNameTextBox_MouseMove);
			// 
			// connectedUserTextBox
			// 
			this.connectedUserTextBox.BackColor = System.Drawing.SystemColors.Window;
			this.connectedUserTextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
			resources.ApplyResources(this.connectedUserTextBox, "connectedUserTextBox");
			this.connectedUserTextBox.Name = "connectedUserTextBox";
			this.connectedUserTextBox.ReadOnly = true;
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			resources.ApplyResources(this.toolStripSeparator1, "toolStripSeparator1");
			// 
			// connectToolStripMenuItem
			// 
			resources.ApplyResources(this.connectToolStripMenuItem, "connectToolStripMenuItem");
			this.connectToolStripMenuItem.Name = "connectToolStripMenuItem";
			this.connectToolStripMenuItem.Click += new System.EventHandler(this.connectToolStripMenuItem_Click);
			// 
			// apriWebServerToolStripMenuItem
			// 
			resources.ApplyResources(this.apriWebServerToolStripMenuItem, "apriWebServerToolStripMenuItem");
			this.apriWebServerToolStripMenuItem.Name = "apriWebServerToolStripMenuItem";
			this.apriWebServerToolStripMenuItem.Click += new System.EventHandler(this.apriWebServerToolStripMenuItem_Click);
			// 
			// disconnectToolStripMenuItem
			// 
			resources.ApplyResources(this.disconnectToolStripMenuItem, "disconnectToolStripMenuItem");
			this.disconnectToolStripMenuItem.Name = "disconnectToolStripMenuItem";
			this.disconnectToolStripMenuItem.Click += new System.EventHandler(this.disconnectToolStripMenuItem_Click);
			// 
			// editorComandiToolStripMenuItem
			// 
			resources.ApplyResources(this.editorComandiToolStripMenuItem, "editorComandiToolStripMenuItem");
			this.editorComandiToolStripMenuItem.Name = "editorComandiToolStripMenuItem";
			this.editorComandiToolStripMenuItem.Click += new System.EventHandler(this.editorComandiToolStripMenuItem_Click);
			// 
			// gestioneServizioToolStripMenuItem
			// 
			this.gestioneServizioToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.installCertToolStripMenuItem,
			this.uninstallCertToolStripMenuItem,
			this.avviaToolStripMenuItem,
			this.fermaToolStripMenuItem,
			this.riavviaToolStripMenuItem,
			this.statoToolStripMenuItem});
			this.gestioneServizioToolStripMenuItem.Name = "gestioneServizioToolStripMenuItem";
			resources.ApplyResources(this.gestioneServizioToolStripMenuItem, "gestioneServizioToolStripMenuItem");
			// 
			// avviaToolStripMenuItem
			// 
			this.avviaToolStripMenuItem.Name = "avviaToolStripMenuItem";
			resources.ApplyResources(this.avviaToolStripMenuItem, "avviaToolStripMenuItem");
			this.avviaToolStripMenuItem.Click += new System.EventHandler(this.avviaToolStripMenuItem_Click);
			// 
			// fermaToolStripMenuItem
			// 
			this.fermaToolStripMenuItem.Name = "fermaToolStripMenuItem";
			resources.ApplyResources(this.fermaToolStripMenuItem, "fermaToolStripMenuItem");
			this.fermaToolStripMenuItem.Click += new System.EventHandler(this.fermaToolStripMenuItem_Click);
			// 
			// riavviaToolStripMenuItem
			// 
			this.riavviaToolStripMenuItem.Name = "riavviaToolStripMenuItem";
			resources.ApplyResources(this.riavviaToolStripMenuItem, "riavviaToolStripMenuItem");
			this.riavviaToolStripMenuItem.Click += new System.EventHandler(this.riavviaToolStripMenuItem_Click);
			// 
			// statoToolStripMenuItem
			// 
			resources.ApplyResources(this.statoToolStripMenuItem, "statoToolStripMenuItem");
			this.statoToolStripMenuItem.Name = "statoToolStripMenuItem";
			this.statoToolStripMenuItem.ReadOnly = true;
			// 
			// RestartServiceVPNToolStripMenuItem
			// 
			resources.ApplyResources(this.RestartServiceVPNToolStripMenuItem, "RestartServiceVPNToolStripMenuItem");
			this.RestartServiceVPNToolStripMenuItem.Name = "RestartServiceVPNToolStripMenuItem";
			this.RestartServiceVPNToolStripMenuItem.Click += new System.EventHandler(this.restartServiceVPNToolStripMenuItem_Click);
			// 
			// saveLogToolStripMenuItem
			// 
			resources.ApplyResources(this.saveLogToolStripMenuItem, "saveLogToolStripMenuItem");
			this.saveLogToolStripMenuItem.Name = "saveLogToolStripMenuItem";
			this.saveLogToolStripMenuItem.Click += new System.EventHandler(this.saveLogToolStripMenuItem_Click);
			// 
			// SeparatorToolStripMenuItem
			// 
			this.SeparatorToolStripMenuItem.Name = "SeparatorToolStripMenuItem";
			resources.ApplyResources(this.SeparatorToolStripMenuItem, "SeparatorToolStripMenuItem");
			// 
			// toolStripTextBoxVersion
			// 
			this.toolStripTextBoxVersion.BackColor = System.Drawing.SystemColors.Window;
			this.toolStripTextBoxVersion.BorderStyle = System.Windows.Forms.BorderStyle.None;
			resources.ApplyResources(this.toolStripTextBoxVersion, "toolStripTextBoxVersion");
			this.toolStripTextBoxVersion.Name = "toolStripTextBoxVersion";
			this.toolStripTextBoxVersion.ReadOnly = true;
			// 
			// esciToolStripMenuItem
			// 
			resources.ApplyResources(this.esciToolStripMenuItem, "esciToolStripMenuItem");
			this.esciToolStripMenuItem.Name = "esciToolStripMenuItem";
			this.esciToolStripMenuItem.Click += new System.EventHandler(this.esciToolStripMenuItem_Click);
			// 
			// notifyIcon
			// 
			this.notifyIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
			this.notifyIcon.ContextMenuStrip = this.contextMenu;
			resources.ApplyResources(this.notifyIcon, "notifyIcon");
			this.notifyIcon.Click += new System.EventHandler(this.notifyIcon_Click);
			// 
			// timerStatus
			// 
			this.timerStatus.Tick += new System.EventHandler(this.timerStatus_Tick);
			// 
			// installCertToolStripMenuItem
			// 
			this.installCertToolStripMenuItem.Name = "installCertToolStripMenuItem";
			resources.ApplyResources(this.installCertToolStripMenuItem, "installCertToolStripMenuItem");
			this.installCertToolStripMenuItem.Click += new System.EventHandler(this.installCertToolStripMenuItem_Click_1);
			// 
			// uninstallCertToolStripMenuItem
			// 
			this.uninstallCertToolStripMenuItem.Name = "uninstallCertToolStripMenuItem";
			resources.ApplyResources(this.uninstallCertToolStripMenuItem, "uninstallCertToolStripMenuItem");
			this.uninstallCertToolStripMenuItem.Click += new System.EventHandler(this.uninstallCertToolStripMenuItem_Click_1);
			// 
			// Main
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Name = "Main";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Main_FormClosing);
			this.Resize += new System.EventHandler(this.Main_Resize);
			this.contextMenu.ResumeLayout(false);
			this.contextMenu.PerformLayout();
			this.ResumeLayout(false);
		}

		private System.Windows.Forms.ContextMenuStrip contextMenu;
		private System.Windows.Forms.ToolStripMenuItem esciToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator SeparatorToolStripMenuItem;
		private System.Windows.Forms.NotifyIcon notifyIcon;
		private System.Windows.Forms.ToolStripMenuItem editorComandiToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem RestartServiceVPNToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem saveLogToolStripMenuItem;
		private System.Windows.Forms.ToolStripTextBox connectedUserTextBox;
		private System.Windows.Forms.ToolStripTextBox vpnboxNameTextBox;
		private System.Windows.Forms.ToolStripMenuItem disconnectToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem connectToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem apriWebServerToolStripMenuItem;
		private System.Windows.Forms.ToolStripTextBox toolStripTextBoxVersion;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
		private System.Windows.Forms.ToolStripMenuItem gestioneServizioToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem avviaToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem fermaToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem riavviaToolStripMenuItem;
		private System.Windows.Forms.ToolStripTextBox statoToolStripMenuItem;
		private System.Windows.Forms.Timer timerStatus;
		private System.Windows.Forms.ToolStripMenuItem installCertToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem uninstallCertToolStripMenuItem;
	}
}
