using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Globalization;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Kotoli
{
	/// <summary>
	/// Texts of the current UI language, read from a resource file beside the program
	/// such as Kotoli.ja.txt: "key=value" lines in UTF-8, "\n" standing for a line break.
	/// </summary>
	class Localizer
	{
		//
		// member fields
		//
		private Dictionary<string, string> _strings = new Dictionary<string, string>();

		//
		// member methods
		//
		public void LoadResourceFile(string name)
		{
			Assembly myAssembly = Assembly.GetExecutingAssembly();
			string myDir = Path.GetDirectoryName(myAssembly.GetModules()[0].FullyQualifiedName);
			string path = Path.Combine(myDir, name + "." + CultureInfo.CurrentUICulture.TwoLetterISOLanguageName + ".txt");
			if (!File.Exists(path)) { return; }

			foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
			{
				int separator = line.IndexOf('=');
				if (0 < separator)
				{
					_strings[line.Substring(0, separator)] = line.Substring(separator + 1).Replace("\\n", "\n");
				}
			}
		} // LoadResourceFile()

		public void TryGetString(string key, MenuItem menuItem)
		{
			string text = menuItem.Text;
			TryGetString(key, ref text);
			menuItem.Text = text;
		} // TryGetString()

		public void TryGetString(string key, Control control)
		{
			string text = control.Text;
			TryGetString(key, ref text);
			control.Text = text;
		} // TryGetString()

		public void TryGetString(string key, ref string text)
		{
			string value;
			if (_strings.TryGetValue(key, out value))
			{
				text = value;
			}
		} // TryGetString()
	}
}
