/*
 * Drives the calculation editor through queued keys and typed text, then checks its line texts,
 * line types, values and caret. In calculation mode an Enter after figures adds a divider of
 * fifteen dashes, a total line and an empty line with the caret on it. The indices in these tests
 * count on that layout. For example, two figures put the total at index 3. A text line ends a
 * block, and a total can start the next one. Text mode keeps lines exactly as typed. Each test
 * builds its own editor, so no editor state is shared between tests.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;

using calcPad;
using dorlato.Controls;
using Xunit;

namespace calcPad.Tests
{
	/// <summary>
	/// The calculation editor, driven by keys as frmMain and its tool bar drive it.
	/// </summary>
	public class EditorTests
	{
		private static dorlatoEdit NewEditor()
		{
			return new dorlatoEdit(10, false, 2, 10, true);
		}

		/// <summary>
		/// Builds an expected figure line: a space, the operator, a space, and the value
		/// right-aligned to 13 characters. Line("+", "12.50") gives " +         12.50", which is 16
		/// characters.
		/// </summary>
		private static string Line(string sOp, string sValue)
		{
			return " " + sOp + " " + sValue.PadLeft(13);
		}

		[Fact]
		public void EnterAfterTwoFiguresAddsDividerAndTotal()
		{
			dorlatoEdit edt = NewEditor();
			Ui.Type(edt, "12.5+7.5\n");

			// Two figure lines, the divider, the total and an empty line. The caret stays on that
			// empty line, which is index 4.
			Assert.Equal(new string[] { Line("+", "12.50"), Line("+", "7.50"), " " + new string('-', 15), Line("+", "20.00"), "" }, Ui.Lines(edt));
			Assert.Equal(4, edt.CaretLine);
		}

		/// <summary>
		/// A * or / binds to the figure before it, so 2+3*4 is 2 + 12 = 14 and 10-4/2 is 8. A
		/// division by zero makes its term count as nothing, so 10+4/0 stays 10. A percent is taken
		/// of what comes before it: 200+10% is 200 + 20, 200*10% is 200 × 0.1, and 20/10% is 20 /
		/// 0.1 = 200.
		/// </summary>
		[Theory]
		[InlineData("2+3*4", "14.00")]
		[InlineData("10-4/2", "8.00")]
		[InlineData("10+4/0", "10.00")]
		[InlineData("200+10%", "220.00")]
		[InlineData("200-10%", "180.00")]
		[InlineData("200*10%", "20.00")]
		[InlineData("20/10%", "200.00")]
		[InlineData("5-8", "-3.00")]
		public void TotalFollowsTheOperatorRules(string sTape, string sTotal)
		{
			dorlatoEdit edt = NewEditor();
			Ui.Type(edt, sTape + "\n");

			// The total is the line just above the caret, because Enter leaves the caret on the
			// empty line below it.
			dorlatoCalcLine xTotal = edt[edt.CaretLine - 1];
			Assert.Equal(tLineType.ltNumber, xTotal.Type);
			Assert.Equal(sTotal, xTotal.Value.ToString("0.00", CultureInfo.InvariantCulture));
		}

		[Fact]
		public void NegativeTotalLineCarriesTheMinusAndPercentLinesShowTheirAmount()
		{
			dorlatoEdit edt = NewEditor();
			Ui.Type(edt, "5-8\n100+10%\n");

			Assert.Equal(Line("-", "3.00"), edt[3].ToString());
			Assert.Equal('-', edt[3].Operator);
			Assert.Equal(Line("+", "10.00") + "% |+10.00", edt[5].ToString());
		}

		[Fact]
		public void CommentAfterAFigureStays()
		{
			dorlatoEdit edt = NewEditor();
			Ui.Type(edt, "5 apples\n3\n");

			Assert.Equal(Line("+", "5.00") + " apples", edt[0].ToString());
			Assert.Equal(" apples", edt[0].Comment);
			Assert.Equal(Line("+", "8.00"), edt[3].ToString());
		}

		[Fact]
		public void TextModeKeepsEveryLineAsText()
		{
			dorlatoEdit edt = NewEditor();
			edt.CalcPadMode = false;
			Ui.Type(edt, "12\n+3\n");

			Assert.Equal(new string[] { "12", "+3", "" }, Ui.Lines(edt));
			Assert.Equal(tLineType.ltText, edt[0].Type);
		}

		[Fact]
		public void DecimalPointBeforeTheFirstDigitCounts()
		{
			dorlatoEdit edt = NewEditor();
			Ui.Type(edt, ".5\n+ .25\n");

			// A leading point is a decimal point, so .5 + .25 = 0.75.
			Assert.Equal(0.75, edt[3].Value);
		}

		[Fact]
		public void CommaAndPointAreDecimalMarksInEveryCulture()
		{
			// The thread culture is saved and restored in the finally block, so the cultures set
			// here cannot leak into later tests.
			CultureInfo xCulture = Thread.CurrentThread.CurrentCulture;
			try
			{
				foreach (string sName in new string[] { "en-US", "de-DE" })
				{
					Thread.CurrentThread.CurrentCulture = new CultureInfo(sName);
					dorlatoEdit edt = NewEditor();
					Ui.Type(edt, "1,5\n1.5\n");
					// In both cultures "1,5" and "1.5" each read as one and a half, so the total
					// is 3.
					Assert.Equal(3.0, edt[3].Value);
				}
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = xCulture;
			}
		}

		[Fact]
		public void CalculateToggleKeepsTheSignOfANegativeTotalThatStartsTheNextBlock()
		{
			dorlatoEdit edt = NewEditor();
			Ui.Type(edt, "5-8\n+1.05\n");
			Assert.Equal(Line("-", "1.95"), edt[6].ToString());

			edt.CalcPadMode = false;
			edt.CalcPadMode = true;
			edt.AddKeyToKeyDownQueue(Keys.Up);
			edt.AddKeyToKeyDownQueue(Keys.Up);
			edt.AddKeyToKeyDownQueue(Keys.Up);
			edt.AddKeyToKeyDownQueue(Keys.End);
			Ui.Type(edt, "0");
			edt.AddKeyToKeyDownQueue(Keys.Down);

			// After the recalculation, 1.050 is shown again as 1.05, and the block still starts
			// from -3, so the total stays -1.95.
			Assert.Equal(Line("+", "1.05"), edt[4].ToString());
			Assert.Equal(Line("-", "1.95"), edt[6].ToString());
		}

		[Fact]
		public void EveryBlockOfALoadedTapeIsTotalled()
		{
			string sFile = Path.Combine(Path.GetTempPath(), "blocks.cpd");
			File.WriteAllLines(sFile, new string[] { "1", "2", "text", "3", "4" });
			dorlatoEdit edt = NewEditor();

			Assert.True(edt.LoadFromFile(sFile));

			Assert.Equal(Line("+", "3.00"), edt[3].ToString());
			Assert.Equal(Line("+", "7.00"), edt[8].ToString());
		}

		[Fact]
		public void CpdFileOpensInCalcModeFromTextModeAndOtherFilesAsText()
		{
			string sCpd = Path.Combine(Path.GetTempPath(), "mode.cpd");
			string sTxt = Path.Combine(Path.GetTempPath(), "mode.txt");
			File.WriteAllLines(sCpd, new string[] { "1", "2" });
			File.WriteAllLines(sTxt, new string[] { "1", "2" });
			dorlatoEdit edt = NewEditor();

			// A file that does not end in .cpd switches the editor to text mode and keeps its
			// lines as they are. A .cpd file switches it back to calculation mode and is totalled.
			Assert.True(edt.LoadFromFile(sTxt));
			Assert.False(edt.CalcPadMode);
			Assert.Equal(new string[] { "1", "2" }, Ui.Lines(edt));

			Assert.True(edt.LoadFromFile(sCpd));
			Assert.True(edt.CalcPadMode);
			Assert.Equal(Line("+", "3.00"), edt[3].ToString());
		}

		[Fact]
		public void CursorKeysMoveJumpAndSelect()
		{
			dorlatoEdit edt = NewEditor();
			edt.CalcPadMode = false;
			Ui.Type(edt, "abc def\nghi");

			// The caret starts at the end of "ghi". Ctrl+Right on the last line leaves it at
			// column 3.
			edt.AddKeyToKeyDownQueue(Keys.Control | Keys.Right);
			Assert.Equal(3, edt.CaretCol);
			edt.AddKeyToKeyDownQueue(Keys.Control | Keys.Home);
			Assert.Equal(new int[] { 0, 0 }, new int[] { edt.CaretLine, edt.CaretCol });
			// From column 0, Ctrl+Right stops at the start of the next word, column 4, after the
			// space.
			edt.AddKeyToKeyDownQueue(Keys.Control | Keys.Right);
			Assert.Equal(4, edt.CaretCol);
			edt.AddKeyToKeyDownQueue(Keys.Shift | Keys.End);
			Assert.Equal("def", edt.SelText);
			// Shift+Down extends the selection to column 3 of the next line, which is the end of
			// "ghi". The selection joins the lines with CR LF.
			edt.AddKeyToKeyDownQueue(Keys.Shift | Keys.Down);
			Assert.Equal("def\r\nghi", edt.SelText);
			edt.AddKeyToKeyDownQueue(Keys.Left);
			Assert.False(edt.SelAvail);
			edt.AddKeyToKeyDownQueue(Keys.Control | Keys.Left);
			Assert.Equal(new int[] { 1, 0 }, new int[] { edt.CaretLine, edt.CaretCol });
			edt.AddKeyToKeyDownQueue(Keys.Up);
			edt.AddKeyToKeyDownQueue(Keys.End);
			// Up and then End reach the end of "abc def", column 7.
			Assert.Equal(new int[] { 0, 7 }, new int[] { edt.CaretLine, edt.CaretCol });
		}

		[Fact]
		public void CtrlRightAtTheEndOfTheLastLineStaysThere()
		{
			dorlatoEdit edt = NewEditor();
			edt.CalcPadMode = false;
			Ui.Type(edt, "abc\nde");

			edt.AddKeyToKeyDownQueue(Keys.Control | Keys.Right);

			Assert.Equal(new int[] { 1, 2 }, new int[] { edt.CaretLine, edt.CaretCol });
		}

		[Fact]
		public void BackspaceAndDeleteJoinLines()
		{
			dorlatoEdit edt = NewEditor();
			edt.CalcPadMode = false;
			Ui.Type(edt, "ab\ncd\nef");

			edt.AddKeyToKeyDownQueue(Keys.Home);
			// Backspace at column 0 joins the line with the one above. Delete at the end of a line
			// joins the next line to it. The caret stays at the joint, column 2.
			edt.AddKeyToKeyDownQueue(Keys.Back);
			Assert.Equal(new string[] { "ab", "cdef" }, Ui.Lines(edt));
			edt.AddKeyToKeyDownQueue(Keys.Up);
			edt.AddKeyToKeyDownQueue(Keys.End);
			edt.AddKeyToKeyDownQueue(Keys.Delete);
			Assert.Equal(new string[] { "abcdef" }, Ui.Lines(edt));
			Assert.Equal(2, edt.CaretCol);
		}

		[Fact]
		public void MouseClickPlacesTheCaretAndDragSelects()
		{
			dorlatoEdit edt = NewEditor();
			edt.CalcPadMode = false;
			Ui.Type(edt, "abcdef\nghijkl");
			// Mouse positions are built from the editor's own line height and character width. 2.2
			// widths on the first line maps to column 2, and 4.2 widths on the second line maps to
			// column 4.
			int nLineHeight = Ui.Get<int>(edt, "gnLineHeight");
			float fCharWidth = Ui.Get<float>(edt, "gfCharWidth");

			Ui.Call(edt, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, (int)(2.2 * fCharWidth), nLineHeight / 2, 0));
			Assert.Equal(new int[] { 0, 2 }, new int[] { edt.CaretLine, edt.CaretCol });
			Ui.Call(edt, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, (int)(4.2 * fCharWidth), nLineHeight * 3 / 2, 0));
			Ui.Call(edt, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, (int)(4.2 * fCharWidth), nLineHeight * 3 / 2, 0));

			Assert.Equal("cdef\r\nghij", edt.SelText);
		}

		[Fact]
		public void ChangedFigureInACalculationIsRecalculatedWhenTheCaretLeavesIt()
		{
			dorlatoEdit edt = NewEditor();
			Ui.Type(edt, "10\n20\n");
			edt.AddKeyToKeyDownQueue(Keys.Up);
			edt.AddKeyToKeyDownQueue(Keys.Up);
			edt.AddKeyToKeyDownQueue(Keys.Up);
			edt.AddKeyToKeyDownQueue(Keys.End);
			for (int i = 0; i < 5; i++)
				edt.AddKeyToKeyDownQueue(Keys.Back);
			Ui.Type(edt, "25");
			// The typed figure stays unformatted while the caret is on it, but the total already
			// reads 35.00.
			Assert.Equal(" +         25", edt[1].ToString());
			Assert.Equal(Line("+", "35.00"), edt[3].ToString());

			edt.AddKeyToKeyDownQueue(Keys.Down);

			Assert.Equal(Line("+", "25.00"), edt[1].ToString());
		}

		[Fact]
		public void SelectAllLeavesOnlyAnEmptyTapeUnselected()
		{
			dorlatoEdit edt = NewEditor();
			edt.SelectAll();
			bool yEmptySelected = edt.SelAvail;
			Ui.Type(edt, "\nabc");
			edt.SelectAll();

			// Select all on an empty tape selects nothing. On "\nabc" it selects both lines,
			// joined by CR LF.
			Assert.False(yEmptySelected);
			Assert.Equal("\r\nabc", edt.SelText);
		}
	}
}
