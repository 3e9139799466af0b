/*
 * Login dialog that copies its text boxes into ConnectionManager's static host and credentials,
 * calls VPNBox.Init and loads the user's devices. With three or more arguments it logs in inside
 * the constructor and returns without showing itself once the device is settled. Otherwise
 * ShowDialog runs in the constructor, so construction blocks until OK or Cancel closes the form.
 * The host and username of a successful login are stored and prefilled next time.
 */
using it.dratefen.utility;
using it.dratefen.vpnbox.api;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using vpnbox_workspace;

namespace vpn_center_login
{
	/// <summary>
	/// Login dialog. It logs in to the box (VPNBox.Init) and then lets the user pick the device:
	/// Client is that device's id, empty when the user has no device, null when the login was
	/// cancelled. With the arguments "host user password [device]" it logs in without asking, and
	/// the device is matched by imei, mac or id.
	/// </summary>
	public class Connect : Form
	{
		private const string HOST_KEY = "LastHost";
		private const string USERNAME_KEY = "LastUsername";

		/// <summary>
		/// Null before a successful login and after a failed one. btnOk_Click uses this to choose
		/// between logging in and taking the list selection.
		/// </summary>
		private List<Device> devices = null;

		private Label labelHost;
		private Label labelUsername;
		private Label labelPassword;
		private Label labelDevices;
		private TextBox textBoxHost;
		private TextBox textBoxUsername;
		private TextBox textBoxPassword;
		private ListBox listBoxDevices;
		private Button btnOk;
		private Button btnCancel;

		public string Client { get; private set; }

		public Connect(string version, int mode, string[] args)
		{
			Workspace.SetCulture();
			InitializeComponent();
			this.Text += " - " + version;
			textBoxHost.Text = Workspace.Read(HOST_KEY) ?? "";
			textBoxUsername.Text = Workspace.Read(USERNAME_KEY) ?? "";

			if (args != null && args.Length >= 3)
			{
				textBoxHost.Text = args[0];
				textBoxUsername.Text = args[1];
				textBoxPassword.Text = args[2];
				if (Login())
				{
					if (args.Length > 3)
					{
						// Find returns the first device whose imei, mac or id equals the fourth
						// argument.
						Device device = devices.Find(d => d.imei == args[3] || d.mac == args[3] || d.id == args[3]);
						// When no device matches, the argument itself becomes Client, so the
						// caller still receives the value that was asked for.
						Client = (device == null) ? args[3] : device.id;
						return;
					}
					if (PickDevice())
						return;
				}
			}
			// Reached with no arguments, after a failed login, or with several devices, which
			// PickDevice has already put in the list.
			ShowDialog();
		}

		/// <summary>
		/// A failure shows its error and leaves the dialog as it is.
		/// </summary>
		private bool Login()
		{
			ConnectionManager.Host = textBoxHost.Text.Trim();
			ConnectionManager.Username = textBoxUsername.Text.Trim();
			// The password is not trimmed, so leading, trailing and inner spaces all count.
			ConnectionManager.Password = textBoxPassword.Text;
			try
			{
				VPNBox.Init();
				// A box not configured, or a user that is no client, is reported by the main form.
				devices = (VPNBox.Configured && VPNBox.Client) ? VPNBox.ClientDevices() : new List<Device>();
			}
			catch (Exception ex)
			{
				devices = null;
				HelperDialog.ErrorDialog(ex.Message, ex);
				return false;
			}
			Workspace.Store(HOST_KEY, ConnectionManager.Host);
			Workspace.Store(USERNAME_KEY, ConnectionManager.Username);
			return true;
		}

