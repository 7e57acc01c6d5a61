// Stand-in for Microsoft.WindowsCE.Forms.InputPanel, the soft input panel (SIP) of
// Windows CE. A desktop has no soft keyboard: the panel is never enabled, so EnabledChanged
// never fires, and the visible desktop is the whole working area of the screen.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.WindowsCE.Forms
{
	public class InputPanel
	{
		public event EventHandler EnabledChanged;

		public bool Enabled
		{
			get { return false; }
		}

		public Rectangle VisibleDesktop
		{
			get { return Screen.PrimaryScreen.WorkingArea; }
		}
	}
}
