using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using dorlato;

namespace calcPad
{
	//-----------------------------
	// used to transfer currently
	// pressed button to main
	// calculator to compute 
	// next result or error message
	//-----------------------------
	public class NumWindowClickEventArgs : EventArgs
	{
		/// <summary>
		/// Key text handed to the calculator; empty means no key.
		/// </summary>
		private string gsNumClickString;


		//=======================
		//  ctor's
		//=======================

		public NumWindowClickEventArgs()
		{
			// The default constructor yields an empty string, never null.
			gsNumClickString = "";
		}
		public NumWindowClickEventArgs(string sNumClickString)
		{
			gsNumClickString = sNumClickString;
		}

		
		//=============================
		//  return string from button
		//  'clicked' => empty if no
		//  button was clicked
		//=============================
		public string NumClickString
		{
			get { return gsNumClickString; }
		}

	}


	//-------------------------
	// basic calculator window
	// to be used
	//	1. on top of calculator
	//	   main window to use as basic
	//	   floating window
	//	2. below the main window of
	//	   the calculator to use as
	//	   windows like on tablets
	//	3. right of calculator to use
	//	   as scientific calculator
	//		(special funclib needed)
	//
	// this is the abstract base class
	// for all model types
	//-------------------------

	public abstract partial class CustomNumWindow : System.Windows.Forms.Control
	{

		//===========================
		// class constants
		//===========================

		protected const int BUTTON_MINMAX = 0;
		/// <summary>
		/// Ids stored in gnPressedToolButtonID; -1 means no tool button is pressed.
		/// </summary>
		protected const int BUTTON_CLOSE = 1;
		/// <summary>
		/// Set by each derived constructor; the button text array has BUTTON_ROWS * BUTTON_COLS
		/// entries.
		/// </summary>
		protected int BUTTON_ROWS;
		protected int BUTTON_COLS;

		//==================
		// fields
		//==================

		// button texts 
		protected string[] gasButtonText;

		// fonts
		protected Font fntNumber;
		protected Font fntCaption;

		// brushes and pens
		protected SolidBrush brsNumber;
		protected SolidBrush brsCaption;
		protected SolidBrush brsCaptionBack;
		protected Pen penBorder;

		// need for making a bitmap black on my ps4
		protected ImageAttributes imgAttributes;
		protected ImageAttributes imgAttributesBlack;

		// but this is a too small bitmap for an ppc6
		protected int gnHiResFactor;

		// used for moving the window
		protected bool gyMoveWindow;
		/// <summary>
		/// Set when a drag shrinks the window, so mouse-up can restore the full height.
		/// </summary>
		protected bool gyMaximizeAfterWindowMove;
		protected bool gyIsMinimized;
		protected Point gptOldMouseCoord;
		/// <summary>
		/// Grid cell under the finger, or (-1,-1) when none.
		/// </summary>
		protected Point gptCurButton;
		/// <summary>
		/// Cell where the current press started; the press counts only while the finger is back
		/// over this cell.
		/// </summary>
		protected Point gptOldCurButton;


		// main control's image that
		// is constantly refreshed
		protected Bitmap imgContent;

		// main size values
		protected int gnBarHeight;
		protected int gnButtonWidth;
		protected int gnButtonHeight;
		protected int gnButtonIconWidth;
		protected int gnButtonIconHeight;
		protected int gnButtonSpace;
		protected int gnTopButtonSpace;
		protected int gnMargin;

		/// <summary>
		/// Upper bounds for Left and Top while dragging, set in SetOwnerWindowBottom.
		/// </summary>
		protected int gnMaxLeft;
		protected int gnMaxTop;

		protected int gnPressedToolButtonID;

		// paint counter for occasional garbage collection
		protected int gnGarbageCollectCounter;

		protected Rectangle rectCloseButton;
		protected Rectangle rectMinMaxButton;

		// image with small icons 
		protected ImageList imglstButtonIcon;

		// bitmaps used for display buttons
		// ( 0=normal	=> also 12,13
		// ( 1=pressed	=> also 24,25
		// ( 2=normal	=> also 02
		// ( 3=pressed	=> also 03,05
		// ( 4=normal	=> also 14
		// ( 5=pressed	=> also 15
		protected Bitmap[] lstBitmap;

		//===========================
		// Events
		//===========================
		public event NumWindowClickEventHandler NumButtonClicked;

		// text string of button with x/y from
		// position y*BUTTON_COLS+x within
		// array of button texts
		protected string CurrentButtonText
		{
			get
			{
				// The cell is row-major. Example: in the 4-column NumWindow, x=2, y=3 gives index
				// 14, which is "3".
				if (gptCurButton.X >= 0 && gptCurButton.Y >= 0)
				{
					int nIndex = gptCurButton.Y * BUTTON_COLS + gptCurButton.X;
					string sText = gasButtonText[nIndex];
					// "Fn" is reported as character 8 (backspace) and "=" as character 13
					// (carriage return); other texts pass through unchanged.
					if (sText == "Fn") { return ((char)8).ToString(); }
					else if (sText == "=") { return ((char)13).ToString(); }
					else { return sText; }
				}
				else { return ""; }
			}
		}


		public event EventHandler CloseButtonClicked;


		
		/// <summary>
		/// Derived classes render all buttons into imgContent; OnResize and LoadBitmaps call this
		/// after the bitmap or images change.
		/// </summary>
		protected abstract void CreateButtonImage();


