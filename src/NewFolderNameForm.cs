/*
 * Asks for the name of a new folder in a small modal dialog and returns it through NewFolderName
 * once OK accepts it. A caller may fill the box first through the write-only SetDefaultText. OK
 * closes the dialog only after its click handler checks the name, while Cancel closes it at once
 * through its DialogResult.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Kotoli
{
    internal class NewFolderNameForm : System.Windows.Forms.Form
    {
        private TextBox nameBox;
        private Button okButton;
        private Button cancelButton;

        private void InitializeComponents()
        {
            this.nameBox = new System.Windows.Forms.TextBox();
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // nameBox
            // 
            this.nameBox.Location = new System.Drawing.Point(8, 8);
            this.nameBox.Name = "nameBox";
            this.nameBox.Size = new System.Drawing.Size(224, 20);
            this.nameBox.TabIndex = 0;
            // 
            // okButton
            // 
            this.okButton.Location = new System.Drawing.Point(76, 36);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 1;
            this.okButton.Text = "OK";
            // Unlike Cancel, OK has no DialogResult of its own, so the dialog stays open until
            // okButton_Click sets one.
            this.okButton.Click += new System.EventHandler(this.okButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(157, 36);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 2;
            this.cancelButton.Text = "Cancel";
            // 
            // NewFolderNameForm
            // 
            this.AcceptButton = this.okButton;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(240, 67);
            this.Controls.Add(this.nameBox);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.cancelButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "NewFolderNameForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Kotoli";
            this.ResumeLayout(false);
        }

        public NewFolderNameForm()
        {
            InitializeComponents();
        }

        public string NewFolderName { get { return this.nameBox.Text; } }
        /// <summary>
        /// Write-only: it sets the text the box starts with, which the user can then edit.
        /// </summary>
        public string SetDefaultText { set { this.nameBox.Text = value; } }

        private void okButton_Click(object sender, EventArgs e)
        {
            string name = this.nameBox.Text;
            // A name is refused when it is empty or holds any character listed by
            // Path.GetInvalidFileNameChars. That list includes "/", so a name such as "a/b" is
            // refused.
            if (name.Length == 0 || 0 <= name.IndexOfAny(Path.GetInvalidFileNameChars()))
            {
                // After the error the method returns with DialogResult still None, so the dialog
                // stays open for another try.
                MessageBox.Show(KotoliForm.InvalidDirectoryNameMessage, "Kotoli", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            this.DialogResult = DialogResult.OK;
        }
    }
}
