/*
 * A dialog for the Config settings. It fills its controls from Config and keeps a read-only
 * dorlatoEdit preview, holding a small sample sum, that each control's change handler updates at
 * once. Closing writes the controls back to Config unless Cancel was pressed, and shows a message
 * when the language changes. In portrait mode the preview tab is removed and the preview moves
 * onto the options page.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using dorlato;
using dorlato.Controls;

namespace calcPad
{
	/// <summary>
	/// Dialog-Klasse fuer die Programmoptionen
	/// </summary>
	public class OptionsForm : Form
	{
		/// <summary>
		/// Set only by Cancel. Any other close, including OK, saves the settings.
		/// </summary>
		private bool gyCanceled;
		private dorlatoEdit edtDemo;
		private static string[] gasResToolTips = null;
		/// <summary>
		/// Tooltip handle from CreateToolBarToolTips, released in Dispose.
		/// </summary>
		private IntPtr gptrToolTips = IntPtr.Zero;
		private System.Windows.Forms.ToolBarButton btnOK;
		private System.Windows.Forms.ToolBarButton btnCancel;
		private System.Windows.Forms.CheckBox chkClickSound;
		private System.Windows.Forms.CheckBox chkPercentValues;
		private System.Windows.Forms.Label lblFeed;
		private System.Windows.Forms.ComboBox cboFeed;
		private System.Windows.Forms.Label lblDecimals;
		private System.Windows.Forms.ComboBox cboDecimals;
		private System.Windows.Forms.Label lblLanguage;
		private System.Windows.Forms.ComboBox cboLanguage;
		private System.Windows.Forms.Label lblFontSizeLabel;
		private System.Windows.Forms.ComboBox cboFontSize;
		private System.Windows.Forms.CheckBox chkFontBold;
		private System.Windows.Forms.TabControl tabOptions;
		private System.Windows.Forms.TabPage pagOptions;
		private System.Windows.Forms.TabPage pagPreview;
		private System.Windows.Forms.ToolBar barOptions;


		public OptionsForm()
		{
			// Required for Windows Forms Designer support
			InitializeComponent();

			// Tab-Control entsprechend Display ausfüllen
			tabOptions.Bounds = ClientRectangle;

			// Lokalisieren
			dorlato.dorlatoLocalization.LocalizeObject(this);

			// Hohe Auflösung
			dorlato.dorlatoUtil.ResizeControlsToHiRes(pagOptions.Controls);

			// Demonstrations-Edit erzeugen
			edtDemo = new dorlatoEdit(Config.FontSize, Config.FontBold, Config.Decimals, Config.Feed, Config.PercentValues);
			if(dorlato.dorlatoUtil.ScreenModePortrait)
			{
				// y = 124 scaled keeps the preview below the checkboxes, whose row ends at 100 +
				// 20 = 120.
				edtDemo.Location = new Point(8 * dorlato.dorlatoUtil.HiResFactor, 124 * dorlato.dorlatoUtil.HiResFactor);
				edtDemo.Size = new Size(ClientRectangle.Width - 20 * dorlato.dorlatoUtil.HiResFactor, ClientRectangle.Height - edtDemo.Top - 26 * dorlato.dorlatoUtil.HiResFactor);
			}
			else
			{
				edtDemo.Location = new Point(8 * dorlato.dorlatoUtil.HiResFactor, 8 * dorlato.dorlatoUtil.HiResFactor);
				edtDemo.Size = new Size(pagPreview.ClientRectangle.Width - 20 * dorlato.dorlatoUtil.HiResFactor, pagPreview.ClientRectangle.Height - edtDemo.Top - 8 * dorlato.dorlatoUtil.HiResFactor);
			}
			edtDemo.Border = true;
			edtDemo.ReadOnly = true;
			// A sample addition and percentage, with dividers, recomputed by ReCalcAll, so the
			// settings are shown on a real calculation.
			edtDemo[0].Insert(0, "+ 300");
			edtDemo.LineAdd("-  100");
			edtDemo.LineAdd(edtDemo.GenerateDivider());
			edtDemo.LineAdd("0");
			edtDemo.LineAdd("+ 10%");
			edtDemo.LineAdd(edtDemo.GenerateDivider());
			edtDemo.LineAdd("0");
			edtDemo.ReCalcAll();
			if(dorlato.dorlatoUtil.ScreenModePortrait)
			{
				// Index 1 is pagPreview, because InitializeComponent adds pagOptions first.
				tabOptions.TabPages.RemoveAt(1);
				pagOptions.Controls.Add(edtDemo);
			}
			else
				pagPreview.Controls.Add(edtDemo);

			gyCanceled = false;

			// Toolbar Icons
			barOptions.ImageList = dorlatoUtil.CreateToolBarImageList("regformres");
			gptrToolTips = dorlatoUtil.CreateToolBarToolTips(this, gasResToolTips);
			btnOK.ImageIndex = 0;
			btnCancel.ImageIndex = 1;

			// Aendere Items
			for(int i = 0; i < cboFontSize.Items.Count; i++)
			{
				string sSize = (string)cboFontSize.Items[i];
				if(Convert.ToInt32(sSize) == Config.FontSize)
				{
					cboFontSize.SelectedIndex = i;
					break;
				}
			}

			// A size not in the list, such as 13, falls back to the first entry, 4.
			if(cboFontSize.SelectedIndex < 0)
				cboFontSize.SelectedIndex = 0;

			// The order here must match the switch in OptionsForm_Closing: index 0 means the
			// system setting, stored as "xx".
			cboLanguage.Items.Add(dorlato.dorlatoLocalization.Get("OptionsForm", "SystemSetting"));
			cboLanguage.Items.Add("English");
			cboLanguage.Items.Add("Deutsch");
			cboLanguage.Items.Add("Français");
			
			string sLanguage = Config.LanguageRaw;
			if(sLanguage == "xx")
				cboLanguage.SelectedIndex = 0;
			else
			{
				// Any other code leaves no entry selected, and the switch on closing then keeps
				// the language unchanged.
				sLanguage = Config.Language;
				if(sLanguage == "en")
					cboLanguage.SelectedIndex = 1;
				else if(sLanguage == "de")
					cboLanguage.SelectedIndex = 2;
				else if(sLanguage == "fr")
					cboLanguage.SelectedIndex = 3;
			}
			
			// Feed is stored 1-based over 15 entries, so Feed 3 selects index 2. Decimals 0 to 8
			// equals its own index.
			cboFeed.SelectedIndex = Config.Feed - 1;
			cboDecimals.SelectedIndex = Config.Decimals;
			chkFontBold.Checked = Config.FontBold;
			chkPercentValues.Checked = Config.PercentValues;
			chkClickSound.Checked = Config.ClickSound;
		}

		/// <summary>
		/// The client area above the tool bar, which on the device sat outside the client area.
		/// </summary>
		private new Rectangle ClientRectangle
		{
			// The tool bar's height is removed from the base client height.
			get { return new Rectangle(0, 0, base.ClientRectangle.Width, base.ClientRectangle.Height - barOptions.Height); }
		}

		protected override void Dispose( bool disposing )
		{
			// The tooltip handle is released before the form itself is disposed.
			dorlatoUtil.DestroyToolBarToolTips(ref gptrToolTips);
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.barOptions = new System.Windows.Forms.ToolBar();
			this.btnOK = new System.Windows.Forms.ToolBarButton();
			this.btnCancel = new System.Windows.Forms.ToolBarButton();
			this.tabOptions = new System.Windows.Forms.TabControl();
			this.pagOptions = new System.Windows.Forms.TabPage();
			this.chkClickSound = new System.Windows.Forms.CheckBox();
			this.chkPercentValues = new System.Windows.Forms.CheckBox();
			this.lblFeed = new System.Windows.Forms.Label();
			this.cboFeed = new System.Windows.Forms.ComboBox();
			this.lblDecimals = new System.Windows.Forms.Label();
			this.cboDecimals = new System.Windows.Forms.ComboBox();
			this.lblLanguage = new System.Windows.Forms.Label();
			this.cboLanguage = new System.Windows.Forms.ComboBox();
			this.lblFontSizeLabel = new System.Windows.Forms.Label();
			this.cboFontSize = new System.Windows.Forms.ComboBox();
			this.chkFontBold = new System.Windows.Forms.CheckBox();
			this.pagPreview = new System.Windows.Forms.TabPage();
			this.barOptions.Buttons.Add(this.btnOK);
			this.barOptions.Buttons.Add(this.btnCancel);
			this.barOptions.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.barOptions_ButtonClick);
			this.barOptions.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.tabOptions.Controls.Add(this.pagOptions);
			this.tabOptions.Controls.Add(this.pagPreview);
			this.tabOptions.SelectedIndex = 0;
			this.tabOptions.Size = new System.Drawing.Size(240, 272);
			this.pagOptions.Controls.Add(this.chkClickSound);
			this.pagOptions.Controls.Add(this.chkPercentValues);
			this.pagOptions.Controls.Add(this.lblFeed);
			this.pagOptions.Controls.Add(this.cboFeed);
			this.pagOptions.Controls.Add(this.lblDecimals);
			this.pagOptions.Controls.Add(this.cboDecimals);
			this.pagOptions.Controls.Add(this.lblLanguage);
			this.pagOptions.Controls.Add(this.cboLanguage);
			this.pagOptions.Controls.Add(this.lblFontSizeLabel);
			this.pagOptions.Controls.Add(this.cboFontSize);
			this.pagOptions.Controls.Add(this.chkFontBold);
			this.pagOptions.Location = new System.Drawing.Point(4, 4);
			this.pagOptions.Size = new System.Drawing.Size(232, 246);
			this.pagOptions.Text = "Options";
			this.chkClickSound.Location = new System.Drawing.Point(8, 100);
			this.chkClickSound.Size = new System.Drawing.Size(96, 20);
			this.chkClickSound.Text = "Click sound";
			this.chkPercentValues.Location = new System.Drawing.Point(114, 100);
			this.chkPercentValues.Size = new System.Drawing.Size(112, 20);
			this.chkPercentValues.Text = "Percent values";
			this.chkPercentValues.CheckStateChanged += new System.EventHandler(this.chkPercentValues_CheckStateChanged);
			this.lblFeed.Location = new System.Drawing.Point(112, 30);
			this.lblFeed.Size = new System.Drawing.Size(120, 16);
			this.lblFeed.Text = "Feed (left) ";
			this.cboFeed.Items.Add("1");
			this.cboFeed.Items.Add("2");
			this.cboFeed.Items.Add("3");
			this.cboFeed.Items.Add("4");
			this.cboFeed.Items.Add("5");
			this.cboFeed.Items.Add("6");
			this.cboFeed.Items.Add("7");
			this.cboFeed.Items.Add("8");
			this.cboFeed.Items.Add("9");
			this.cboFeed.Items.Add("10");
			this.cboFeed.Items.Add("11");
			this.cboFeed.Items.Add("12");
			this.cboFeed.Items.Add("13");
			this.cboFeed.Items.Add("14");
			this.cboFeed.Items.Add("15");
			this.cboFeed.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboFeed.Location = new System.Drawing.Point(8, 28);
			this.cboFeed.Size = new System.Drawing.Size(100, 21);
			this.cboFeed.SelectedIndexChanged += new System.EventHandler(this.cboFeed_SelectedIndexChanged);
			this.lblDecimals.Location = new System.Drawing.Point(112, 54);
			this.lblDecimals.Size = new System.Drawing.Size(120, 16);
			this.lblDecimals.Text = "Decimal places";
			this.cboDecimals.Items.Add("0");
			this.cboDecimals.Items.Add("1");
			this.cboDecimals.Items.Add("2");
			this.cboDecimals.Items.Add("3");
			this.cboDecimals.Items.Add("4");
			this.cboDecimals.Items.Add("5");
			this.cboDecimals.Items.Add("6");
			this.cboDecimals.Items.Add("7");
			this.cboDecimals.Items.Add("8");
			this.cboDecimals.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboDecimals.Location = new System.Drawing.Point(8, 52);
			this.cboDecimals.Size = new System.Drawing.Size(100, 21);
			this.cboDecimals.SelectedIndexChanged += new System.EventHandler(this.cboDecimals_SelectedIndexChanged);
			this.lblLanguage.Location = new System.Drawing.Point(112, 6);
			this.lblLanguage.Size = new System.Drawing.Size(120, 16);
			this.lblLanguage.Text = "Language";
			this.cboLanguage.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboLanguage.Location = new System.Drawing.Point(8, 4);
			this.cboLanguage.Size = new System.Drawing.Size(100, 21);
			this.lblFontSizeLabel.Location = new System.Drawing.Point(112, 78);
			this.lblFontSizeLabel.Size = new System.Drawing.Size(64, 16);
			this.lblFontSizeLabel.Text = "Schrift";
			this.cboFontSize.Items.Add("4");
			this.cboFontSize.Items.Add("5");
			this.cboFontSize.Items.Add("6");
			this.cboFontSize.Items.Add("7");
			this.cboFontSize.Items.Add("8");
			this.cboFontSize.Items.Add("9");
			this.cboFontSize.Items.Add("10");
			this.cboFontSize.Items.Add("11");
			this.cboFontSize.Items.Add("12");
			this.cboFontSize.Items.Add("14");
			this.cboFontSize.Items.Add("16");
			this.cboFontSize.Items.Add("18");
			this.cboFontSize.Items.Add("20");
			this.cboFontSize.Items.Add("22");
			this.cboFontSize.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboFontSize.Location = new System.Drawing.Point(8, 76);
			this.cboFontSize.Size = new System.Drawing.Size(100, 21);
			this.cboFontSize.SelectedIndexChanged += new System.EventHandler(this.cboFontSize_SelectedIndexChanged);
			this.chkFontBold.Location = new System.Drawing.Point(176, 76);
			this.chkFontBold.Size = new System.Drawing.Size(48, 20);
			this.chkFontBold.Text = "Bold";
			this.chkFontBold.CheckStateChanged += new System.EventHandler(this.chkFontBold_CheckStateChanged);
			this.pagPreview.Location = new System.Drawing.Point(4, 4);
			this.pagPreview.Size = new System.Drawing.Size(232, 246);
			this.pagPreview.Text = "Preview";
			// the device's screen, with the tool bar below the tab control
			this.ClientSize = new System.Drawing.Size(240, 272 + this.barOptions.Height);
			this.Controls.Add(this.tabOptions);
			this.Controls.Add(this.barOptions);
			this.Text = "OptionsForm";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.OptionsForm_Closing);
		}

		#region dialog functions
		/// <summary>
		/// Schriftgroesse als Integer zurueckgeben
		/// </summary>
		/// <returns>Schriftgroesse als Integer</returns>
		private int GetFontSize()
		{
			// With nothing selected, the stored size is kept.
			if(cboFontSize.SelectedIndex >= 0)
				return Convert.ToInt32((string)cboFontSize.Items[cboFontSize.SelectedIndex]);
			else
				return Config.FontSize;
		}

		/// <summary>
		/// FontStyle Flags als FontStyle Objekt zurueckgeben
		/// </summary>
		/// <returns>Schriftstyle als FontStyle Objekt</returns>
		private FontStyle GetFontStyle()
		{
			if(chkFontBold.Checked)
				return FontStyle.Bold;
			else
				return FontStyle.Regular;
		}

		/// <summary>
		/// ComboBox Font Size changed
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void cboFontSize_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Passes both the size and the bold flag, so a change to either reapplies the whole
			// font.
			edtDemo.SetFontStyle(GetFontSize(), chkFontBold.Checked);
		}

		/// <summary>
		/// ComboBox Dezimalstellen changed
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void cboDecimals_SelectedIndexChanged(object sender, EventArgs e)
		{
			// The list holds 0 to 8 in order, so the index is the decimal count.
			edtDemo.Decimals = cboDecimals.SelectedIndex;
			edtDemo.ReCalcAll();
			edtDemo.Invalidate();
		}

		/// <summary>
		/// ComboBox Feed changed
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void cboFeed_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Converts the 0-based index back to the 1-based feed, so index 0 gives 1.
			edtDemo.Feed = cboFeed.SelectedIndex + 1;
			edtDemo.ReCalcAll();
			edtDemo.Invalidate();
		}

		/// <summary>
		/// CheckBox Show Percent Values Changed
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void chkPercentValues_CheckStateChanged(object sender, EventArgs e)
		{
			edtDemo.ShowPercentValues = chkPercentValues.Checked;
			edtDemo.ReCalcAll();
			edtDemo.Invalidate();
		}

		/// <summary>
		/// CheckBox Font Bold changed
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void chkFontBold_CheckStateChanged(object sender, EventArgs e)
		{
			edtDemo.SetFontStyle(GetFontSize(), chkFontBold.Checked);
		}

		/// <summary>
		/// Fenster closing
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OptionsForm_Closing(object sender, CancelEventArgs e)
		{
			// Both OK and any close not started by Cancel arrive here with gyCanceled false.
			if(!gyCanceled)
			{
				Config.FontSize = GetFontSize();
				Config.FontBold = chkFontBold.Checked;
				Config.PercentValues = chkPercentValues.Checked;
				Config.Feed = cboFeed.SelectedIndex + 1;
				Config.Decimals = cboDecimals.SelectedIndex;
				Config.ClickSound = chkClickSound.Checked;
				
				// The old value is kept so that a language change can be detected after the switch
				// below.
				string sLanguage = Config.Language;
				switch(cboLanguage.SelectedIndex)
				{
					case 0:
						Config.Language = "xx";
						break;
					case 1:
						Config.Language = "en";
						break;
					case 2:
						Config.Language = "de";
						break;
					case 3:
						Config.Language = "fr";
						break;
				}
				
				// A changed language produces a notice instead of being applied to the open
				// windows.
				if(sLanguage != Config.Language)
				{
					dorlato.dorlatoUtil.MsgBox(dorlato.dorlatoLocalization.Get("OptionsForm", "LanguageMsg"), MessageBoxButtons.OK, MessageBoxIcon.Information);
				}
			}
		}

		/// <summary>
		/// Toolbar Button Click
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void barOptions_ButtonClick(object sender, ToolBarButtonClickEventArgs e)
		{
			if (e.Button == btnOK)
	   		{
				Close();
	   		}
				else if (e.Button == btnCancel)
	   		{
				// The flag is set before Close so that OptionsForm_Closing skips saving.
				gyCanceled = true;
				Close();
	   		}
		}
		#endregion
	}
}
