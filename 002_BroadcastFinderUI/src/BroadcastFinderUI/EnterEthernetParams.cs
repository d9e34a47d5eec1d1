/*
 * A modal form for a station's IPv4 address, mask, gateway, DHCP choice and system port. The
 * caller sets the typed properties before showing the form and reads them after OK, and each
 * getter parses the text box at the moment it is read. The OK handler sets DialogResult only when
 * all three addresses are four-part IPv4 and the port is 1 to 65535; otherwise it shows a warning
 * and the form stays open. The address boxes are checked on OK whether or not DHCP is chosen.
 */
using System;
using System.Drawing;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Forms;

namespace BroadcastFinderUI
{
	/// <summary>
	/// Asks for a station's IP address, mask, gateway, DHCP and system port. OK closes the dialog only
	/// when the addresses are IPv4 and the port lies in 1-65535.
	/// </summary>
	public class EnterEthernetParams : System.Windows.Forms.Form
	{
		private System.Windows.Forms.RadioButton radioDhcpOn;
		private System.Windows.Forms.RadioButton radioDhcpOff;
		private System.Windows.Forms.Label labelIp;
		private System.Windows.Forms.TextBox textBoxIp;
		private System.Windows.Forms.Label labelMask;
		private System.Windows.Forms.TextBox textBoxMask;
		private System.Windows.Forms.Label labelGateway;
		private System.Windows.Forms.TextBox textBoxGateway;
		private System.Windows.Forms.Label labelPort;
		private System.Windows.Forms.TextBox textBoxPort;
		private System.Windows.Forms.Button buttonOk;
		private System.Windows.Forms.Button buttonCancel;

		public EnterEthernetParams(NetworkInterface adapter)
		{
			// InitializeComponent must run first because it creates textBoxMask; if the adapter
			// has several IPv4 addresses with masks, the last one's mask is kept.
			InitializeComponent();
			// The station's mask replaces this when it is known.
			foreach (UnicastIPAddressInformation unicast in adapter.GetIPProperties().UnicastAddresses)
				if (unicast.Address.AddressFamily == AddressFamily.InterNetwork && unicast.IPv4Mask != null)
					textBoxMask.Text = unicast.IPv4Mask.ToString();
		}

		public IPAddress Ip
		{
			get { return IPAddress.Parse(textBoxIp.Text); }
			set { textBoxIp.Text = value.ToString(); }
		}

		public IPAddress Mask
		{
			get { return IPAddress.Parse(textBoxMask.Text); }
			set { textBoxMask.Text = value.ToString(); }
		}

		public IPAddress Gateway
		{
			get { return IPAddress.Parse(textBoxGateway.Text); }
			set { textBoxGateway.Text = value.ToString(); }
		}

		public bool DHCP
		{
			get { return radioDhcpOn.Checked; }
			// Setting radioDhcpOn raises CheckedChanged when its value changes, which enables or
			// disables the three address boxes.
			set { radioDhcpOn.Checked = value; radioDhcpOff.Checked = !value; }
		}

		public int Port
		{
			// The box starts as 75 and read-only; int.Parse throws on text that is not a number.
			get { return int.Parse(textBoxPort.Text); }
			set { textBoxPort.Text = value.ToString(); }
		}

		/// <summary>The port can be edited only when the station can change it.</summary>
		public bool SupportChangePort
		{
			get { return !textBoxPort.ReadOnly; }
			set { textBoxPort.ReadOnly = !value; }
		}

