// Replacement for Azuki's document model (Sgry.Azuki), written from Kotoli's calls: a text with its caret,
// selection, dirty flag and character classes, and the small types that go with it.
// While an AzukiControl shows a document, an edit made through the one shows in the other.
using System;
using System.Collections.Generic;
using System.Drawing;
using Sgry.Azuki.Windows;

namespace Sgry.Azuki
{
	public enum CharClass { Normal, Heading1 }

	public enum ViewType { Generic, WordWrap }

	public delegate void ActionProc(IUserInterface ui);

	/// <summary>Called on Enter; returns true where it has inserted the new line itself.</summary>
	public delegate bool AutoIndentHook(IUserInterface ui, char ch);

	public interface IUserInterface
	{
		Document Document { get; }
	}

	public class SearchResult
	{
		public SearchResult(int begin, int end)
		{
			Begin = begin;
			End = end;
		}

		public int Begin { get; private set; }
		public int End { get; private set; }
	}

	public static class AutoIndentHooks
	{
		/// <summary>Starts the new line with the leading white space of the caret's line.</summary>
		public static readonly AutoIndentHook GenericHook = delegate (IUserInterface ui, char ch) {
			Document doc = ui.Document;
			string line = doc.GetLineContent(doc.GetLineIndexFromCharIndex(doc.CaretIndex));
			int indent = 0;
			while (indent < line.Length && (line[indent] == ' ' || line[indent] == '\t'))
				indent++;
			doc.Replace("\n" + line.Substring(0, indent));
			return true;
		};
	}

	public class ColorScheme
	{
		Dictionary<CharClass, Color[]> _colors = new Dictionary<CharClass, Color[]>();

		public ColorScheme()
		{
			BackColor = Color.White;
			SetColor(CharClass.Normal, Color.Black, BackColor);
		}

		public Color BackColor { get; set; }

		public void SetColor(CharClass klass, Color fore, Color back)
		{
			_colors[klass] = new Color[] { fore, back };
		}

		internal Color[] GetColor(CharClass klass)
		{
			Color[] colors;
			return _colors.TryGetValue(klass, out colors) ? colors : _colors[CharClass.Normal];
		}
	}

	public class Document
	{
		string _text = "";
		int _anchor, _caret;
		bool _isDirty;
		CharClass[] _classes = new CharClass[0];

		/// <summary>The control that shows this document, if any.</summary>
		internal AzukiControl View;

		public event EventHandler DirtyStateChanged;

		public string Text
		{
			get { return _text; }
			set
			{
				if (View != null)
					View.Text = value;
				else
					SetText(value);
			}
		}

		public bool IsDirty
		{
			get { return _isDirty; }
			set
			{
				if (_isDirty == value)
					return;
				_isDirty = value;
				if (DirtyStateChanged != null)
					DirtyStateChanged(this, EventArgs.Empty);
			}
		}

		public int LineCount
		{
			get { return GetLineHeads().Count; }
		}

		public int CaretIndex
		{
			get
			{
				int begin, end;
				GetSelection(out begin, out end);
				return _caret;
			}
		}

		public string GetLineContent(int lineIndex)
		{
			int begin = GetLineHeads()[lineIndex];
			int end = begin;
			while (end < _text.Length && _text[end] != '\r' && _text[end] != '\n')
				end++;
			return _text.Substring(begin, end - begin);
		}

		internal int GetLineIndexFromCharIndex(int charIndex)
		{
			List<int> heads = GetLineHeads();
			int line = heads.Count - 1;
			while (charIndex < heads[line])
				line--;
			return line;
		}

		public void SetCaretIndex(int lineIndex, int columnIndex)
		{
			SetSelection(GetLineHeads()[lineIndex] + columnIndex);
		}

		public void GetSelection(out int begin, out int end)
		{
			if (View != null)
			{
				_anchor = View.SelectionStart;
				_caret = _anchor + View.SelectionLength;
			}
			begin = Math.Min(_anchor, _caret);
			end = Math.Max(_anchor, _caret);
		}

		public string GetTextInRange(int begin, int end)
		{
			return _text.Substring(begin, end - begin);
		}

		/// <summary>Replaces the selection with the text and puts the caret after it.</summary>
		public void Replace(string text)
		{
			int begin, end;
			GetSelection(out begin, out end);
			if (View != null)
			{
				View.Select(begin, end - begin);
				View.SelectedText = text;	// the control hands the edit back through SetText
			}
			else
			{
				SetText(_text.Substring(0, begin) + text + _text.Substring(end));
			}
			SetSelection(begin + text.Length);
			IsDirty = true;
		}

		/// <summary>The first match that lies in [begin, end), or null.</summary>
		public SearchResult FindNext(string text, int begin, int end, bool matchCase)
		{
			int index = _text.IndexOf(text, begin, end - begin, GetComparison(matchCase));
			return (index < 0) ? null : new SearchResult(index, index + text.Length);
		}

		/// <summary>The last match that lies in [begin, end), or null.</summary>
		public SearchResult FindPrev(string text, int begin, int end, bool matchCase)
		{
			if (end <= begin)
				return null;
			int index = _text.LastIndexOf(text, end - 1, end - begin, GetComparison(matchCase));
			return (index < 0) ? null : new SearchResult(index, index + text.Length);
		}

		public void SetCharClass(int index, CharClass klass)
		{
			_classes[index] = klass;
		}

		internal CharClass GetCharClass(int index)
		{
			return _classes[index];
		}

		internal void SetText(string text)
		{
			_text = text ?? "";
			_classes = new CharClass[_text.Length];
		}

		void SetSelection(int index)
		{
			_anchor = _caret = index;
			if (View != null)
				View.Select(index, 0);
		}

		List<int> GetLineHeads()
		{
			List<int> heads = new List<int>();
			heads.Add(0);
			for (int i = 0; i < _text.Length; i++)
			{
				if (_text[i] == '\r' && i + 1 < _text.Length && _text[i + 1] == '\n')
					i++;
				if (_text[i] == '\r' || _text[i] == '\n')
					heads.Add(i + 1);
			}
			return heads;
		}

		static StringComparison GetComparison(bool matchCase)
		{
			return matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
		}
	}
}

namespace Sgry.Azuki.Highlighter
{
	/// <summary>Sets the character class of each character of a document (Document.SetCharClass).</summary>
	public interface IHighlighter
	{
		void Highlight(Document doc);
	}
}
