using System;

namespace dorlato
{
	/// <summary>
	/// Predefined registry root handles from the Windows API.
	/// </summary>
	internal enum RegBaseKeys : uint
	{
		HKEY_CLASSES_ROOT   = 0x80000000, 
		HKEY_CURRENT_USER   = 0x80000001, 
		HKEY_LOCAL_MACHINE  = 0x80000002, 
		HKEY_USERS          = 0x80000003, 
	}
  
	/// <summary>
	/// Numbers follow the Windows registry value types, so they must not be renumbered.
	/// </summary>
	public enum RegistryValueKind
	{
		Unknown = 0,
		String = 1,
		ExpandString = 2,
		Binary = 3,
		DWord = 4,
		MultiString = 7
	}

	/// <summary>
	/// A key of the registry emulation (see Registry in dorlatoRegForm.cs). It does its work on the
	/// system registry of Microsoft.Win32, which Mono keeps in the user's profile.
	/// </summary>
	public sealed class RegistryKey
	{
		private Microsoft.Win32.RegistryKey gxKey;
		private bool gyPredefined;

		/// <summary>
		/// Opens a predefined root key by its handle; the name and the writable flag are those of the
		/// root, which the system key knows itself.
		/// </summary>
		public RegistryKey(UInt32 nHandle, string sName, bool yWritable, bool yPredefined)
		{
			gxKey = Microsoft.Win32.RegistryKey.OpenBaseKey((Microsoft.Win32.RegistryHive)nHandle, Microsoft.Win32.RegistryView.Default);
			gyPredefined = yPredefined;
		}

		private RegistryKey(Microsoft.Win32.RegistryKey xKey)
		{
			gxKey = xKey;
		}

		/// <summary>
		/// Opens the sub key, creating it if missing; null if that fails.
		/// </summary>
		public RegistryKey CreateSubKey(string sSubKey)
		{
			try
			{
				return new RegistryKey(gxKey.CreateSubKey(sSubKey));
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// An int is stored as a DWORD and a string as REG_SZ.
		/// </summary>
		public void SetValue(string sName, object xValue)
		{
			gxKey.SetValue(sName, xValue);
		}

		public object GetValue(string sName, object xDefault)
		{
			return gxKey.GetValue(sName, xDefault);
		}

		/// <summary>
		/// A predefined root stays open.
		/// </summary>
		public void Close()
		{
			if (!gyPredefined)
				gxKey.Close();
		}
	}
}