		//=============================
		// constructor: fonts, brushes,
		// sizes and key bitmaps; the
		// key size is the size of the
		// bitmap of a normal key
		//=============================
		protected CustomNumWindow(ImageList lstImages)
		{
			imglstButtonIcon = lstImages;
			gnHiResFactor = dorlatoUtil.HiResFactor;

			fntNumber = new Font("Tahoma", 10, FontStyle.Bold);
			fntCaption = new Font("Tahoma", 8, FontStyle.Regular);
			brsNumber = new SolidBrush(Color.Black);
			brsCaption = new SolidBrush(Color.White);
			brsCaptionBack = new SolidBrush(SystemColors.ActiveCaption);
			penBorder = new Pen(Color.DimGray);

			// icons are drawn white on the caption bar,
			// black on the keys and on a pressed
			// caption button
			imgAttributes = new ImageAttributes();
			imgAttributes.SetColorMatrix(IconColorMatrix(1));
			imgAttributesBlack = new ImageAttributes();
			imgAttributesBlack.SetColorMatrix(IconColorMatrix(0));

			gnButtonIconWidth = imglstButtonIcon.ImageSize.Width;
			gnButtonIconHeight = imglstButtonIcon.ImageSize.Height;
			gnTopButtonSpace = 2 * gnHiResFactor;
			gnBarHeight = gnButtonIconHeight + 2 * gnTopButtonSpace;
			gnButtonSpace = 2 * gnHiResFactor;
			gnMargin = 3 * gnHiResFactor;

			gptCurButton = new Point(-1, -1);
			gptOldCurButton = new Point(-1, -1);
			gnPressedToolButtonID = -1;

			LoadBitmaps(gnHiResFactor > 1);
			gnButtonWidth = lstBitmap[0].Width;
			gnButtonHeight = lstBitmap[0].Height;
		}

		// keeps each pixel's alpha and gives it
		// the colour fColor (0 = black, 1 = white)
		private static ColorMatrix IconColorMatrix(float fColor)
		{
			return new ColorMatrix(new float[][] {
				new float[] { 0, 0, 0, 0, 0 },
				new float[] { 0, 0, 0, 0, 0 },
				new float[] { 0, 0, 0, 0, 0 },
				new float[] { 0, 0, 0, 1, 0 },
				new float[] { fColor, fColor, fColor, 0, 1 } });
		}


		//=============================
		// destructor
		// (dispose fonts and pens) 
		//=============================
		~CustomNumWindow()
		{
			
			// Runs on the finalizer thread and releases the drawing objects.
			fntNumber.Dispose();
			brsNumber.Dispose();
			fntCaption.Dispose();
			brsCaption.Dispose();
			penBorder.Dispose();
			brsCaptionBack.Dispose();

			if (imgContent != null)
			{
				imgContent.Dispose();
				imgContent = null;
			}

		}


		//========================
		// Top or bottom align
		// numpad in relation to
		// owning window
		//========================
		public void SetOwnerWindowBottom(int nBottom)
		{
			// With no parent the limit is the screen working area, otherwise the parent's client
			// area.
			if (Parent == null)
			{
				gnMaxLeft = Screen.PrimaryScreen.WorkingArea.Width - Width;
			}
			else
			{
				gnMaxLeft = Parent.ClientRectangle.Right - Width;
			}
			// The pad's bottom edge may not go below nBottom.
			gnMaxTop = nBottom - Height;
			//set initial hi-res position
			if (Top > gnMaxTop || Left > gnMaxLeft)
			{ Location = new Point(gnMaxLeft, gnMaxTop); }
		}


		//=============================
		// called if constructor
		// ends or a complete
		// button drawing should
		// take place with new buttons
		// or like a different control size
		//=============================
		private void LoadBitmaps(bool yBig)
		{
			// clear old objects
			if (lstBitmap != null)
			{
				// Old images are released before the array is replaced.
				for (int i = 0; i < lstBitmap.Length; i++)
				{ lstBitmap[i].Dispose(); }
			}

			// get new objects
			lstBitmap = new Bitmap[6];
			for (int i = 0; i < lstBitmap.Length; i++)
			{
				// Six images numpad0.png to numpad5.png; even indexes are the normal faces and the
				// following odd index the pressed face.
				lstBitmap[i] = dorlatoUtil.LoadImageRes("numpad" + i.ToString() + ".png");
			}

			// Buttons are re-rendered because their images changed.
			CreateButtonImage();

		}

		protected void OnNumButtonClicked()
		{
			// Raised on mouse-up; the args carry CurrentButtonText, so this must run before the
			// current cell is reset.
			NumButtonClicked(this, new NumWindowClickEventArgs(CurrentButtonText));
		}
		protected void OnCloseButtonClicked()
		{
			// Raised with null event args.
			CloseButtonClicked(this, null);
		}



		//=================================
		// recreate bitmap to be drawn
		// each time the window changes
		// size
		//=================================
		protected override void OnResize(EventArgs e)
		{
			// The content bitmap must always match the client size, so it is rebuilt on every
			// resize.
			if (imgContent != null) { imgContent.Dispose(); imgContent = null; }
			
			imgContent = new Bitmap(ClientSize.Width, ClientSize.Height);


			CreateButtonImage();
		}

		// 'streamline' drawing
		protected override void OnPaintBackground(PaintEventArgs e)
		{
		}

		protected delegate void DrawButtonHandler(int nButtonCol, int nButtonRow, Graphics gfx);

