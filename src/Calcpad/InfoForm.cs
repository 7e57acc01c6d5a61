/*
 * Builds a small fixed-layout dialog that shows the application name and a formatted version, and
 * passes a click on its register button to the main window it was given at construction. The close
 * button only closes the dialog.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

using dorlato;

namespace calcPad
{
	/// <summary>
	/// Info dialog: the program's name and version, and the way to enter a registration code
	/// after the start.
	/// </summary>
	public class InfoForm : Form
	{
		private frmMain gxOwner;
		private System.Windows.Forms.Label lblName;
		private System.Windows.Forms.Label lblVersion;
		private System.Windows.Forms.Button btnRegister;
		private System.Windows.Forms.Button btnClose;
		private static string gsResVersion = null;

		public InfoForm(frmMain xOwner)
		{
			gxOwner = xOwner;

			InitializeComponent();
			dorlatoLocalization.LocalizeObject(this);
			dorlatoUtil.ResizeFormToHiRes(this);

			lblName.Text = dorlatoUtil.ApplicationName;
			lblVersion.Text = string.Format(gsResVersion, Assembly.GetExecutingAssembly().GetName().Version.ToString(3));
		}

		private void InitializeComponent()
		{
			this.lblName = new System.Windows.Forms.Label();
			this.lblVersion = new System.Windows.Forms.Label();
			this.btnRegister = new System.Windows.Forms.Button();
			this.btnClose = new System.Windows.Forms.Button();
			this.lblName.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold);
			this.lblName.Location = new System.Drawing.Point(16, 16);
			this.lblName.Size = new System.Drawing.Size(208, 24);
			this.lblVersion.Location = new System.Drawing.Point(16, 44);
			this.lblVersion.Size = new System.Drawing.Size(208, 20);
			this.btnRegister.Location = new System.Drawing.Point(16, 76);
			this.btnRegister.Size = new System.Drawing.Size(100, 24);
			this.btnRegister.Text = "Register...";
			this.btnRegister.Click += new System.EventHandler(this.btnRegister_Click);
			this.btnClose.Location = new System.Drawing.Point(124, 76);
			this.btnClose.Size = new System.Drawing.Size(100, 24);
			this.btnClose.Text = "OK";
			this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
			this.ClientSize = new System.Drawing.Size(240, 116);
			this.Controls.Add(this.lblName);
			this.Controls.Add(this.lblVersion);
			this.Controls.Add(this.btnRegister);
			this.Controls.Add(this.btnClose);
			this.Text = "InfoForm";
		}

		/// <summary>
		/// A code entered here is checked and stored; Cancel only returns to this dialog.
		/// </summary>
		private void btnRegister_Click(object sender, EventArgs e)
		{
			gxOwner.DoRegistration(false);
		}

		private void btnClose_Click(object sender, EventArgs e)
		{
			Close();
		}
	}
}
