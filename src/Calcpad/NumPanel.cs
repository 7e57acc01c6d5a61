/*
 * Shows eleven buttons in one row (1 to 9, then 0, then the decimal separator) and passes the text
 * of the clicked one to subscribers of NumButtonClick. The constructor creates and scales the
 * buttons, OnResize shares the panel width among them, and each click goes through one stored
 * delegate.
 */
using System;

using System.Windows.Forms;
using System.Drawing.Imaging;
using dorlato;


namespace calcPad
{
	//----------------
	// Panel with buttons usually 
	// below the main calculator window
	//----------------
	public class NumPanel : System.Windows.Forms.Panel
	{

		//===================
		// private fields
		//===================

		private NumButtonClickEventHandler myNumButtonClickedHandler;

		// the 11 buttons 
		// of the numeric keyboard
		// with 0-9 and decimal comma /point
		private Button[] gxButton;

		//=================
		// Events
		//=================

		public event NumButtonClickEventHandler NumButtonClick
		{
			// Subscribers are kept in the private delegate that OnNumButtonClick invokes.
			add { myNumButtonClickedHandler += value; }
			remove { myNumButtonClickedHandler -= value;}		
		}


		//==================
		// ctor
		//==================

		public NumPanel()
		{
			int nHiResFactor = dorlatoUtil.HiResFactor;

			gxButton = new Button[11];

			for (int i = 0; i < gxButton.Length; i++)
			{
				gxButton[i] = new Button();
				if (i < 9) { gxButton[i].Text = (i + 1).ToString(); }
				else if (i == 9) { gxButton[i].Text = "0"; }
				else { gxButton[i].Text = dorlatoUtil.DecimalSeparator; }
				// Each button starts nHiResFactor pixels above the panel, and the panel height set
				// below is two factors shorter, so a strip of the button's top and bottom edges
				// falls outside the panel.
				gxButton[i].Top = -1 * nHiResFactor;
				gxButton[i].Height *= nHiResFactor;
				gxButton[i].Click += new EventHandler(OnNumButtonClick);
				
				Controls.Add(gxButton[i]);
			}
			base.Height = gxButton[0].Height - 2 * nHiResFactor;

		}




		//=======================
		// Arrange Buttons if
		// user moves or 
		// resizes window
		//=======================

		protected override void OnResize(EventArgs e)
		{
			// resize
			base.OnResize(e);

			int nRestWidth;
			int nButtonWidth;
			int nLeft, nWidth;
			int nTop, nHeight;

			// Leftover pixels go one each to the first buttons: width 115 gives 10 per button with
			// 5 over, so buttons 0 to 4 get 11.
			nButtonWidth = ClientRectangle.Width / gxButton.Length;
			nRestWidth = ClientRectangle.Width - nButtonWidth * gxButton.Length;
			if (nRestWidth > 0)
			{
				gxButton[0].Width = nButtonWidth + 1;
				nRestWidth--;
			}
			else
			{
				gxButton[0].Width = nButtonWidth;
			}
			nTop = gxButton[0].Top;
			nHeight = gxButton[0].Height;
			for (int i = 1; i < gxButton.Length; i++)
			{
				if (nRestWidth > 0)
				{
					nWidth = nButtonWidth + 1;
					nRestWidth--;
				}
				else
				{
					nWidth = nButtonWidth;
				}
				// Each button starts where the previous one ends, so the row has no gaps and fills
				// the width exactly.
				nLeft = gxButton[i - 1].Left + gxButton[i - 1].Width;
				gxButton[i].SetBounds(nLeft, nTop, nWidth, nHeight);
				
			}
		}



		//================================ 
		// Button click event
		// bubble up for decision
		// which button was activated
		//================================

		private void OnNumButtonClick(object sender, System.EventArgs e)
		{
			if (sender is Button)
			{
				Button xBtn = (Button)sender;
				myNumButtonClickedHandler(this, new NumButtonClickEventArgs(xBtn.Text));
			}
		}

	}




}
