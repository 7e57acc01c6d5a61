using System;
using System.IO;
using System.Drawing;
using System.Reflection;
using System.Globalization;
using System.Windows.Forms;

namespace dorlato
{
	/// <summary>
	/// Helpers shared by the forms: resources, tool bars, message boxes, screen, files and the
	/// trial period.
	/// </summary>
	public class dorlatoUtil
	{
		// --- Consts

		/// <summary>
		/// Length of the trial period in days, counted from the first check.
		/// </summary>
		private const int TRIAL_DAYS = 30;

		private static int gnHiResFactor = 0;

		// --- Constructors

		/// <summary>
		/// there must not be an instance, just use the static members
		/// </summary>
		private dorlatoUtil()
		{
		}

		// --- Application

		/// <summary>
		/// The program's name, which is its assembly name ("calcPad").
		/// </summary>
		public static string ApplicationName
		{
			get { return Assembly.GetExecutingAssembly().GetName().Name; }
		}

		/// <summary>
		/// The program's folder with a trailing separator, so a file name can be appended.
		/// </summary>
		public static string ApplicationDirectory
		{
			get
			{
				string sDir = AppDomain.CurrentDomain.BaseDirectory;
				if (!sDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
					sDir += Path.DirectorySeparatorChar;
				return sDir;
			}
		}

		/// <summary>
		/// True while the trial period of the product sTrialProgId runs. The first check stamps
		/// the start of the period under that product's own settings key.
		/// </summary>
		public static bool ValidTrialVersion(string sTrialProgId)
		{
			dorlatoConfig xTrial = new dorlatoConfig(sTrialProgId);
			DateTime dtStart = xTrial.GetValue("TrialStart", DateTime.MinValue);
			if (dtStart == DateTime.MinValue)
			{
				dtStart = DateTime.Now;
				xTrial.SetValue("TrialStart", dtStart);
			}
			double fDays = (DateTime.Now - dtStart).TotalDays;
			return fDays >= 0 && fDays < TRIAL_DAYS;
		}

		// --- Screen

		/// <summary>
		/// 1 on a 96 dpi screen (QVGA devices and the desktop), 2 on a 192 dpi one (VGA devices).
		/// </summary>
		public static int HiResFactor
		{
			get
			{
				if (gnHiResFactor == 0)
				{
					using (Graphics gfx = Graphics.FromHwnd(IntPtr.Zero))
					{
						gnHiResFactor = System.Math.Max(1, (int)(gfx.DpiX / 96));
					}
				}
				return gnHiResFactor;
			}
		}

		public static bool ScreenModeLandscape
		{
			get { return Screen.PrimaryScreen.Bounds.Width > Screen.PrimaryScreen.Bounds.Height; }
		}

		public static bool ScreenModePortrait
		{
			get { return !ScreenModeLandscape; }
		}

		/// <summary>
		/// Scales location and size of each control, and of the controls inside it, by HiResFactor.
		/// </summary>
		public static void ResizeControlsToHiRes(Control.ControlCollection xControls)
		{
			foreach (Control xControl in xControls)
			{
				xControl.Bounds = new Rectangle(xControl.Left * HiResFactor, xControl.Top * HiResFactor,
					xControl.Width * HiResFactor, xControl.Height * HiResFactor);
				ResizeControlsToHiRes(xControl.Controls);
			}
		}

		public static void ResizeFormToHiRes(Form xForm)
		{
			ResizeControlsToHiRes(xForm.Controls);
		}

		public static string DecimalSeparator
		{
			get { return CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator; }
		}

		public static bool IsPointInRectangle(int x, int y, Rectangle rect)
		{
			return rect.Contains(x, y);
		}

		// --- Resources

		/// <summary>
		/// Loads an image that is embedded as "calcPad.name".
		/// </summary>
		public static Bitmap LoadImageRes(string sName)
		{
			Assembly xAssembly = Assembly.GetExecutingAssembly();
			return new Bitmap(xAssembly.GetManifestResourceStream(ApplicationName + "." + sName));
		}

		/// <summary>
		/// Cuts the embedded strip "name.png" into square images as high as the strip.
		/// </summary>
		public static ImageList CreateToolBarImageList(string sResName)
		{
			Bitmap bmpStrip = LoadImageRes(sResName + ".png");
			ImageList lstImages = new ImageList();
			lstImages.ColorDepth = ColorDepth.Depth32Bit;
			lstImages.ImageSize = new Size(bmpStrip.Height * HiResFactor, bmpStrip.Height * HiResFactor);
			lstImages.Images.AddStrip(new Bitmap(bmpStrip, bmpStrip.Width * HiResFactor, bmpStrip.Height * HiResFactor));
			return lstImages;
		}

		/// <summary>
		/// Gives the buttons of the form's tool bar these tips, in button order. The desktop tool
		/// bar keeps them itself, so there is no native handle: the result is IntPtr.Zero.
		/// </summary>
		public static IntPtr CreateToolBarToolTips(Form xOwner, string[] asTips)
		{
			foreach (Control xControl in xOwner.Controls)
			{
				if (xControl is ToolBar)
				{
					ToolBar xBar = (ToolBar)xControl;
					xBar.ShowToolTips = true;
					for (int i = 0; i < xBar.Buttons.Count && i < asTips.Length; i++)
						xBar.Buttons[i].ToolTipText = asTips[i];
				}
			}
			return IntPtr.Zero;
		}

		public static void DestroyToolBarToolTips(ref IntPtr ptrToolTips)
		{
			ptrToolTips = IntPtr.Zero;
		}

		public static IntPtr GetIconHandle(ImageList lstImages, int nIndex)
		{
			return ((Bitmap)lstImages.Images[nIndex]).GetHicon();
		}

		/// <summary>
		/// Pops the menu up at the pressed button, above it when the bar sits at the bottom.
		/// </summary>
		public static void ShowToolButtonMenu(ToolBar xBar, ToolBarButton xButton, ContextMenu xMenu)
		{
			Point ptMenu = new Point(xButton.Rectangle.Left, xButton.Rectangle.Bottom);
			if (xBar.Dock == DockStyle.Bottom)
				ptMenu.Y = xButton.Rectangle.Top - xMenu.MenuItems.Count * SystemInformation.MenuHeight;
			xMenu.Show(xBar, ptMenu);
		}

		// --- Windows and messages

		public static DialogResult MsgBox(string sText)
		{
			return MessageBox.Show(sText, ApplicationName);
		}

		public static DialogResult MsgBox(string sText, MessageBoxButtons xButtons, MessageBoxIcon xIcon)
		{
			return MessageBox.Show(sText, ApplicationName, xButtons, xIcon);
		}

		public static void MsgBoxErr(string sText)
		{
			MessageBox.Show(sText, ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

		public static void ForceBringToFront(Form xForm)
		{
			if (xForm.WindowState == FormWindowState.Minimized)
				xForm.WindowState = FormWindowState.Normal;
			xForm.Show();
			xForm.BringToFront();
			xForm.Activate();
		}

		/// <summary>
		/// Starts playing a wave file and returns at once.
		/// </summary>
		public static void PlaySoundFile(string sFileName)
		{
			new System.Media.SoundPlayer(sFileName).Play();
		}

		// --- Files and text

		public static bool ReadTextFile(string sFileName, ref string sContent)
		{
			try
			{
				sContent = File.ReadAllText(sFileName);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// The text between the first sStartTag and the next sEndTag, with the tags when
		/// yIncludeTags is set; "" if either is missing.
		/// </summary>
		public static string ExtractPattern(string sText, string sStartTag, string sEndTag, bool yIncludeTags)
		{
			int nStart = sText.IndexOf(sStartTag);
			if (nStart < 0)
				return "";
			int nEnd = sText.IndexOf(sEndTag, nStart + sStartTag.Length);
			if (nEnd < 0)
				return "";
			if (yIncludeTags)
				return sText.Substring(nStart, nEnd + sEndTag.Length - nStart);
			return sText.Substring(nStart + sStartTag.Length, nEnd - nStart - sStartTag.Length);
		}

		/// <summary>
		/// The extension with its dot, in lower case: "Tape.CPD" gives ".cpd".
		/// </summary>
		public static string ExtractFileExt(string sFileName)
		{
			return Path.GetExtension(sFileName).ToLowerInvariant();
		}
	}
}
