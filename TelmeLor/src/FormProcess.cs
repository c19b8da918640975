using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace TelmeLor.Forms
{
    /// <summary>
    /// Picks the program for a new profile: a path typed or browsed to, taken with OK.
    /// </summary>
    public class FormProcess : Form
    {
        private TextBox textPath = new TextBox();
        private Button buttonBrowse = new Button();
        private Button buttonOK = new Button();

        public FormProcess()
        {
            this.Text = ResourceCulture.GetString("selectProgram");
            this.ClientSize = new Size(360, 75);
            this.textPath.SetBounds(10, 12, 260, 23);
            this.buttonBrowse.SetBounds(280, 10, 70, 25);
            this.buttonBrowse.Text = "...";
            this.buttonBrowse.Click += new EventHandler(this.buttonBrowse_Click);
            this.buttonOK.SetBounds(280, 42, 70, 25);
            this.buttonOK.Text = "OK";
            this.buttonOK.Click += new EventHandler(this.buttonOK_Click);
            this.Controls.AddRange(new Control[] { this.textPath, this.buttonBrowse, this.buttonOK });
            this.AcceptButton = this.buttonOK;
        }

        private void buttonBrowse_Click(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "*.exe|*.exe|*.*|*.*";
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                textPath.Text = dialog.FileName;
            }
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            // The settings dialog adds the program when FileName changes, then takes its path
            // from FilePath; flipping MFile selects the program's entry.
            FormCommonSettings.FileName = Path.GetFileName(textPath.Text);
            FormCommonSettings.FilePath = textPath.Text;
            FormCommonSettings.MFile = !FormCommonSettings.MFile;
            Close();
        }
    }
}
