/*
 * Two small forms that only show that work is going on: ProgressInfo holds a standard ProgressBar,
 * either marquee or block style, and CircularProgressInfo holds a CircularProgressControl that is
 * started in its constructor. Neither form has a button or title-bar control for closing itself,
 * and neither exposes any member besides its constructor, so whoever shows one must close it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using OptProgressControl;

namespace BroadcastFinderUI
{
	/// <summary>A small window with a progress bar, moving on its own when marquee is set.</summary>
	public class ProgressInfo : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ProgressBar progressBar1;

		public ProgressInfo(bool marquee)
		{
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.progressBar1.Location = new Point(12, 12);
			this.progressBar1.Size = new Size(296, 20);
			// Marquee animates on its own and ignores Value; in Blocks style the bar shows Value,
			// which nothing in this class sets.
			this.progressBar1.Style = marquee ? ProgressBarStyle.Marquee : ProgressBarStyle.Blocks;
			this.ClientSize = new Size(320, 44);
			this.Controls.Add(this.progressBar1);
			// With ControlBox off, the title bar has no close button, so the user cannot dismiss
			// the window.
			this.ControlBox = false;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
		}
	}

	/// <summary>A small window with the turning progress control.</summary>
	public class CircularProgressInfo : System.Windows.Forms.Form
	{
		private CircularProgressControl circularProgressControl1;

		public CircularProgressInfo()
		{
			this.circularProgressControl1 = new CircularProgressControl();
			this.circularProgressControl1.Location = new Point(10, 10);
			this.circularProgressControl1.Size = new Size(60, 60);
			this.circularProgressControl1.Interval = 60;
			this.circularProgressControl1.TickColor = Color.FromArgb(58, 58, 58);
			// The control is started while the form is built, before the form is shown.
			this.circularProgressControl1.Start();
			this.ClientSize = new Size(80, 80);
			this.Controls.Add(this.circularProgressControl1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.ShowInTaskbar = false;
			// This form is centred on the screen, unlike ProgressInfo, which uses CenterParent and
			// so centres on its owner when shown modally with one.
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
		}
	}
}