		//=================================
		// draw the whole window into
		// imgContent: the caption bar
		// with nBarButtons buttons (0 none,
		// 1 close, 2 close and min/max),
		// then every key; the second cell
		// of a double key holds the same
		// text as the cell left of it or
		// above it and is drawn with that
		//=================================
		protected void DrawContent(int nBarButtons, DrawButtonHandler pDrawButton)
		{
			// the base constructor loads the bitmaps
			// before there is a size or a key
			if (imgContent == null || gasButtonText == null) { return; }

			Graphics g = Graphics.FromImage(imgContent);
			g.Clear(BackColor);
			if (nBarButtons > 0)
			{
				g.FillRectangle(brsCaptionBack, 0, 0, Width, gnBarHeight);
				rectCloseButton = new Rectangle(Width - gnTopButtonSpace - gnButtonIconWidth, gnTopButtonSpace,
					gnButtonIconWidth, gnButtonIconHeight);
				g.DrawImage(imglstButtonIcon.Images[13], rectCloseButton, 0, 0,
					gnButtonIconWidth, gnButtonIconHeight, GraphicsUnit.Pixel, imgAttributes);
			}
			if (nBarButtons > 1)
			{
				rectMinMaxButton = new Rectangle(rectCloseButton.Left - gnTopButtonSpace - gnButtonIconWidth, gnTopButtonSpace,
					gnButtonIconWidth, gnButtonIconHeight);
				g.DrawImage(imglstButtonIcon.Images[gyIsMinimized ? 10 : 9], rectMinMaxButton, 0, 0,
					gnButtonIconWidth, gnButtonIconHeight, GraphicsUnit.Pixel, imgAttributes);
			}

			for (int y = 0; y < BUTTON_ROWS; y++)
			{
				for (int x = 0; x < BUTTON_COLS; x++)
				{
					int nIndex = y * BUTTON_COLS + x;
					if (x > 0 && gasButtonText[nIndex] == gasButtonText[nIndex - 1]) { continue; }
					if (y > 0 && gasButtonText[nIndex] == gasButtonText[nIndex - BUTTON_COLS]) { continue; }
					pDrawButton(x, y, g);
				}
			}

			g.DrawRectangle(penBorder, 0, 0, Width - 1, Height - 1);
			g.Dispose();
		}

		// paint button images
		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics g = e.Graphics;

			g.DrawImage(imgContent, 0, 0);

