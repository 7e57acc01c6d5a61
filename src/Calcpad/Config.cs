using System;
using System.Drawing;
using System.Globalization;

using dorlato;

namespace calcPad
{
	/// <summary>
	/// The program's settings. Each one is read from and written to the registry on every
	/// access, under HKEY_CURRENT_USER\Software\dorlato GmbH\calcPad.
	/// </summary>
	public class Config
	{
		/// <summary>
		/// Which number pad is shown; stored as its number.
		/// </summary>
		public enum tActiveNumPad
		{
			Off, Right, Bottom, Free
		}

		/// <summary>
		/// Stored for Language when the system's language is to be used.
		/// </summary>
		private const string LANGUAGE_SYSTEM = "xx";

		private static dorlatoConfig gxConfig = new dorlatoConfig(dorlatoUtil.ApplicationName);

		private Config()
		{
		}

		public static int FontSize
		{
			get { return gxConfig.GetValue("FontSize", 10); }
			set { gxConfig.SetValue("FontSize", value); }
		}

		public static bool FontBold
		{
			get { return gxConfig.GetValue("FontBold", false); }
			set { gxConfig.SetValue("FontBold", value); }
		}

		/// <summary>
		/// Decimal places, 0 to 8.
		/// </summary>
		public static int Decimals
		{
			get { return gxConfig.GetValue("Decimals", 2); }
			set { gxConfig.SetValue("Decimals", value); }
		}

		/// <summary>
		/// Places left of the decimal point, 1 to 15.
		/// </summary>
		public static int Feed
		{
			get { return gxConfig.GetValue("Feed", 10); }
			set { gxConfig.SetValue("Feed", value); }
		}

		public static bool PercentValues
		{
			get { return gxConfig.GetValue("PercentValues", true); }
			set { gxConfig.SetValue("PercentValues", value); }
		}

		public static bool ClickSound
		{
			get { return gxConfig.GetValue("ClickSound", false); }
			set { gxConfig.SetValue("ClickSound", value); }
		}

		/// <summary>
		/// The stored language: "xx" for the system's language, else "en", "de" or "fr".
		/// </summary>
		public static string LanguageRaw
		{
			get { return gxConfig.GetValue("Language", LANGUAGE_SYSTEM); }
		}

		/// <summary>
		/// Reads the language code in use, with "xx" resolved to the system's language; is set
		/// with the raw value.
		/// </summary>
		public static string Language
		{
			get
			{
				string sLanguage = LanguageRaw;
				if (sLanguage == LANGUAGE_SYSTEM)
					sLanguage = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
				return sLanguage;
			}
			set { gxConfig.SetValue("Language", value); }
		}

		/// <summary>
		/// Never stamped, it reads as yesterday, so the first activation checks the licence.
		/// </summary>
		public static DateTime LastProgramActivation
		{
			get { return gxConfig.GetValue("LastProgramActivation", DateTime.Now.AddDays(-1)); }
			set { gxConfig.SetValue("LastProgramActivation", value); }
		}

		/// <summary>
		/// Position of the free number pad; a negative Y means none was saved yet.
		/// </summary>
		public static Point NumWindowPosition
		{
			get { return gxConfig.GetValue("NumWindowPosition", new Point(-1, -1)); }
			set { gxConfig.SetValue("NumWindowPosition", value); }
		}

		public static tActiveNumPad ActiveNumPad
		{
			get { return (tActiveNumPad)gxConfig.GetValue("ActiveNumPad", (int)tActiveNumPad.Off); }
			set { gxConfig.SetValue("ActiveNumPad", (int)value); }
		}

		public static string RegCode
		{
			get { return gxConfig.GetValue("RegCode", ""); }
			set { gxConfig.SetValue("RegCode", value); }
		}
	}
}
