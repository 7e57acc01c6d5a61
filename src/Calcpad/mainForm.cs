/*
 * Implements a tape calculator main window: a tool bar, a calculation edit control and an optional
 * numeric pad docked right, docked bottom or floating. Tool bar buttons and pad clicks feed
 * characters or keys into the editor's queues. Menu handlers cover clipboard commands, file
 * new/open/save and options. The pad layout is stored in Config and rebuilt by ShowActiveNumPad
 * whenever the form resizes or the pad menu changes. Each activation may run a once-a-day
 * registration check that can close the form.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.WindowsCE.Forms;

using dorlato;
using dorlato.Controls;

namespace calcPad
{
	/// <summary>
	/// Event data holding a single string, empty when built with the parameterless constructor.
	/// </summary>
	public class NumButtonClickEventArgs : EventArgs
	{
		private string gsNumClickString;

		public NumButtonClickEventArgs () { gsNumClickString = ""; }

		public NumButtonClickEventArgs (string sNumClickString) { gsNumClickString = sNumClickString; }

		public string NumClickString { get { return gsNumClickString; } }

	}

	public class frmMain : Form
	{
		
		#region Member Variables

		/// <summary>
		/// Set in the Closed handler so that later Resize events skip ResizeForm.
		/// </summary>
		private bool gyClosed = false;
        /// <summary>
        /// Re-entry flag for the activation check.
        /// </summary>
        private bool gyIsActivating = false;
		/// <summary>
		/// While set, ShowActiveNumPad returns at once, so nested calls during a rebuild or removal
		/// do nothing.
		/// </summary>
		private bool gyIgnoreShowNumPad = false;
		/// <summary>
		/// Path of the loaded or last saved tape; empty means no file is associated yet.
		/// </summary>
		private string gsCurrentFile = "";
		/// <summary>
		/// Tool tip handle; released by reference in the Closed handler.
		/// </summary>
		IntPtr gptrToolTips = IntPtr.Zero;
		#endregion

		#region Constructor("The Factory") and Destructor
		/// <summary>
		/// Order matters: components must exist before localization walks them, and the image list
		/// must be assigned before any ImageIndex is set. The editor is built from Config, and the
		/// command line is handled last so a file loads into the finished editor.
		/// </summary>
		public frmMain (string [] args)
		{
			InitializeComponent();

			dorlatoLocalization.LoadTextResources(Config.Language);
			dorlatoLocalization.LocalizeObject(this);

			Activated += new EventHandler(this.frmMain_Activated);
			// Activated needs a window manager; the first showing runs the same check without one.
			Shown += new EventHandler(this.frmMain_Activated);

			barMain.ImageList = dorlatoUtil.CreateToolBarImageList("icons");
			gptrToolTips = dorlatoUtil.CreateToolBarToolTips(this, gasResToolTips);

			btnOpAdd.ImageIndex = 0;
			btnOpSubtract.ImageIndex = 1;
			btnOpMultiply.ImageIndex = 4;
			btnOpDivide.ImageIndex = 2;
			btnOpResult.ImageIndex = 3;
			btnMenuFile.ImageIndex = 5;
			btnMenuEdit.ImageIndex = 6;
			btnBackspace.ImageIndex = 7;
			btnSwitchNumPanel.ImageIndex = 8;

			//create calculation window
			edtCalc = new dorlatoEdit(Config.FontSize, Config.FontBold, Config.Decimals, Config.Feed, Config.PercentValues);
			edtCalc.ContextMenu = mnuClipboard;
			edtCalc.ModifiedChanged += new EventHandler(edtCalc_ModifiedChanged);
			edtCalc.CalcPadModeChanged += new EventHandler(edtCalc_CalcPadModeChanged);
			this.Controls.Add(edtCalc);

			//create systray icon
			icoNotify = new dorlatoNotifyIcon();
			// The tray icon takes its image from the tool bar image list.
			icoNotify.IconHandle = dorlatoUtil.GetIconHandle(barMain.ImageList, 14);
			icoNotify.Visible = true;
			icoNotify.Click += new EventHandler(icoNotify_Click);

			dorlatoCmdLine_CommandLineEvent(args);
		}

		protected override void Dispose (bool disposing) { base.Dispose(disposing); }

		/// <summary>
		/// The client area above the tool bar, where the editor and the pads are laid out.
		/// </summary>
		private new Rectangle ClientRectangle
		{
			get { return new Rectangle(0, 0, base.ClientRectangle.Width, base.ClientRectangle.Height - barMain.Height); }
		}

		#endregion

		#region Form and Control Layout

		private dorlatoEdit edtCalc;
		private dorlatoNotifyIcon icoNotify;
		private CustomNumWindow frmNumPad;
        private Microsoft.WindowsCE.Forms.InputPanel gxSIP;
		private ToolBar barMain;
		private ToolBarButton btnOpAdd;
		private ToolBarButton btnOpSubtract;
		private ToolBarButton btnOpMultiply;
		private ToolBarButton btnOpDivide;
		private ToolBarButton btnOpResult;
		private ContextMenu mnuClipboard;
		private MenuItem mnuClipCut;
		private MenuItem mnuClipCopy;
		private MenuItem mnuClipPaste;
		private MenuItem mnuClipDelete;
		private MenuItem mnuClipSelectAll;
		private ToolBarButton btnMenuFile;
		private ToolBarButton btnMenuEdit;
		private ToolBarButton btnSwitchNumPanel;
		private MenuItem mnuClipDivider1;
		private MenuItem mnuClipDivider2;
		private ContextMenu mnuFile;
		private MenuItem mnuClipClear;
		private MenuItem mnuFileDivider1;
        private MenuItem mnuFileOpen;
		private MenuItem mnuFileSaveAs;
		private MenuItem mnuFileSave;
		private OpenFileDialog dlgOpen;
		private SaveFileDialog dlgSave;
		private ToolBarButton btnBackspace;
		private MenuItem mnuFileOptions;
		private MenuItem mnuClipClearLine;
		private MenuItem mnuFileDivider2;
		private MenuItem mnuFileInfo;
		private MenuItem mnuFileDivider3;
		private MenuItem mnuFileQuit;
		private MenuItem mnuFileCalculate;
		private ContextMenu mnuNumPad;
		private MenuItem mnuNOff;
		private MenuItem mnuNDivider1;
		private MenuItem mnuNRight;
		private MenuItem mnuNBottom;
		private MenuItem mnuNFree;
		private MenuItem mnuFileNew;

		private void InitializeComponent()
		{
			this.gxSIP = new Microsoft.WindowsCE.Forms.InputPanel();
			this.barMain = new ToolBar();
			this.btnMenuFile = new ToolBarButton();
			this.btnMenuEdit = new ToolBarButton();
			this.btnSwitchNumPanel = new ToolBarButton();
			this.btnOpAdd = new ToolBarButton();
			this.btnOpSubtract = new ToolBarButton();
			this.btnOpMultiply = new ToolBarButton();
			this.btnOpDivide = new ToolBarButton();
			this.btnOpResult = new ToolBarButton();
			this.btnBackspace = new ToolBarButton();
			this.mnuClipboard = new ContextMenu();
			this.mnuClipSelectAll = new MenuItem();
			this.mnuClipDivider1 = new MenuItem();
			this.mnuClipClear = new MenuItem();
			this.mnuClipClearLine = new MenuItem();
			this.mnuClipDivider2 = new MenuItem();
			this.mnuClipDelete = new MenuItem();
			this.mnuClipPaste = new MenuItem();
			this.mnuClipCopy = new MenuItem();
			this.mnuClipCut = new MenuItem();
			this.mnuFile = new ContextMenu();
			this.mnuFileNew = new MenuItem();
			this.mnuFileOpen = new MenuItem();
			this.mnuFileSave = new MenuItem();
			this.mnuFileSaveAs = new MenuItem();
			this.mnuFileDivider1 = new MenuItem();
			this.mnuFileOptions = new MenuItem();
			this.mnuFileCalculate = new MenuItem();
			this.mnuFileDivider2 = new MenuItem();
			this.mnuFileInfo = new MenuItem();
			this.mnuFileDivider3 = new MenuItem();
			this.mnuFileQuit = new MenuItem();
			this.dlgOpen = new OpenFileDialog();
			this.dlgSave = new SaveFileDialog();
			this.mnuNumPad = new ContextMenu();
			this.mnuNOff = new MenuItem();
			this.mnuNDivider1 = new MenuItem();
			this.mnuNRight = new MenuItem();
			this.mnuNBottom = new MenuItem();
			this.mnuNFree = new MenuItem();
			// 
			// gxSIP
			// 
			this.gxSIP.EnabledChanged += new EventHandler(this.gxSIP_EnabledChanged);
			// 
			// barMain
			// 
			this.barMain.Buttons.Add(this.btnMenuFile);
			this.barMain.Buttons.Add(this.btnMenuEdit);
			this.barMain.Buttons.Add(this.btnSwitchNumPanel);
			this.barMain.Buttons.Add(this.btnOpAdd);
			this.barMain.Buttons.Add(this.btnOpSubtract);
			this.barMain.Buttons.Add(this.btnOpMultiply);
			this.barMain.Buttons.Add(this.btnOpDivide);
			this.barMain.Buttons.Add(this.btnOpResult);
			this.barMain.Buttons.Add(this.btnBackspace);
			this.barMain.ButtonClick += new ToolBarButtonClickEventHandler(this.barMain_ButtonClick);
			// On the device the tool bar sat in the menu bar at the bottom, outside the client area.
			this.barMain.Dock = DockStyle.Bottom;
			// 
			// mnuClipboard
			// 
			this.mnuClipboard.MenuItems.Add(this.mnuClipSelectAll);
			this.mnuClipboard.MenuItems.Add(this.mnuClipDivider1);
			this.mnuClipboard.MenuItems.Add(this.mnuClipClear);
			this.mnuClipboard.MenuItems.Add(this.mnuClipClearLine);
			this.mnuClipboard.MenuItems.Add(this.mnuClipDivider2);
			this.mnuClipboard.MenuItems.Add(this.mnuClipDelete);
			this.mnuClipboard.MenuItems.Add(this.mnuClipPaste);
			this.mnuClipboard.MenuItems.Add(this.mnuClipCopy);
			this.mnuClipboard.MenuItems.Add(this.mnuClipCut);
			this.mnuClipboard.Popup += new EventHandler(this.mnuClipboard_Popup);
			// 
			// mnuClipSelectAll
			// 
			this.mnuClipSelectAll.Text = "Select All";
			this.mnuClipSelectAll.Click += new EventHandler(this.mnuClipboard_Click);
			// 
			// mnuClipDivider1
			// 
			this.mnuClipDivider1.Text = "-";
			// 
			// mnuClipClear
			// 
			this.mnuClipClear.Text = "Clear";
			this.mnuClipClear.Click += new EventHandler(this.mnuClipboard_Click);
			// 
			// mnuClipClearLine
			// 
			this.mnuClipClearLine.Text = "Clear Line";
			this.mnuClipClearLine.Click += new EventHandler(this.mnuClipboard_Click);
			// 
			// mnuClipDivider2
			// 
			this.mnuClipDivider2.Text = "-";
			// 
			// mnuClipDelete
			// 
			this.mnuClipDelete.Text = "Delete";
			this.mnuClipDelete.Click += new EventHandler(this.mnuClipboard_Click);
			// 
			// mnuClipPaste
			// 
			this.mnuClipPaste.Text = "Paste";
			this.mnuClipPaste.Click += new EventHandler(this.mnuClipboard_Click);
			// 
			// mnuClipCopy
			// 
			this.mnuClipCopy.Text = "Copy";
			this.mnuClipCopy.Click += new EventHandler(this.mnuClipboard_Click);
			// 
			// mnuClipCut
			// 
			this.mnuClipCut.Text = "Cut";
			this.mnuClipCut.Click += new EventHandler(this.mnuClipboard_Click);
			// 
			// mnuFile
			// 
			this.mnuFile.MenuItems.Add(this.mnuFileNew);
			this.mnuFile.MenuItems.Add(this.mnuFileOpen);
			this.mnuFile.MenuItems.Add(this.mnuFileSave);
			this.mnuFile.MenuItems.Add(this.mnuFileSaveAs);
			this.mnuFile.MenuItems.Add(this.mnuFileDivider1);
			this.mnuFile.MenuItems.Add(this.mnuFileOptions);
			this.mnuFile.MenuItems.Add(this.mnuFileCalculate);
			this.mnuFile.MenuItems.Add(this.mnuFileDivider2);
			this.mnuFile.MenuItems.Add(this.mnuFileInfo);
			this.mnuFile.MenuItems.Add(this.mnuFileDivider3);
			this.mnuFile.MenuItems.Add(this.mnuFileQuit);
			// 
			// mnuFileNew
			// 
			this.mnuFileNew.Text = "New";
			this.mnuFileNew.Click += new EventHandler(this.mnuFile_Click);
			// 
			// mnuFileOpen
			// 
			this.mnuFileOpen.Text = "Open...";
			this.mnuFileOpen.Click += new EventHandler(this.mnuFile_Click);
			// 
			// mnuFileSave
			// 
			this.mnuFileSave.Text = "Save";
			this.mnuFileSave.Click += new EventHandler(this.mnuFile_Click);
			// 
			// mnuFileSaveAs
			// 
			this.mnuFileSaveAs.Text = "Save as...";
			this.mnuFileSaveAs.Click += new EventHandler(this.mnuFile_Click);
			// 
			// mnuFileDivider1
			// 
			this.mnuFileDivider1.Text = "-";
			// 
			// mnuFileOptions
			// 
			this.mnuFileOptions.Text = "Options";
			this.mnuFileOptions.Click += new EventHandler(this.mnuFile_Click);
			// 
			// mnuFileCalculate
			// 
			this.mnuFileCalculate.Checked = true;
			this.mnuFileCalculate.Text = "Calculate";
			this.mnuFileCalculate.Click += new EventHandler(this.mnuFile_Click);
			// 
			// mnuFileDivider2
			// 
			this.mnuFileDivider2.Text = "-";
			// 
			// mnuFileInfo
			// 
			this.mnuFileInfo.Text = "Info";
			this.mnuFileInfo.Click += new EventHandler(this.mnuFile_Click);
			// 
			// mnuFileDivider3
			// 
			this.mnuFileDivider3.Text = "-";
			// 
			// mnuFileQuit
			// 
			this.mnuFileQuit.Text = "Quit";
			this.mnuFileQuit.Click += new EventHandler(this.mnuFile_Click);
			// 
			// mnuNumPad
			// 
			this.mnuNumPad.MenuItems.Add(this.mnuNOff);
			this.mnuNumPad.MenuItems.Add(this.mnuNDivider1);
			this.mnuNumPad.MenuItems.Add(this.mnuNRight);
			this.mnuNumPad.MenuItems.Add(this.mnuNBottom);
			this.mnuNumPad.MenuItems.Add(this.mnuNFree);
			// 
			// mnuNOff
			// 
			this.mnuNOff.Text = "Off";
			this.mnuNOff.Click += new EventHandler(this.mnuNumpad_Click);
			// 
			// mnuNDivider1
			// 
			this.mnuNDivider1.Text = "-";
			// 
			// mnuNRight
			// 
			this.mnuNRight.Text = "Right";
			this.mnuNRight.Click += new EventHandler(this.mnuNumpad_Click);
			// 
			// mnuNBottom
			// 
			this.mnuNBottom.Text = "Bottom";
			this.mnuNBottom.Click += new EventHandler(this.mnuNumpad_Click);
			// 
			// mnuNFree
			// 
			this.mnuNFree.Text = "Free";
			this.mnuNFree.Click += new EventHandler(this.mnuNumpad_Click);
			// 
			// frmMain
			// 
			this.Controls.Add(this.barMain);
			this.MaximizeBox = false;
			// On the device the window filled the screen.
			this.WindowState = FormWindowState.Maximized;
			this.Text = "calcPad";
			this.Resize += new EventHandler(this.frmMain_Resize);
			this.GotFocus += new EventHandler(this.frmMain_GotFocus);
			this.Closed += new EventHandler(this.frmMain_Closed);
		}

		#endregion

		#region Other Methods

		//run method to kick off form
		private static void Main(string[] args) { Application.Run(new frmMain(args)); }

		/// <summary>
		/// Opens only the first argument, and only if it names an existing file; other arguments
		/// are ignored.
		/// </summary>
		private void dorlatoCmdLine_CommandLineEvent(string [] args)
		{
			if ((args.Length > 0) && (File.Exists(args[0]))) {
				OpenFile(args[0]);
			}
		}

		/// <summary>
		/// Only a 32-character code is decrypted; any other length, including an empty code, counts
		/// as invalid. A decrypted license is accepted when its PLZ equals STR_REG_PLZ.
		/// </summary>
		private bool ValidRegCode()
		{
			//define whether code is a valid registration code
			string sRegCode = Config.RegCode;

			if (sRegCode.Length == 32){
				Twofish dec = new Twofish(true);
				dorlatoLicense lic = dec.DecryptLicense(sRegCode);
				return (lic.PLZ == STR_REG_PLZ);
			}
			return false;
		}

		//adjust window when SIP becomes enabled or disabled
		private void gxSIP_EnabledChanged(object sender, EventArgs e) { ResizeForm(); }

		/// <summary>
		/// The editor takes focus first so queued characters and keys reach it. The three menu
		/// buttons pop their menu at the button, the operator buttons switch calc mode on and queue
		/// a character, and Result and Backspace queue Enter or Back without changing the mode.
		/// </summary>
		private void barMain_ButtonClick(object sender, ToolBarButtonClickEventArgs e)
		{
			if (!edtCalc.Focused) edtCalc.Focus();

			if (e.Button == btnMenuFile) {
				dorlatoUtil.ShowToolButtonMenu(barMain, e.Button, mnuFile);
			} else if (e.Button == btnMenuEdit) {
				dorlatoUtil.ShowToolButtonMenu(barMain, e.Button, mnuClipboard);
			} else if (e.Button == btnSwitchNumPanel) {
				dorlatoUtil.ShowToolButtonMenu(barMain, e.Button, mnuNumPad);
			} else if (e.Button == btnOpAdd) {
				AddCharToCalculate('+');
			} else if (e.Button == btnOpSubtract) {
				AddCharToCalculate('-');
			} else if (e.Button == btnOpMultiply) {
				AddCharToCalculate('*');
			} else if (e.Button == btnOpDivide) {
				AddCharToCalculate('/');
			} else if (e.Button == btnOpResult) {
				edtCalc.AddKeyToKeyDownQueue(Keys.Enter);
			} else if (e.Button == btnBackspace) { 
				edtCalc.AddKeyToKeyDownQueue(Keys.Back);
			}
		}

		private void AddCharToCalculate(char cValue)
		{
			edtCalc.CalcPadMode = true;
			edtCalc.AddCharToKeyPressQueue(cValue);
		}

		/// <summary>
		/// Like AddCharToCalculate but for control keys, which go to the key-down queue instead of
		/// the key-press queue.
		/// </summary>
		private void AddKeyToCalculate(Keys xKey)
		{
			edtCalc.CalcPadMode = true;
			edtCalc.AddKeyToKeyDownQueue(xKey);
		}

		//adjust window on window size changed
		private void frmMain_Resize(object sender, EventArgs e) { if (!gyClosed) ResizeForm(); }

		/// <summary>
		/// The editor first takes the whole area above the tool bar, or the visible desktop height
		/// while the input panel is enabled. The pad menu check is then synced to Config, and
		/// ShowActiveNumPad rebuilds the pad, shrinking the editor again for a docked pad.
		/// </summary>
		private void ResizeForm()
		{
			//Make field as big as possible
			int nLeft = ClientRectangle.Left;
			int nTop = ClientRectangle.Top;
			int nWidth = ClientRectangle.Width;
			int nHeight = ClientRectangle.Height;

			if (gxSIP.Enabled) nHeight = gxSIP.VisibleDesktop.Height;
			edtCalc.Bounds = new Rectangle(nLeft, nTop, nWidth, nHeight);
			// Tells an existing pad the editor's new bottom edge before the pad is rebuilt.
			if (frmNumPad != null) frmNumPad.SetOwnerWindowBottom(edtCalc.Bottom);

			switch (Config.ActiveNumPad) {
				case Config.tActiveNumPad.Off:
					mnuNOff.Checked = true;
					break;
				case Config.tActiveNumPad.Right:
					mnuNRight.Checked = true;
					break;
				case Config.tActiveNumPad.Bottom:
					mnuNBottom.Checked = true;
					break;
				case Config.tActiveNumPad.Free:
					mnuNFree.Checked = true;
					break;
			}

			ShowActiveNumPad();
		}

		private void frmMain_Closed(object sender, EventArgs e)
		{
			// A pushed switch button means a pad exists; only a free pad's location is stored.
			if (btnSwitchNumPanel.Pushed && Config.ActiveNumPad == Config.tActiveNumPad.Free) Config.NumWindowPosition = frmNumPad.Location;

			icoNotify.Visible = false;
			dorlatoUtil.DestroyToolBarToolTips(ref gptrToolTips);

			gyClosed = true;
		}

		/// <summary>
		/// Localized texts read by the tool tips and message boxes below.
		/// </summary>
		private static string [] gasResToolTips = null;

		private static string gsResClearAll = null;

		private static string gsResSaveChanges = null;

		private static string gsResFileReadError = null;
		private static string gsResFileWriteError = null;

		private void mnuClipboard_Click(object sender, EventArgs e)
		{
			if (sender == mnuClipSelectAll) {
				edtCalc.SelectAll();
			} else if (sender == mnuClipClear) {
				// Clearing the whole tape asks for confirmation; Clear Line does not.
				if (dorlatoUtil.MsgBox(gsResClearAll, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) edtCalc.Clear();
			} else if (sender == mnuClipClearLine) {
				edtCalc.ClearLine();
			} else if (sender == mnuClipCopy) {
				edtCalc.ClipCopy();
			} else if (sender == mnuClipCut) {
				edtCalc.ClipCut();
			} else if (sender == mnuClipDelete) {
				edtCalc.ClipDelete();
			} else if (sender == mnuClipPaste) {
				edtCalc.ClipPaste();
			}
		}

		private static string STR_TRIAL_PROG_ID = "ENTER YOUR TRIAL PROD ID HERE";
		private static string STR_REG_PLZ = "ENTER YOUR REGISTRATION ID HERE";

		/// <summary>
		/// Returns Yes without asking when nothing is modified; callers only abort on Cancel, which
		/// is also returned when Yes did not save the tape (Save As cancelled or the write failed).
		/// </summary>
		public DialogResult AskSaveChanges()
		{
			DialogResult xResult = DialogResult.Yes;
			if (edtCalc.Modified) {
				xResult = dorlatoUtil.MsgBox(gsResSaveChanges, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
				if (xResult == DialogResult.Yes) SaveFile();
				if (xResult == DialogResult.Yes && edtCalc.Modified) xResult = DialogResult.Cancel;
			}

			return xResult;
		}

		/// <summary>
		/// Writes in place only when the current path exists on disk; an empty or missing path goes
		/// through Save As.
		/// </summary>
		private void SaveFile()
		{
			if (System.IO.File.Exists(gsCurrentFile)) {
				WriteFile();
			} else if (gsCurrentFile == "") {
				SaveFileAs();
			} else {
				SaveFileAs();
			}
		}

		/// <summary>
		/// With no current file, the localized default name is placed in gsCurrentFile before the
		/// dialog opens, and it stays there even if the dialog is cancelled. The path changes to
		/// the chosen one only on OK.
		/// </summary>
		private void SaveFileAs()
		{
			if (gsCurrentFile.Length == 0) gsCurrentFile = dorlatoLocalization.Get("frmMain", "dlgSave.FileName");

			dlgSave.InitialDirectory = ".";
			dlgSave.FileName = gsCurrentFile;
			if (dlgSave.ShowDialog() == DialogResult.OK) {
				gsCurrentFile = dlgSave.FileName;
				WriteFile();
			}
		}

		/// <summary>
		/// The editor reports failure by returning false; the path is then shown in the write error
		/// message.
		/// </summary>
		private void WriteFile()
		{
			if (edtCalc.SaveToFile(gsCurrentFile) == false) {
				dorlatoUtil.MsgBoxErr(string.Format(gsResFileWriteError, gsCurrentFile));
			}
		}

		/// <summary>
		/// gsCurrentFile changes only after a successful load, so a failed open keeps the previous
		/// path.
		/// </summary>
		public void OpenFile(string filename)
		{
			if (edtCalc.LoadFromFile(filename) == true) {
				gsCurrentFile = filename;
			} else {
				dorlatoUtil.MsgBoxErr(string.Format(gsResFileReadError, filename));
			}
		}
    
		/// <summary>
		/// New, Open and Quit first call AskSaveChanges and do nothing on Cancel. After Options,
		/// the editor picks up the new Config values and ReCalcAll updates existing lines before
		/// the font is reapplied.
		/// </summary>
		private void mnuFile_Click(object sender, EventArgs e)
		{
			if (sender == mnuFileNew) {
				if (AskSaveChanges() != DialogResult.Cancel) {
					edtCalc.Clear();
					gsCurrentFile = "";
				}
			} else if (sender == mnuFileOpen) {
				if (AskSaveChanges() != DialogResult.Cancel) {
					if (dlgOpen.ShowDialog() == DialogResult.OK) OpenFile(dlgOpen.FileName);
				}
			} else if (sender == mnuFileSave) {
				SaveFile();
			} else if (sender == mnuFileSaveAs) {
				SaveFileAs();
			} else if (sender == mnuFileOptions) {
				OptionsForm dlgOptions = new OptionsForm();
				dlgOptions.ShowDialog();
				dlgOptions.Dispose();
				edtCalc.Feed = Config.Feed;
				edtCalc.Decimals = Config.Decimals;
				edtCalc.ShowPercentValues = Config.PercentValues;
				edtCalc.ReCalcAll();
				edtCalc.SetFontStyle(Config.FontSize, Config.FontBold);
			} else if (sender == mnuFileCalculate) {
				edtCalc.CalcPadMode = !edtCalc.CalcPadMode;
				mnuFileCalculate.Checked = edtCalc.CalcPadMode;
			} else if (sender == mnuFileInfo) {
				InfoForm dlgInfo = new InfoForm(this);
				dlgInfo.ShowDialog();
				dlgInfo.Dispose();
			} else if (sender == mnuFileQuit) {
				if (AskSaveChanges() != DialogResult.Cancel) this.Close();
			}
		}
    
		/// <summary>
		/// Enables items from the current state: Clear Line needs text on the current line, Copy,
		/// Cut and Delete need a selection, Paste needs clipboard text.
		/// </summary>
		private void mnuClipboard_Popup(object sender, EventArgs e)
		{
			mnuClipClearLine.Enabled = edtCalc.LineCurrent.Text.Length > 0;
			mnuClipCopy.Enabled = edtCalc.SelAvail;
			mnuClipCut.Enabled = edtCalc.SelAvail;
			mnuClipDelete.Enabled = edtCalc.SelAvail;
			mnuClipPaste.Enabled = dorlato.Clipboard.Text.Length > 0;
		}

		/// <summary>
		/// An empty string is ignored. A first character of 32 or more is typed as a character; a
		/// lower one is cast to a key code, so 13 becomes Keys.Enter and 8 becomes Keys.Back. The
		/// click sound plays only when enabled and the wav file exists in the application folder.
		/// </summary>
		private void frmNumWindow_NumWindowClick(object sender, NumWindowClickEventArgs e)
		{
			if (e.NumClickString.Length > 0) {
				if (Config.ClickSound && File.Exists(dorlatoUtil.ApplicationDirectory + "click.wav")) dorlatoUtil.PlaySoundFile(dorlatoUtil.ApplicationDirectory + "click.wav");

				edtCalc.Focus();
				if (e.NumClickString[0] >= 32) {
					AddCharToCalculate(e.NumClickString[0]);
				} else {
					AddKeyToCalculate((Keys)e.NumClickString[0]);
				}
			}
		}

		/// <summary>
		/// Closing the pad goes through the menu handler, as if Off were chosen.
		/// </summary>
		private void frmNumWindow_CloseButtonClick(object sender, EventArgs e)
		{
			mnuNumpad_Click(mnuNOff, null);
		}

		private void frmMain_GotFocus(object sender, EventArgs e)
		{
			edtCalc.Focus();
		}

		private void icoNotify_Click(object sender, EventArgs e)
		{
            dorlatoUtil.ForceBringToFront(this);
		}

		/// <summary>
		/// The title gets a trailing asterisk while the tape has unsaved changes.
		/// </summary>
		private void edtCalc_ModifiedChanged(object sender, EventArgs e)
		{
			if (edtCalc.Modified) {
				this.Text = dorlatoUtil.ApplicationName + "*";
			} else {
				this.Text = dorlatoUtil.ApplicationName;
			}
		}

		private void edtCalc_CalcPadModeChanged(object sender, EventArgs e)
		{
			mnuFileCalculate.Checked = edtCalc.CalcPadMode;
		}

        /// <summary>
        /// Stamps today's date before opening the registration dialog, so later activations the
        /// same day skip the date test and only a failed trial test triggers the check again.
        /// </summary>
        private void CheckRegCode()
        {
            if (!this.ValidRegCode())
            {
                Config.LastProgramActivation = DateTime.Now;
                this.DoRegistration(true);
            }
        }

        /// <summary>
        /// Collects garbage on every activation. The registration check runs when the stored
        /// activation date differs from today, or when the trial is no longer valid.
        /// </summary>
        private void frmMain_Activated(object sender, System.EventArgs e)
        {
            GC.Collect();

            // CheckRegCode can open the registration dialog; returning from it may activate the
            // form again, and this flag makes that nested call skip the check.
            if (gyIsActivating) return;

            if (this.Enabled)
            {
                // The check is due once a calendar day.
                if ((Config.LastProgramActivation.Date != DateTime.Now.Date) || (!dorlatoUtil.ValidTrialVersion(STR_TRIAL_PROG_ID)))
                {
                    gyIsActivating = true;
                    this.CheckRegCode();
                    this.gyIsActivating = false;
                }
                
            }
        }

		/// <summary>
		/// A valid license stores its code and thanks the user. An invalid non-trial result closes
		/// the form at startup, and so does a cancelled trial at startup; otherwise the form stays
		/// open.
		/// </summary>
		public void DoRegistration(bool yStartUp)
		{
			dorlatoRegForm dlgReg = new dorlatoRegForm();
			dorlatoLicense reg = dlgReg.GetLicense(STR_REG_PLZ, dorlatoRegForm.GetRegText("RegEnterCode"), dorlatoRegForm.GetRegText("RegVisitDORLATO"), Config.Language, yStartUp, dorlatoUtil.ValidTrialVersion(STR_TRIAL_PROG_ID), yStartUp);
			dlgReg.Dispose();
			if (reg.Valid) {
				Config.RegCode = reg.RegCode;
				dorlatoUtil.MsgBox(dorlatoRegForm.GetRegText("RegThanksForBuying"));
			} else if (!reg.Trial) {
				if (yStartUp) Close();
			} else if (yStartUp && reg.Canceled) {
				Close();
			}
		}

		/// <summary>
		/// Disposes any existing pad and builds a new one for Config.ActiveNumPad, so Off leaves no
		/// pad. A docked pad shrinks the editor: with width 240 and a right pad 60 wide, the pad's
		/// Left is 180 and the editor width becomes 180.
		/// </summary>
		private void ShowActiveNumPad()
		{
			if (gyIgnoreShowNumPad) return;

			gyIgnoreShowNumPad = true;
			if (frmNumPad != null) {
				frmNumPad.Dispose();
				frmNumPad = null;
				GC.Collect();
			}

			switch (Config.ActiveNumPad) {
				case Config.tActiveNumPad.Right:
					if (dorlatoUtil.ScreenModeLandscape) {
						frmNumPad = new NumWindowRightLandscape(barMain.ImageList);
					} else {
						frmNumPad = new NumWindowRight(barMain.ImageList);
					}
					frmNumPad.Left = ClientRectangle.Right - frmNumPad.Width;
					edtCalc.Width = frmNumPad.Left;
					break;
				case Config.tActiveNumPad.Bottom:
					frmNumPad = new NumWindowBottom(barMain.ImageList);
					frmNumPad.Top = ClientRectangle.Bottom - frmNumPad.Height;
					edtCalc.Height = frmNumPad.Top;
					break;
				case Config.tActiveNumPad.Free:
					// A stored Y below zero means no position yet, so the pad is placed at the
					// editor's bottom-right corner. Only the right and bottom edges are then
					// clamped: with right edge 240, pad width 100 and stored X 200, 200 + 100 >
					// 240 gives X = 140. Each correction is written back to Config.
					frmNumPad = new NumWindow(barMain.ImageList, edtCalc.Bottom);
					Point ptPosition = Config.NumWindowPosition;
					if (ptPosition.Y < 0) {
						ptPosition.X = edtCalc.Right - frmNumPad.Width;
						ptPosition.Y = edtCalc.Bottom - frmNumPad.Height;
						Config.NumWindowPosition = ptPosition;
					}
					if (ptPosition.X + frmNumPad.Width > ClientRectangle.Right) {
						ptPosition.X = ClientRectangle.Right - frmNumPad.Width;
						Config.NumWindowPosition = ptPosition;
					}
					if (ptPosition.Y + frmNumPad.Height > ClientRectangle.Bottom) {
						ptPosition.Y = ClientRectangle.Bottom - frmNumPad.Height;
						Config.NumWindowPosition = ptPosition;
					}
					frmNumPad.Location = Config.NumWindowPosition;
					break;
			}

			// The switch button is pushed only when a pad exists, which the Closed handler relies
			// on.
			if (frmNumPad != null) {
				frmNumPad.NumButtonClicked += new NumWindowClickEventHandler(frmNumWindow_NumWindowClick);
				frmNumPad.CloseButtonClicked += new EventHandler(frmNumWindow_CloseButtonClick);
				this.Controls.Add(frmNumPad);
				frmNumPad.BringToFront();
				btnSwitchNumPanel.Pushed = true;
			}

			gyIgnoreShowNumPad = false;
		}

		private void RemoveActiveNumPad()
		{
			gyIgnoreShowNumPad = true;
			this.Controls.Remove(frmNumPad);
			gyIgnoreShowNumPad = false;
		}

		/// <summary>
		/// Reads Config.ActiveNumPad to know which editor edge to restore and whether to save the
		/// floating location, so it must run before the mode changes. The switch button is released
		/// even when no pad exists.
		/// </summary>
		private void HideActiveNumPad()
		{
			if (frmNumPad != null) {
				if (Config.ActiveNumPad == Config.tActiveNumPad.Free) Config.NumWindowPosition = frmNumPad.Location;
				RemoveActiveNumPad();
				if (Config.ActiveNumPad == Config.tActiveNumPad.Right) {
					edtCalc.Width = ClientRectangle.Width;
				} else if (Config.ActiveNumPad == Config.tActiveNumPad.Bottom) {
					edtCalc.Height = ClientRectangle.Height;
				}
				edtCalc.BringToFront();
				frmNumPad.Dispose();
				frmNumPad = null;
				GC.Collect();
			}
			btnSwitchNumPanel.Pushed = false;
		}

		/// <summary>
		/// Unchecks every pad item while remembering the checked one. Choosing the already-checked
		/// item re-checks it and returns without a rebuild. Otherwise the old pad is hidden under
		/// the old mode, the new mode is stored, and a pad is built unless Off was chosen.
		/// </summary>
		private void mnuNumpad_Click(object sender, EventArgs e)
		{
			MenuItem itmPushed = null;
			int nIdx;

			for (nIdx = 0; nIdx < mnuNumPad.MenuItems.Count; nIdx++) {
				if (mnuNumPad.MenuItems[nIdx].Checked) itmPushed = mnuNumPad.MenuItems[nIdx];
				mnuNumPad.MenuItems[nIdx].Checked = false;
			}

			if (sender == itmPushed) {
				itmPushed.Checked = true;
				return;
			}
			HideActiveNumPad();
			if (sender == mnuNOff) {
				Config.ActiveNumPad = Config.tActiveNumPad.Off;
				mnuNOff.Checked = true;
				return;
			} else if (sender == mnuNRight) {
				Config.ActiveNumPad = Config.tActiveNumPad.Right;
				mnuNRight.Checked = true;
			} else if (sender == mnuNBottom) {
				Config.ActiveNumPad = Config.tActiveNumPad.Bottom;
				mnuNBottom.Checked = true;
			} else if (sender == mnuNFree) {
				Config.ActiveNumPad = Config.tActiveNumPad.Free;
				mnuNFree.Checked = true;
			}

			ShowActiveNumPad();
		}
	}
		#endregion
}
