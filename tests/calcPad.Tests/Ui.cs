using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

using calcPad;
using dorlato;
using dorlato.Controls;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace calcPad.Tests
{
	/// <summary>
	/// Reaches the program's private members and drives its forms the way a user does.
	/// </summary>
	internal static class Ui
	{
		private const BindingFlags ALL = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

		public static T Get<T>(object xObject, string sName)
		{
			for (Type t = xObject.GetType(); t != null; t = t.BaseType)
			{
				FieldInfo xField = t.GetField(sName, ALL);
				if (xField != null)
					return (T)xField.GetValue(xObject);
			}
			throw new MissingMemberException(xObject.GetType().Name, sName);
		}

		public static object Call(object xObject, string sName, params object[] axArgs)
		{
			for (Type t = xObject.GetType(); t != null; t = t.BaseType)
			{
				foreach (MethodInfo xMethod in t.GetMethods(ALL))
				{
					if (xMethod.Name == sName && xMethod.DeclaringType == t && xMethod.GetParameters().Length == axArgs.Length)
						return xMethod.Invoke(xObject, axArgs);
				}
			}
			throw new MissingMemberException(xObject.GetType().Name, sName);
		}

		/// <summary>
		/// Handles window messages until yDone holds; fails after ten seconds.
		/// </summary>
		public static void WaitFor(Func<bool> yDone)
		{
			DateTime dtEnd = DateTime.Now.AddSeconds(10);
			while (!yDone())
			{
				Assert.True(DateTime.Now < dtEnd, "timed out");
				Application.DoEvents();
				Thread.Sleep(10);
			}
		}

		/// <summary>
		/// Lets the messages of a moment be handled.
		/// </summary>
		public static void Settle()
		{
			for (int i = 0; i < 20; i++)
			{
				Application.DoEvents();
				Thread.Sleep(10);
			}
		}

		/// <summary>
		/// Acts on the first form of the type named sType once it is shown, e.g. by a dialog
		/// that the test's next action opens; the form is then handled like a user would.
		/// </summary>
		public static System.Windows.Forms.Timer WhenShown(string sType, Action<Form> xAction)
		{
			System.Windows.Forms.Timer xTimer = new System.Windows.Forms.Timer();
			xTimer.Interval = 50;
			xTimer.Tick += delegate
			{
				foreach (Form xForm in Application.OpenForms)
				{
					if (xForm.GetType().Name == sType && xForm.Visible)
					{
						xTimer.Stop();
						xTimer.Dispose();
						xAction(xForm);
						return;
					}
				}
			};
			xTimer.Start();
			return xTimer;
		}

		/// <summary>
		/// Answers the next message box and hands back the text it showed.
		/// </summary>
		public static Func<string> AnswerMessageBox(DialogResult xAnswer)
		{
			string sText = null;
			WhenShown("MessageBoxForm", delegate(Form xBox)
			{
				sText = Get<string>(xBox, "msgbox_text");
				xBox.DialogResult = xAnswer;
			});
			return () => sText;
		}

		public static void PressToolButton(Form xForm, string sBar, string sButton)
		{
			Call(Get<ToolBar>(xForm, sBar), "OnButtonClick", new ToolBarButtonClickEventArgs(Get<ToolBarButton>(xForm, sButton)));
		}

		/// <summary>
		/// Starts calcPad as frmMain.Main does, and passes the registration dialog that the
		/// first showing of a day shows through its "Trial Version" button.
		/// </summary>
		public static frmMain StartMain(params string[] asArgs)
		{
			return StartMain(xReg => Get<Button>(xReg, "btnTrialVersion").PerformClick(), asArgs);
		}

		/// <summary>
		/// Starts calcPad; xRegistration handles the registration dialog if it is shown.
		/// </summary>
		public static frmMain StartMain(Action<Form> xRegistration, params string[] asArgs)
		{
			frmMain xMain = new frmMain(asArgs);
			bool yShown = false;
			xMain.Shown += delegate { yShown = true; };
			System.Windows.Forms.Timer xWatch = WhenShown("dorlatoRegForm", xRegistration);
			xMain.Show();
			WaitFor(() => yShown);
			Settle();
			// a dialog that the activation did not show may not be handled by a later test
			xWatch.Dispose();
			return xMain;
		}

		/// <summary>
		/// Closes the menu that the next action pops up from xOwner, and tells whether it popped
		/// up. The menu's own message loop runs what another thread hands to xOwner.
		/// </summary>
		public static Func<bool> CloseWhenPoppedUp(Control xOwner, ContextMenu xMenu)
		{
			bool yPoppedUp = false;
			xMenu.Popup += delegate { yPoppedUp = true; };
			new Thread(delegate()
			{
				DateTime dtEnd = DateTime.Now.AddSeconds(10);
				while (!yPoppedUp && DateTime.Now < dtEnd)
					Thread.Sleep(50);
				Thread.Sleep(200);
				xOwner.BeginInvoke(new MethodInvoker(() => Call(Get<object>(xMenu, "tracker"), "Deactivate")));
				// the loop ends at the message after the one that closed the menu
				xOwner.BeginInvoke(new MethodInvoker(() => { }));
			}).Start();
			return () => yPoppedUp;
		}

		/// <summary>
		/// Clicks a menu item of frmMain through the handler it is joined to.
		/// </summary>
		public static void ClickMenu(frmMain xMain, string sItem)
		{
			Get<MenuItem>(xMain, sItem).PerformClick();
		}

		public static dorlatoEdit Editor(frmMain xMain)
		{
			return Get<dorlatoEdit>(xMain, "edtCalc");
		}

		/// <summary>
		/// Types each character as a key press; a line break is the Enter key.
		/// </summary>
		public static void Type(dorlatoEdit edt, string sText)
		{
			foreach (char c in sText)
			{
				if (c == '\n')
					edt.AddKeyToKeyDownQueue(Keys.Enter);
				else
					edt.AddCharToKeyPressQueue(c);
			}
		}

		/// <summary>
		/// The tape's lines, trimmed at the end.
		/// </summary>
		public static string[] Lines(dorlatoEdit edt)
		{
			string[] asLines = new string[edt.LineCount];
			for (int i = 0; i < asLines.Length; i++)
				asLines[i] = edt[i].ToString().TrimEnd();
			return asLines;
		}
	}
}
