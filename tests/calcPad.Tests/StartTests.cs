/*
 * Writes a two-line calculation file to the temp folder, starts the main form with that path, and
 * checks one line of the editor's text.
 */
using System;
using System.IO;
using System.Windows.Forms;

using calcPad;
using Xunit;

namespace calcPad.Tests
{
	public class StartTests
	{
		[Fact]
		public void StartOpensTheFileOfTheCommandLineAndCalculatesIt()
		{
			string sFile = Path.Combine(Path.GetTempPath(), "start.cpd");
			File.WriteAllLines(sFile, new string[] { "12.5", "+ 7.5" });

			frmMain xMain = Ui.StartMain(sFile);
			string[] asLines = Ui.Lines(Ui.Editor(xMain));
			// Reading the lines before closing lets the form close even when the assertion fails.
			xMain.Close();

			// 12.5 + 7.5 gives 20, expected in two-decimal form.
			Assert.Equal(" +         20.00", asLines[3]);
		}
	}
}
