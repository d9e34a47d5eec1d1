using System;
using System.Drawing;
using System.Windows.Forms;

namespace BroadcastFinderUI
{
	/// <summary>
	/// A notice with OK (and Cancel where asked for); by default it tells that the station restarts.
	/// </summary>
	public class Info : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button buttonOk;
		private System.Windows.Forms.Button buttonCancel;

		public Info() : this(Strings.Reset_aplikace, false)
		{
		}

		protected Info(string text, bool withCancel)
		{
			InitializeComponent();
			label1.Text = text;
			buttonCancel.Visible = withCancel;
			if (!withCancel)
				buttonOk.Left = buttonCancel.Left;
		}

		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.buttonOk = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// label1
			this.label1.Location = new Point(12, 12);
			this.label1.Size = new Size(336, 70);
			// buttonOk
			this.buttonOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.buttonOk.Location = new Point(192, 90);
			this.buttonOk.Size = new Size(75, 25);
			this.buttonOk.Text = Strings.OK;
			// buttonCancel
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Location = new Point(273, 90);
			this.buttonCancel.Size = new Size(75, 25);
			this.buttonCancel.Text = Strings.Cancel;
			// Info
			this.AcceptButton = this.buttonOk;
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new Size(360, 127);
			this.Controls.AddRange(new Control[] { this.label1, this.buttonOk, this.buttonCancel });
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "Info";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = Application.ProductName;
			this.ResumeLayout(false);
		}
	}
}

namespace ZalratorDeviceDetection
{
	/// <summary>The DIP setting is written; OK restarts the station.</summary>
	public class MessageDipComplete : BroadcastFinderUI.Info
	{
		public MessageDipComplete() : base(BroadcastFinderUI.Strings.Msg_dip_complete, true)
		{
		}
	}

	/// <summary>The station refuses while DIP switch 2 is on; OK (once it is off) restarts the station.</summary>
	public class MessageDip2off : BroadcastFinderUI.Info
	{
		public MessageDip2off() : base(BroadcastFinderUI.Strings.Msg_dip2_off, true)
		{
		}
	}
}
