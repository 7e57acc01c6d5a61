using System;
using System.Text;
using System.Globalization;

using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace dorlato
{
	/// <summary>
	/// Registration codes: a code is one 128 bit Twofish block written as 32 hex digits, and
	/// its plain text is the registration id (PLZ) that it was issued for.
	/// </summary>
	public class Twofish
	{
		/// <summary>
		/// The licence key stays with the owner; this placeholder opens no issued code.
		/// </summary>
		private static string STR_LICENSE_KEY = "ENTER YOUR LICENSE KEY HERE";

		private bool gyDecrypt;

		public Twofish(bool yDecrypt)
		{
			gyDecrypt = yDecrypt;
		}

		/// <summary>
		/// Decrypts a 32 character code; one that is no hex number gives an empty licence.
		/// </summary>
		public dorlatoLicense DecryptLicense(string sRegCode)
		{
			byte[] abCode = new byte[16];
			for (int i = 0; i < abCode.Length; i++)
			{
				if (!byte.TryParse(sRegCode.Substring(2 * i, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out abCode[i]))
					return new dorlatoLicense();
			}

			TwofishEngine xEngine = new TwofishEngine();
			xEngine.Init(!gyDecrypt, new KeyParameter(Encoding.ASCII.GetBytes(STR_LICENSE_KEY.PadRight(32).Substring(0, 32))));
			byte[] abPlain = new byte[16];
			xEngine.ProcessBlock(abCode, 0, abPlain, 0);

			return new dorlatoLicense(Encoding.ASCII.GetString(abPlain).TrimEnd('\0'), sRegCode);
		}
	}
}
