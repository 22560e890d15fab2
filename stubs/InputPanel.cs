// Stand-in for Microsoft.WindowsCE.Forms.InputPanel, the soft keyboard of a Windows Mobile device.
// A desktop has none: it is never enabled, and its visible desktop is the screen's working area.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.WindowsCE.Forms
{
	public class InputPanel
	{
		public bool Enabled
		{
			get { return false; }
		}

		public Rectangle VisibleDesktop
		{
			get { return Screen.PrimaryScreen.WorkingArea; }
		}

		// never raised: the panel is never enabled
		public event EventHandler EnabledChanged { add { } remove { } }
	}
}
