// Replacement for Azuki's editor control (Sgry.Azuki.Windows.AzukiControl), written from Kotoli's calls:
// a RichTextBox that shows a Document, keeps its own undo history, runs key bindings and the auto-indent
// hook, and draws the characters of each class in the colours of its ColorScheme.
// Drawing options (line numbers, ruler, view width...) are kept and read back, no more.
// The text shown writes each line end as "\n", and the document takes it so.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Sgry.Azuki.Highlighter;

namespace Sgry.Azuki.Windows
{
	public class AzukiControl : RichTextBox, IUserInterface
	{
		class Edit
		{
			public int Begin;
			public string Removed, Inserted;
		}

		Document _document;
		IHighlighter _highlighter;
		ColorScheme _colorScheme = new ColorScheme();
		Dictionary<Keys, ActionProc> _keyBinds = new Dictionary<Keys, ActionProc>();
		Stack<Edit> _undoStack = new Stack<Edit>();
		Stack<Edit> _redoStack = new Stack<Edit>();
		string _paintedRuns;	// the character classes last drawn, as "begin:end:class;..."
		bool _syncing;	// the control itself changes its text or colours

		public AzukiControl()
		{
			HideSelection = false;
			DetectUrls = false;
			WordWrap = false;
			AcceptsReturn = true;
			SetKeyBind(Keys.Control | Keys.Z, (ui) => { Undo(); });
			SetKeyBind(Keys.Control | Keys.Y, (ui) => { Redo(); });
			SetKeyBind(Keys.Control | Keys.V, (ui) => { Paste(); });
			Document = new Document();
		}

		public Document Document
		{
			get { return _document; }
			set
			{
				if (_document != null)
					_document.View = null;
				_document = value;
				_syncing = true;
				base.Text = value.Text.Replace("\r\n", "\n").Replace('\r', '\n');
				_syncing = false;
				value.SetText(base.Text);
				value.View = this;
				Select(0, 0);
				_undoStack.Clear();
				_redoStack.Clear();
				_paintedRuns = null;
				Highlight();
			}
		}

		public IHighlighter Highlighter
		{
			get { return _highlighter; }
			set { _highlighter = value; Highlight(); }
		}

		public ColorScheme ColorScheme
		{
			get { return _colorScheme; }
		}

		public AutoIndentHook AutoIndentHook { get; set; }

		public ViewType ViewType
		{
			get { return WordWrap ? ViewType.WordWrap : ViewType.Generic; }
			set { WordWrap = (value == ViewType.WordWrap); }
		}

		public bool ShowsHScrollBar { get; set; }
		public int ViewWidth { get; set; }
		public bool ShowsLineNumber { get; set; }
		public bool ShowsHRuler { get; set; }
		public bool HighlightsCurrentLine { get; set; }
		public int TabWidth { get; set; }

		/// <summary>A control that takes no Return is one line, without scroll bars.</summary>
		public bool AcceptsReturn
		{
			get { return ScrollBars != RichTextBoxScrollBars.None; }
			set { ScrollBars = value ? RichTextBoxScrollBars.Both : RichTextBoxScrollBars.None; }
		}

		public Version Version
		{
			get { return typeof(AzukiControl).Assembly.GetName().Version; }
		}

		/// <summary>Runs the action when the key combination is pressed in this control.</summary>
		public void SetKeyBind(Keys keyCode, ActionProc action)
		{
			_keyBinds[keyCode] = action;
		}

		public void SetSelection(int anchor, int caret)
		{
			Select(Math.Min(anchor, caret), Math.Abs(caret - anchor));
		}

		public new void Undo()
		{
			if (_undoStack.Count == 0)
				return;
			Edit edit = _undoStack.Pop();
			Apply(edit.Begin, edit.Inserted.Length, edit.Removed);
			_redoStack.Push(edit);
		}

		public new void Redo()
		{
			if (_redoStack.Count == 0)
				return;
			Edit edit = _redoStack.Pop();
			Apply(edit.Begin, edit.Removed.Length, edit.Inserted);
			_undoStack.Push(edit);
		}

		/// <summary>Pastes the clipboard's plain text (RichTextBox would paste its rich text with a line end more).</summary>
		public new void Paste()
		{
			SelectedText = Clipboard.GetText().Replace("\r\n", "\n");
		}

		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			ActionProc action;
			if (_keyBinds.TryGetValue(keyData, out action))
			{
				action(this);
				return true;
			}
			if (keyData == Keys.Return && (!AcceptsReturn || (AutoIndentHook != null && AutoIndentHook(this, '\n'))))
				return true;
			return base.ProcessCmdKey(ref msg, keyData);
		}

		/// <summary>Hands what was typed, pasted or cut to the document as one undoable edit.</summary>
		protected override void OnTextChanged(EventArgs e)
		{
			if (!_syncing && _document != null)
			{
				string oldText = _document.Text;
				string newText = base.Text;
				int head = 0, tail = 0;
				while (head < oldText.Length && head < newText.Length && oldText[head] == newText[head])
					head++;
				while (tail < oldText.Length - head && tail < newText.Length - head
					&& oldText[oldText.Length - 1 - tail] == newText[newText.Length - 1 - tail])
					tail++;
				Edit edit = new Edit();
				edit.Begin = head;
				edit.Removed = oldText.Substring(head, oldText.Length - head - tail);
				edit.Inserted = newText.Substring(head, newText.Length - head - tail);
				_undoStack.Push(edit);
				_redoStack.Clear();
				TakeText();
			}
			base.OnTextChanged(e);
		}

		/// <summary>A new font draws every character in the fore colour: draw the classes again.</summary>
		protected override void OnFontChanged(EventArgs e)
		{
			base.OnFontChanged(e);
			_paintedRuns = null;
			Highlight();
		}

		void Apply(int begin, int length, string text)
		{
			_syncing = true;
			Select(begin, length);
			SelectedText = text;
			_syncing = false;
			TakeText();
		}

		void TakeText()
		{
			_document.SetText(base.Text);
			_document.IsDirty = true;
			Highlight();
		}

		/// <summary>Runs the highlighter and draws each run of one class in its colours where the runs changed.</summary>
		void Highlight()
		{
			if (_highlighter == null || _document == null)
				return;
			_highlighter.Highlight(_document);

			List<int> heads = new List<int>();
			string runs = "";
			int length = _document.Text.Length;
			for (int i = 0; i < length; i++)
			{
				if (i == 0 || _document.GetCharClass(i) != _document.GetCharClass(i - 1))
				{
					heads.Add(i);
					runs += i + ":" + _document.GetCharClass(i) + ";";
				}
			}
			runs += length;
			if (runs == _paintedRuns)
				return;
			_paintedRuns = runs;

			_syncing = true;
			int selectionStart = SelectionStart, selectionLength = SelectionLength;
			heads.Add(length);
			for (int i = 0; i + 1 < heads.Count; i++)
			{
				Color[] colors = _colorScheme.GetColor(_document.GetCharClass(heads[i]));
				SelectionLength = 0;	// else Mono may take the run's end for its start where their columns meet
				Select(heads[i], heads[i + 1] - heads[i]);
				SelectionColor = colors[0];
				SelectionBackColor = colors[1];
			}
			Select(selectionStart, selectionLength);
			_syncing = false;
		}
	}
}
