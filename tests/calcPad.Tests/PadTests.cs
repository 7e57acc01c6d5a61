/*
 * Opens each number pad from the pad menu and presses its keys by mouse events at points found
 * through the pad's own hit test. The tests check the keys reach the tape in calculation mode, and
 * that a docked pad takes its room from the editor. Off, or the pad's close button, removes the
 * pad and sets the stored pad choice back. The free pad moves by its caption, folds, and keeps its
 * position for the next start.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using calcPad;
using dorlato.Controls;
using Xunit;

namespace calcPad.Tests
{
	/// <summary>
	/// The number pads, chosen from the pad menu and pressed as a finger would.
	/// </summary>
	public class PadTests
	{
		private static CustomNumWindow Pad(frmMain xMain)
		{
			return Ui.Get<CustomNumWindow>(xMain, "frmNumPad");
		}

		/// <summary>
		/// Presses and releases the key with that text, found through the pad's own hit test,
		/// after checking that it lies in the main window above the tool bar.
		/// </summary>
		private static void PressKey(frmMain xMain, CustomNumWindow xPad, string sKey)
		{
			string[] asText = Ui.Get<string[]>(xPad, "gasButtonText");
			int nCols = Ui.Get<int>(xPad, "BUTTON_COLS");
			// The pad is scanned in 3-pixel steps. A negative X from CoordToButton means no key at
			// that point. Otherwise the key's text is found at row × columns + column.
			for (int y = 0; y < xPad.Height; y += 3)
			{
				for (int x = 0; x < xPad.Width; x += 3)
				{
					Point ptKey = (Point)Ui.Call(xPad, "CoordToButton", x, y);
					if (ptKey.X >= 0 && asText[ptKey.Y * nCols + ptKey.X] == sKey)
					{
						Point ptInMain = xMain.PointToClient(xPad.PointToScreen(new Point(x, y)));
						Assert.True(ptInMain.X < xMain.ClientSize.Width && ptInMain.Y < Ui.Get<ToolBar>(xMain, "barMain").Top, sKey + " is outside");
						// The press lands 2 pixels inside the first point found for the key.
						Ui.Call(xPad, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, x + 2, y + 2, 0));
						Ui.Call(xPad, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, x + 2, y + 2, 0));
						return;
					}
				}
			}
			// This is reached only when no scanned point hits a key with that text.
			Assert.True(false, "no key " + sKey);
		}

		[Theory]
		[InlineData("mnuNRight")]
		[InlineData("mnuNBottom")]
		[InlineData("mnuNFree")]
		public void EveryKeyOfThePadTypesIntoTheEditorInCalcMode(string sItem)
		{
			frmMain xMain = Ui.StartMain();
			dorlatoEdit edt = Ui.Editor(xMain);
			Ui.ClickMenu(xMain, "mnuFileCalculate");
			Ui.ClickMenu(xMain, sItem);
			CustomNumWindow xPad = Pad(xMain);

			foreach (string sKey in new string[] { "7", "Fn", "1", "2", "+", "3", ".", "4", "5", "6", "-", "8", "9", "0", "*", "2", "/", "4", "%", "=" })
				PressKey(xMain, xPad, sKey);
			string[] asLines = Ui.Lines(edt);
			Ui.ClickMenu(xMain, "mnuNOff");
			xMain.Close();

			Assert.True(edt.CalcPadMode);
			// 3.456 is shown rounded to 3.46, but the total uses it unrounded: 12 + 3.456 − 890 ×
			// 2 / 0.04 = −44484.544. The percent line also shows its divisor, 0.04.
			Assert.Equal(new string[] { " +         12.00", " +          3.46", " -        890.00", " *          2.00", " /          4.00% |/0.04",
				" " + new string('-', 15), " -      44484.54", "" }, asLines);
		}

		[Fact]
		public void PadMenuShowsOnePadAtATimeAndMakesRoomForIt()
		{
			frmMain xMain = Ui.StartMain();
			dorlatoEdit edt = Ui.Editor(xMain);
			// The full editor size is kept, so the room taken by each pad can be measured against
			// it.
			int nFullWidth = edt.Width, nFullHeight = edt.Height;

			Ui.ClickMenu(xMain, "mnuNRight");
			CustomNumWindow xRight = Pad(xMain);
			Assert.IsType<NumWindowRightLandscape>(xRight);
			Assert.Equal(xRight.Left, edt.Width);
			Assert.Equal(nFullWidth, xRight.Right);
			Ui.ClickMenu(xMain, "mnuNRight");
			// Choosing the right pad again keeps the same pad object and leaves the item checked.
			Assert.Same(xRight, Pad(xMain));
			Assert.True(Ui.Get<MenuItem>(xMain, "mnuNRight").Checked);

			Ui.ClickMenu(xMain, "mnuNBottom");
			Assert.IsType<NumWindowBottom>(Pad(xMain));
			Assert.Equal(nFullWidth, edt.Width);
			// The bottom pad gives the editor its full width back and sits directly below it.
			Assert.Equal(Pad(xMain).Top, edt.Height);
			Assert.Equal(Config.tActiveNumPad.Bottom, Config.ActiveNumPad);

			Ui.ClickMenu(xMain, "mnuNOff");
			bool yPushed = Ui.Get<ToolBarButton>(xMain, "btnSwitchNumPanel").Pushed;
			CustomNumWindow xNone = Pad(xMain);
			xMain.Close();

			Assert.Null(xNone);
			Assert.False(yPushed);
			Assert.Equal(nFullHeight, edt.Height);
			Assert.Equal(Config.tActiveNumPad.Off, Config.ActiveNumPad);
		}

		[Fact]
		public void CloseButtonOfAPadActsAsOff()
		{
			frmMain xMain = Ui.StartMain();
			Ui.ClickMenu(xMain, "mnuNRight");
			CustomNumWindow xPad = Pad(xMain);
			// A press and release inside the pad's close rectangle has the same effect as choosing
			// Off.
			Rectangle rectClose = Ui.Get<Rectangle>(xPad, "rectCloseButton");

			Ui.Call(xPad, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, rectClose.X + 2, rectClose.Y + 2, 0));
			Ui.Call(xPad, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, rectClose.X + 2, rectClose.Y + 2, 0));
			bool yOff = Ui.Get<MenuItem>(xMain, "mnuNOff").Checked;
			CustomNumWindow xNone = Pad(xMain);
			xMain.Close();

			Assert.Null(xNone);
			Assert.True(yOff);
			Assert.Equal(Config.tActiveNumPad.Off, Config.ActiveNumPad);
		}

		[Fact]
		public void FreePadMovesByItsCaptionFoldsAndKeepsItsPositionForTheNextStart()
		{
			Config.NumWindowPosition = new Point(-1, -1);
			frmMain xMain = Ui.StartMain();
			Ui.ClickMenu(xMain, "mnuNFree");
			NumWindow xPad = (NumWindow)Pad(xMain);
			Point ptStart = xPad.Location;
			int nHeight = xPad.Height;

			// The drag starts at (10, 5) and moves to (−90, −45), which shifts the pad by (−100,
			// −50). While dragging, the pad folds to its caption bar height, and on release it
			// takes its full height again.
			Ui.Call(xPad, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 10, 5, 0));
			Ui.Call(xPad, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, -90, -45, 0));
			Assert.Equal(Ui.Get<int>(xPad, "gnBarHeight"), xPad.Height);
			Ui.Call(xPad, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, -90, -45, 0));
			Assert.Equal(new Point(ptStart.X - 100, ptStart.Y - 50), xPad.Location);
			Assert.Equal(nHeight, xPad.Height);

			Rectangle rectMinMax = Ui.Get<Rectangle>(xPad, "rectMinMaxButton");
			// The first click on the min/max button folds the pad to the bar height, and the
			// second restores its height.
			Ui.Call(xPad, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, rectMinMax.X + 2, rectMinMax.Y + 2, 0));
			Ui.Call(xPad, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, rectMinMax.X + 2, rectMinMax.Y + 2, 0));
			Assert.Equal(Ui.Get<int>(xPad, "gnBarHeight"), xPad.Height);
			Ui.Call(xPad, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, rectMinMax.X + 2, rectMinMax.Y + 2, 0));
			Ui.Call(xPad, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, rectMinMax.X + 2, rectMinMax.Y + 2, 0));
			Assert.Equal(nHeight, xPad.Height);
			xMain.Close();

			// The free pad was still chosen when calcPad closed, so the next start opens it at the
			// moved position.
			frmMain xNext = Ui.StartMain();
			Point ptNext = Pad(xNext).Location;
			Ui.ClickMenu(xNext, "mnuNOff");
			xNext.Close();

			Assert.Equal(new Point(ptStart.X - 100, ptStart.Y - 50), ptNext);
		}

		[Fact]
		public void QuittingWithADockedPadKeepsTheFreePadsPosition()
		{
			frmMain xMain = Ui.StartMain();
			Ui.ClickMenu(xMain, "mnuNFree");
			// Docking the pad afterwards does not lose the free pad's last position, which is
			// saved when calcPad closes.
			Pad(xMain).Location = new Point(50, 60);
			Ui.ClickMenu(xMain, "mnuNRight");
			xMain.Close();
			// The stored pad choice is set to Off, so later starts open with no pad.
			Config.ActiveNumPad = Config.tActiveNumPad.Off;

			Assert.Equal(new Point(50, 60), Config.NumWindowPosition);
		}
	}
}
