/*
 * A modal text prompt: Show fills the label, text box and caption, blocks in ShowDialog, and
 * returns the typed text only if the dialog ended with OK, otherwise an empty string. The OK
 * button, Enter (through AcceptButton or the text box handler) and the Cancel button or Escape all
 * set DialogResult before closing.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Resources;

namespace BroadcastFinderUI
{
	public class InputBox : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button buttonOk;
		private System.Windows.Forms.TextBox textBoxText;
		private System.Windows.Forms.Button buttonCancel;
		private System.ComponentModel.Container components = null;

		public InputBox()
		{
			InitializeComponent();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(InputBox));
			this.label1 = new System.Windows.Forms.Label();
			this.buttonOk = new System.Windows.Forms.Button();
			this.textBoxText = new System.Windows.Forms.TextBox();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// label1
			resources.ApplyResources(this.label1, "label1");
			this.label1.Name = "label1";
			// buttonOk
			resources.ApplyResources(this.buttonOk, "buttonOk");
			this.buttonOk.Name = "buttonOk";
			this.buttonOk.Click += new System.EventHandler(this.buttonOk_Click);
			// textBoxText
			resources.ApplyResources(this.textBoxText, "textBoxText");
			this.textBoxText.Name = "textBoxText";
			this.textBoxText.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.textBoxText_KeyPress);
			// buttonCancel
			resources.ApplyResources(this.buttonCancel, "buttonCancel");
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
			// InputBox
			this.AcceptButton = this.buttonOk;
			resources.ApplyResources(this, "$this");
			this.CancelButton = this.buttonCancel;
			this.Controls.Add(this.textBoxText);
			this.Controls.Add(this.buttonCancel);
			this.Controls.Add(this.buttonOk);
			this.Controls.Add(this.label1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "InputBox";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.Load += new System.EventHandler(this.InputBox_Load);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		#region Windows/System functions to make a MsgBox
		/// <summary>
		/// Returns "" both on cancel and for an emptied box confirmed with OK, so callers cannot
		/// tell those apart.
		/// </summary>
		public static string Show(string Prompt, string Title, string Default)
		{
			string returnval = "";
			
			InputBox dlgText = new InputBox();
			

			dlgText.label1.Text = Prompt;
			dlgText.textBoxText.Text = Default;
			dlgText.Text = Title;
			dlgText.ShowDialog();

			if(dlgText.DialogResult == DialogResult.OK)
				returnval = dlgText.textBoxText.Text;
			
			// A form shown with ShowDialog is not disposed on close, so the text is read first and
			// then the form is freed here.
			dlgText.Dispose();
			return returnval;
		}
		#endregion

		private void buttonOk_Click(object sender, System.EventArgs e)
		{
			this.DialogResult = DialogResult.OK;
			this.Close();
		}

		private void textBoxText_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			// Keys.Enter is 13, the carriage-return character KeyPress reports for the Enter key.
			if(e.KeyChar == (char)Keys.Enter)
				buttonOk_Click(this, EventArgs.Empty);
		}

		private void buttonCancel_Click(object sender, System.EventArgs e)
		{
			this.DialogResult = DialogResult.Cancel;
			this.Close();
		}

		private void InputBox_Load(object sender, System.EventArgs e)
		{
		
		}
	}
}