		/// <summary>
		/// True when the device is settled: none or only one. Otherwise the list is offered.
		/// </summary>
		private bool PickDevice()
		{
			if (devices.Count <= 1)
			{
				// For example, a single device with id "2" gives Client "2", and no devices gives
				// "", which differs from the null set by Cancel.
				Client = (devices.Count == 0) ? "" : devices[0].id;
				return true;
			}
			listBoxDevices.Items.Clear();
			foreach (Device device in devices)
				listBoxDevices.Items.Add(string.Format("{0} ({1})", device.tag, device.imei));
			listBoxDevices.SelectedIndex = 0;
			listBoxDevices.Enabled = true;
			// Locks the fields so the list stays tied to the login that loaded it.
			textBoxHost.ReadOnly = textBoxUsername.ReadOnly = textBoxPassword.ReadOnly = true;
			return false;
		}

		private void btnOk_Click(object sender, EventArgs e)
		{
			if (devices == null)
			{
				// The first OK logs in. With zero or one device the dialog closes at once; with
				// more, the list opens and a second OK picks from it.
				if (!Login() || !PickDevice())
					return;
			}
			else
			{
				if (listBoxDevices.SelectedIndex < 0)
					return;
				// The list was filled in the same order as devices, so the selected index maps
				// directly into it.
				Client = devices[listBoxDevices.SelectedIndex].id;
			}
			DialogResult = DialogResult.OK;
			Close();
		}

		private void btnCancel_Click(object sender, EventArgs e)
		{
			Client = null;
			DialogResult = DialogResult.Cancel;
			Close();
		}

		private void InitializeComponent()
		{
			this.labelHost = new Label();
			this.labelUsername = new Label();
			this.labelPassword = new Label();
			this.labelDevices = new Label();
			this.textBoxHost = new TextBox();
			this.textBoxUsername = new TextBox();
			this.textBoxPassword = new TextBox();
			this.listBoxDevices = new ListBox();
			this.btnOk = new Button();
			this.btnCancel = new Button();
			this.SuspendLayout();

			this.labelHost.Location = new Point(12, 15);
			this.labelHost.Size = new Size(90, 20);
			this.labelHost.Text = "VPN Box";
			this.textBoxHost.Location = new Point(108, 12);
			this.textBoxHost.Size = new Size(220, 20);
			this.textBoxHost.Name = "textBoxHost";

			this.labelUsername.Location = new Point(12, 41);
			this.labelUsername.Size = new Size(90, 20);
			this.labelUsername.Text = "Username";
			this.textBoxUsername.Location = new Point(108, 38);
			this.textBoxUsername.Size = new Size(220, 20);
			this.textBoxUsername.Name = "textBoxUsername";

			this.labelPassword.Location = new Point(12, 67);
			this.labelPassword.Size = new Size(90, 20);
			this.labelPassword.Text = "Password";
			this.textBoxPassword.Location = new Point(108, 64);
			this.textBoxPassword.Size = new Size(220, 20);
			this.textBoxPassword.Name = "textBoxPassword";
			this.textBoxPassword.UseSystemPasswordChar = true;

			this.labelDevices.Location = new Point(12, 93);
			this.labelDevices.Size = new Size(90, 20);
			this.labelDevices.Text = "Device";
			this.listBoxDevices.Location = new Point(108, 90);
			this.listBoxDevices.Size = new Size(220, 82);
			this.listBoxDevices.Name = "listBoxDevices";
			this.listBoxDevices.Enabled = false;

			this.btnOk.Location = new Point(172, 182);
			this.btnOk.Size = new Size(75, 25);
			this.btnOk.Text = "OK";
			this.btnOk.Name = "btnOk";
			this.btnOk.Click += new EventHandler(this.btnOk_Click);

			this.btnCancel.Location = new Point(253, 182);
			this.btnCancel.Size = new Size(75, 25);
			this.btnCancel.Text = "Cancel";
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Click += new EventHandler(this.btnCancel_Click);

			this.AcceptButton = this.btnOk;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new Size(340, 219);
			this.Controls.AddRange(new Control[] { labelHost, textBoxHost, labelUsername, textBoxUsername, labelPassword, textBoxPassword, labelDevices, listBoxDevices, btnOk, btnCancel });
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "Connect";
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "VPN Box login";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
