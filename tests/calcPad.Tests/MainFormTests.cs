/*
 * Starts the main window in different states and checks its behaviour through its controls, menus
 * and dialogs. Registration is asked on the first start of a calendar day: a trial keeps calcPad
 * open, while Cancel or an expired trial closes it. The tests also cover the tool bar and the
 * editor sharing the window, edit menu enabling, saving with the modified mark in the title,
 * opening files, and the tray icon. Most tests end by closing the main window, so the next test
 * starts afresh.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;

using calcPad;
using dorlato;
using dorlato.Controls;
using Xunit;

namespace calcPad.Tests
{
	/// <summary>
	/// The main window's jobs: registration at the start, tool bar, menus, files and tray icon.
	/// </summary>
	public class MainFormTests
	{
		[Fact]
		public void FirstStartOfACalendarDayAsksForRegistrationAndTrialLetsTheUserIn()
		{
			// the same day of the month, a month ago
			Config.LastProgramActivation = DateTime.Now.AddMonths(-1);
			// The registration dialog is answered from inside the callback. Pressing the trial
			// button returns control to the main window, which must then be visible.
			bool yAsked = false;

			frmMain xMain = Ui.StartMain(delegate(Form xReg)
			{
				yAsked = true;
				Ui.Get<Button>(xReg, "btnTrialVersion").PerformClick();
			});
			// Visible is read before Close, because Close hides the window.
			bool yOpen = xMain.Visible;
			xMain.Close();

			Assert.True(yAsked);
			Assert.True(yOpen);
		}

		/// <summary>
		/// Without a window manager the window is never activated, so the check must come with
		/// its first showing, before any activation.
		/// </summary>
		[Fact]
		public void RegistrationIsAskedWhenTheWindowIsFirstShown()
		{
			// A day-old last activation makes this a new calendar day, so registration is due.
			Config.LastProgramActivation = DateTime.Now.AddDays(-1);
			frmMain xMain = new frmMain(new string[0]);
			bool yAsked = false;
			System.Windows.Forms.Timer xWatch = Ui.WhenShown("dorlatoRegForm", delegate(Form xReg)
			{
				yAsked = true;
				Ui.Get<Button>(xReg, "btnTrialVersion").PerformClick();
			});

			xMain.Show();
			// The flag is copied as soon as Show returns, and only that copy is asserted. A dialog
			// raised later, on activation, would set yAsked but fail the test.
			bool yAskedByShow = yAsked;
			Ui.WaitFor(() => yAsked);
			xWatch.Dispose();
			xMain.Close();

			Assert.True(yAskedByShow);
		}

		[Fact]
		public void CancelInTheRegistrationAtStartClosesCalcPad()
		{
			Config.LastProgramActivation = DateTime.Now.AddDays(-1);

			frmMain xMain = Ui.StartMain(xReg => Ui.PressToolButton(xReg, "barRegForm", "btnCancel"));
			Ui.Settle();

			// Either outcome counts: the main window has been disposed, or it has been hidden.
			Assert.True(xMain.IsDisposed || !xMain.Visible);
		}

		[Fact]
		public void InvalidCodeIsRefusedAndTheDialogStays()
		{
			Config.LastProgramActivation = DateTime.Now.AddDays(-1);
			Func<string> sMessage = null;
			bool yStillOpen = false;

			frmMain xMain = Ui.StartMain(delegate(Form xReg)
			{
				// All eight code boxes are filled before OK, and the error message box is answered
				// with OK.
				for (int i = 1; i <= 8; i++)
					Ui.Get<TextBox>(xReg, "txtRegCode" + i).Text = "0A1B";
				sMessage = Ui.AnswerMessageBox(DialogResult.OK);
				Ui.PressToolButton(xReg, "barRegForm", "btnOK");
				yStillOpen = xReg.Visible;
				Ui.Get<Button>(xReg, "btnTrialVersion").PerformClick();
			});
			xMain.Close();

			Assert.Equal("The registration code is invalid.", sMessage());
			Assert.True(yStillOpen);
			// After the refused code the dialog stays open and the trial button leaves it, but
			// nothing has been stored as the registration code.
			Assert.Equal("", Config.RegCode);
		}

		[Theory]
		[InlineData(-30)]
		[InlineData(1)]
		public void TrialOutsideItsThirtyDaysIsRefused(int nStartInDays)
		{
			// The private static trial program id is read by reflection, so the test writes to the
			// same configuration store as the main window.
			string sTrialId = (string)typeof(frmMain).GetField("STR_TRIAL_PROG_ID", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
			dorlatoConfig xTrial = new dorlatoConfig(sTrialId);
			Config.LastProgramActivation = DateTime.Now;
			// A start 30 days back and a start one day ahead are both outside the trial period.
			// Each is refused with the expired text, and the dialog stays open until Cancel closes
			// calcPad.
			xTrial.SetValue("TrialStart", DateTime.Now.AddDays(nStartInDays));
			Func<string> sMessage = null;
			bool yStillOpen = false;
			try
			{
				frmMain xMain = Ui.StartMain(delegate(Form xReg)
				{
					sMessage = Ui.AnswerMessageBox(DialogResult.OK);
					Ui.Get<Button>(xReg, "btnTrialVersion").PerformClick();
					yStillOpen = xReg.Visible;
					Ui.PressToolButton(xReg, "barRegForm", "btnCancel");
				});
				Ui.Settle();

				Assert.Equal(dorlatoRegForm.GetRegText("RegTrialExpired"), sMessage());
				Assert.True(yStillOpen);
				Assert.True(xMain.IsDisposed || !xMain.Visible);
			}
			finally
			{
				// The trial start is set back to now even when an assert fails, so later tests
				// find a trial that still runs.
				xTrial.SetValue("TrialStart", DateTime.Now);
			}
		}

		[Theory]
		[InlineData("btnMenuFile", "mnuFile")]
		[InlineData("btnMenuEdit", "mnuClipboard")]
		[InlineData("btnSwitchNumPanel", "mnuNumPad")]
		public void ToolBarButtonOpensItsMenu(string sButton, string sMenu)
		{
			frmMain xMain = Ui.StartMain();
			// The check is set up before the button press, so the menu it pops up is seen and
			// closed again.
			Func<bool> yPoppedUp = Ui.CloseWhenPoppedUp(xMain, Ui.Get<ContextMenu>(xMain, sMenu));

			Ui.PressToolButton(xMain, "barMain", sButton);
			xMain.Close();

			Assert.True(yPoppedUp());
		}

		[Fact]
		public void ToolBarOperatorsTypeIntoTheEditorAndResultCalculates()
		{
			frmMain xMain = Ui.StartMain();
			dorlatoEdit edt = Ui.Editor(xMain);
			// The editor starts in calculation mode, so this click switches it to text mode.
			Ui.ClickMenu(xMain, "mnuFileCalculate");
			Assert.False(edt.CalcPadMode);

			Ui.Type(edt, "12");
			Ui.PressToolButton(xMain, "barMain", "btnOpMultiply");
			Ui.Type(edt, "3");
			Ui.PressToolButton(xMain, "barMain", "btnBackspace");
			Ui.Type(edt, "4");
			Ui.PressToolButton(xMain, "barMain", "btnOpResult");
			string[] asLines = Ui.Lines(edt);
			xMain.Close();

			Assert.True(edt.CalcPadMode);
			Assert.Equal(" +         48.00", asLines[3]);
		}

		[Fact]
		public void ToolBarAndEditorShareTheClientArea()
		{
			frmMain xMain = Ui.StartMain();
			ToolBar barMain = Ui.Get<ToolBar>(xMain, "barMain");
			Rectangle rectEditor = Ui.Editor(xMain).Bounds;
			xMain.Close();

			Assert.Equal(0, rectEditor.Top);
			// The editor fills the window from the top down to where the tool bar begins.
			Assert.Equal(barMain.Top, rectEditor.Bottom);
		}

		[Fact]
		public void EditMenuCopiesCutsPastesAndDeletesTheSelection()
		{
			frmMain xMain = Ui.StartMain();
			dorlatoEdit edt = Ui.Editor(xMain);
			Ui.Type(edt, "abc def\n");

			// Select all and copy take "abc def" with its line break. Pasting at the end adds a
			// second copy above the empty last line.
			Ui.ClickMenu(xMain, "mnuClipSelectAll");
			Ui.ClickMenu(xMain, "mnuClipCopy");
			edt.AddKeyToKeyDownQueue(Keys.Control | Keys.End);
			Ui.ClickMenu(xMain, "mnuClipPaste");
			Assert.Equal(new string[] { "abc def", "abc def", "" }, Ui.Lines(edt));

			edt.AddKeyToKeyDownQueue(Keys.Up);
			edt.AddKeyToKeyDownQueue(Keys.Home);
			edt.AddKeyToKeyDownQueue(Keys.Shift | Keys.End);
			Ui.ClickMenu(xMain, "mnuClipCut");
			Assert.Equal(new string[] { "abc def", "", "" }, Ui.Lines(edt));
			Ui.ClickMenu(xMain, "mnuClipPaste");
			Assert.Equal(new string[] { "abc def", "abc def", "" }, Ui.Lines(edt));

			edt.AddKeyToKeyDownQueue(Keys.Control | Keys.Home);
			// Shift+Ctrl+Right selects "abc " up to the start of the next word, so Delete leaves
			// "def".
			edt.AddKeyToKeyDownQueue(Keys.Shift | Keys.Control | Keys.Right);
			Ui.ClickMenu(xMain, "mnuClipDelete");
			string[] asLines = Ui.Lines(edt);
			xMain.Close();

			Assert.Equal(new string[] { "def", "abc def", "" }, asLines);
		}

		[Fact]
		public void EditMenuOffersOnlyWhatHasSomethingToWorkOn()
		{
			frmMain xMain = Ui.StartMain();
			dorlatoEdit edt = Ui.Editor(xMain);
			ContextMenu mnuClipboard = Ui.Get<ContextMenu>(xMain, "mnuClipboard");
			Ui.Type(edt, "abc");
			// OnPopup is called directly, so the menu's enabling code runs without showing the
			// menu.
			Ui.Call(mnuClipboard, "OnPopup", EventArgs.Empty);
			bool yCopyWithoutSelection = Ui.Get<MenuItem>(xMain, "mnuClipCopy").Enabled;
			bool yClearLine = Ui.Get<MenuItem>(xMain, "mnuClipClearLine").Enabled;
			edt.AddKeyToKeyDownQueue(Keys.Shift | Keys.Home);
			Ui.Call(mnuClipboard, "OnPopup", EventArgs.Empty);
			bool yCopyWithSelection = Ui.Get<MenuItem>(xMain, "mnuClipCopy").Enabled;
			xMain.Close();

			Assert.False(yCopyWithoutSelection);
			Assert.True(yClearLine);
			Assert.True(yCopyWithSelection);
		}

		[Fact]
		public void ClearAsksFirstAndClearLineRecalculatesTheBlockBelow()
		{
			frmMain xMain = Ui.StartMain();
			dorlatoEdit edt = Ui.Editor(xMain);
			Ui.Type(edt, "10+20+30\n");

			// No keeps the six lines: three figures, the divider, the total and the empty line.
			Func<string> sQuestion = Ui.AnswerMessageBox(DialogResult.No);
			Ui.ClickMenu(xMain, "mnuClipClear");
			Assert.Equal("Clear the whole tape?", sQuestion());
			Assert.Equal(6, edt.LineCount);

			edt.AddKeyToKeyDownQueue(Keys.Control | Keys.Home);
			Ui.ClickMenu(xMain, "mnuClipClearLine");
			Assert.Equal("", edt[0].ToString());
			Assert.Equal(" +         50.00", edt[4].ToString());

			Ui.AnswerMessageBox(DialogResult.Yes);
			Ui.ClickMenu(xMain, "mnuClipClear");
			int nLines = edt.LineCount;
			xMain.Close();

			Assert.Equal(1, nLines);
		}

		[Fact]
		public void SaveWritesTheTapeAndTheTitleShowsWhetherItIsModified()
		{
			string sFile = Path.Combine(Path.GetTempPath(), "save.cpd");
			File.WriteAllLines(sFile, new string[] { "1", "2" });
			frmMain xMain = Ui.StartMain(sFile);
			dorlatoEdit edt = Ui.Editor(xMain);
			string sTitleOpened = xMain.Text;

			edt.AddKeyToKeyDownQueue(Keys.Control | Keys.End);
			Ui.Type(edt, "\n3\n");
			string sTitleModified = xMain.Text;
			Ui.ClickMenu(xMain, "mnuFileSave");
			string sTitleSaved = xMain.Text;
			xMain.Close();

			// The title carries an asterisk only between a change and the next save.
			Assert.Equal("calcPad", sTitleOpened);
			Assert.Equal("calcPad*", sTitleModified);
			Assert.Equal("calcPad", sTitleSaved);
			Assert.Equal(" +          6.00", File.ReadAllLines(sFile)[6]);
		}

		[Fact]
		public void OpeningATextFileShowsItAsTextAndAMissingFileAnError()
		{
			string sFile = Path.Combine(Path.GetTempPath(), "open.txt");
			File.WriteAllLines(sFile, new string[] { "1", "2" });
			frmMain xMain = Ui.StartMain();
			dorlatoEdit edt = Ui.Editor(xMain);

			xMain.OpenFile(sFile);
			bool yCalcMode = edt.CalcPadMode;
			// Opening a .txt file turns calculation mode off and unchecks the Calculate menu item.
			bool yChecked = Ui.Get<MenuItem>(xMain, "mnuFileCalculate").Checked;
			Func<string> sError = Ui.AnswerMessageBox(DialogResult.OK);
			xMain.OpenFile("missing.cpd");
			xMain.Close();

			Assert.False(yCalcMode);
			Assert.False(yChecked);
			// The error message puts the file name on its own line.
			Assert.Equal("Could not read the file\r\nmissing.cpd", sError());
		}

		[Fact]
		public void NewAsksToSaveChangesAndClearsTheTape()
		{
			frmMain xMain = Ui.StartMain();
			dorlatoEdit edt = Ui.Editor(xMain);
			Ui.Type(edt, "1\n2\n");

			// Yes, then Cancel in the Save As dialog, saves nothing and so keeps the tape
			Ui.AnswerMessageBox(DialogResult.Yes);
			// Answering Yes to "Save changes?" and then cancelling Save As leaves the tape as it
			// is: two figures, the divider, the total and the empty line. The second New is
			// answered No, which clears the tape to one line.
			Ui.WhenShown("DialogForm", xSaveAs => xSaveAs.DialogResult = DialogResult.Cancel);
			Ui.ClickMenu(xMain, "mnuFileNew");
			int nLinesKept = edt.LineCount;
			Func<string> sQuestion = Ui.AnswerMessageBox(DialogResult.No);
			Ui.ClickMenu(xMain, "mnuFileNew");
			int nLines = edt.LineCount;
			xMain.Close();

			Assert.Equal(5, nLinesKept);
			Assert.Equal("Save changes?", sQuestion());
			Assert.Equal(1, nLines);
		}

		[Fact]
		public void TrayIconClickBringsTheWindowBack()
		{
			frmMain xMain = Ui.StartMain();
			xMain.WindowState = FormWindowState.Minimized;
			Ui.Settle();
			Assert.Equal(FormWindowState.Minimized, xMain.WindowState);

			// The tray icon wrapper keeps the WinForms NotifyIcon in a private field. Its OnClick
			// is raised directly.
			NotifyIcon xIcon = Ui.Get<NotifyIcon>(Ui.Get<dorlatoNotifyIcon>(xMain, "icoNotify"), "gxNotifyIcon");
			Ui.Call(xIcon, "OnClick", EventArgs.Empty);
			Ui.WaitFor(() => xMain.WindowState != FormWindowState.Minimized);
			xMain.Close();
		}
	}
}
