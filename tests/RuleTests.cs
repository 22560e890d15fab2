/*
 * Tests that drive a KotoliForm through a Harness: each test runs inside Harness.Run, puts memo
 * files under h.Root, selects tree nodes, presses keys or clicks menu items, then checks files on
 * disk, tree node text and the message text recorded in h.Seen. Dialog answers are given through
 * Then and ThenName before the action that raises the dialogs, in the order the dialogs appear,
 * and h.Seen is indexed in that same order. The optional second argument to Run holds ini lines,
 * so a test can start from particular settings.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace Kotoli.Tests
{
    // The rules, branches and error paths that the jobs rest on.
    public class RuleTests
    {
        /// <summary>
        /// Selects the node at folder, then uses File &gt; New and types text. The tests pass ""
        /// for the memo folder itself, and also a memo path, whose own folder is where the new memo
        /// is expected to land.
        /// </summary>
        static void NewMemo(Harness h, string folder, string text)
        {
            h.Node(folder);
            h.MainItem("Menu", "File", "New").PerformClick();
            h.Type(text);
        }

        [Fact]
        public void MemoFileName_UntitledSuffixAndRenameWhenTitleChanges()
        {
            Harness.Run(h =>
            {
                // Untitled.txt already exists, so the new memo with an empty first line is
                // expected to be saved as Untitled-1.txt.
                h.Memo("Untitled.txt", "\nfirst");
                NewMemo(h, "", "\nbody");
                Harness.Press(h.Form.Azuki, Keys.Control | Keys.S);
                Assert.Equal("\nbody", File.ReadAllText(Path.Combine(h.Root, "Untitled-1.txt")));
                // Typing at offset 0 makes "Title" the first line. The test expects the click on
                // the first top-level menu item to rename the file to match.
                h.Form.Azuki.Select(0, 0);
                h.Type("Title");
                h.Form.Menu.MenuItems[0].PerformClick();
                Assert.False(File.Exists(Path.Combine(h.Root, "Untitled-1.txt")));
                Assert.Equal("Title\nbody", File.ReadAllText(Path.Combine(h.Root, "Title.txt")));
                // Tree nodes show names without .txt, and Title sorts before Untitled.
                Assert.Equal(new[] { "Title", "Untitled" }, h.Form.BrowserView.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text));
            });
        }

        [Fact]
        public void SaveMemo_KeepsEncodingAndBom()
        {
            Harness.Run(h =>
            {
                // File.WriteAllText writes a BOM for both of these encodings. The WebNames give
                // utf-16.txt and utf-8.txt.
                Encoding[] encodings = { Encoding.Unicode, Encoding.UTF8 };
                foreach (Encoding encoding in encodings) { File.WriteAllText(Path.Combine(h.Root, encoding.WebName + ".txt"), encoding.WebName + "\n日本語", encoding); }
                foreach (Encoding encoding in encodings)
                {
                    h.Node(encoding.WebName + ".txt");
                    Assert.Equal(encoding.WebName + "\n日本語", h.Form.Azuki.Text);
                    // The typed "x" becomes part of the title, so the save goes to xutf-16.txt or
                    // xutf-8.txt. The bytes must be that same encoding's preamble followed by the
                    // edited text.
                    h.Type("x");
                    h.MainItem("Menu", "File", "Save...").PerformClick();
                    byte[] data = File.ReadAllBytes(Path.Combine(h.Root, "x" + encoding.WebName + ".txt"));
                    Assert.Equal(encoding.GetPreamble().Concat(encoding.GetBytes("x" + encoding.WebName + "\n日本語")), data);
                }
            });
        }

        [Fact]
        public void SaveMemo_InSubFolderLandsUnderItsNodeNotUnderAFolderNamedLikeItsStart()
        {
            Harness.Run(h =>
            {
                // d2 begins with the same letters as d. The save must go by the selected node, not
                // by a folder whose name is a prefix of it.
                h.Memo("d/a.txt", "a");
                h.Memo("d2/b.txt", "b");
                // This puts the previous selection in d, so a save there would show that the wrong
                // folder was used.
                h.Node("d/a.txt");
                NewMemo(h, "d2/b.txt", "c");
                h.MainItem("Menu", "File", "Save...").PerformClick();
                Assert.True(File.Exists(Path.Combine(h.Root, "d2", "c.txt")));
                Assert.Equal("d2", h.Form.BrowserView.SelectedNode.Parent.Text);
                Assert.Equal(new[] { "b", "c" }, h.Form.BrowserView.SelectedNode.Parent.Nodes.Cast<TreeNode>().Select(n => n.Text));
            });
        }

        [Fact]
        public void DateFormat_BadOrEmptyFallsBackToDefault()
        {
            // A lone "%" is not a valid .NET custom format, and "" is empty. In both cases Ctrl+1
            // is expected to insert the date as yyyy/MM/dd.
            foreach (string format in new[] { "%", "" })
            {
                Harness.Run(h =>
                {
                    Harness.Press(h.Form.Azuki, Keys.Control | Keys.D1);
                    Assert.Equal(DateTime.Now.ToString("yyyy/MM/dd"), h.Form.Azuki.Text);
                }, "DateFormat=" + format + "\n");
            }
        }

        [Fact]
        public void Delete_MemoFolderRefusedFolderWithContentDeleted()
        {
            Harness.Run(h =>
            {
                h.Memo("d/e/a.txt", "a");
                // "" is the memo folder node. Its delete is refused with a message that is
                // answered OK, and the root stays.
                h.Node("");
                h.Then(DialogResult.OK);
                Harness.Press(h.Form.BrowserView, Keys.Delete);
                Assert.Contains(KotoliForm.MemoFolderCannotDeleteMessage, h.Seen[0]);
                Assert.True(Directory.Exists(h.Root));
                h.Node("d");
                // Answering Yes deletes d together with its nested e/a.txt, which leaves the root
                // node with no children.
                h.Then(DialogResult.Yes);
                Harness.Press(h.Form.BrowserView, Keys.Delete);
                Assert.False(Directory.Exists(Path.Combine(h.Root, "d")));
                Assert.Empty(h.Form.BrowserView.Nodes[0].Nodes);
            });
        }

        [Fact]
        public void OpenMemo_BinaryFileRefused()
        {
            Harness.Run(h =>
            {
                h.Memo("a.txt", "a");
                // The file holds a zero byte. Opening it must be refused, and the editor must keep
                // a.txt's text.
                File.WriteAllBytes(Path.Combine(h.Root, "b.txt"), new byte[] { 0x41, 0, 0x42 });
                h.Node("a.txt");
                h.Then(DialogResult.OK);
                h.Node("b.txt");
                Assert.Contains("Binary file cannot be opened.", h.Seen[0]);
                Assert.Equal("a", h.Form.Azuki.Text);
            });
        }

        [Fact]
        public void NewFolder_EmptyOrInvalidNameRefused()
        {
            Harness.Run(h =>
            {
                h.Node("");
                // Answers, in order: an empty name, OK on the error, "a/b", OK on the error, then
                // Cancel. So Seen[1] and Seen[3] are the two error messages, and no folder may be
                // created.
                h.ThenName("").Then(DialogResult.OK).ThenName("a/b").Then(DialogResult.OK).Then(DialogResult.Cancel);
                h.MainItem("Menu", "File", "New Folder...").PerformClick();
                Assert.Contains(KotoliForm.InvalidDirectoryNameMessage, h.Seen[1]);
                Assert.Contains(KotoliForm.InvalidDirectoryNameMessage, h.Seen[3]);
                Assert.Empty(Directory.GetFileSystemEntries(h.Root));
            });
        }

        [Fact]
        public void RenameNode_DisabledForMemosAndMemoFolder_F2Renames()
        {
            Harness.Run(h =>
            {
                h.Memo("d/a.txt", "a");
                MenuItem rename = h.TreeItem("Rename Node");
                foreach (string path in new[] { "", "d/a.txt", "d" })
                {
                    h.Node(path);
                    // OnPopup is invoked by reflection so that the menu recomputes Enabled. Only
                    // the plain folder d allows renaming.
                    Harness.Call(h.Form.BrowserView.ContextMenu, "OnPopup", EventArgs.Empty);
                    Assert.Equal(path == "d", rename.Enabled);
                }
                // d is still selected from the last loop pass, so F2 renames it to e and a.txt
                // moves along.
                h.ThenName("e");
                Harness.Press(h.Form.BrowserView, Keys.F2);
                Assert.True(File.Exists(Path.Combine(h.Root, "e", "a.txt")));
            });
        }

        [Fact]
        public void CopyAndPasteKeys_CopyFolderWithContent()
        {
            Harness.Run(h =>
            {
                h.Memo("d/e/a.txt", "a");
                h.Memo("t/b.txt", "b");
                h.Node("d");
                Harness.Press(h.Form.BrowserView, Keys.Control | Keys.C);
                // Pasting with a memo selected puts the copy in that memo's folder, t. The source
                // stays where it is, and the selection moves to the copy.
                h.Node("t/b.txt");
                Harness.Press(h.Form.BrowserView, Keys.Control | Keys.V);
                Assert.Equal("a", File.ReadAllText(Path.Combine(h.Root, "t", "d", "e", "a.txt")));
                Assert.True(File.Exists(Path.Combine(h.Root, "d", "e", "a.txt")));
                Assert.Equal(Path.Combine(h.Root, "t", "d"), h.Form.SelectedNodePath);
                h.Node("d");                           // a folder is not copied into itself
                Harness.Press(h.Form.BrowserView, Keys.Control | Keys.C);
                h.Then(DialogResult.OK);
                Harness.Press(h.Form.BrowserView, Keys.Control | Keys.V);
                // The refused paste must leave d holding only e.
                Assert.Contains("Invalid Selection", h.Seen.Last());
                Assert.Equal(new[] { "e" }, Directory.GetDirectories(Path.Combine(h.Root, "d")).Select(Path.GetFileName));
            });
        }

        [Fact]
        public void EditMenu_GreysEditorItemsWhileTreeFocused()
        {
            Harness.Run(h =>
            {
                MenuItem edit = h.MainItem("Menu", "Edit");
                // While the tree has focus, only Cut of these five items stays enabled. Once the
                // editor is focused, Undo is enabled again.
                h.Form.BrowserView.Focus();
                Harness.Call(edit, "OnPopup", EventArgs.Empty);
                Assert.Equal(new[] { false, false, true, false, false }, new[] { "Undo", "Redo", "Cut", "Select All", "Insert Date" }.Select(t => Harness.Item(edit, t).Enabled));
                h.Form.Azuki.Focus();
                Harness.Call(edit, "OnPopup", EventArgs.Empty);
                Assert.True(Harness.Item(edit, "Undo").Enabled);
            });
        }

        [Fact]
        public void ViewKeys_MoveFocusAndToggleRulerAndLineNumbersKeptInIni()
        {
            Harness.Run(h =>
            {
                h.Memo("a.txt", "a");
                h.Node("a.txt");
                h.Form.BrowserView.Focus();
                // Return on a memo node hides the tree. Focus reaches the editor only later, so
                // the test waits for it instead of asserting at once.
                Harness.Press(h.Form.BrowserView, Keys.Return);
                Assert.False(h.Form.BrowserView.Visible);
                h.WaitFor(() => h.Form.Azuki.Focused);
                Harness.Press(h.Form.Azuki, Keys.Control | Keys.M);
                Assert.True(h.Form.BrowserView.Visible && h.Form.BrowserView.Focused);
                Harness.Press(h.Form.Azuki, Keys.Control | Keys.T);
                Assert.False(h.Form.BrowserView.Visible);
                Harness.Press(h.Form.Azuki, Keys.Escape);
                Assert.True(h.Form.BrowserView.Visible);
                // Ctrl+L and Ctrl+H flip the line-number and ruler settings from the ini values
                // False and True. Closing the form is expected to write the flipped values to the
                // ini, which is read back after Run.
                Harness.Press(h.Form.Azuki, Keys.Control | Keys.L);
                Harness.Press(h.Form.Azuki, Keys.Control | Keys.H);
                h.Form.Close();
            }, "ShowLineNumber=False\nShowHRuler=True\n");
            string ini = File.ReadAllText(Harness.IniPath);
            Assert.Contains("ShowLineNumber=True", ini);
            Assert.Contains("ShowHRuler=False", ini);
        }

        [Fact]
        public void FindKeys_NextPreviousAndClose()
        {
            Harness.Run(h =>
            {
                // "ab" occurs at offsets 0, 3 and 6. Return finds the match at 0 and F3 moves on
                // to 3; Shift+Return goes back to 0. Escape hides the find box's parent.
                h.Memo("a.txt", "ab ab ab");
                h.Node("a.txt");
                Harness.Press(h.Form.Azuki, Keys.Control | Keys.F);
                Control findBox = Harness.Find<Control>(h.Form, "FindBox");
                findBox.Text = "ab";
                Harness.Press(findBox, Keys.Return);
                Harness.Press(findBox, Keys.F3);
                Assert.Equal(3, h.Form.Azuki.SelectionStart);
                Harness.Press(findBox, Keys.Return | Keys.Shift);
                Assert.Equal(0, h.Form.Azuki.SelectionStart);
                Harness.Press(findBox, Keys.Escape);
                Assert.False(findBox.Parent.Visible);
            });
        }
    }
}
