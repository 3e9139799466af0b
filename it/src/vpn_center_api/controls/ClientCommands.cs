/*
 * A dialog that edits commands through a Manager loaded from folder. The left grid is bound to the
 * manager's Collection. The combo lists the device tags in list order, so its selected index picks
 * the device id. Each device change rebinds the right grid to that device's entry in Assignation.
 * Every button acts through the manager, and OK commits pending cell edits before UpdateCollection
 * and Export.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using it.dratefen.utility;
using it.dratefen.vpnbox.api;
using vpn_center_api.commands;

namespace vpn_center_api.controls
{
    /// <summary>
    /// Commands editor over the commands file of folder: the commands on the left, and on the
    /// right the commands assigned to the chosen device, each with its Autostart flag. OK saves
    /// the file; Cancel leaves it as it was.
    /// </summary>
    public class ClientCommands : Form
    {
        private readonly Manager manager;
        /// <summary>
        /// Indexed by the combo's selected index, so it must keep the order used to fill the combo.
        /// </summary>
        private readonly List<Device> devices;

        private DataGridView gridCommands;
        private DataGridView gridAssigned;
        private ComboBox comboDevices;
        private Button btnAdd;
        private Button btnDelete;
        private Button btnRun;
        private Button btnAssign;
        private Button btnRemove;
        private Button btnOk;
        private Button btnCancel;

        public ClientCommands(string folder, List<Device> devices)
        {
            this.devices = devices;
            manager = new Manager(folder);
            InitializeComponent();

            // Bound before the first device is selected, because setting SelectedIndex raises
            // SelectedIndexChanged and shows that device's assignments.
            gridCommands.DataSource = manager.Model.Collection;
            foreach (Device device in devices)
                comboDevices.Items.Add(device.tag);
            if (devices.Count > 0)
                comboDevices.SelectedIndex = 0;
        }

        /// <summary>
        /// Null when nothing is selected, as with an empty device list.
        /// </summary>
        private string DeviceId { get { return comboDevices.SelectedIndex < 0 ? null : devices[comboDevices.SelectedIndex].id; } }

        private Command SelectedCommand { get { return gridCommands.CurrentRow == null ? null : gridCommands.CurrentRow.DataBoundItem as Command; } }

        private void ShowAssigned()
        {
            // Cleared first so a device with no entry shows an empty grid instead of the previous
            // device's commands.
            gridAssigned.DataSource = null;
            if (DeviceId == null || !manager.Model.Assignation.ContainsKey(DeviceId))
                return;
            gridAssigned.DataSource = manager.Model.Assignation[DeviceId].Commands;
        }

        private void comboDevices_SelectedIndexChanged(object sender, EventArgs e)
        {
            ShowAssigned();
        }

        private void btnAdd_Click(object sender, EventArgs e)
        {
            manager.Add();
        }

        private void btnDelete_Click(object sender, EventArgs e)
        {
            if (SelectedCommand != null)
                manager.Delete(SelectedCommand);
        }

        private void btnRun_Click(object sender, EventArgs e)
        {
            if (SelectedCommand == null)
                return;
            try
            {
                manager.Exec(SelectedCommand);
            }
            catch (Exception error)
            {
                HelperDialog.ErrorDialog($"Error: {error.Message}", error);
            }
        }

        private void btnAssign_Click(object sender, EventArgs e)
        {
            if (SelectedCommand == null || DeviceId == null)
                return;
            // Assign for the device runs before AssignTo adds the command's ID and Name. The grid
            // is then rebound, since the device may only now have an entry in Assignation.
            manager.Assign(DeviceId);
            manager.AssignTo(DeviceId, new AssignationData() { ID = SelectedCommand.ID, Name = SelectedCommand.Name });
            ShowAssigned();
        }

        private void btnRemove_Click(object sender, EventArgs e)
        {
            if (gridAssigned.CurrentRow != null && DeviceId != null)
                manager.Remove(DeviceId, (AssignationData)gridAssigned.CurrentRow.DataBoundItem);
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            // Commits any cell still being edited so its value reaches the bound objects before
            // UpdateCollection and Export run.
            gridCommands.EndEdit();
            gridAssigned.EndEdit();
            manager.UpdateCollection();
            manager.Export();
            DialogResult = DialogResult.OK;
            Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private static Button NewButton(string text, int x, int y, EventHandler click)
        {
            // The name is "btn" plus the text, e.g. "btnOK".
            var button = new Button() { Text = text, Name = "btn" + text, Location = new Point(x, y), Size = new Size(75, 25) };
            button.Click += click;
            return button;
        }

        private static DataGridView NewGrid(string name, int x, int y, int width, int height, params DataGridViewColumn[] columns)
        {
            // Only the listed columns appear, and rows can be added only through the Add button.
            var grid = new DataGridView() { Name = name, Location = new Point(x, y), Size = new Size(width, height), AllowUserToAddRows = false, MultiSelect = false, AutoGenerateColumns = false };
            grid.Columns.AddRange(columns);
            return grid;
        }

        private static DataGridViewColumn Column(string property, bool readOnly = false)
        {
            // The property name doubles as header and column name.
            return new DataGridViewTextBoxColumn() { DataPropertyName = property, HeaderText = property, Name = property, ReadOnly = readOnly };
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();

            this.gridCommands = NewGrid("gridCommands", 12, 12, 460, 300, Column("Name"), Column("Exec"), Column("Args"), Column("Path"));
            this.btnAdd = NewButton("Add", 12, 318, btnAdd_Click);
            this.btnDelete = NewButton("Delete", 93, 318, btnDelete_Click);
            this.btnRun = NewButton("Run", 174, 318, btnRun_Click);

            this.comboDevices = new ComboBox() { Name = "comboDevices", Location = new Point(484, 12), Size = new Size(260, 21), DropDownStyle = ComboBoxStyle.DropDownList };
            this.comboDevices.SelectedIndexChanged += new EventHandler(this.comboDevices_SelectedIndexChanged);
            this.gridAssigned = NewGrid("gridAssigned", 484, 39, 260, 273, Column("Name", true), new DataGridViewCheckBoxColumn() { DataPropertyName = "Autostart", HeaderText = "Autostart", Name = "Autostart" });
            this.btnAssign = NewButton("Assign", 484, 318, btnAssign_Click);
            this.btnRemove = NewButton("Remove", 565, 318, btnRemove_Click);

            this.btnOk = NewButton("OK", 588, 360, btnOk_Click);
            this.btnCancel = NewButton("Cancel", 669, 360, btnCancel_Click);

            this.Controls.AddRange(new Control[] { gridCommands, btnAdd, btnDelete, btnRun, comboDevices, gridAssigned, btnAssign, btnRemove, btnOk, btnCancel });
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(756, 397);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ClientCommands";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Commands";
            this.ResumeLayout(false);
        }
    }
}