		private void InitializeComponent()
		{
			this.radioDhcpOn = new System.Windows.Forms.RadioButton();
			this.radioDhcpOff = new System.Windows.Forms.RadioButton();
			this.labelIp = new System.Windows.Forms.Label();
			this.textBoxIp = new System.Windows.Forms.TextBox();
			this.labelMask = new System.Windows.Forms.Label();
			this.textBoxMask = new System.Windows.Forms.TextBox();
			this.labelGateway = new System.Windows.Forms.Label();
			this.textBoxGateway = new System.Windows.Forms.TextBox();
			this.labelPort = new System.Windows.Forms.Label();
			this.textBoxPort = new System.Windows.Forms.TextBox();
			this.buttonOk = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// radioDhcpOn
			this.radioDhcpOn.Location = new Point(12, 10);
			this.radioDhcpOn.Size = new Size(300, 22);
			this.radioDhcpOn.Text = Strings.MsgDHCP_on;
			this.radioDhcpOn.CheckedChanged += new System.EventHandler(this.radioDhcp_CheckedChanged);
			// radioDhcpOff
			this.radioDhcpOff.Location = new Point(12, 34);
			this.radioDhcpOff.Size = new Size(300, 22);
			this.radioDhcpOff.Text = Strings.MsgDHCP_off;
			this.radioDhcpOff.Checked = true;
			// labelIp, textBoxIp
			this.labelIp.Location = new Point(30, 66);
			this.labelIp.Size = new Size(130, 20);
			this.labelIp.Text = "IP:";
			this.textBoxIp.Location = new Point(165, 63);
			this.textBoxIp.Size = new Size(140, 20);
			// labelMask, textBoxMask
			this.labelMask.Location = new Point(30, 94);
			this.labelMask.Size = new Size(130, 20);
			this.labelMask.Text = Strings.MsgMask;
			this.textBoxMask.Location = new Point(165, 91);
			this.textBoxMask.Size = new Size(140, 20);
			// labelGateway, textBoxGateway
			this.labelGateway.Location = new Point(30, 122);
			this.labelGateway.Size = new Size(130, 20);
			this.labelGateway.Text = Strings.Msg_gateway;
			this.textBoxGateway.Location = new Point(165, 119);
			this.textBoxGateway.Size = new Size(140, 20);
			// labelPort, textBoxPort
			this.labelPort.Location = new Point(12, 158);
			this.labelPort.Size = new Size(148, 20);
			this.labelPort.Text = Strings.MsgPort;
			this.textBoxPort.Location = new Point(165, 155);
			this.textBoxPort.Size = new Size(60, 20);
			this.textBoxPort.Text = "75";
			this.textBoxPort.ReadOnly = true;
			// buttonOk
			this.buttonOk.Location = new Point(149, 195);
			this.buttonOk.Size = new Size(75, 25);
			this.buttonOk.Text = Strings.OK;
			this.buttonOk.Click += new System.EventHandler(this.buttonOk_Click);
			// buttonCancel
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Location = new Point(230, 195);
			this.buttonCancel.Size = new Size(75, 25);
			this.buttonCancel.Text = Strings.Cancel;
			// EnterEthernetParams
			this.AcceptButton = this.buttonOk;
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new Size(320, 232);
			this.Controls.AddRange(new Control[] { this.radioDhcpOn, this.radioDhcpOff, this.labelIp, this.textBoxIp, this.labelMask, this.textBoxMask,
				this.labelGateway, this.textBoxGateway, this.labelPort, this.textBoxPort, this.buttonOk, this.buttonCancel });
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "EnterEthernetParams";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Ethernet";
			this.ResumeLayout(false);
		}

		private void radioDhcp_CheckedChanged(object sender, EventArgs e)
		{
			textBoxIp.Enabled = textBoxMask.Enabled = textBoxGateway.Enabled = !radioDhcpOn.Checked;
		}

		private static bool IsIPv4(string text)
		{
			IPAddress address;
			return text.Split('.').Length == 4 && IPAddress.TryParse(text, out address) && address.AddressFamily == AddressFamily.InterNetwork;
		}

		private void buttonOk_Click(object sender, EventArgs e)
		{
			int port;
			// An empty port, 0 or 70000 fails here, and every failure shows the same warning.
			if (!IsIPv4(textBoxIp.Text) || !IsIPv4(textBoxMask.Text) || !IsIPv4(textBoxGateway.Text)
				|| !int.TryParse(textBoxPort.Text, out port) || port < 1 || port > 65535)
			{
				MessageBox.Show(Strings.Msg_mask, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			// buttonOk has no DialogResult of its own, so only this line closes the modal form
			// with OK.
			this.DialogResult = DialogResult.OK;
		}
	}
}
