using System;
using Sgry.Azuki;
using Sgry.Azuki.Highlighter;

namespace Kotoli
{
	/// <summary>
	/// Marks the memo's first line, its title which names its file, as Heading1
	/// and the rest as Normal.
	/// </summary>
	class MemoHighlighter : IHighlighter
	{
		public void Highlight(Document doc)
		{
			int titleLength = doc.GetLineContent(0).Length;
			int length = doc.Text.Length;
			for (int i = 0; i < length; i++)
			{
				doc.SetCharClass(i, (i < titleLength) ? CharClass.Heading1 : CharClass.Normal);
			}
		} // Highlight()
	}
}
