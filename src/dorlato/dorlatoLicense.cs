using System;

namespace dorlato
{
	/// <summary>
	/// A licence as the registration dialog returns it: the registration id (PLZ) that a code
	/// was issued for, the code itself, and how the dialog was left.
	/// </summary>
	public class dorlatoLicense
	{
		private string gsPLZ = "";
		private string gsRegCode = "";
		private bool gyValid = false;
		private bool gyTrial = false;
		private bool gyCanceled = false;

		/// <summary>
		/// An empty licence, which matches no registration id.
		/// </summary>
		public dorlatoLicense()
		{
		}

		public dorlatoLicense(string sPLZ, string sRegCode)
		{
			gsPLZ = sPLZ;
			gsRegCode = sRegCode;
		}

		public string PLZ { get { return gsPLZ; } }

		public string RegCode { get { return gsRegCode; } }

		public bool Valid { get { return gyValid; } set { gyValid = value; } }

		public bool Trial { get { return gyTrial; } set { gyTrial = value; } }

		public bool Canceled { get { return gyCanceled; } set { gyCanceled = value; } }
	}
}
