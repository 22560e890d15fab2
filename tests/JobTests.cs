using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Kotoli.Tests
{
    public class JobTests
    {
        [Fact]
        public void Start_OpensTreeAndEditorWithSettings()
        {
            Harness.Run(h =>
            {
                Assert.Equal("Memo", h.Form.BrowserView.Nodes[0].Text);
                Assert.Equal(h.Root, h.Form.MemoRootPath);
                Assert.True(h.Form.miWordWrap.Checked == false);
                Assert.Equal(DockStyle.Top, h.Form.BrowserView.Dock);
            }, "WordWrap=False\nIsVertical=True\n");
        }

        [Fact]
        public void Delete_AsksAndDeletes()
        {
            Harness.Run(h =>
            {
                string memo = h.Memo("a.txt", "a");
                h.Node("a.txt");
                h.Then(DialogResult.Yes);
                h.TreeItem("Delete Node").PerformClick();
                Assert.False(File.Exists(memo));
                Assert.Contains("Are you sure you want to delete 'a'?", h.Seen[0]);
            });
        }
    }
}
