/*
 * Declares two enums: the kinds of line in an edit control and the parts of a number entry.
 */
using System.Windows.Forms;

using dorlato.Math;

namespace dorlato.Controls
{
	#region enums
	public enum tLineType
	{
		ltUnknown, ltNumber, ltDivider, ltText, ltNone, ltEmpty
	}

	public enum tNumPart
	{
		npNone, npOpPrae, npSign, npDec, npNum, npDecNum, npNumPlusChar, npOpPost, npErr
	}
	#endregion
}
