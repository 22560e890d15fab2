/*
 * Shows a fixed-size modal dialog that edits two settings, the memo folder and the text font,
 * starting from the KotoliConfig passed to the constructor. The folder is typed in or picked with
 * a folder browser. The font is picked with a font dialog and shown as the button's caption. OK
 * and Cancel close the dialog through their DialogResult. The caller then reads the chosen values
 * from MemoFolder and TextFont, since the form never writes them back into the config.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Kotoli
{
    internal class KotoliConfigForm : System.Windows.Forms.Form
    {
        private Label memoFolderLabel;
        private TextBox memoFolderBox;
        private Button browseButton;
        private Label textFontLabel;
        private Button textFontButton;
        private Button okButton;
        private Button cancelButton;

        /// <summary>
        /// The font chosen so far. It starts as the config's font and changes only when the font
        /// dialog returns OK.
        /// </summary>
        private Font _textFont;

        /// <summary>
        /// Builds and places the controls. It must run before the constructor fills them in,
        /// because the control fields are null until it does.
        /// </summary>
        private void InitializeComponents()
        {
            this.memoFolderLabel = new System.Windows.Forms.Label();
            this.memoFolderBox = new System.Windows.Forms.TextBox();
            this.browseButton = new System.Windows.Forms.Button();
            this.textFontLabel = new System.Windows.Forms.Label();
            this.textFontButton = new System.Windows.Forms.Button();
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            // Layout is suspended while the controls are created, sized and added, and it is
            // resumed once at the end.
            this.SuspendLayout();
            // 
            // memoFolderLabel
            // 
            this.memoFolderLabel.Location = new System.Drawing.Point(8, 8);
            this.memoFolderLabel.Name = "memoFolderLabel";
            this.memoFolderLabel.Size = new System.Drawing.Size(224, 16);
            this.memoFolderLabel.Text = "Memo folder:";
            // 
            // memoFolderBox
            // 
            this.memoFolderBox.Location = new System.Drawing.Point(8, 26);
            this.memoFolderBox.Name = "memoFolderBox";
            this.memoFolderBox.Size = new System.Drawing.Size(190, 20);
            this.memoFolderBox.TabIndex = 0;
            // 
            // browseButton
            // 
            this.browseButton.Location = new System.Drawing.Point(202, 25);
            this.browseButton.Name = "browseButton";
            this.browseButton.Size = new System.Drawing.Size(30, 22);
            this.browseButton.TabIndex = 1;
            this.browseButton.Text = "...";
            this.browseButton.Click += new System.EventHandler(this.browseButton_Click);
            // 
            // textFontLabel
            // 
            this.textFontLabel.Location = new System.Drawing.Point(8, 56);
            this.textFontLabel.Name = "textFontLabel";
            this.textFontLabel.Size = new System.Drawing.Size(224, 16);
            this.textFontLabel.Text = "Text font:";
            // 
            // textFontButton
            // 
            this.textFontButton.Location = new System.Drawing.Point(8, 74);
            this.textFontButton.Name = "textFontButton";
            this.textFontButton.Size = new System.Drawing.Size(224, 23);
            this.textFontButton.TabIndex = 2;
            this.textFontButton.Click += new System.EventHandler(this.textFontButton_Click);
            // 
            // okButton
            // 
            this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            // OK at x 76 and Cancel at x 157 are each 75 wide with a 6-pixel gap. They end at 232,
            // which leaves the same 8-pixel margin as on the left of the 240-wide client area.
            this.okButton.Location = new System.Drawing.Point(76, 108);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 3;
            this.okButton.Text = "OK";
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(157, 108);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 4;
            this.cancelButton.Text = "Cancel";
            // 
            // KotoliConfigForm
            // 
            this.AcceptButton = this.okButton;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(240, 139);
            this.Controls.Add(this.memoFolderLabel);
            this.Controls.Add(this.memoFolderBox);
            this.Controls.Add(this.browseButton);
            this.Controls.Add(this.textFontLabel);
            this.Controls.Add(this.textFontButton);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.cancelButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "KotoliConfigForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Option";
            this.ResumeLayout(false);
        }

        public KotoliConfigForm(KotoliConfig config)
        {
            InitializeComponents();

            this.memoFolderBox.Text = config.memoFolderPath;
            // config.textFont must not be null, since SetTextFont reads its Name and size.
            SetTextFont(config.textFont);
        }

        public Font TextFont { get { return _textFont; } }
        public string MemoFolder { get { return this.memoFolderBox.Text; } }

        private void SetTextFont(Font font)
        {
            _textFont = font;
            // A 10-point font shows here as its name followed by ", 10pt". SizeInPoints is a
            // float, so fractional sizes show their decimals.
            this.textFontButton.Text = font.Name + ", " + font.SizeInPoints + "pt";
        }

        private void browseButton_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                // The browser opens at the folder now in the box. If the user cancels, the box
                // keeps its text.
                dialog.SelectedPath = this.memoFolderBox.Text;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    this.memoFolderBox.Text = dialog.SelectedPath;
                }
            }
        }

        private void textFontButton_Click(object sender, EventArgs e)
        {
            using (FontDialog dialog = new FontDialog())
            {
                // The dialog starts on the current choice, and a cancelled dialog leaves _textFont
                // unchanged.
                dialog.Font = _textFont;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    SetTextFont(dialog.Font);
                }
            }
        }
    }
}
