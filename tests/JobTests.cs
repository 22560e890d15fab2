/*
 * Drives the memo program through its menus, tree, editor and dialogs, one test for each task a
 * user performs, each inside its own Harness.Run with a fresh temporary memo folder. Each test
 * queues the answers to the dialogs it expects before the click that opens them. It then checks
 * the files on disk, the tree nodes, the editor text and the settings file. Texts are matched in
 * English under the default en-US culture, except in the Japanese test.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Sgry.Azuki;
using Xunit;

namespace Kotoli.Tests
{
    // One test for each job of the memo program, started as its user starts it.
    public class JobTests
    {
        /// <summary>
        /// The date the template's "#date" is expected to become; the '/' in the format stands for
        /// the current culture's date separator.
        /// </summary>
        static string Today { get { return DateTime.Now.ToString("yyyy/MM/dd"); } }

        [Fact]
        public void Start_ReadsSettings()
        {
            // Each ini line shows in the form: FontSize 14 in the editor font, and WindowWidth 300
            // in the width. WordWrap False gives the Generic view. IsVertical True with AutoLayout
            // off docks the tree on top, and SplitterPos sets its height to 120.
            Harness.Run(h =>
            {
                Assert.Equal("Memo", h.Form.BrowserView.Nodes[0].Text);
                Assert.Equal(h.Root, h.Form.MemoRootPath);
                Assert.Equal(14, h.Form.Azuki.Font.Size);
                Assert.Equal(300, h.Form.Width);
                Assert.False(h.Form.miWordWrap.Checked);
                Assert.Equal(ViewType.Generic, h.Form.Azuki.ViewType);
                Assert.Equal(DockStyle.Top, h.Form.BrowserView.Dock);
                Assert.Equal(120, h.Form.BrowserView.Height);
            }, "FontName=Serif\nFontSize=14\nWindowWidth=300\nWordWrap=False\nAutoLayout=False\nIsVertical=True\nSplitterPos=120\n");
        }

        [Fact]
        public void Start_DefaultsMemoFolderToKotoliRoot()
        {
            // With an empty ini and null passed to Run, the file stays empty because the regex
            // finds no MemoFolderPath line. The program then falls back to KotoliRoot beside
            // itself, which is created here so it exists.
            File.WriteAllText(Harness.IniPath, "");
            Directory.CreateDirectory(Path.Combine(Harness.ExeDir, "KotoliRoot"));
            Harness.Run(h => Assert.Equal(Path.Combine(Harness.ExeDir, "KotoliRoot"), h.Form.MemoRootPath), null);
        }

        [Fact]
        public void BrowseAndOpen_ListsFoldersThenMemosSortedAndOpensMemo()
        {
            Harness.Run(h =>
            {
                h.Memo("b.txt", "memo b");
                h.Memo("a.txt", "memo a");
                h.Memo("z/x.txt", "x");
                h.Memo("y/w.txt", "w");
                h.Memo("c.dat", "c");
                h.Form.BrowserView.Nodes[0].Expand();
                // Folders come first, y before z, then memos a before b. Names drop their
                // extension, and c.dat is not listed.
                Assert.Equal(new[] { "y", "z", "a", "b" }, h.Form.BrowserView.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text));
                h.Node("b.txt");
                Assert.Equal("memo b", h.Form.Azuki.Text);
                // A memo that has just been opened is not dirty.
                Assert.False(h.Form.Azuki.Document.IsDirty);
            });
        }

        [Fact]
        public void NewMemo_AsksToSaveThenFillsTemplate()
        {
            string template = Path.Combine(Harness.ExeDir, "Template.txt");
            File.WriteAllText(template, "#date\nbody\n");
            try
            {
                Harness.Run(h =>
                {
                    string memo = h.Memo("a.txt", "a");
                    h.Node("a.txt");
                    // Typing makes the open memo dirty, so New asks to save it first; No leaves
                    // the file as it was.
                    h.Type("changed ");
                    h.Then(DialogResult.No);
                    h.MainItem("Menu", "File", "New").PerformClick();
                    Assert.Contains(KotoliForm.SaveDialogMessage, h.Seen[0]);
                    Assert.Equal("a", File.ReadAllText(memo));
                    Assert.Equal(Today + "\nbody\n", h.Form.Azuki.Text);
                    // The caret ends after the filled template.
                    Assert.Equal(h.Form.Azuki.Text.Length, h.Form.Azuki.Document.CaretIndex);
                });
            }
            finally { File.Delete(template); }
        }

        [Fact]
        public void SaveMemo_NamesFileAfterTitleAndSelectsNode()
        {
            Harness.Run(h =>
            {
                h.Memo("a.txt", "a");
                h.Node("");
                h.MainItem("Menu", "File", "New").PerformClick();
                // The first line is the title: "b: memo?" becomes the file "b memo.txt", with the
                // ':' and '?' dropped.
                h.Type("b: memo?\nbody");
                h.MainItem("Menu", "File", "Save...").PerformClick();
                string path = Path.Combine(h.Root, "b memo.txt");
                Assert.Equal("b: memo?\nbody", File.ReadAllText(path));
                Assert.Equal(path, h.Form.SelectedNodePath);
                Assert.Equal(new[] { "a", "b memo" }, h.Form.BrowserView.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text));
                Assert.False(h.Form.Azuki.Document.IsDirty);
                // Item 0 of the main menu is the save item; its Enabled state follows the dirty
                // state.
                MenuItem save = h.Form.Menu.MenuItems[0];
                h.Node("a.txt");
                Assert.False(save.Enabled);
                h.Type("My ");
                Assert.True(save.Enabled);
                // The title is now "My a", so saving writes "My a.txt".
                save.PerformClick();
                Assert.Equal("My a", File.ReadAllText(Path.Combine(h.Root, "My a.txt")));
                Assert.False(save.Enabled);
            });
        }

        [Fact]
        public void NewFolder_CreatesAndSelectsIt()
        {
            Harness.Run(h =>
            {
                h.Memo("d/a.txt", "a");
                h.Memo("b.txt", "b");
                h.Node("d/a.txt");
                h.Type("x");
                // Selecting a folder leaves the dirty memo open. Creating a folder under it asks
                // no save question, which would otherwise show as an unexpected dialog.
                h.Node("d");
                h.ThenName("sub");
                h.MainItem("Menu", "File", "New Folder...").PerformClick();
                string path = Path.Combine(h.Root, "d", "sub");
                Assert.True(Directory.Exists(path));
                Assert.Equal(path, h.Form.SelectedNodePath);
                Assert.Equal("xa", h.Form.Azuki.Text);
                Assert.True(h.Form.Azuki.Document.IsDirty);
                h.Node("b.txt");
                h.ThenName("d2");
                // From a memo node, the tree's Create Folder puts the new folder beside the memo,
                // in the root.
                h.TreeItem("Create Folder...").PerformClick();
                Assert.Equal(Path.Combine(h.Root, "d2"), h.Form.SelectedNodePath);
                Assert.Equal("b", h.Form.Azuki.Text);
            });
        }

        [Fact]
        public void RenameFolder_RenamesFolderAndNode()
        {
            Harness.Run(h =>
            {
                h.Memo("old/a.txt", "a");
                h.Memo("taken/b.txt", "b");
                h.Node("old/a.txt");
                TreeNode node = h.Node("old");
                string shown = null;
                // The first answer only reads the name box and leaves the dialog open, so the next
                // tick gives the same dialog ThenName's answer.
                h.Then(f => { shown = f.Controls.OfType<TextBox>().First().Text; }).ThenName("new");
                h.TreeItem("Rename Node").PerformClick();
                Assert.Equal("old", shown);
                Assert.True(File.Exists(Path.Combine(h.Root, "new", "a.txt")));
                Assert.False(Directory.Exists(Path.Combine(h.Root, "old")));
                Assert.Equal("new", node.Text);
                h.Type("x");                           // the open memo is saved in its renamed folder
                h.MainItem("Menu", "File", "Save...").PerformClick();
                Assert.Equal("xa", File.ReadAllText(Path.Combine(h.Root, "new", "xa.txt")));
                h.Node("new");                         // a name already taken is refused, nothing moves
                // Two answers are queued: the new name, then OK on the message that the name is
                // taken.
                h.ThenName("taken").Then(DialogResult.OK);
                h.TreeItem("Rename Node").PerformClick();
                Assert.Contains("already exists", h.Seen.Last());
                Assert.True(File.Exists(Path.Combine(h.Root, "new", "xa.txt")));
                Assert.Equal("new", node.Text);
            });
        }

        [Fact]
        public void Delete_AsksAndDeletesMemo()
        {
            Harness.Run(h =>
            {
                string memo = h.Memo("a.txt", "a");
                h.Node("a.txt");
                // Yes confirms the deletion; the selection then moves up to the memo folder.
                h.Then(DialogResult.Yes);
                h.TreeItem("Delete Node").PerformClick();
                Assert.Contains("Are you sure you want to delete 'a'?", h.Seen[0]);
                Assert.False(File.Exists(memo));
                Assert.Equal(h.Root, h.Form.SelectedNodePath);
            });
        }

        [Fact]
        public void CutAndPaste_MovesMemoIntoFolder()
        {
            Harness.Run(h =>
            {
                string memo = h.Memo("a.txt", "a");
                h.Memo("d/b.txt", "b");
                h.Memo("e/c.txt", "c");
                TreeNode node = h.Node("a.txt");
                h.TreeItem("Cut").PerformClick();
                // A cut node is drawn grey until it is pasted.
                Assert.Equal(Color.Gray, node.ForeColor);
                h.Node("d/b.txt");
                // Pasting onto a memo node puts the cut memo into that memo's folder, d.
                h.TreeItem("Paste").PerformClick();
                Assert.False(File.Exists(memo));
                Assert.Equal("a", File.ReadAllText(Path.Combine(h.Root, "d", "a.txt")));
                Assert.Equal(Path.Combine(h.Root, "d", "a.txt"), h.Form.SelectedNodePath);
                h.Node("d");                           // the open memo moves with its folder
                h.TreeItem("Cut").PerformClick();
                h.Node("e");
                h.TreeItem("Paste").PerformClick();
                h.Type("x");
                h.MainItem("Menu", "File", "Save...").PerformClick();
                Assert.Equal("xa", File.ReadAllText(Path.Combine(h.Root, "e", "d", "xa.txt")));
            });
        }

        [Fact]
        public void EditText_MenusEditAndEnterKeepsIndent()
        {
            Harness.Run(h =>
            {
                string memo = h.Memo("NoEol.txt", "NoEol\nbody");
                h.Node("NoEol.txt");
                h.Form.Azuki.Select(10, 0);
                // WM_CHAR goes through WndProc, so the RichTextBox inserts 'Q' as if typed, at
                // index 10, the end of "NoEol\nbody".
                Harness.Call(h.Form.Azuki, "WndProc", Message.Create(h.Form.Azuki.Handle, 0x0102 /*WM_CHAR*/, (IntPtr)'Q', IntPtr.Zero));
                // Ctrl+S saves under the unchanged title, and the file gets no line end after its
                // last line.
                Harness.Press(h.Form.Azuki, Keys.Control | Keys.S);
                Assert.Equal("NoEol\nbodyQ", File.ReadAllText(memo));
                h.Node("");
                h.MainItem("Menu", "File", "New").PerformClick();
                h.Type("  abc");
                // Enter copies the two leading spaces of the caret's line onto the new line.
                Harness.Press(h.Form.Azuki, Keys.Return);
                Assert.Equal("  abc\n  ", h.Form.Azuki.Text);
                h.MainItem("Menu", "Edit", "Select All").PerformClick();
                // Paste later reads back from the clipboard the text that this Cut put there.
                h.MainItem("Menu", "Edit", "Cut").PerformClick();
                Assert.Equal("", h.Form.Azuki.Text);
                h.MainItem("Menu", "Edit", "Undo").PerformClick();
                Assert.Equal("  abc\n  ", h.Form.Azuki.Text);
                h.MainItem("Menu", "Edit", "Redo").PerformClick();
                Assert.Equal("", h.Form.Azuki.Text);
                h.MainItem("Menu", "Edit", "Paste").PerformClick();
                Assert.Equal("  abc\n  ", h.Form.Azuki.Text);
            });
        }

        [Fact]
        public void Find_SelectsNextAndPreviousMatch()
        {
            Harness.Run(h =>
            {
                h.Memo("a.txt", "foo bar foo bar");
                h.Node("a.txt");
                h.Form.Azuki.Select(0, 3);
                // The selected "foo" becomes the search text of the find box.
                h.MainItem("Menu", "Edit", "Find").PerformClick();
                Control findBox = Harness.Find<Control>(h.Form, "FindBox");
                Assert.True(findBox.Visible);
                Assert.Equal("foo", findBox.Text);
                // Next searches from after the selection and finds the second "foo" at 8; Prev
                // then goes back to the first one at 0.
                Harness.Find<Button>(h.Form, "Next").PerformClick();
                Assert.Equal(8, h.Form.Azuki.SelectionStart);
                Assert.Equal(3, h.Form.Azuki.SelectionLength);
                Harness.Find<Button>(h.Form, "Prev").PerformClick();
                Assert.Equal(0, h.Form.Azuki.SelectionStart);
            });
        }

        [Fact]
        public void InsertDate_ReplacesSelection()
        {
            Harness.Run(h =>
            {
                h.Memo("a.txt", "on XX.");
                h.Node("a.txt");
                // Selects "XX" (index 3, length 2), which the date in the ini's DateFormat dd.MM
                // replaces.
                h.Form.Azuki.Select(3, 2);
                h.MainItem("Menu", "Edit", "Insert Date").PerformClick();
                Assert.Equal("on " + DateTime.Now.ToString("dd.MM") + ".", h.Form.Azuki.Text);
            }, "DateFormat=dd.MM\n");
        }

        [Fact]
        public void Options_OkReRootsTreeAndSavesIni_CancelChangesNothing()
        {
            Harness.Run(h =>
            {
                string other = Path.Combine(h.Root, "other");
                Directory.CreateDirectory(other);
                // Cancel leaves the memo folder as it was even though the box was changed. OK
                // re-roots the tree and writes the new path into the ini.
                h.Then(f => { f.Controls.OfType<TextBox>().First().Text = "/nowhere"; f.DialogResult = DialogResult.Cancel; });
                h.MainItem("Menu", "Tool", "Option...").PerformClick();
                Assert.Equal(h.Root, h.Form.MemoRootPath);
                h.Then(f => { f.Controls.OfType<TextBox>().First().Text = other; f.DialogResult = DialogResult.OK; });
                h.MainItem("Menu", "Tool", "Option...").PerformClick();
                Assert.Equal(other, h.Form.MemoRootPath);
                Assert.Contains("MemoFolderPath=" + other, File.ReadAllText(Harness.IniPath));
            });
        }

        [Fact]
        public void View_MenuTogglesLayoutWrapAndScreen()
        {
            Harness.Run(h =>
            {
                // Under the default settings, a window wider than tall puts the tree on the left,
                // and a taller one puts it on top.
                h.Form.Size = new Size(400, 300);
                Assert.Equal(DockStyle.Left, h.Form.BrowserView.Dock);
                h.Form.Size = new Size(300, 400);
                Assert.Equal(DockStyle.Top, h.Form.BrowserView.Dock);
                // After one click on WordWrap under the default settings, the view is Generic.
                h.MainItem("Menu", "View", "WordWrap").PerformClick();
                Assert.Equal(ViewType.Generic, h.Form.Azuki.ViewType);
                h.MainItem("Menu", "View", "Toggle Screen Mode").PerformClick();
                Assert.False(h.Form.BrowserView.Visible);
                // Toggle Layout moves the tree and turns AutoLayout off; clicking AutoLayout turns
                // it back on.
                h.MainItem("Menu", "View", "Toggle Layout").PerformClick();
                Assert.Equal(DockStyle.Left, h.Form.BrowserView.Dock);
                Assert.False(h.Form.miViewAutoLayout.Checked);
                h.MainItem("Menu", "View", "AutoLayout").PerformClick();
                Assert.True(h.Form.miViewAutoLayout.Checked);
            });
        }

        [Fact]
        public void Highlight_ShowsTitleGreen()
        {
            Harness.Run(h =>
            {
                // Typed into the empty editor, "Title" is the first line and is drawn green; index
                // 7 lies in "body".
                h.Type("Title\nbody");
                h.Form.Azuki.Select(1, 1);
                Assert.Equal(Color.Green.ToArgb(), h.Form.Azuki.SelectionColor.ToArgb());
                h.Form.Azuki.Select(7, 1);
                Assert.NotEqual(Color.Green.ToArgb(), h.Form.Azuki.SelectionColor.ToArgb());
                // A new font makes the RichTextBox draw every character in its fore colour, so the
                // title must be coloured again.
                h.Form.Azuki.Font = new Font(FontFamily.GenericSerif, 20);
                h.Form.Azuki.Select(1, 1);
                Assert.Equal(Color.Green.ToArgb(), h.Form.Azuki.SelectionColor.ToArgb());
            });
        }

        [Fact]
        public void FocusingTree_AsksToSaveModifiedMemo()
        {
            Harness.Run(h =>
            {
                h.Memo("c.txt", "c");
                string memo = h.Memo("a.txt", "a");
                h.Node("a.txt");
                h.Form.Azuki.Focus();
                h.Type("b");
                h.Then(DialogResult.Yes);
                // The root's children sort as a, c, so Nodes[1] is c.
                TreeNode other = h.Form.BrowserView.Nodes[0].Nodes[1];   // a click on the other memo waits for the answer
                MouseEventArgs click = new MouseEventArgs(MouseButtons.Left, 1, other.Bounds.X + 2, other.Bounds.Y + 2, 0);
                Harness.Call(h.Form.BrowserView, "OnMouseDown", click);
                Harness.Call(h.Form.BrowserView, "OnMouseUp", click);
                h.Form.BrowserView.Focus();
                // WaitFor pumps messages until the save that follows Yes has happened.
                h.WaitFor(() => !h.Form.Azuki.Document.IsDirty);
                // The title is now "ba", so the memo is saved as ba.txt and a.txt is gone.
                Assert.Equal("ba", File.ReadAllText(Path.Combine(h.Root, "ba.txt")));
                Assert.False(File.Exists(memo));
            });
        }

        [Fact]
        public void SettingsKept_WrittenOnCloseAndReadAtNextStart()
        {
            Harness.Run(h =>
            {
                h.MainItem("Menu", "View", "WordWrap").PerformClick();
                h.MainItem("Menu", "View", "Toggle Layout").PerformClick();
                // Closing writes the ini. WordWrap flips from True to False. Toggle Layout turns
                // the layout vertical and AutoLayout off. TabWidth 8, untouched, is written back.
                h.Form.Close();
            }, "WordWrap=True\nAutoLayout=True\nIsVertical=False\nTabWidth=8\n");
            string ini = File.ReadAllText(Harness.IniPath);
            Assert.Contains("WordWrap=False", ini);
            Assert.Contains("AutoLayout=False", ini);
            Assert.Contains("IsVertical=True", ini);
            Assert.Contains("TabWidth=8", ini);
            // A null ini starts from the file just written.
            Harness.Run(h =>
            {
                Assert.False(h.Form.miWordWrap.Checked);
                Assert.Equal(DockStyle.Top, h.Form.BrowserView.Dock);
            }, null);
        }

        [Fact]
        public void Localize_JapaneseTextsFromResourceFile()
        {
            // The Japanese resource file overwrites KotoliForm's public static texts, which later
            // tests expect in English. They are saved here and restored in finally.
            FieldInfo[] fields = typeof(KotoliForm).GetFields(BindingFlags.Public | BindingFlags.Static);
            object[] english = fields.Select(f => f.GetValue(null)).ToArray();
            try
            {
                // ja-JP makes the program read its "ja" resource file from beside itself.
                Harness.Run(h =>
                {
                    Assert.Equal("メニュー(&M)", h.Form.Menu.MenuItems[1].Text);
                    Assert.Equal("メモ置き場は削除できません。", KotoliForm.MemoFolderCannotDeleteMessage);
                }, "", "ja-JP");
            }
            finally
            {
                for (int i = 0; i < fields.Length; i++) { fields[i].SetValue(null, english[i]); }
            }
        }

        [Fact]
        public void About_ShowsVersions()
        {
            Harness.Run(h =>
            {
                h.Then(DialogResult.OK);
                h.MainItem("Menu", "Help", "About...").PerformClick();
                // The message shows the program's version and the editor control's version on
                // separate lines.
                Assert.Contains("Kotoli Version 1.0.0 (0)\n_with Azuki Version 1.0.0", h.Seen[0]);
            });
        }

        [Fact]
        public void Exit_AsksToSaveAndCancelKeepsWindow()
        {
            Harness.Run(h =>
            {
                string memo = h.Memo("a.txt", "a");
                h.Node("a.txt");
                h.Type("b");
                // Cancel on the save question keeps the window open; No closes it without saving.
                h.Then(DialogResult.Cancel);
                h.MainItem("Menu", "File", "Exit").PerformClick();
                Assert.True(h.Form.Visible);
                h.Then(DialogResult.No);
                h.MainItem("Menu", "File", "Exit").PerformClick();
                Assert.False(h.Form.Visible);
                Assert.Equal("a", File.ReadAllText(memo));
            });
        }

        [Fact]
        public void MemoFolderMissing_WarnsAndDoesNothing()
        {
            Harness.Run(h =>
            {
                h.Node("");
                // The memo folder vanishes after start; New then only warns and leaves the editor
                // empty.
                Directory.Delete(h.Root);
                h.Then(DialogResult.OK);
                h.MainItem("Menu", "File", "New").PerformClick();
                Assert.Contains(KotoliForm.MemoRootNotFoundMessage, h.Seen[0]);
                Assert.Equal("", h.Form.Azuki.Text);
                // The folder is recreated so that Run can delete it when the test ends.
                Directory.CreateDirectory(h.Root);
            });
        }
    }
}
