/*
 * Starts the memo program for one test on a single-threaded apartment thread of its own, with a
 * settings file that points at a fresh temporary memo folder. Once the window shows, it runs the
 * test body on that same thread. A timer on that thread answers each modal dialog from a queue
 * that the body fills beforehand through Then, and records each dialog's texts in Seen. The other
 * helpers drive the menus, tree, editor and protected handlers as user input would. Tests run one
 * at a time because they share the one settings file beside the program.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Kotoli.Tests
{
    // Runs Kotoli as its Main does, on a UI thread of its own, with the memo folder in a temporary folder,
    // and answers its modal dialogs in turn.
    public class Harness
    {
        /// <summary>
        /// The program's own folder, where the tests write the settings file and the other files
        /// Kotoli reads beside itself.
        /// </summary>
        public static readonly string ExeDir = Path.GetDirectoryName(typeof(KotoliForm).Assembly.Location);
        public static string IniPath { get { return Path.Combine(ExeDir, "Kotoli.ini"); } }

        internal KotoliForm Form;
        internal KotoliLogic Logic;
        public string Root;
        /// <summary>
        /// Each entry joins a dialog's private string fields and its caption with '|', so a test
        /// can look for a message in it.
        /// </summary>
        public readonly List<string> Seen = new List<string>();   // texts of the dialogs answered
        readonly Queue<Action<Form>> _answers = new Queue<Action<Form>>();
        /// <summary>
        /// Holds dialogs whose answer is posted but not yet run, so a second tick does not dequeue
        /// another answer for them.
        /// </summary>
        readonly HashSet<Form> _busy = new HashSet<Form>();
        /// <summary>
        /// Texts of the first dialog that opened with no answer queued; Run fails the test with
        /// them.
        /// </summary>
        string _unexpected;

        /// <summary>
        /// ini holds lines of the [Kotoli] section, and "" gives default settings. culture becomes
        /// the UI culture, which picks the resource file the program loads its texts from.
        /// </summary>
        internal static void Run(Action<Harness> body, string ini = "", string culture = "en-US")
        {
            Harness h = new Harness();
            h.Root = Path.Combine(Path.GetTempPath(), "kotoli-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(h.Root);
            // a null ini keeps the last one written, but for its memo folder
            string text = (ini == null) ? File.ReadAllText(IniPath) : "[Kotoli]\nMemoFolderPath=\n" + ini;
            // Any MemoFolderPath line is pointed at the temporary folder. Example: ini
            // "WordWrap=False\n" becomes "[Kotoli]\nMemoFolderPath=" plus that folder, then
            // "\nWordWrap=False\n". The '.' stops at the line end, so only that value changes.
            File.WriteAllText(IniPath, Regex.Replace(text, "MemoFolderPath=.*", "MemoFolderPath=" + h.Root));
            Exception error = null;
            Thread thread = new Thread(() =>
            {
                Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(culture);
                h.Logic = new KotoliLogic();
                h.Form = new KotoliForm(h.Logic);
                h.Logic.KotoliForm = h.Form;
                // A Windows Forms timer ticks through this thread's message loop, and a modal
                // dialog's own loop pumps those messages too. So dialogs get answered while the
                // body waits inside the click that opened them.
                System.Windows.Forms.Timer answerer = new System.Windows.Forms.Timer { Interval = 50 };
                answerer.Tick += (s, e) => h.AnswerOpenDialog();
                answerer.Start();
                // The body is posted so it runs from the message loop after the Shown handler
                // returns. Disposing the form afterwards closes it and ends Application.Run.
                h.Form.Shown += (s, e) => h.Form.BeginInvoke((Action)(() =>
                {
                    try { body(h); }
                    catch (Exception ex) { error = ex; }
                    h.Form.Dispose();
                }));
                Application.Run(h.Form);
                answerer.Dispose();
            });
            // Windows Forms and the clipboard, which the editing tests cut and paste through, both
            // need STA.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // A thread still running after 20 seconds fails the test instead of blocking the whole
            // run.
            if (!thread.Join(20000)) { error = new TimeoutException("the test hangs"); }
            // The memo folder is removed before any error is rethrown. ExceptionDispatchInfo keeps
            // the body's own stack trace.
            Directory.Delete(h.Root, true);
            if (error != null) { ExceptionDispatchInfo.Capture(error).Throw(); }
            // A dialog that was quietly cancelled fails the test even when every assertion of the
            // body passed.
            Assert.True(h._unexpected == null, "unexpected dialog: " + h._unexpected);
        }

        // Queues the answer to the next dialog that opens.
        public Harness Then(Action<Form> answer) { _answers.Enqueue(answer); return this; }
        public Harness Then(DialogResult result) { return Then(f => f.DialogResult = result); }
        public Harness ThenName(string name)
        {
            // Fills the dialog's first text box and clicks its accept button, as a user typing a
            // name does.
            return Then(f => { f.Controls.OfType<TextBox>().First().Text = name; ((Button)f.AcceptButton).PerformClick(); });
        }

        void AnswerOpenDialog()
        {
            // The last visible form other than the main window is taken as the dialog on top.
            Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f != Form && f.Visible);
            // A dialog whose result is already set is closing, and one in _busy is about to be
            // answered; either is left for a later tick.
            if (dialog == null || dialog.DialogResult != DialogResult.None || _busy.Contains(dialog)) { return; }
            string text = string.Join("|", dialog.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                .Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(dialog)).Concat(new[] { dialog.Text }));
            Seen.Add(text);
            // With nothing queued the dialog is cancelled, and only the first such text is kept
            // for the report.
            if (_answers.Count == 0) { _unexpected = _unexpected ?? text; }
            Action<Form> answer = (_answers.Count == 0) ? (f => f.DialogResult = DialogResult.Cancel) : _answers.Dequeue();
            _busy.Add(dialog);
            // If an answer leaves DialogResult unset, the dialog stays open and the next tick
            // gives it the next queued answer.
            dialog.BeginInvoke((Action)(() => { try { answer(dialog); } finally { _busy.Remove(dialog); } }));
        }

        // Pumps messages until the condition holds, or fails after a while.
        public void WaitFor(Func<bool> condition)
        {
            DateTime deadline = DateTime.Now.AddSeconds(10);
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "timed out");
                // DoEvents lets posted work, such as a dialog answer, run on this thread between
                // checks.
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static MenuItem Item(Menu menu, params string[] path)
        {
            // Texts are matched with their '&' markers removed, so "File" finds "&File". A missing
            // step throws from First.
            foreach (string text in path) { menu = menu.MenuItems.Cast<MenuItem>().First(m => m.Text.Replace("&", "") == text); }
            return (MenuItem)menu;
        }
        public MenuItem MainItem(params string[] path) { return Item(Form.Menu, path); }
        public MenuItem TreeItem(string text) { return Item(Form.BrowserView.ContextMenu, text); }

        // Calls a protected member as the control's window would.
        public static object Call(object target, string name, params object[] args)
        {
            // Takes the first method with that name and argument count on the runtime type, public
            // or not.
            return target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(target, args);
        }

        public string Memo(string relative, string text)
        {
            // relative may hold folders, as in "d/a.txt", which are created first.
            string path = Path.Combine(Root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        // Expands the folders down to the node and selects it, as the user clicks them.
        public TreeNode Node(string relative)
        {
            TreeNode node = Form.BrowserView.Nodes[0];
            foreach (string name in relative.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Nodes are matched by the text they show, which drops the extension, so "d/a.txt"
                // expands d and picks its child "a". An empty path stays on the root node.
                node.Expand();
                node = node.Nodes.Cast<TreeNode>().First(n => n.Text == Path.GetFileNameWithoutExtension(name));
            }
            Form.BrowserView.SelectedNode = node;
            return node;
        }

        public void Type(string text)
        {
            // Replacing the selection goes through the control's text-changed handling. So the
            // document takes the text, turns dirty and records one undo step, as typing does.
            Form.Azuki.SelectedText = text;
        }

        // Presses keys in a control as its window does: the command keys first, then KeyDown.
        public static void Press(Control control, Keys keys)
        {
            // ProcessCmdKey runs key bindings and Enter handling first, and it matches on keyData
            // alone. Only a key it does not take reaches OnKeyDown.
            if (!(bool)Call(control, "ProcessCmdKey", new Message(), keys)) { Call(control, "OnKeyDown", new KeyEventArgs(keys)); }
        }

        public static T Find<T>(Control parent, string name) where T : Control
        {
            // Searches nested controls by Name too; a name that is not found throws.
            return (T)parent.Controls.Find(name, true)[0];
        }
    }
}
