/*
 * Holds the application's settings as plain public fields with no checks; only defaultEncoding has
 * a starting value, Encoding.Default.
 */
using System;
using System.Drawing;
using System.Text;

namespace Kotoli
{
	class KotoliConfig
	{
		//
		// member fields
		//
		public string memoFolderPath;
		public string dateFormat;
		public Font textFont;
		public Encoding defaultEncoding = Encoding.Default;	// new memos are written in it
		public int TabWidth;
		public int SplitterPos;
		public bool AutoLayout;
		public bool WordWrap;
		public bool ShowHRuler;
		public bool ShowLineNumber;
	}
}
