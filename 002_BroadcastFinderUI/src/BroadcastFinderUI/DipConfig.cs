/*
 * Shows a 16-bit DIP word as 16 check boxes in two rows of eight, where box i stands for bit i and
 * is labelled i + 1, so a Dip of 0x0024 checks switches 3 and 6.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BroadcastFinderUI
{
	/// <summary>
	/// Edits a station's DIP setting: one check box per bit, switch 1 = bit 0.
	/// </summary>
	public class DipConfig : System.Windows.Forms.Form
	{
		private readonly System.Windows.Forms.CheckBox[] switches = new System.Windows.Forms.CheckBox[16];
		private System.Windows.Forms.Button buttonOk;
		private System.Windows.Forms.Button buttonCancel;

		public DipConfig()
		{
			InitializeComponent();
		}

		public ushort Dip
		{
			get
			{
				int dip = 0;
				for (int i = 0; i < switches.Length; i++)
					if (switches[i].Checked) dip |= 1 << i;
				return (ushort)dip;
			}
			// Every box is written, so a bit of 0 clears a box that was checked earlier.
			set
			{
				for (int i = 0; i < switches.Length; i++)
					switches[i].Checked = (value & (1 << i)) != 0;
			}
		}

		private void InitializeComponent()
		{
			this.SuspendLayout();
			for (int i = 0; i < switches.Length; i++)
			{
				switches[i] = new System.Windows.Forms.CheckBox();
				switches[i].Location = new Point(12 + (i % 8) * 44, 12 + (i / 8) * 28);
				switches[i].Size = new Size(42, 22);
				switches[i].Text = (i + 1).ToString();
				this.Controls.Add(switches[i]);
			}
			this.buttonOk = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			// buttonOk
			this.buttonOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.buttonOk.Location = new Point(200, 76);
			this.buttonOk.Size = new Size(75, 25);
			this.buttonOk.Text = Strings.OK;
			// buttonCancel
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Location = new Point(281, 76);
			this.buttonCancel.Size = new Size(75, 25);
			this.buttonCancel.Text = Strings.Cancel;
			// DipConfig
			this.AcceptButton = this.buttonOk;
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new Size(368, 113);
			this.Controls.Add(this.buttonOk);
			this.Controls.Add(this.buttonCancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "DipConfig";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "DIP";
			this.ResumeLayout(false);
		}
	}
}
