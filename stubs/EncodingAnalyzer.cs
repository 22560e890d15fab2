// Replacement for Sgry.EncodingAnalyzer of the Ann editor, written from Kotoli's calls:
// tells the encoding of a text file and whether it starts with a byte order mark.
using System;
using System.IO;
using System.Text;

namespace Sgry
{
	public static class EncodingAnalyzer
	{
		/// <summary>
		/// Returns Encoding.UTF8, Encoding.Unicode or Encoding.BigEndianUnicode for a file with a BOM;
		/// else UTF-8 where the bytes are valid UTF-8, otherwise Shift_JIS.
		/// </summary>
		/// <exception cref="ArgumentException">the file is binary (it holds NUL bytes).</exception>
		public static Encoding Analyze(string filePath, out bool withBom)
		{
			byte[] data = File.ReadAllBytes(filePath);

			withBom = true;
			if (3 <= data.Length && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
				return Encoding.UTF8;
			if (2 <= data.Length && data[0] == 0xFF && data[1] == 0xFE)
				return Encoding.Unicode;
			if (2 <= data.Length && data[0] == 0xFE && data[1] == 0xFF)
				return Encoding.BigEndianUnicode;

			withBom = false;
			if (0 <= Array.IndexOf(data, (byte)0))
				throw new ArgumentException("binary file: " + filePath, "filePath");
			try
			{
				new UTF8Encoding(false, true).GetString(data);
				return Encoding.UTF8;
			}
			catch (DecoderFallbackException)
			{
				return Encoding.GetEncoding("shift_jis");
			}
		}
	}
}
