// Replacement for Sgry.Ini of the Ann editor, written from Kotoli's calls:
// the settings of an INI file, "[section]" lines followed by "key=value" lines.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;

namespace Sgry
{
	public class Ini
	{
		Dictionary<string, Dictionary<string, string>> _sections = new Dictionary<string, Dictionary<string, string>>();

		/// <exception cref="IOException">the file can not be read.</exception>
		public void Load(string filePath, Encoding encoding)
		{
			string[] lines = File.ReadAllLines(filePath, encoding);
			Dictionary<string, string> section = null;

			_sections.Clear();
			foreach (string line in lines)
			{
				string text = line.Trim();
				int equal = text.IndexOf('=');
				if (text.StartsWith("[") && text.EndsWith("]"))
					section = GetSection(text.Substring(1, text.Length - 2));
				else if (section != null && 0 < equal)
					section[text.Substring(0, equal)] = text.Substring(equal + 1);
			}
		}

		public string Get(string section, string key, string defaultValue)
		{
			return Get<string>(section, key, defaultValue);
		}

		/// <summary>Returns the value, or defaultValue where the key is absent or its value does not parse as T.</summary>
		public T Get<T>(string section, string key, T defaultValue)
		{
			string value;
			if (!GetSection(section).TryGetValue(key, out value))
				return defaultValue;
			try
			{
				return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value);
			}
			catch (Exception)
			{
				return defaultValue;
			}
		}

		public void Set<T>(string section, string key, T value)
		{
			GetSection(section)[key] = TypeDescriptor.GetConverter(typeof(T)).ConvertToInvariantString(value);
		}

		public void Save(string filePath, Encoding encoding, string eol)
		{
			StringBuilder text = new StringBuilder();
			foreach (KeyValuePair<string, Dictionary<string, string>> section in _sections)
			{
				text.Append("[" + section.Key + "]" + eol);
				foreach (KeyValuePair<string, string> entry in section.Value)
					text.Append(entry.Key + "=" + entry.Value + eol);
			}
			File.WriteAllText(filePath, text.ToString(), encoding);
		}

		Dictionary<string, string> GetSection(string name)
		{
			Dictionary<string, string> section;
			if (!_sections.TryGetValue(name, out section))
			{
				section = new Dictionary<string, string>();
				_sections[name] = section;
			}
			return section;
		}
	}
}