			// After eleven paints a garbage collection runs and the counter starts again at zero.
			if (gnGarbageCollectCounter == 10)
			{
				GC.Collect();
				gnGarbageCollectCounter = 0;
			}
			else
			{ gnGarbageCollectCounter++; }
		}


	}



	//-------------------------
	// basic calculator window
	// to be used as floating
	// calc window or
	// in portrait mode
	// below the main calculator
	//-------------------------

	public partial class NumWindow : CustomNumWindow
	{

		//===========================
		// Constructor
		//===========================

		public NumWindow(ImageList lstImages, int nOwnerWindowBottom)
			: base(lstImages)
		{
			BUTTON_ROWS = 5;
			BUTTON_COLS = 4;

			// Row-major 5x4 grid. "+" occupies two cells (rows 1 and 2 of column 3) and "0"
			// occupies two (columns 0 and 1 of row 4); CoordToButton and DrawButton fold each pair
			// onto one cell.
			gasButtonText = new string[] { "Fn", "/", "*", "-",
										   "7", "8", "9", "+",
										   "4", "5", "6", "+",
										   "1", "2", "3", "%",
										   "0","0",dorlatoUtil.DecimalSeparator,"="};
			// set default size
			Bounds = new Rectangle(10, 10,
				2 * gnMargin + (BUTTON_COLS - 1) * gnButtonSpace + BUTTON_COLS*gnButtonWidth,
				gnBarHeight + 3*gnMargin + (BUTTON_ROWS - 1) * gnButtonSpace + BUTTON_ROWS*gnButtonHeight);

			// set location
			// default: left bottom corner
			SetOwnerWindowBottom(nOwnerWindowBottom);
		}




		//===================================
		// map coordinates
		// within window to button
		//
		//	>0	match
		//  -1	no match
		//----------------------------------
		// special buttons
		// 0+ (2cols x1 row) 	put x=1^y=4 to x=0^y=4
		// +  (2rows x1 col)	put x=3^y=2 to x=3^y=1
		// never match x=1^y=4 or x=3^y=2
		//===================================
		private Point CoordToButton(int x, int y)
		{
			// Columns and rows are matched separately; a point in a gap between buttons matches
			// nothing on that axis.
			Point pt = new Point(-1, -1);
			for (int i = 0; i < BUTTON_COLS; i++)
			{
				int nMiX = gnMargin + i * (gnButtonWidth + gnButtonSpace);
				int nMaX = nMiX + gnButtonWidth;
				if (x >= nMiX && x <= nMaX)
				{ pt.X = i; break; }
			}
			for (int i = 0; i < BUTTON_ROWS; i++)
			{
				int nMiY = gnBarHeight+ gnMargin + i * (gnButtonHeight + gnButtonSpace);
				int nMaY = nMiY + gnButtonHeight;
				if (y >= nMiY && y <= nMaY)
				{ pt.Y = i; break; }
			}

			// check for x=-1^y=4 and x=3^y=-1
			if (pt.X < 0 && pt.Y == 4)
			{
				// The gap between the two halves of the wide "0" key counts as that key.
				int nMiX = gnMargin + gnButtonWidth;
				int nMaX = nMiX + gnButtonSpace;
				if (x >= nMiX && x <= nMaX)
				{ pt.X = 0; }
			}
			else if (pt.Y < 0 && pt.X == 3)
			{
				// The gap between rows 1 and 2 in column 3 lies inside the tall "+" key and counts
				// as row 1.
				int nMiY = gnBarHeight + gnMargin + 2 * gnButtonHeight + gnButtonSpace;
				int nMaY = nMiY + gnButtonSpace;
				if (y >= nMiY && y <= nMaY)
				{ pt.Y = 1; }
			}

			//check for no match
			// x=1^y=4 and x=3^y=2
			if (pt.X == 1 && pt.Y == 4) { pt.X = 0; }
			else if (pt.X == 3 && pt.Y == 2) { pt.Y = 1; }

			// A half match on one axis becomes no match at all.
			if (pt.X < 0 || pt.Y < 0) { pt.X = -1; pt.Y = -1; }

			return pt;
		}


		//===================================
		// draw one of the buttons
		// gets column (0-3) and row (0-4)
		//===================================
		private void DrawButton(int nButtonCol, int nButtonRow)
		{
			Graphics g = CreateGraphics();
			DrawButton(nButtonCol, nButtonRow, g);
			g.Dispose();
		}
		// here is the real button drawing part
		private void DrawButton(int nButtonCol, int nButtonRow, Graphics gfx)
		{
			int nBitmapIndex = 0;
			int nBtnHeight = gnButtonHeight;
			int nBtnWidth = gnButtonWidth;
			int nTextIndex = nButtonRow * BUTTON_COLS + nButtonCol;
			// The tall "+" is always drawn from its upper cell, one row-pitch taller, using image
			// pair 4/5.
			if (gasButtonText[nTextIndex] == "+")
			{
				if (nButtonRow == 2) { nButtonRow = 1; }
				nBtnHeight += gnButtonHeight + gnButtonSpace;
				nBitmapIndex = 4;
			}
			else if (gasButtonText[nTextIndex] == "0")
			{
				if (nButtonCol == 1) { nButtonCol = 0; }
				nBtnWidth += gnButtonWidth + gnButtonSpace;
				nBitmapIndex = 2;
			}

			int nPressedMargin = 0;
			int nLeft = gnMargin + nButtonCol * (gnButtonWidth + gnButtonSpace);
			int nTop = gnBarHeight + gnMargin + nButtonRow * (gnButtonHeight + gnButtonSpace);

			bool yCurrButtonIsPressed =
				(nButtonRow == gptCurButton.Y) &&
				(nButtonCol == gptCurButton.X);

			// A pressed key uses the next image and no offset; an unpressed key shifts its label
			// up and left by one hi-res unit, so the label appears to sink when pressed.
			if (yCurrButtonIsPressed)
			{
				nBitmapIndex += 1;
				nPressedMargin = 0 * gnHiResFactor;
			}
			else
			{ nPressedMargin = gnHiResFactor * -1; }

			gfx.DrawImage(lstBitmap[nBitmapIndex], nLeft, nTop);
			// draw texts
			if (nButtonCol == 3 || nButtonRow == 0)
			{
				string sText = gasButtonText[nTextIndex];
				if (sText == "Fn") { nTextIndex = 7; }
				else if (sText == "/") { nTextIndex = 2; }
				else if (sText == "*") { nTextIndex = 4; }
				else if (sText == "-") { nTextIndex = 1; }
				else if (sText == "+") { nTextIndex = 0; }
				else if (sText == "%") { nTextIndex = 15; }
				else if (sText == "=") { nTextIndex = 3; }

				gfx.DrawImage(imglstButtonIcon.Images[nTextIndex],
					new Rectangle(
					nLeft + (nBtnWidth - gnButtonIconWidth) / 2 + nPressedMargin,
					nTop + (nBtnHeight - gnButtonIconHeight) / 2 + nPressedMargin,
					gnButtonIconWidth, gnButtonIconHeight), 0, 0,
					gnButtonIconWidth, gnButtonIconHeight,
					GraphicsUnit.Pixel, imgAttributesBlack);
			}
			else
			{
				SizeF size = gfx.MeasureString(gasButtonText[nTextIndex], fntNumber);
				gfx.DrawString(gasButtonText[nTextIndex], fntNumber, brsNumber,
					nLeft + (nBtnWidth - (int)(size.Width)) / 2 + nPressedMargin,
					nTop + (nBtnHeight - (int)(size.Height)) / 2 + nPressedMargin);
			}

		}


		//======================================
		// override some control events
		//======================================
		protected override void CreateButtonImage()
		{
			DrawContent(2, new DrawButtonHandler(DrawButton));
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			gnPressedToolButtonID = -1;

			// close and min/max are pressed like in
			// the other pads, the rest of the caption
			// bar starts moving the window
			gptCurButton = CoordToButton(e.X, e.Y);
			if (dorlatoUtil.IsPointInRectangle(e.X, e.Y, rectCloseButton))
			{
				gnPressedToolButtonID = BUTTON_CLOSE;
				Graphics g = CreateGraphics();
				g.FillRectangle(brsCaptionBack, rectCloseButton);
				g.DrawImage(imglstButtonIcon.Images[13],
					rectCloseButton, 0, 0,
					gnButtonIconWidth, gnButtonIconHeight,
					GraphicsUnit.Pixel, imgAttributesBlack);
				g.Dispose();
			}
			else if (dorlatoUtil.IsPointInRectangle(e.X, e.Y, rectMinMaxButton))
			{
				gnPressedToolButtonID = BUTTON_MINMAX;
				Graphics g = CreateGraphics();
				g.FillRectangle(brsCaptionBack, rectMinMaxButton);
				g.DrawImage(imglstButtonIcon.Images[gyIsMinimized ? 10 : 9],
					rectMinMaxButton, 0, 0,
					gnButtonIconWidth, gnButtonIconHeight,
					GraphicsUnit.Pixel, imgAttributesBlack);
				g.Dispose();
			}
			else if (e.Y < gnBarHeight)
			{
				gyMoveWindow = true;
				gyMaximizeAfterWindowMove = false;
				gptOldMouseCoord = new Point(e.X, e.Y);
			}
			else if (gptCurButton.X >= 0) { DrawButton(gptCurButton.X, gptCurButton.Y); }
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{

			if (gyMoveWindow)
			{
				int nLeft = Left;
				int nTop = Top;

				if (!gyIsMinimized)
				{
					// The window shrinks to its caption bar while it is dragged; mouse-up restores
					// it.
					Minimize();
					gyMaximizeAfterWindowMove = true;
				}

				if (e.X > gptOldMouseCoord.X)
				{ nLeft += e.X - gptOldMouseCoord.X; }
				else
				{ nLeft -= gptOldMouseCoord.X - e.X; }
				if (e.Y > gptOldMouseCoord.Y)
				{ nTop += e.Y - gptOldMouseCoord.Y; }
				else
				{ nTop -= gptOldMouseCoord.Y - e.Y; }

				// The new position is clamped to 0..gnMaxTop and 0..gnMaxLeft so the pad stays
				// inside the area set by SetOwnerWindowBottom.
				if (nTop < 0) { nTop = 0; }
				else if (nTop > gnMaxTop) { nTop = gnMaxTop; }
				if (nLeft < 0) { nLeft = 0; }
				else if (nLeft > gnMaxLeft) { nLeft = gnMaxLeft; }

				Location = new Point(nLeft, nTop);

				Invalidate();
			}
			else
			{
				// The first move after a press records the pressed cell as the reference for the
				// whole press.
				if (gptCurButton.X >= 0 && gptOldCurButton.X < 0)
				{
					gptOldCurButton.X = gptCurButton.X;
					gptOldCurButton.Y = gptCurButton.Y;
				}
				Point pt = CoordToButton(e.X, e.Y);
				bool yOldCurrButtonNeedsRedraw = false;

				// mouse move events may jump
				// from to x: ..,0,1,..,1,0,.. y: 0,1,..
				// or y: 1,0 
				// or x: 0,1
				// or vice versa
				// -> pressed current button was 'moved by 1' too far
				// -> repeated drawing needed fix: check
				// if drawing is necessary if
				// point has moved only by 1
				if (gptOldCurButton.X == pt.X && gptOldCurButton.Y == pt.Y)
				{
					// Back over the start cell: the press resumes and the key is redrawn only if
					// it was released before.
					yOldCurrButtonNeedsRedraw = gptCurButton.X < 0;
					gptCurButton.X = pt.X; gptCurButton.Y = pt.Y;
				}
				else
				{
					// Anywhere else: the press is cancelled and the key is redrawn only if it was
					// still shown pressed.
					yOldCurrButtonNeedsRedraw = gptCurButton.X >= 0;
					gptCurButton.X = -1; gptCurButton.Y = -1;
				}



				// repeated drawing occured if you 
				// pass one of the lines between buttons for the second time
				// => savvy: draw only if last current button was pressed
				if (yOldCurrButtonNeedsRedraw
					&& gptOldCurButton.X >= 0 && gptOldCurButton.Y >= 0)
				{ DrawButton(gptOldCurButton.X, gptOldCurButton.Y); }
			}
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			// A drag that minimised the window restores it here.
			if (gyMoveWindow && gyMaximizeAfterWindowMove)
			{ Maximize(); }

			gyMoveWindow = false;

			// if mouse was over a button
			if (gptCurButton.X >= 0 && gptCurButton.Y >= 0)
			{
				OnNumButtonClicked();
			}
			// button was not down
			// begin bitmap for close and minimise/maximise
			else if (dorlatoUtil.IsPointInRectangle(e.X, e.Y, rectCloseButton)
				&& gnPressedToolButtonID == BUTTON_CLOSE)
			{
				OnCloseButtonClicked();
			}
			else if (dorlatoUtil.IsPointInRectangle(e.X, e.Y, rectMinMaxButton)
				&& gnPressedToolButtonID == BUTTON_MINMAX)
			{
				if (gyIsMinimized)
				{ Maximize(); }
				else
				{ Minimize(); }
			}

			// All press state is cleared after the events fire, so the next press starts from
			// nothing.
			gnPressedToolButtonID = -1;
			gptCurButton.X = -1; gptCurButton.Y = -1;
			gptOldCurButton.X = -1; gptOldCurButton.Y = -1;

			// A full repaint shows every key released.
			Refresh();
		}

		public void Minimize()
		{
			// Repeated calls do nothing; only the state change resizes.
			if (gyIsMinimized) { return; }

			gyIsMinimized = true;
			// Only the caption bar stays visible.
			Height = gnBarHeight;

			Invalidate();
		}

		public void Maximize()
		{
			if (!gyIsMinimized) { return; }

			gyIsMinimized = false;
			Height = gnBarHeight + 3 * gnMargin +
					(BUTTON_ROWS - 1) * gnButtonSpace + BUTTON_ROWS * gnButtonHeight;

			Invalidate();
		}
	}



	//-------------------------
	// basic calculator window
	// to be used as on screen
	// keyboard of the ipad/iphone
	//-------------------------

	public partial class NumWindowBottom : CustomNumWindow
	{

		//===========================
		// Constructor
		//===========================

		public NumWindowBottom(ImageList lstImages)
			: base(lstImages)
		{
			// Row-major 3x6 grid without double-size keys and without a caption bar row.
			BUTTON_ROWS = 3;
			BUTTON_COLS = 6;

			gasButtonText = new string[] { "7", "8", "9", "Fn", "+", "-",
										   "4", "5", "6", "0", "*", "/",
										   "1", "2", "3", dorlatoUtil.DecimalSeparator, "%","=" };
			// set default size

			// Spans the full working-area width. The height has no caption bar and one extra
			// hi-res unit.
			Bounds = new Rectangle(Left, Top,
				Screen.PrimaryScreen.WorkingArea.Width,
				3 * gnMargin + (BUTTON_ROWS - 1) * gnButtonSpace + BUTTON_ROWS * gnButtonHeight + gnHiResFactor);
		}


		//===================================
		// map coordinates
		// within window to button
		//
		//	>0	match
		//  -1	no match
		//===================================
		private Point CoordToButton(int x, int y)
		{
			Point pt = new Point(-1, -1);
			for (int i = 0; i < BUTTON_COLS; i++)
			{
				int nMiX = gnMargin + i * (gnButtonWidth + gnButtonSpace);
				int nMaX = nMiX + gnButtonWidth;
				if (x >= nMiX && x <= nMaX)
				{ pt.X = i; break; }
			}
			for (int i = 0; i < BUTTON_ROWS; i++)
			{
				// Rows start at the margin because this layout has no caption bar.
				int nMiY = gnMargin + i * (gnButtonHeight + gnButtonSpace);
				int nMaY = nMiY + gnButtonHeight;
				if (y >= nMiY && y <= nMaY)
				{ pt.Y = i; break; }
			}

			if (pt.X < 0 || pt.Y < 0) { pt.X = -1; pt.Y = -1; }

			return pt;
		}


		//===================================
		// draw one of the 18 buttons
		// gets row (0-2) and column (0-5)
		//===================================
		private void DrawButton(int nButtonCol, int nButtonRow)
		{
			Graphics g = CreateGraphics();
			DrawButton(nButtonCol, nButtonRow, g);
			g.Dispose();
		}
		// here is the real button drawing part
		private void DrawButton(int nButtonCol, int nButtonRow, Graphics gfx)
		{
			int nBitmapIndex = 0;
			int nBtnHeight = gnButtonHeight;
			int nBtnWidth = gnButtonWidth;
			int nTextIndex = nButtonRow * BUTTON_COLS + nButtonCol;

			int nPressedMargin = 0;
			int nLeft = gnMargin + nButtonCol * (gnButtonWidth + gnButtonSpace);
			int nTop = gnMargin + nButtonRow * (gnButtonHeight + gnButtonSpace);

			bool yCurrButtonIsPressed =
				(nButtonRow == gptCurButton.Y) &&
				(nButtonCol == gptCurButton.X);

			if (yCurrButtonIsPressed)
			{
				nBitmapIndex += 1;
				nPressedMargin = 0 * gnHiResFactor;
			}
			else
			{ nPressedMargin = gnHiResFactor * -1; }

			gfx.DrawImage(lstBitmap[nBitmapIndex], nLeft, nTop);
			// draw texts
			if (nButtonCol >= 4 || nButtonCol == 3 && nButtonRow == 0)
			{
				string sText = gasButtonText[nTextIndex];
				if (sText == "Fn") { nTextIndex = 7; }
				else if (sText == "/") { nTextIndex = 2; }
				else if (sText == "*") { nTextIndex = 4; }
				else if (sText == "-") { nTextIndex = 1; }
				else if (sText == "+") { nTextIndex = 0; }
				else if (sText == "%") { nTextIndex = 15; }
				else if (sText == "=") { nTextIndex = 3; }
				gfx.DrawImage(imglstButtonIcon.Images[nTextIndex],
					new Rectangle(
					nLeft + (nBtnWidth - gnButtonIconWidth) / 2 + nPressedMargin,
					nTop + (nBtnHeight - gnButtonIconHeight) / 2 + nPressedMargin,
					gnButtonIconWidth, gnButtonIconHeight), 0, 0,
					gnButtonIconWidth, gnButtonIconHeight,
					GraphicsUnit.Pixel, imgAttributesBlack);
			}
			else
			{
				SizeF size = gfx.MeasureString(gasButtonText[nTextIndex], fntNumber);
				gfx.DrawString(gasButtonText[nTextIndex], fntNumber, brsNumber,
					nLeft + (nBtnWidth - (int)(size.Width)) / 2 + nPressedMargin,
					nTop + (nBtnHeight - (int)(size.Height)) / 2 + nPressedMargin);
			}

		}


		protected override void CreateButtonImage()
		{
			DrawContent(0, new DrawButtonHandler(DrawButton));
		}


		//======================================
		// override some control events
		//======================================
		protected override void OnMouseDown(MouseEventArgs e)
		{
			gnPressedToolButtonID = -1;

			// The cell is stored before the close check; a hit on the close rectangle draws only
			// the close button's pressed state.
			gptCurButton = CoordToButton(e.X, e.Y);
			if (dorlatoUtil.IsPointInRectangle(e.X, e.Y, rectCloseButton))
			{
				gnPressedToolButtonID = BUTTON_CLOSE;
				Graphics g = CreateGraphics();
				g.FillRectangle(brsCaptionBack, rectCloseButton);
				g.DrawImage(imglstButtonIcon.Images[13],
					rectCloseButton, 0, 0,
					gnButtonIconWidth, gnButtonIconHeight,
					GraphicsUnit.Pixel, imgAttributesBlack);
				g.Dispose();
			}
			else if (gptCurButton.X >= 0) { DrawButton(gptCurButton.X, gptCurButton.Y); }
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			// Same press tracking as NumWindow, without window dragging.
			if (gptCurButton.X >= 0 && gptOldCurButton.X < 0)
			{
				gptOldCurButton.X = gptCurButton.X;
				gptOldCurButton.Y = gptCurButton.Y;
			}
			Point pt = CoordToButton(e.X, e.Y);
			bool yOldCurrButtonNeedsRedraw = false;

			// mouse move events may jump
			// from to x: ..,0,1,..,1,0,.. y: 0,1,..
			// or y: 1,0 
			// or x: 0,1
			// or vice versa
			// -> pressed current button was 'moved by 1' too far
			// -> repeated drawing needed fix: check
			// if drawing is necessary if
			// point has moved only by 1
			if (gptOldCurButton.X == pt.X && gptOldCurButton.Y == pt.Y)
			{
				yOldCurrButtonNeedsRedraw = gptCurButton.X < 0;
				gptCurButton.X = pt.X; gptCurButton.Y = pt.Y;

			}
			else
			{
				yOldCurrButtonNeedsRedraw = gptCurButton.X >= 0;
				gptCurButton.X = -1; gptCurButton.Y = -1;
			}



			// repeated drawing occured if you 
			// pass one of the lines between buttons for the second time
			// => savvy: draw only if last current button was pressed
			if (yOldCurrButtonNeedsRedraw
				&& gptOldCurButton.X >= 0 && gptOldCurButton.Y >= 0)
			{ DrawButton(gptOldCurButton.X, gptOldCurButton.Y); }
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			// if mouse was over a button
			if (gptCurButton.X >= 0 && gptCurButton.Y >= 0)
			{
				OnNumButtonClicked();
			}
			// button was not down
			// begin bitmap for close
			else if (dorlatoUtil.IsPointInRectangle(e.X, e.Y, rectCloseButton))
			{
				if (gnPressedToolButtonID == BUTTON_CLOSE)
				{ OnCloseButtonClicked(); }
			}

			gnPressedToolButtonID = -1;
			gptCurButton.X = -1; gptCurButton.Y = -1;
			gptOldCurButton.X = -1; gptOldCurButton.Y = -1;

			Refresh();
		}

	}



	//-------------------------
	// basic calculator window
	// to be used to the right
	// of the main window in
	// landscape mode
	//-------------------------

	public partial class NumWindowRight : CustomNumWindow
	{

		//===========================
		// Constructor
		//===========================

		public NumWindowRight(ImageList lstImages)
			: base(lstImages)
		{
			// Row-major 9x2 grid: rows 0-2 hold the operators, then the digits, the separator and
			// "Fn".
			BUTTON_ROWS = 9;
			BUTTON_COLS = 2;

			gasButtonText = new string[] { "+", "-", "*", "/", "%", "=",
										   "1", "2", "3", "4", "5", "6",
										   "7", "8", "9", "0",dorlatoUtil.DecimalSeparator,"Fn" };

			// override button size
			gnButtonSpace = 3 * gnHiResFactor;
			// Adds six extra hi-res units to the height.
			int nExtraHeight = 6 * gnHiResFactor;
			// set default size
			Bounds = new Rectangle(Left, Top,
				2 * gnMargin + (BUTTON_COLS - 1) * gnButtonSpace + BUTTON_COLS*gnButtonWidth,
				gnBarHeight + 3 * gnMargin + (BUTTON_ROWS - 1) * gnButtonSpace + BUTTON_ROWS * gnButtonHeight+nExtraHeight);
		}


		//===================================
		// map coordinates
		// within window to button
		//
		//	>0	match
		//  -1	no match
		//===================================
		private Point CoordToButton(int x, int y)
		{
			Point pt = new Point(-1, -1);
			for (int i = 0; i < BUTTON_COLS; i++)
			{
				int nMiX = gnMargin + i * (gnButtonWidth + gnButtonSpace);
				int nMaX = nMiX + gnButtonWidth;
				if (x >= nMiX && x <= nMaX)
				{ 
					pt.X = i; break; }
			}
			for (int i = 0; i < BUTTON_ROWS; i++)
			{
				int nMiY = gnBarHeight + gnMargin + i * (gnButtonHeight + gnButtonSpace);
				int nMaY = nMiY + gnButtonHeight;
				if (y >= nMiY && y <= nMaY)
				{ pt.Y = i; break; }
			}

			if (pt.X < 0 || pt.Y < 0) { pt.X = -1; pt.Y = -1; }

			return pt;
		}


		//===================================
		// draw one of the 18 buttons
		// gets row (0-8) and column (0-1)
		//===================================
		private void DrawButton(int nButtonCol, int nButtonRow)
		{
			Graphics g = CreateGraphics();
			DrawButton(nButtonCol, nButtonRow, g);
			g.Dispose();
		}
		private void DrawButton(int nButtonCol, int nButtonRow, Graphics gfx)
		{
			int nBitmapIndex = 0;
			int nBtnHeight = gnButtonHeight;
			int nBtnWidth = gnButtonWidth;
			int nTextIndex = nButtonRow * BUTTON_COLS + nButtonCol;


			int nPressedMargin = 0;
			int nLeft = gnMargin + nButtonCol * (gnButtonWidth + gnButtonSpace);
			int nTop = gnBarHeight + gnMargin + nButtonRow * (gnButtonHeight + gnButtonSpace);

			bool yCurrButtonIsPressed =
				(nButtonRow == gptCurButton.Y) &&
				(nButtonCol == gptCurButton.X);

			if (yCurrButtonIsPressed)
			{
				nBitmapIndex += 1;
				nPressedMargin = 0 * gnHiResFactor;
			}
			else
			{ nPressedMargin = gnHiResFactor * -1; }

			gfx.DrawImage(lstBitmap[nBitmapIndex], nLeft, nTop);
			// draw texts
			if ((nButtonRow >= 0 && nButtonRow <= 2) || (nButtonCol == 1 && nButtonRow == 8))
			{
				string sText = gasButtonText[nTextIndex];
				if (sText == "Fn") { nTextIndex = 7; }
				else if (sText == "/") { nTextIndex = 2; }
				else if (sText == "*") { nTextIndex = 4; }
				else if (sText == "-") { nTextIndex = 1; }
				else if (sText == "+") { nTextIndex = 0; }
				else if (sText == "%") { nTextIndex = 15; }
				else if (sText == "=") { nTextIndex = 3; }

				gfx.DrawImage(imglstButtonIcon.Images[nTextIndex],
					new Rectangle(
					nLeft + (nBtnWidth - gnButtonIconWidth) / 2 + nPressedMargin,
					nTop + (nBtnHeight - gnButtonIconHeight) / 2 + nPressedMargin,
					gnButtonIconWidth, gnButtonIconHeight), 0, 0,
					gnButtonIconWidth, gnButtonIconHeight,
					GraphicsUnit.Pixel, imgAttributesBlack);
			}
			else
			{
				SizeF size = gfx.MeasureString(gasButtonText[nTextIndex], fntNumber);
				gfx.DrawString(gasButtonText[nTextIndex], fntNumber, brsNumber,
					nLeft + (nBtnWidth - (int)(size.Width)) / 2 + nPressedMargin,
					nTop + (nBtnHeight - (int)(size.Height)) / 2 + nPressedMargin);
			}

		}


		protected override void CreateButtonImage()
		{
			DrawContent(1, new DrawButtonHandler(DrawButton));
		}


		//======================================
		// override some control events
		//======================================
		protected override void OnMouseDown(MouseEventArgs e)
		{
			gnPressedToolButtonID = -1;

			gptCurButton = CoordToButton(e.X, e.Y);
			if (dorlatoUtil.IsPointInRectangle(e.X, e.Y, rectCloseButton))
			{
				gnPressedToolButtonID = BUTTON_CLOSE;
				Graphics g = CreateGraphics();
				g.FillRectangle(brsCaptionBack, rectCloseButton);
				g.DrawImage(imglstButtonIcon.Images[13],
					rectCloseButton, 0, 0,
					gnButtonIconWidth, gnButtonIconHeight,
					GraphicsUnit.Pixel, imgAttributesBlack);
				g.Dispose();
			}
			else if (e.Y > gnBarHeight)
			{
				if (gptCurButton.X >= 0) { DrawButton(gptCurButton.X, gptCurButton.Y); }
			}
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			// Same press tracking as the other layouts.
			if (gptCurButton.X >= 0 && gptOldCurButton.X < 0)
			{
				gptOldCurButton.X = gptCurButton.X;
				gptOldCurButton.Y = gptCurButton.Y;
			}
			Point pt = CoordToButton(e.X, e.Y);
			bool yOldCurrButtonNeedsRedraw = false;

			// mouse move events may jump
			// from to x: ..,0,1,..,1,0,.. y: 0,1,..
			// or y: 1,0 
			// or x: 0,1
			// or vice versa
			// -> pressed current button was 'moved by 1' too far
			// -> repeated drawing needed fix: check
			// if drawing is necessary if
			// point has moved only by 1
			if (gptOldCurButton.X == pt.X && gptOldCurButton.Y == pt.Y)
			{
				yOldCurrButtonNeedsRedraw = gptCurButton.X < 0;
				gptCurButton.X = pt.X; gptCurButton.Y = pt.Y;

			}
			else
			{
				yOldCurrButtonNeedsRedraw = gptCurButton.X >= 0;
				gptCurButton.X = -1; gptCurButton.Y = -1;
			}



			// repeated drawing occured if you 
			// pass one of the lines between buttons for the second time
			// => savvy: draw only if last current button was pressed
			if (yOldCurrButtonNeedsRedraw
				&& gptOldCurButton.X >= 0 && gptOldCurButton.Y >= 0)
			{ DrawButton(gptOldCurButton.X, gptOldCurButton.Y); }
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			// if mouse was over a button
			if (gptCurButton.X >= 0 && gptCurButton.Y >= 0)
			{
				OnNumButtonClicked();
			}
			// button was not down
			// begin bitmap for close
			else if (dorlatoUtil.IsPointInRectangle(e.X, e.Y, rectCloseButton))
			{
				if (gnPressedToolButtonID == BUTTON_CLOSE)
				{ OnCloseButtonClicked(); }
			}

			gnPressedToolButtonID = -1;
			gptCurButton.X = -1; gptCurButton.Y = -1;
			gptOldCurButton.X = -1; gptOldCurButton.Y = -1;

			Refresh();
		}
	}
}
