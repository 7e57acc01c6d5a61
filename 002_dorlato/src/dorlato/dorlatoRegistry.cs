using System;

namespace dorlato
{
	/// <summary>
	/// Predefined registry root handles from the Windows API.
	/// </summary>
	internal enum RootKeys : uint
	{
		ClassesRoot   = 0x80000000, 
		CurrentUser   = 0x80000001, 
		LocalMachine  = 0x80000002, 
		Users         = 0x80000003, 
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
}
