/*
 * A five-row, four-column keypad window for landscape screens that hit-tests, draws and tracks
 * presses itself. The "0" key spans two columns and one "+" key spans two rows. CoordToButton
 * turns a pixel into a cell and folds every cell of a spanned key onto its first cell. The mouse
 * handlers share gptCurButton (the held key) and gptOldCurButton (the key the press started on):
 * down records and draws the key, move changes its look as the pointer leaves or returns, and up
 * fires the click, resets both and repaints.
 */
using System.Drawing;
using System.Windows.Forms;

using dorlato;
using dorlato.Math;
using dorlato.Controls;

namespace calcPad
{
	public class NumWindowRightLandscape : CustomNumWindow
	{
		public NumWindowRightLandscape(ImageList lstImages) : base(lstImages)
		{
			// Set before the text table and Bounds, because both depend on the grid size.
			BUTTON_ROWS = 5;
			BUTTON_COLS = 4;

			// Row-major labels, so the index is row * 4 + col. A repeated label ("+" at 7 and 11,
			// "0" at 16 and 17) marks the two cells of one spanned key.
			gasButtonText = new string[] {
											 "Fn", "/", "*", "-",
											 "7", "8", "9", "+",
											 "4", "5", "6", "+",
											 "1", "2", "3", "%",
											 "0", "0", dorlatoUtil.DecimalSeparator, "="
										 };

			int nExtraHeight = 28 * gnHiResFactor;

			// Width is two margins, three gaps and four buttons; for example, margin 4, gap 2 and
			// width 50 give 8 + 6 + 200 = 214. Height also adds the caption bar and a third
			// margin.
			Bounds = new Rectangle(Left, Top,
				 2 * gnMargin + (BUTTON_COLS - 1) * gnButtonSpace + BUTTON_COLS * gnButtonWidth,
				 gnBarHeight + 3 * gnMargin + (BUTTON_ROWS - 1) * gnButtonSpace + BUTTON_ROWS * gnButtonHeight + nExtraHeight);
		}

		/// <summary>
		/// Returns (col, row) with inclusive edges, or (-1, -1) when the point misses every key.
		/// </summary>
		private Point CoordToButton(int x, int y)
		{
			Point ptButton = new Point(-1, -1);
			int nLeft, nRight, nTop, nBottom;

			for(int col = 0; col < BUTTON_COLS; col++)
			{
				nLeft = gnMargin + col * (gnButtonWidth + gnButtonSpace);
				nRight = nLeft + gnButtonWidth;
				if(x >= nLeft && x <= nRight)
				{
					ptButton.X = col;
					break;
				}
			}

			for(int row = 0; row < BUTTON_ROWS; row++)
			{
				nTop = gnBarHeight + gnMargin + row * (gnButtonHeight + gnButtonSpace);
				nBottom = nTop + gnButtonHeight;
				if(y >= nTop && y <= nBottom)
				{
					ptButton.Y = row;
					break;
				}
			}

			// A point in the gap between columns 0 and 1 on the bottom row lies inside the wide
			// "0" key.
			if(ptButton.X < 0 && ptButton.Y == 4)
			{
				nLeft = gnMargin + gnButtonWidth;
				nRight = nLeft + gnButtonSpace;
				if(x >= nLeft && x <= nRight)
					ptButton.X = 0;
			}
			else if(ptButton.Y < 0 && ptButton.X == 3)
			{
				// This is the bottom edge of row 1, so the band checked is the gap between rows 1
				// and 2, which lies inside the tall "+" key.
				nTop = gnBarHeight + gnMargin + 2 * gnButtonHeight + gnButtonSpace;
				nBottom = nTop + gnButtonSpace;
				if(y >= nTop && y <= nBottom)
					ptButton.Y = 1;
			}

			// Sonderfaelle
			if(ptButton.X == 1 && ptButton.Y == 4)
				ptButton.X = 0;		// 1 -> 0
			else if(ptButton.X == 3 && ptButton.Y == 2)
				ptButton.Y = 1;		// 2 -> 1

			// A miss on either axis clears both, so callers may test X alone.
			if(ptButton.X < 0 || ptButton.Y < 0)
				ptButton.X = ptButton.Y = -1;

			return ptButton;
		}

		private void DrawButton(int nButtonCol, int nButtonRow)
		{
			// Used for immediate redraws outside a paint pass; the Graphics is disposed right
			// after.
			Graphics gfx = CreateGraphics();
			DrawButton(nButtonCol, nButtonRow, gfx);
			gfx.Dispose();
		}

