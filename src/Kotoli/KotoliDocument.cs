/*
 * An Azuki Document that starts either empty or already holding a given text.
 */
using System;
using System.Text;
using Sgry.Azuki;

namespace Kotoli
{
	class KotoliDocument : Document
	{
		//
		// constructors
		//
		public KotoliDocument()
		{
		}

		public KotoliDocument(string text, Encoding encoding)
		{
			Text = text;
		}
	}
}
