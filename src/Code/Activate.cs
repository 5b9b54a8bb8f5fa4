/*
 * Builds the activation dialog. The constructor fills a read-only box with Activation's
 * installation id, and the OK handler passes the trimmed code to Activation, which stores the code
 * when it passes. A refused code keeps the dialog open for another try.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CaldaRen.Code
{
	/// <summary>
	/// Shows the installation id and takes the activation code, which Activation checks. A refused
	/// code keeps the dialog open.
	/// </summary>
	internal class Activate : Form
	{
		#region Variables

		private Label _labelInfo;
		private Label _labelInstallationId;
		private TextBox _textInstallationId;
		private Label _labelCode;
		private TextBox _textCode;
		private Button _buttonOK;
		private Button _buttonCancel;

		private Manager _manager;

		#endregion Variables

		#region Constructors

		public Activate(Manager manager)
		{
			InitializeComponent();
			_manager = manager;

			string installationId = Activation.InstallationId;
			// An empty id means Activation could not derive one from the stored installation data,
			// so the id label and box are hidden and only the reinstall text is left.
			if (string.IsNullOrEmpty(installationId))
			{
				_labelInfo.Text = "This installation is not valid. Please reinstall the program.";
				_labelInstallationId.Visible = false;
				_textInstallationId.Visible = false;
			}
			else
			{
				_textInstallationId.Text = installationId;
			}
		}

		#endregion Constructors

		#region Designer

		private void InitializeComponent()
		{
			this._labelInfo = new Label();
			this._labelInstallationId = new Label();
			this._textInstallationId = new TextBox();
			this._labelCode = new Label();
			this._textCode = new TextBox();
			this._buttonOK = new Button();
			this._buttonCancel = new Button();
			this.SuspendLayout();
			// 
			// _labelInfo
			// 
			this._labelInfo.Location = new Point(12, 9);
			this._labelInfo.Name = "_labelInfo";
			this._labelInfo.Size = new Size(300, 30);
			this._labelInfo.Text = "Send the installation ID to the vendor, then enter the activation code you receive.";
			// 
			// _labelInstallationId
			// 
			this._labelInstallationId.AutoSize = true;
			this._labelInstallationId.Location = new Point(12, 47);
			this._labelInstallationId.Name = "_labelInstallationId";
			this._labelInstallationId.Text = "Installation ID:";
			// 
			// _textInstallationId
			// 
			this._textInstallationId.Location = new Point(110, 44);
			this._textInstallationId.Name = "_textInstallationId";
			this._textInstallationId.ReadOnly = true;
			this._textInstallationId.Size = new Size(202, 20);
			this._textInstallationId.TabIndex = 1;
			// 
			// _labelCode
			// 
			this._labelCode.AutoSize = true;
			this._labelCode.Location = new Point(12, 75);
			this._labelCode.Name = "_labelCode";
			this._labelCode.Text = "Activation code:";
			// 
			// _textCode
			// 
			this._textCode.Location = new Point(110, 72);
			this._textCode.Name = "_textCode";
			this._textCode.Size = new Size(202, 20);
			this._textCode.TabIndex = 0;
			// 
			// _buttonOK
			// 
			this._buttonOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this._buttonOK.Location = new Point(158, 106);
			this._buttonOK.Name = "_buttonOK";
			this._buttonOK.Size = new Size(74, 24);
			this._buttonOK.TabIndex = 2;
			this._buttonOK.Text = "OK";
			this._buttonOK.UseVisualStyleBackColor = true;
			this._buttonOK.Click += new EventHandler(this._buttonOK_Click);
			// 
			// _buttonCancel
			// 
			this._buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this._buttonCancel.DialogResult = DialogResult.Cancel;
			this._buttonCancel.Location = new Point(238, 106);
			this._buttonCancel.Name = "_buttonCancel";
			this._buttonCancel.Size = new Size(74, 24);
			this._buttonCancel.TabIndex = 3;
			this._buttonCancel.Text = "Cancel";
			this._buttonCancel.UseVisualStyleBackColor = true;
			// 
			// Activate
			// 
			this.AcceptButton = this._buttonOK;
			this.AutoScaleDimensions = new SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.CancelButton = this._buttonCancel;
			this.ClientSize = new Size(324, 142);
			this.Controls.Add(this._labelInfo);
			this.Controls.Add(this._labelInstallationId);
			this.Controls.Add(this._textInstallationId);
			this.Controls.Add(this._labelCode);
			this.Controls.Add(this._textCode);
			this.Controls.Add(this._buttonOK);
			this.Controls.Add(this._buttonCancel);
			this.FormBorderStyle = FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "Activate";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Lormevia Explorer Activation";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion Designer

		#region Form Management

		private void _buttonOK_Click(object sender, EventArgs e)
		{
			if (Activation.ValidateActivationCode(_textCode.Text.Trim()))
			{
				MessageBox.Show("Thank you. Lormevia Explorer is now activated.", GL.ApplicationName,
					MessageBoxButtons.OK, MessageBoxIcon.Information);
				// The ribbon may not exist yet, so its activate control is refreshed only when it
				// does.
				if (_manager.Ribbon != null)
					_manager.Ribbon.InvalidateControl(GL.CommandActivate);
				// The OK button has no DialogResult of its own, so setting it here is what closes
				// the modal dialog after a good code.
				this.DialogResult = DialogResult.OK;
			}
			else
			{
				MessageBox.Show("The activation code is not valid.", GL.ApplicationName,
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				// The dialog stays open for another try.
				this.DialogResult = DialogResult.None;
				_textCode.Focus();
			}
		}

		#endregion Form Management
	}
}
