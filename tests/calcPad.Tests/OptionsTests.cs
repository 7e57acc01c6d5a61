/*
 * Opens the options dialog from the main window and sets its lists and check boxes. The tests
 * check that OK saves each setting, shows it on the tape, and shows it again on the next opening,
 * while Cancel and typing into the lists change nothing. Settings persist across tests, so each
 * test that can change them restores the defaults in a finally block. Language tests reload text
 * files by resetting a private flag, and compare every entry of each language with English. The
 * info dialog test checks the name, the version and registration without a trial.
 */
using System;
using System.Collections;
using System.Windows.Forms;

using calcPad;
using dorlato;
using dorlato.Controls;
using Xunit;

namespace calcPad.Tests
{
	/// <summary>
	/// The options dialog, the settings behind it, the languages and the info dialog.
	/// </summary>
	public class OptionsTests
	{
		/// <summary>
		/// Loads the texts of a language as a new start of calcPad does: they load once a process.
		/// </summary>
		private static void LoadLanguage(string sLanguage)
		{
			// With the private loaded flag set back to false, the next LoadTextResources call
			// reads the language file again instead of keeping the earlier texts.
			typeof(dorlatoLocalization).GetField("gyTextsLoaded", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
			dorlatoLocalization.LoadTextResources(sLanguage);
		}

		private static void ChooseOptions(Form xOptions, int nDecimals, int nFeed, int nLanguage)
		{
			Ui.Get<ComboBox>(xOptions, "cboDecimals").SelectedIndex = nDecimals;
			// The feed list starts at a feed of 1, so feed 5 is index 4. The decimals list index
			// is the number of decimals.
			Ui.Get<ComboBox>(xOptions, "cboFeed").SelectedIndex = nFeed - 1;
			Ui.Get<ComboBox>(xOptions, "cboFontSize").SelectedItem = "14";
			Ui.Get<ComboBox>(xOptions, "cboLanguage").SelectedIndex = nLanguage;
			Ui.Get<CheckBox>(xOptions, "chkFontBold").Checked = true;
			Ui.Get<CheckBox>(xOptions, "chkClickSound").Checked = true;
			Ui.Get<CheckBox>(xOptions, "chkPercentValues").Checked = false;
		}

		private static void ResetOptions()
		{
			// These are the values that the other tests in this class assert as unchanged.
			Config.Decimals = 2;
			Config.Feed = 10;
			Config.FontSize = 10;
			Config.FontBold = false;
			Config.ClickSound = false;
			Config.PercentValues = true;
			Config.Language = "xx";
		}

		[Fact]
		public void OkSavesEachOptionAndTheTapeTakesThem()
		{
			frmMain xMain = Ui.StartMain();
			dorlatoEdit edt = Ui.Editor(xMain);
			foreach (char c in "12.5+7.5")
				edt.AddCharToKeyPressQueue(c);
			edt.AddKeyToKeyDownQueue(Keys.Enter);
			string sPreview = null, sLanguageMsg = null;
			Func<string> sMessage = null;
			try
			{
				Ui.WhenShown("OptionsForm", delegate(Form xOptions)
				{
					// The options chosen are three decimals, feed 5 and the language at index 2.
					// The preview already shows three decimals before OK. The language message box
					// that follows OK is answered and its text is recorded.
					ChooseOptions(xOptions, 3, 5, 2);
					sPreview = Ui.Get<dorlatoEdit>(xOptions, "edtDemo")[0].ToString();
					sMessage = Ui.AnswerMessageBox(DialogResult.OK);
					Ui.PressToolButton(xOptions, "barOptions", "btnOK");
				});
				Ui.ClickMenu(xMain, "mnuFileOptions");
				sLanguageMsg = sMessage();

				Assert.Equal(" +   300.000", sPreview);
				Assert.Equal(" +    20.000", edt[3].ToString());
				Assert.Equal(14, (int)edt.Font.Size);
				Assert.True(edt.Font.Bold);
				// Language index 2 is stored as "de".
				Assert.Equal("de", Config.LanguageRaw);
				Assert.True(Config.ClickSound);
				Assert.False(Config.PercentValues);
				Assert.Equal(dorlatoLocalization.Get("OptionsForm", "LanguageMsg"), sLanguageMsg);

				bool yShownAgain = false;
				Ui.WhenShown("OptionsForm", delegate(Form xOptions)
				{
					// When the dialog is opened again, every control shows the value that was
					// saved.
					yShownAgain = Ui.Get<ComboBox>(xOptions, "cboDecimals").SelectedIndex == 3
						&& Ui.Get<ComboBox>(xOptions, "cboFeed").SelectedIndex == 4
						&& (string)Ui.Get<ComboBox>(xOptions, "cboFontSize").SelectedItem == "14"
						&& Ui.Get<ComboBox>(xOptions, "cboLanguage").SelectedIndex == 2
						&& Ui.Get<CheckBox>(xOptions, "chkFontBold").Checked
						&& Ui.Get<CheckBox>(xOptions, "chkClickSound").Checked
						&& !Ui.Get<CheckBox>(xOptions, "chkPercentValues").Checked;
					Ui.PressToolButton(xOptions, "barOptions", "btnCancel");
				});
				Ui.ClickMenu(xMain, "mnuFileOptions");
				Assert.True(yShownAgain);
			}
			finally
			{
				xMain.Close();
				ResetOptions();
			}
		}

		[Fact]
		public void CancelDiscardsTheChoices()
		{
			frmMain xMain = Ui.StartMain();
			Ui.WhenShown("OptionsForm", delegate(Form xOptions)
			{
				ChooseOptions(xOptions, 5, 3, 3);
				Ui.PressToolButton(xOptions, "barOptions", "btnCancel");
			});
			Ui.ClickMenu(xMain, "mnuFileOptions");
			int nDecimals = Ui.Editor(xMain).Decimals;
			xMain.Close();

			// Cancel leaves both the editor and the stored settings at their defaults.
			Assert.Equal(2, nDecimals);
			Assert.Equal(2, Config.Decimals);
			Assert.Equal(10, Config.Feed);
			Assert.Equal("xx", Config.LanguageRaw);
			Assert.False(Config.FontBold);
		}

		[Fact]
		public void ListsTakeNoTypedText()
		{
			frmMain xMain = Ui.StartMain();
			Ui.WhenShown("OptionsForm", delegate(Form xOptions)
			{
				foreach (string sList in new string[] { "cboLanguage", "cboFeed", "cboDecimals", "cboFontSize" })
				{
					Ui.Get<ComboBox>(xOptions, sList).Focus();
					// An x typed into each drop-down list selects nothing new, so OK saves the
					// same defaults.
					SendKeys.SendWait("x");
				}
				Ui.PressToolButton(xOptions, "barOptions", "btnOK");
			});
			Ui.ClickMenu(xMain, "mnuFileOptions");
			xMain.Close();
			try
			{
				Assert.Equal(2, Config.Decimals);
				Assert.Equal(10, Config.Feed);
				Assert.Equal(10, Config.FontSize);
				Assert.Equal("xx", Config.LanguageRaw);
			}
			finally
			{
				ResetOptions();
			}
		}

		[Fact]
		public void PreviewTakesNoTyping()
		{
			frmMain xMain = Ui.StartMain();
			string[] asBefore = null, asAfter = null;
			Ui.WhenShown("OptionsForm", delegate(Form xOptions)
			{
				dorlatoEdit edtDemo = Ui.Get<dorlatoEdit>(xOptions, "edtDemo");
				asBefore = Ui.Lines(edtDemo);
				// The preview tab is selected so the demo editor is visible and can take focus
				// before the keys are sent.
				Ui.Get<TabControl>(xOptions, "tabOptions").SelectedTab = (TabPage)edtDemo.Parent;
				edtDemo.Focus();
				SendKeys.SendWait("99{BACKSPACE}{DELETE}{ENTER}");
				asAfter = Ui.Lines(edtDemo);
				Ui.PressToolButton(xOptions, "barOptions", "btnCancel");
			});
			Ui.ClickMenu(xMain, "mnuFileOptions");
			xMain.Close();

			Assert.Equal(asBefore, asAfter);
		}

		[Theory]
		[InlineData("en")]
		[InlineData("de")]
		[InlineData("fr")]
		public void EachLanguageFileHoldsEveryText(string sLanguage)
		{
			try
			{
				LoadLanguage("en");
				Hashtable xEnglish = (Hashtable)typeof(dorlatoLocalization).GetField("gxSection", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
				// The English table is cloned, so its entries survive the next load even if the
				// same table is reused.
				xEnglish = (Hashtable)xEnglish.Clone();
				LoadLanguage(sLanguage);

				foreach (string sSection in new string[] { "frmMain", "OptionsForm", "dorlatoRegForm", "InfoForm" })
				{
					// Entries come in three kinds. A nested table holds properties, read as
					// "key.property". A string array must have the same length in the other
					// language. A plain string must not be empty.
					foreach (DictionaryEntry xEntry in (Hashtable)xEnglish[sSection])
					{
						string sKey = (string)xEntry.Key;
						if (xEntry.Value is Hashtable)
						{
							foreach (string sProperty in ((Hashtable)xEntry.Value).Keys)
								Assert.NotEqual("", dorlatoLocalization.Get(sSection, sKey + "." + sProperty));
						}
						else if (xEntry.Value is string[])
							Assert.Equal(((string[])xEntry.Value).Length, dorlatoLocalization.GetArray(sSection, sKey).Length);
						else
							Assert.NotEqual("", dorlatoLocalization.Get(sSection, sKey));
					}
				}
				// A new options form shows that the loaded texts reach its controls.
				OptionsForm xOptions = new OptionsForm();
				Assert.Equal(dorlatoLocalization.Get("OptionsForm", "chkFontBold"), Ui.Get<CheckBox>(xOptions, "chkFontBold").Text);
				xOptions.Dispose();
			}
			finally
			{
				LoadLanguage("en");
			}
		}

		[Fact]
		public void AnEmptyListEndsAtItsBrace()
		{
			// the text of a section after "gasEmpty = {"
			string sText = " }\ngsNext = \"x\"\n";
			// Invoke writes the by-reference position back into axArgs[1]. The empty list must end
			// at its brace, leaving the position at the start of the next entry.
			object[] axArgs = new object[] { sText, 0 };

			string[] asList = (string[])typeof(dorlatoLocalization).GetMethod("ReadStringArray", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, axArgs);

			Assert.Empty(asList);
			Assert.StartsWith("gsNext", sText.Substring((int)axArgs[1]));
		}

		[Fact]
		public void GermanChosenShowsAtTheNextStart()
		{
			try
			{
				Config.Language = "de";
				// The language is stored and its texts are loaded before the start, as at a new
				// start of calcPad.
				LoadLanguage(Config.Language);
				frmMain xMain = Ui.StartMain();
				string sNew = Ui.Get<MenuItem>(xMain, "mnuFileNew").Text;
				string[] asTips = Ui.Get<string[]>(xMain, "gasResToolTips");
				xMain.Close();

				Assert.Equal("Neu", sNew);
				Assert.Equal("Datei", asTips[0]);
			}
			finally
			{
				Config.Language = "xx";
				LoadLanguage("en");
			}
		}

		[Fact]
		public void InfoShowsNameAndVersionAndRegistersWithoutTrialOrClosing()
		{
			frmMain xMain = Ui.StartMain();
			string sName = null, sVersion = null;
			bool yTrialOffered = true;
			Ui.WhenShown("InfoForm", delegate(Form xInfo)
			{
				sName = Ui.Get<Label>(xInfo, "lblName").Text;
				sVersion = Ui.Get<Label>(xInfo, "lblVersion").Text;
				// This handler is set up before the Register click that opens the dialog. The
				// registration dialog opened from Info hides its trial button, and Cancel closes
				// only that dialog.
				Ui.WhenShown("dorlatoRegForm", delegate(Form xReg)
				{
					yTrialOffered = Ui.Get<Button>(xReg, "btnTrialVersion").Visible;
					Ui.PressToolButton(xReg, "barRegForm", "btnCancel");
				});
				Ui.Get<Button>(xInfo, "btnRegister").PerformClick();
				Ui.Get<Button>(xInfo, "btnClose").PerformClick();
			});
			Ui.ClickMenu(xMain, "mnuFileInfo");
			Ui.Settle();
			// calcPad stays open after the registration from Info is cancelled.
			bool yOpen = xMain.Visible;
			xMain.Close();

			Assert.Equal("calcPad", sName);
			Assert.Equal("Version 1.0.0", sVersion);
			Assert.False(yTrialOffered);
			Assert.True(yOpen);
		}
	}
}
