/*
 * Collects a 32-character registration code in eight four-character boxes, checks it against a
 * required value, and hands a license object back to the caller. GetLicense sets the shared state
 * (required value, trial and cancel flags), fills the labels, shows the form modally and returns
 * gxLicense once it closes. OK and the Closing handler both run CheckRegCode, which marks the
 * license valid only when its PLZ matches. Cancel and the trial button set gyCanceled so that
 * Closing lets the form close without a check.
 */
using System;
using System.IO;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace dorlato
{
	/// <summary>
	/// Summary for dorlatoRegForm.
	/// </summary>
	public class dorlatoRegForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Handle from CreateToolBarToolTips; Dispose passes it by reference to
		/// DestroyToolBarToolTips.
		/// </summary>
		private IntPtr gptrToolTips = IntPtr.Zero;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.TextBox txtRegCode1;
		private System.Windows.Forms.TextBox txtRegCode2;
		private System.Windows.Forms.TextBox txtRegCode3;
		private System.Windows.Forms.TextBox txtRegCode4;
		private System.Windows.Forms.Label lblRegCodeDivider1;
		private System.Windows.Forms.Label lblRegCodeDivider2;
		private System.Windows.Forms.Label lblRegCodeDivider3;
		private System.Windows.Forms.TextBox txtRegCode8;
		private System.Windows.Forms.TextBox txtRegCode7;
		private System.Windows.Forms.TextBox txtRegCode6;
		private System.Windows.Forms.TextBox txtRegCode5;
		private System.Windows.Forms.Label lblRegCodeDivider6;
		private System.Windows.Forms.Label lblRegCodeDivider5;
		private System.Windows.Forms.Label lblTitle;
		private System.Windows.Forms.Label lblBottomText;
		private System.Windows.Forms.ToolBarButton btnOK;
		private System.Windows.Forms.ToolBarButton btnCancel;
		private System.Windows.Forms.ToolBarButton btnClear;
		private System.Windows.Forms.ToolBar barRegForm;
		private System.Windows.Forms.Button btnTrialVersion;
		private System.Windows.Forms.Label lblRegCodeDivider4;
		private static string[] gasResToolTips = null;
		
		// array to hold references to the text boxes
		private TextBox[] txtRegCode = new TextBox[8]; 

		/// <summary>
		/// Result returned by GetLicense; replaced by CheckRegCode and by the trial button.
		/// </summary>
		private dorlatoLicense gxLicense = null;
		/// <summary>
		/// Value the decrypted license's PLZ must equal for the code to count as valid.
		/// </summary>
		private string gsPLZ = "";
		private bool gyTrial = false;
		/// <summary>
		/// When true, the Closing handler skips validation and lets the form close.
		/// </summary>
		private bool gyCanceled = false;
		private bool gyTerminateAppOnCancel = false;
		
		public dorlatoRegForm()
		{
			
			InitializeComponent();
			dorlatoLocalization.LocalizeObject(this);
			dorlatoUtil.ResizeFormToHiRes(this);
			
			barRegForm.ImageList = dorlatoUtil.CreateToolBarImageList("regformres");
			gptrToolTips = dorlatoUtil.CreateToolBarToolTips(this, gasResToolTips);

			// Buttons take images 0, 1 and 2 of the list built from "regformres", in that order.
			btnOK.ImageIndex = 0;
			btnCancel.ImageIndex = 1;
			btnClear.ImageIndex = 2;
			
			// init array of textboxes
			txtRegCode[0] = txtRegCode1;
			// Array order is the on-screen order: boxes 1 to 4 form the top row and 5 to 8 the
			// bottom row. The focus handlers step through this order.
			txtRegCode[1] = txtRegCode2;
			txtRegCode[2] = txtRegCode3;
			txtRegCode[3] = txtRegCode4;
			txtRegCode[4] = txtRegCode5;
			txtRegCode[5] = txtRegCode6;
			txtRegCode[6] = txtRegCode7;
			txtRegCode[7] = txtRegCode8;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// unregister tooltips
			dorlatoUtil.DestroyToolBarToolTips(ref gptrToolTips);
			
			// Tooltips are released before the base form disposes its controls.
			base.Dispose( disposing );
		}
		
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.panel1 = new System.Windows.Forms.Panel();
			this.lblRegCodeDivider6 = new System.Windows.Forms.Label();
			this.lblRegCodeDivider5 = new System.Windows.Forms.Label();
			this.lblRegCodeDivider4 = new System.Windows.Forms.Label();
			this.txtRegCode8 = new System.Windows.Forms.TextBox();
			this.txtRegCode7 = new System.Windows.Forms.TextBox();
			this.txtRegCode6 = new System.Windows.Forms.TextBox();
			this.txtRegCode5 = new System.Windows.Forms.TextBox();
			this.lblRegCodeDivider3 = new System.Windows.Forms.Label();
			this.lblRegCodeDivider2 = new System.Windows.Forms.Label();
			this.lblRegCodeDivider1 = new System.Windows.Forms.Label();
			this.txtRegCode4 = new System.Windows.Forms.TextBox();
			this.txtRegCode3 = new System.Windows.Forms.TextBox();
			this.txtRegCode2 = new System.Windows.Forms.TextBox();
			this.txtRegCode1 = new System.Windows.Forms.TextBox();
			this.lblTitle = new System.Windows.Forms.Label();
			this.lblBottomText = new System.Windows.Forms.Label();
			this.barRegForm = new System.Windows.Forms.ToolBar();
			this.btnOK = new System.Windows.Forms.ToolBarButton();
			this.btnCancel = new System.Windows.Forms.ToolBarButton();
			this.btnClear = new System.Windows.Forms.ToolBarButton();
			this.btnTrialVersion = new System.Windows.Forms.Button();

			// 
			// panel1
			// 
			this.panel1.Controls.Add(this.lblRegCodeDivider6);
			this.panel1.Controls.Add(this.lblRegCodeDivider5);
			this.panel1.Controls.Add(this.lblRegCodeDivider4);
			this.panel1.Controls.Add(this.txtRegCode8);
			this.panel1.Controls.Add(this.txtRegCode7);
			this.panel1.Controls.Add(this.txtRegCode6);
			this.panel1.Controls.Add(this.txtRegCode5);
			this.panel1.Controls.Add(this.lblRegCodeDivider3);
			this.panel1.Controls.Add(this.lblRegCodeDivider2);
			this.panel1.Controls.Add(this.lblRegCodeDivider1);
			this.panel1.Controls.Add(this.txtRegCode4);
			this.panel1.Controls.Add(this.txtRegCode3);
			this.panel1.Controls.Add(this.txtRegCode2);
			this.panel1.Controls.Add(this.txtRegCode1);
			this.panel1.Location = new System.Drawing.Point(16, 40);
			this.panel1.Size = new System.Drawing.Size(184, 56);
			// 
			// lblRegCodeDivider6
			// 
			this.lblRegCodeDivider6.Location = new System.Drawing.Point(134, 34);
			this.lblRegCodeDivider6.Size = new System.Drawing.Size(8, 16);
			this.lblRegCodeDivider6.Text = "-";
			// 
			// lblRegCodeDivider5
			// 
			this.lblRegCodeDivider5.Location = new System.Drawing.Point(86, 34);
			this.lblRegCodeDivider5.Size = new System.Drawing.Size(8, 16);
			this.lblRegCodeDivider5.Text = "-";
			// 
			// lblRegCodeDivider4
			// 
			this.lblRegCodeDivider4.Location = new System.Drawing.Point(38, 34);
			this.lblRegCodeDivider4.Size = new System.Drawing.Size(8, 16);
			this.lblRegCodeDivider4.Text = "-";
			// 
			// txtRegCode8
			// 
			this.txtRegCode8.Location = new System.Drawing.Point(144, 32);
			this.txtRegCode8.MaxLength = 4;
			this.txtRegCode8.Size = new System.Drawing.Size(36, 20);
			this.txtRegCode8.Text = "";
			this.txtRegCode8.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtRegCode_KeyDown);
			this.txtRegCode8.TextChanged += new System.EventHandler(this.txtRegCode_TextChanged);
			//
			// txtRegCode7
			//
			this.txtRegCode7.Location = new System.Drawing.Point(96, 32);
			this.txtRegCode7.MaxLength = 4;
			this.txtRegCode7.Size = new System.Drawing.Size(36, 20);
			this.txtRegCode7.Text = "";
			this.txtRegCode7.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtRegCode_KeyDown);
			this.txtRegCode7.TextChanged += new System.EventHandler(this.txtRegCode_TextChanged);
			// 
			// txtRegCode6
			// 
			this.txtRegCode6.Location = new System.Drawing.Point(48, 32);
			this.txtRegCode6.MaxLength = 4;
			this.txtRegCode6.Size = new System.Drawing.Size(36, 20);
			this.txtRegCode6.Text = "";
			this.txtRegCode6.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtRegCode_KeyDown);
			this.txtRegCode6.TextChanged += new System.EventHandler(this.txtRegCode_TextChanged);
			// 
			// txtRegCode5
			// 
			this.txtRegCode5.Location = new System.Drawing.Point(0, 32);
			this.txtRegCode5.MaxLength = 4;
			this.txtRegCode5.Size = new System.Drawing.Size(36, 20);
			this.txtRegCode5.Text = "";
			this.txtRegCode5.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtRegCode_KeyDown);
			this.txtRegCode5.TextChanged += new System.EventHandler(this.txtRegCode_TextChanged);
			// 
			// lblRegCodeDivider3
			// 
			this.lblRegCodeDivider3.Location = new System.Drawing.Point(134, 2);
			this.lblRegCodeDivider3.Size = new System.Drawing.Size(8, 16);
			this.lblRegCodeDivider3.Text = "-";
			// 
			// lblRegCodeDivider2
			// 
			this.lblRegCodeDivider2.Location = new System.Drawing.Point(86, 2);
			this.lblRegCodeDivider2.Size = new System.Drawing.Size(8, 16);
			this.lblRegCodeDivider2.Text = "-";
			// 
			// lblRegCodeDivider1
			// 
			this.lblRegCodeDivider1.Location = new System.Drawing.Point(38, 2);
			this.lblRegCodeDivider1.Size = new System.Drawing.Size(8, 16);
			this.lblRegCodeDivider1.Text = "-";
			// 
			// txtRegCode4
			// 
			this.txtRegCode4.Location = new System.Drawing.Point(144, 0);
			this.txtRegCode4.MaxLength = 4;
			this.txtRegCode4.Size = new System.Drawing.Size(36, 20);
			this.txtRegCode4.Text = "";
			this.txtRegCode4.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtRegCode_KeyDown);
			this.txtRegCode4.TextChanged += new System.EventHandler(this.txtRegCode_TextChanged);
			// 
			// txtRegCode3
			// 
			this.txtRegCode3.Location = new System.Drawing.Point(96, 0);
			this.txtRegCode3.MaxLength = 4;
			this.txtRegCode3.Size = new System.Drawing.Size(36, 20);
			this.txtRegCode3.Text = "";
			this.txtRegCode3.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtRegCode_KeyDown);
			this.txtRegCode3.TextChanged += new System.EventHandler(this.txtRegCode_TextChanged);
			// 
			// txtRegCode2
			// 
			this.txtRegCode2.Location = new System.Drawing.Point(48, 0);
			this.txtRegCode2.MaxLength = 4;
			this.txtRegCode2.Size = new System.Drawing.Size(36, 20);
			this.txtRegCode2.Text = "";
			this.txtRegCode2.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtRegCode_KeyDown);
			this.txtRegCode2.TextChanged += new System.EventHandler(this.txtRegCode_TextChanged);
			// 
			// txtRegCode1
			// 
			this.txtRegCode1.MaxLength = 4;
			this.txtRegCode1.Size = new System.Drawing.Size(36, 20);
			this.txtRegCode1.Text = "";
			this.txtRegCode1.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtRegCode_KeyDown);
			this.txtRegCode1.TextChanged += new System.EventHandler(this.txtRegCode_TextChanged);
			//
			// lblTitle
			//
			this.lblTitle.Location = new System.Drawing.Point(16, 8);
			this.lblTitle.Size = new System.Drawing.Size(216, 32);
			this.lblTitle.Text = "Text Text Text";
			//
			// lblBottomText
			//
			this.lblBottomText.Location = new System.Drawing.Point(16, 100);
			this.lblBottomText.Size = new System.Drawing.Size(216, 32);
			this.lblBottomText.Text = "Text Text Text";
			//
			// barRegForm
			//
			this.barRegForm.Buttons.Add(this.btnOK);
			this.barRegForm.Buttons.Add(this.btnCancel);
			this.barRegForm.Buttons.Add(this.btnClear);
			this.barRegForm.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.barRegForm_ButtonClick);
			this.barRegForm.Dock = System.Windows.Forms.DockStyle.Bottom;
			//
			// btnTrialVersion
			//
			this.btnTrialVersion.Location = new System.Drawing.Point(16, 136);
			this.btnTrialVersion.Size = new System.Drawing.Size(100, 24);
			this.btnTrialVersion.Text = "Trial Version";
			this.btnTrialVersion.Click += new System.EventHandler(this.btnTrialVersion_Click);
			//
			// dorlatoRegForm
			//
			this.Controls.Add(this.btnTrialVersion);
			this.Controls.Add(this.lblBottomText);
			this.Controls.Add(this.lblTitle);
			this.Controls.Add(this.panel1);
			this.Controls.Add(this.barRegForm);
			this.Text = "dorlatoRegForm";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.dorlatoRegForm_Closing);
			this.GotFocus += new System.EventHandler(this.dorlatoRegForm_GotFocus);
		}
		#endregion

		private void txtRegCode_TextChanged(object sender, System.EventArgs e)
		{
			if (sender is TextBox)
			{
				TextBox xCurrentBox = (TextBox)sender;
				// A box holding four characters (its MaxLength) passes focus to the next box in
				// the array. The loop stops at Length-1, so filling box 8 leaves the focus in box
				// 8.
				if (xCurrentBox.Text.Length == 4)
				{
					for (int i=0; i<txtRegCode.Length-1; i++)
					{
						if ( txtRegCode[i] == xCurrentBox )
						{
							txtRegCode[i+1].Focus();
							break;
						}
					}
				}
			}
		}

		private void txtRegCode_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			// KeyValue 8 = BACK	
			if (e.KeyCode == Keys.Back && sender is TextBox)
			{
				TextBox xCurrentBox = (TextBox)sender;
				// Backspace in an empty box moves focus to the previous box. The loop starts at 1,
				// so box 1 has no predecessor.
				if (xCurrentBox.Text.Length == 0)
				{
					for (int i = 1; i<txtRegCode.Length; i++)
					{
						if ( txtRegCode[i] == xCurrentBox )
						{
							txtRegCode[i-1].Focus();
							break;
						}
					}
				}
			}
		}



		private string MergeRegCode()
		{
			// Capacity 32 fits eight full boxes. Partly filled boxes give a shorter string.
			System.Text.StringBuilder xSb = new System.Text.StringBuilder(32);
			for (int i = 0; i < txtRegCode.Length; i++)
			{
				xSb.Append(txtRegCode[i].Text);
			}
			return xSb.ToString();
		}

		private bool CheckRegCode()
		{
			string sRegCode = MergeRegCode();

			// Only a full 32-character code is passed to DecryptLicense. A shorter code yields a
			// fresh license, and the same PLZ comparison still decides validity.
			if (sRegCode.Length == 32)
			{
				Twofish xTwofish = new Twofish(true);
				gxLicense = xTwofish.DecryptLicense(sRegCode);
			}
			else
			{
				gxLicense = new dorlatoLicense();
			}

			gxLicense.Valid = (gxLicense.PLZ == gsPLZ);

			if (gxLicense.Valid == false)
			{
				// invalid license found
				dorlatoUtil.MsgBoxErr(dorlatoRegForm.GetRegText("RegCodeInvalid"));

				// Returning false keeps the form open, both from OK and from Closing.
				return false;
			}

			return true; // continue close
		}
		
		private void barRegForm_ButtonClick(object sender, System.Windows.Forms.ToolBarButtonClickEventArgs e)
		{
			if (e.Button == btnOK)
			{
				// Close raises Closing, which sees Valid already true and does not check again.
				if (CheckRegCode()) Close(); 
			}
			else if (e.Button == btnCancel)
			{
				// Setting gyCanceled lets Closing allow the close without a check. The returned
				// license carries Canceled.
				gxLicense.Canceled = true;
				gyCanceled = true;
				Close(); 
			}
			else if (e.Button == btnClear)
			{
				// delete all fields
				for (int i = 0; i < txtRegCode.Length; i++)
				{
					txtRegCode[i].Text = "";
				}

				txtRegCode[0].Focus();
			}
		}

		private string GetShopText(string sLangCode)
		{
			string sText = ""; // not available
			
			// Reads the file named after the application with a ".shp" extension and takes the
			// text between <lang> and </lang>, falling back to <en>. For example, "de" looks for
			// <de>...</de>. The result is empty if the file is missing or unreadable, or if
			// neither tag is found.
			string sFilename = dorlatoUtil.ApplicationDirectory + dorlatoUtil.ApplicationName + ".shp";
			// file exists?
			if (File.Exists(sFilename))
			{
				string sFile = "";
				if (dorlatoUtil.ReadTextFile(sFilename, ref sFile))
				{
					sText = dorlatoUtil.ExtractPattern(sFile, "<" + sLangCode + ">" , "</" + sLangCode + ">", false);
					if (sText.Length == 0) sText = dorlatoUtil.ExtractPattern(sFile, "<en>" , "</en>", false);
				}
			}

			return sText;
		}

		public dorlatoLicense GetLicense(string sRequiredPLZ, string sTitleText, string sBottomText, string sLangCode,
			bool yShowTrialButton, bool yTrialStillValid, bool yTerminateAppOnCancel)
		{
			// A fresh license and a reset gyCanceled keep an earlier call's result from carrying
			// into this one.
			gxLicense = new dorlatoLicense();

			gsPLZ = sRequiredPLZ;
			gyCanceled = false;
			gyTrial = yTrialStillValid;
			gyTerminateAppOnCancel = yTerminateAppOnCancel;

			lblTitle.Text = sTitleText;

			// can a custom shop text be found? (*.shp)
			string sCustomText = GetShopText(sLangCode);

			if (sCustomText.Length > 0)
				lblBottomText.Text = sCustomText;
			else 
				lblBottomText.Text = sBottomText;

			btnTrialVersion.Visible = yShowTrialButton;

			// Blocks until the form closes. The returned object is whichever one was last assigned
			// to gxLicense.
			ShowDialog();

			return gxLicense;
		}

		private void dorlatoRegForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// user hit cancel
			if (gyCanceled == true) return;

			// Runs for any close that is not a cancel or trial, including closing the window
			// directly. e.Cancel keeps the form open while the code is invalid.
			if (gxLicense == null || (gxLicense != null && gxLicense.Valid == false))
			{
				// only perform a check if reg code not cancelled!
				e.Cancel = !CheckRegCode(); 
			}
		}

		private void dorlatoRegForm_GotFocus(object sender, System.EventArgs e)
		{
			// Initial focus
			txtRegCode[0].Focus();
		}

		private void btnTrialVersion_Click(object sender, System.EventArgs e)
		{
			// A trial is offered only if the caller said it is still valid. gyCanceled stops
			// Closing from validating, and the new license carries Trial.
			if (gyTrial == true)
			{
				gyCanceled = true;
				gxLicense = new dorlatoLicense();
				gxLicense.Trial = true;
				Close(); 
			}
			else
			{
				// illegal to use as trial variant
				dorlatoUtil.MsgBoxErr(GetRegText("RegTrialExpired"));
			}
		}

		public static string GetRegText(string key)
		{
			// Looks the key up in the "dorlatoRegForm" section of the localization data.
			return dorlatoLocalization.Get("dorlatoRegForm", key);
		}
	}

	#region dorlatoEmul
	public sealed class Registry 
	{
		/// <summary>
		/// Static readonly root keys are created once when the class is first used and shared by
		/// all callers.
		/// </summary>
		public static readonly RegistryKey LocalMachine = new RegistryKey((UInt32)RegBaseKeys.HKEY_LOCAL_MACHINE, "HKEY_LOCAL_MACHINE", true, true);
		public static readonly RegistryKey CurrentUser = new RegistryKey((UInt32)RegBaseKeys.HKEY_CURRENT_USER, "HKEY_CURRENT_USER", true, true);
		public static readonly RegistryKey ClassesRoot = new RegistryKey((UInt32)RegBaseKeys.HKEY_CLASSES_ROOT, "HKEY_CLASSES_ROOT", true, true);
		public static readonly RegistryKey Users = new RegistryKey((UInt32)RegBaseKeys.HKEY_USERS, "HKEY_USERS", true, true);
	}
	#endregion
}
