using System;
using System.Windows.Forms;

namespace MTSP
{
    /// <summary>
    /// Shown modally at start and by Restart: host a lobby (a port, and whether names are hidden)
    /// or join one (the host's address and port). Cancel leaves the program offline.
    /// </summary>
    public class StartupForm : Form
    {
        private RadioButton radioButtonHost;
        private RadioButton radioButtonJoin;
        private CheckBox checkBoxHideNames;
        private TextBox textBoxAddress;
        private TextBox textBoxPort;
        private Button buttonOK;
        private Button buttonCancel;

        public StartupForm()
        {
            InitializeComponent();
            // This is set before the dialog shows, so closing it any way but OK leaves the program
            // offline.
            MainForm.ServerMode = MainForm.SERVER_MODE.OFFLINE;
            textBoxAddress.Text = Settings.Address;
            textBoxPort.Text = Settings.Port.ToString();
        }

        private void InitializeComponent()
        {
            this.radioButtonHost = new RadioButton();
            this.radioButtonJoin = new RadioButton();
            this.checkBoxHideNames = new CheckBox();
            this.textBoxAddress = new TextBox();
            this.textBoxPort = new TextBox();
            this.buttonOK = new Button();
            this.buttonCancel = new Button();
            this.SuspendLayout();
            this.radioButtonHost.Location = new System.Drawing.Point(12, 12);
            this.radioButtonHost.Size = new System.Drawing.Size(120, 20);
            this.radioButtonHost.Text = "Host a lobby";
            this.checkBoxHideNames.Location = new System.Drawing.Point(140, 12);
            this.checkBoxHideNames.Size = new System.Drawing.Size(120, 20);
            this.checkBoxHideNames.Text = "Hide names";
            this.radioButtonJoin.Checked = true;
            this.radioButtonJoin.Location = new System.Drawing.Point(12, 38);
            this.radioButtonJoin.Size = new System.Drawing.Size(120, 20);
            this.radioButtonJoin.Text = "Join a lobby";
            this.Controls.Add(new Label { Text = "Address", Location = new System.Drawing.Point(12, 67), AutoSize = true });
            this.textBoxAddress.Location = new System.Drawing.Point(80, 64);
            this.textBoxAddress.Size = new System.Drawing.Size(180, 19);
            this.Controls.Add(new Label { Text = "Port", Location = new System.Drawing.Point(12, 94), AutoSize = true });
            this.textBoxPort.Location = new System.Drawing.Point(80, 91);
            this.textBoxPort.Size = new System.Drawing.Size(60, 19);
            this.buttonOK.Location = new System.Drawing.Point(104, 124);
            this.buttonOK.Text = "OK";
            this.buttonOK.Click += new EventHandler(this.buttonOK_Click);
            this.buttonCancel.DialogResult = DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(186, 124);
            this.buttonCancel.Text = "Cancel";
            this.Controls.AddRange(new Control[] { this.radioButtonHost, this.checkBoxHideNames, this.radioButtonJoin, this.textBoxAddress, this.textBoxPort, this.buttonOK, this.buttonCancel });
            this.AcceptButton = this.buttonOK;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(272, 159);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "StartupForm";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "MTSP";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            int port;
            // The port is checked before anything is saved; on a bad value the dialog stays open.
            if (!int.TryParse(textBoxPort.Text, out port) || port < 1 || port > 65535)
            {
                MessageBox.Show(this, "The port must be a number from 1 to 65535.", "MTSP");
                return;
            }
            // An address is needed only to join. Hosting ignores the box.
            if (radioButtonJoin.Checked && textBoxAddress.Text.Trim().Length == 0)
            {
                MessageBox.Show(this, "Enter the host's address.", "MTSP");
                return;
            }
            Settings.Port = port;
            // When hosting, the stored address is kept for the next join.
            if (radioButtonJoin.Checked)
            {
                Settings.Address = textBoxAddress.Text.Trim();
            }
            Settings.Save();
            MainForm.ServerMode = radioButtonHost.Checked ? MainForm.SERVER_MODE.SERVER : MainForm.SERVER_MODE.CLIENT;
            // Hidden names apply only to a host; the box is ignored when joining.
            MainForm.HideNames = radioButtonHost.Checked && checkBoxHideNames.Checked;
            // Setting DialogResult closes the modal dialog. Cancel does the same through its own
            // DialogResult.
            DialogResult = DialogResult.OK;
        }
    }
}