		private void DrawButton(int nButtonCol, int nButtonRow, Graphics gfx)
		{
			// Prüfe auf spezielle Felder
			int nImg = 0;
			int nHeight = gnButtonHeight;
			int nWidth = gnButtonWidth;
			// Taken before any folding below, so both cells of a spanned key read the same label.
			int nButtonIndex = nButtonRow * BUTTON_COLS + nButtonCol;

			if(gasButtonText[nButtonIndex] == "+")
			{
				// A spanned key is drawn from its first cell at double size plus one gap, with its
				// own pair of background images.
				if(nButtonRow == 2)
					nButtonRow = 1;

				nHeight += gnButtonHeight + gnButtonSpace;
				nImg = 4;
			}
			else if(gasButtonText[nButtonIndex] == "0")
			{
				if(nButtonCol == 1)
					nButtonCol = 0;

				nWidth += gnButtonWidth + gnButtonSpace;
				nImg = 2;
			}

			int nOffset = 0;
			int nLeft = gnMargin + nButtonCol * (gnButtonWidth + gnButtonSpace);
			int nTop = gnBarHeight + gnMargin + nButtonRow * (gnButtonHeight + gnButtonSpace);
			// gptCurButton already holds folded cells, so it is compared with the folded position.
			bool yIsPressed = nButtonRow == gptCurButton.Y && nButtonCol == gptCurButton.X;
			
			// The pressed image follows the normal one in lstBitmap. The label sits one scaled
			// pixel further up and left when the key is released, so it appears to sink when the
			// key is pressed.
			if(yIsPressed)
			{
				nImg++;
				nOffset = 0 * gnHiResFactor;
			}
			else
			{
				nOffset = gnHiResFactor * -1;
			}

			gfx.DrawImage(lstBitmap[nImg], nLeft, nTop);

			// The operator column and the top row get icons instead of text. Each label is mapped
			// to its icon's position in imglstButtonIcon.
			if(nButtonCol == 3 || nButtonRow == 0)
			{
				string sOP = gasButtonText[nButtonIndex];

				if(sOP == "Fn")
					nButtonIndex = 7;
				else if(sOP == "/")
					nButtonIndex = 2;
				else if(sOP == "*")
					nButtonIndex = 4;
				else if(sOP == "-")
					nButtonIndex = 1;
				else if(sOP == "+")
					nButtonIndex = 0;
				else if(sOP == "%")
					nButtonIndex = 15;
				else if(sOP == "=")
					nButtonIndex = 3;

				gfx.DrawImage(imglstButtonIcon.Images[nButtonIndex],
						new Rectangle(nLeft + (nWidth - gnButtonIconWidth) / 2 + nOffset,
										nTop + (nHeight - gnButtonIconHeight) / 2 + nOffset,
										gnButtonIconWidth, gnButtonIconHeight),
										0, 0, gnButtonIconWidth, gnButtonIconHeight, GraphicsUnit.Pixel,
										imgAttributesBlack);       
			}
			else
			{
				// Digits are centred using their measured size, truncated to whole pixels.
				SizeF sf = gfx.MeasureString(gasButtonText[nButtonIndex], fntNumber);
				gfx.DrawString(gasButtonText[nButtonIndex], fntNumber, brsNumber,
					nLeft + (nWidth - (int)sf.Width) / 2 + nOffset, nTop + (nHeight - (int)sf.Height) / 2 + nOffset);
			}
		}

		protected override void CreateButtonImage()
		{
			DrawContent(1, new DrawButtonHandler(DrawButton));
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			gnPressedToolButtonID = -1;
			// Recorded before the close-button test; a point on the caption bar gets no key,
			// because keys start below gnBarHeight.
			gptCurButton = CoordToButton(e.X, e.Y);

			if(dorlatoUtil.IsPointInRectangle(e.X, e.Y, rectCloseButton))
			{
				// Noted so that OnMouseUp closes only if the press also started on this button.
				gnPressedToolButtonID = BUTTON_CLOSE;
				Graphics gfx = CreateGraphics();
				gfx.FillRectangle(brsCaptionBack, rectCloseButton);
				gfx.DrawImage(imglstButtonIcon.Images[13], rectCloseButton,
								0, 0, gnButtonIconWidth, gnButtonIconHeight, GraphicsUnit.Pixel, imgAttributesBlack); 
				gfx.Dispose();
				return;
			}
		
			// Zeichenfläche Standardtastatur?
			if(e.Y > gnBarHeight)
			{
				if(gptCurButton.X < 0)
					return;

				DrawButton(gptCurButton.X, gptCurButton.Y);
			}
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			// Remembers the key the press started on, and only once per press, while
			// gptOldCurButton is still -1.
			if(gptCurButton.X >= 0 && gptOldCurButton.X < 0)
			{
				gptOldCurButton.X = gptCurButton.X;
				gptOldCurButton.Y = gptCurButton.Y;
			}

			Point p = CoordToButton(e.X, e.Y);
			bool yOldCurrButtonNeedsRedraw = false;

			// Back on the starting key it is pressed again; anywhere else it is released. A redraw
			// happens only when that state flips. For example, pressing "5" and dragging onto "6"
			// redraws "5" once as released, and moving back redraws it once as pressed.
			if(gptOldCurButton.X == p.X && gptOldCurButton.Y == p.Y)
			{
				yOldCurrButtonNeedsRedraw = gptCurButton.X < 0;
				gptCurButton.X = p.X;
				gptCurButton.Y = p.Y;
			}
			else
			{
				yOldCurrButtonNeedsRedraw = gptCurButton.X >= 0;
				gptCurButton.X = gptCurButton.Y = -1;
			}

			if(yOldCurrButtonNeedsRedraw && gptOldCurButton.X >= 0 && gptOldCurButton.Y >= 0)
				DrawButton(gptOldCurButton.X, gptOldCurButton.Y);
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			// A click fires only when the pointer is released while still on the key it pressed.
			if(gptCurButton.X >= 0 && gptCurButton.Y >= 0)
			{
				OnNumButtonClicked();
			}
			else if(dorlatoUtil.IsPointInRectangle(e.X, e.Y, rectCloseButton) && gnPressedToolButtonID == BUTTON_CLOSE)
			{
				OnCloseButtonClicked();
			}

			// Clears all press state and repaints the whole window, so nothing stays drawn as
			// pressed.
			gnPressedToolButtonID = -1;
			gptCurButton.X = gptCurButton.Y = -1;
			gptOldCurButton.X = gptOldCurButton.Y = -1;
			Refresh();
		}
	}
}
