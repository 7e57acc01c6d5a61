/*
 * Numbers the standard clipboard formats with the matching Windows clipboard format identifiers,
 * so each value can be passed as a numeric format.
 */
namespace dorlato
{
	internal enum ClipboardFormats
	{
		Text         = 0x00000001,
		Bitmap       = 0x00000002,
		SymbolicLink = 0x00000004,
		Dif          = 0x00000005,
		Tiff         = 0x00000006,
		OemText      = 0x00000007,
		Dib          = 0x00000008,
		Palette      = 0x00000009,
		PenData      = 0x0000000A,
		Riff         = 0x0000000B,
		WaveAudio    = 0x0000000C,
		UnicodeText  = 0x0000000D,
	}
}
