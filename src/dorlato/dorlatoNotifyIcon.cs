using System;
using System.Drawing;
using System.Windows.Forms;

namespace dorlato
{
	/// <summary>
	/// The program's icon in the notification area (system tray).
	/// </summary>
	public class dorlatoNotifyIcon
	{
		private NotifyIcon gxNotifyIcon = new NotifyIcon();

		public event EventHandler Click
		{
			add { gxNotifyIcon.Click += value; }
			remove { gxNotifyIcon.Click -= value; }
		}

		public IntPtr IconHandle
		{
			set { gxNotifyIcon.Icon = Icon.FromHandle(value); }
		}

		public bool Visible
		{
			get { return gxNotifyIcon.Visible; }
			set { gxNotifyIcon.Visible = value; }
		}
	}
}
