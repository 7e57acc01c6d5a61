/*
 * Declares the delegate types for numeric-keypad button-click and window-click handlers, each
 * taking the sender and its own event-arguments type.
 */
using System.Windows.Forms;

using dorlato;

namespace calcPad
{
	#region delegates
	public delegate void NumButtonClickEventHandler(object sender, NumButtonClickEventArgs e);
	public delegate void NumWindowClickEventHandler(object sender, NumWindowClickEventArgs e);
	#endregion
}
