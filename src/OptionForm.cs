using System;
using System.Windows.Forms;

namespace MTSP
{
    /// <summary>
    /// The Settings dialog: name, comment and the game executable's path, written to the
    /// settings file on OK.
    /// </summary>
    public class OptionForm : Form
    {
        private TextBox textBoxName;
        private TextBox textBoxComment;
        private TextBox textBoxGame;
        private Button buttonBrowse;
        private Button buttonOK;
        private Button buttonCancel;

        public OptionForm()
        {
            InitializeComponent();
            // The fields start from Settings. Cancel only closes, so nothing typed is kept unless
            // OK is pressed.
            textBoxName.Text = Settings.Name;
            textBoxComment.Text = Settings.Comment;
            textBoxGame.Text = Settings.Game;
        }

        private void InitializeComponent()
        {
            this.textBoxName = new TextBox();
            this.textBoxComment = new TextBox();
            this.textBoxGame = new TextBox();
            this.buttonBrowse = new Button();
            this.buttonOK = new Button();
            this.buttonCancel = new Button();
            this.SuspendLayout();
            this.Controls.Add(new Label { Text = "Name", Location = new System.Drawing.Point(12, 15), AutoSize = true });
            this.Controls.Add(new Label { Text = "Comment", Location = new System.Drawing.Point(12, 42), AutoSize = true });
            this.Controls.Add(new Label { Text = "Game", Location = new System.Drawing.Point(12, 69), AutoSize = true });
            this.textBoxName.Location = new System.Drawing.Point(80, 12);
            this.textBoxName.Size = new System.Drawing.Size(200, 19);
            this.textBoxComment.Location = new System.Drawing.Point(80, 39);
            this.textBoxComment.Size = new System.Drawing.Size(280, 19);
            this.textBoxGame.Location = new System.Drawing.Point(80, 66);
            this.textBoxGame.Size = new System.Drawing.Size(200, 19);
            this.buttonBrowse.Location = new System.Drawing.Point(286, 64);
            this.buttonBrowse.Text = "Browse...";
            this.buttonBrowse.Click += new EventHandler(this.buttonBrowse_Click);
            this.buttonOK.Location = new System.Drawing.Point(204, 100);
            this.buttonOK.Text = "OK";
            this.buttonOK.Click += new EventHandler(this.buttonOK_Click);
            this.buttonCancel.Location = new System.Drawing.Point(286, 100);
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.Click += new EventHandler(this.buttonCancel_Click);
            this.Controls.AddRange(new Control[] { this.textBoxName, this.textBoxComment, this.textBoxGame, this.buttonBrowse, this.buttonOK, this.buttonCancel });
            this.AcceptButton = this.buttonOK;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(372, 135);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "OptionForm";
            this.Text = "Settings";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void buttonBrowse_Click(object sender, EventArgs e)
        {
            // Starting at the current path opens the dialog at the game already set.
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Game executable (*.exe)|*.exe", FileName = textBoxGame.Text })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    textBoxGame.Text = dialog.FileName;
                }
            }
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            // A name of only spaces is refused, and the dialog stays open.
            if (textBoxName.Text.Trim().Length == 0)
            {
                MessageBox.Show(this, "Enter a name.", "Settings");
                return;
            }
            // Only the name is trimmed; comment and game path are stored as typed.
            Settings.Name = textBoxName.Text.Trim();
            Settings.Comment = textBoxComment.Text;
            Settings.Game = textBoxGame.Text;
            // Save rewrites all five keys, so address and port are written back unchanged.
            Settings.Save();
            Close();
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
