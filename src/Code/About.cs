/*
 * Builds a fixed-size dialog that shows the application name, the version and a status line picked
 * from Activation's current status. Its one action starts an update check through the Manager
 * passed in.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CaldaRen.Code
{
	/// <summary>
	/// Name, version and activation state; "Check for updates" runs the manual update check.
	/// </summary>
	internal class About : Form
	{
		#region Variables

		private Label _labelName;
		private Label _labelVersion;
		private Label _labelStatus;
		private Button _buttonUpdates;
		private Button _buttonOK;

		private Manager _manager;

		#endregion Variables

		#region Constructors

		public About(Manager manager)
		{
			InitializeComponent();
			_manager = manager;

			_labelName.Text = GL.ApplicationName;
			_labelVersion.Text = "Version " + GL.ApplicationVersion;
			// BadInstallation gets its own reinstall text; NotActivated and any other status fall
			// to the default line.
			switch (Activation.ActivationStatus)
			{
				case EActivationStatus.Activated:
					_labelStatus.Text = "This copy is activated.";
					break;
				case EActivationStatus.BadInstallation:
					_labelStatus.Text = "The installation is not valid. Please reinstall the program.";
					break;
				default:
					_labelStatus.Text = "This copy is not activated.";
					break;
			}
		}

		#endregion Constructors

		#region Designer

		private void InitializeComponent()
		{
			this._labelName = new Label();
			this._labelVersion = new Label();
			this._labelStatus = new Label();
			this._buttonUpdates = new Button();
			this._buttonOK = new Button();
			this.SuspendLayout();
			// 
			// _labelName
			// 
			this._labelName.AutoSize = true;
			this._labelName.Font = new Font(this.Font.FontFamily, 12F, FontStyle.Bold);
			this._labelName.Location = new Point(12, 12);
			this._labelName.Name = "_labelName";
			// 
			// _labelVersion
			// 
			this._labelVersion.AutoSize = true;
			this._labelVersion.Location = new Point(12, 42);
			this._labelVersion.Name = "_labelVersion";
			// 
			// _labelStatus
			// 
			this._labelStatus.Location = new Point(12, 64);
			this._labelStatus.Name = "_labelStatus";
			this._labelStatus.Size = new Size(290, 30);
			// 
			// _buttonUpdates
			// 
			this._buttonUpdates.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			this._buttonUpdates.Location = new Point(12, 104);
			this._buttonUpdates.Name = "_buttonUpdates";
			this._buttonUpdates.Size = new Size(120, 24);
			this._buttonUpdates.TabIndex = 1;
			this._buttonUpdates.Text = "Check for updates";
			this._buttonUpdates.UseVisualStyleBackColor = true;
			this._buttonUpdates.Click += new EventHandler(this._buttonUpdates_Click);
			// 
			// _buttonOK
			// 
			this._buttonOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this._buttonOK.DialogResult = DialogResult.OK;
			this._buttonOK.Location = new Point(228, 104);
			this._buttonOK.Name = "_buttonOK";
			this._buttonOK.Size = new Size(74, 24);
			this._buttonOK.TabIndex = 0;
			this._buttonOK.Text = "OK";
			this._buttonOK.UseVisualStyleBackColor = true;
			// 
			// About
			// 
			this.AcceptButton = this._buttonOK;
			this.AutoScaleDimensions = new SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.CancelButton = this._buttonOK;
			this.ClientSize = new Size(314, 140);
			this.Controls.Add(this._labelName);
			this.Controls.Add(this._labelVersion);
			this.Controls.Add(this._labelStatus);
			this.Controls.Add(this._buttonUpdates);
			this.Controls.Add(this._buttonOK);
			this.FormBorderStyle = FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "About";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Lormevia Explorer About";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion Designer

		#region Form Management

		private void _buttonUpdates_Click(object sender, EventArgs e)
		{
			try
			{
				// Any exception from the check goes to ErrorHandler, so a failure shows a message
				// instead of escaping the click handler.
				_manager.CheckUpdates(true);
			}
			catch (Exception ex)
			{
				ErrorHandler.Handle(ex);
			}
		}

		#endregion Form Management
	}
}
