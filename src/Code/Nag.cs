/*
 * Builds a fixed-size dialog whose buttons carry DialogResult values that tell the caller what to
 * do next. The wait flag is read only in the constructor: it disables Continue and starts a
 * one-second timer that counts _secondsLeft down on the button's text. When the count runs out,
 * the Tick handler stops the timer and re-enables Continue. Activate passes control to the Manager
 * while this form is still alive.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace CaldaRen.Code
{
	/// <summary>
	/// Reminds that this copy is not activated. Continue returns OK; after too many reminders it is
	/// enabled only after a countdown shown on the button.
	/// </summary>
	internal class Nag : Form
	{
		private const int WaitSeconds = 5;

		#region Variables

		private IContainer components;
		private Label _labelMessage;
		private Button _buttonContinue;
		private Button _buttonActivate;
		private Button _buttonCancel;
		private Timer _timer;

		private Manager _manager;
		private int _secondsLeft;

		#endregion Variables

		#region Constructors

		public Nag(Manager manager, bool wait)
		{
			InitializeComponent();
			_manager = manager;

			if (wait)
			{
				_secondsLeft = WaitSeconds;
				_buttonContinue.Enabled = false;
				_buttonContinue.Text = "Continue (" + _secondsLeft + ")";
				_timer.Start();
			}
		}

		#endregion Constructors

		#region Designer

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.components = new Container();
			this._labelMessage = new Label();
			this._buttonContinue = new Button();
			this._buttonActivate = new Button();
			this._buttonCancel = new Button();
			this._timer = new Timer(this.components);
			this.SuspendLayout();
			// 
			// _labelMessage
			// 
			this._labelMessage.Location = new Point(12, 12);
			this._labelMessage.Name = "_labelMessage";
			this._labelMessage.Size = new Size(300, 56);
			this._labelMessage.Text = "This copy of Lormevia Explorer is not activated.\n\n"
				+ "Please activate it to use the explorer without this reminder.";
			// 
			// _buttonContinue
			// 
			this._buttonContinue.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this._buttonContinue.DialogResult = DialogResult.OK;
			this._buttonContinue.Location = new Point(78, 78);
			this._buttonContinue.Name = "_buttonContinue";
			this._buttonContinue.Size = new Size(74, 24);
			this._buttonContinue.TabIndex = 0;
			this._buttonContinue.Text = "Continue";
			this._buttonContinue.UseVisualStyleBackColor = true;
			// 
			// _buttonActivate
			// 
			this._buttonActivate.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this._buttonActivate.Location = new Point(158, 78);
			this._buttonActivate.Name = "_buttonActivate";
			this._buttonActivate.Size = new Size(74, 24);
			this._buttonActivate.TabIndex = 1;
			this._buttonActivate.Text = "Activate...";
			this._buttonActivate.UseVisualStyleBackColor = true;
			this._buttonActivate.Click += new EventHandler(this._buttonActivate_Click);
			// 
			// _buttonCancel
			// 
			this._buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this._buttonCancel.DialogResult = DialogResult.Cancel;
			this._buttonCancel.Location = new Point(238, 78);
			this._buttonCancel.Name = "_buttonCancel";
			this._buttonCancel.Size = new Size(74, 24);
			this._buttonCancel.TabIndex = 2;
			this._buttonCancel.Text = "Cancel";
			this._buttonCancel.UseVisualStyleBackColor = true;
			// 
			// _timer
			// 
			this._timer.Interval = 1000;
			this._timer.Tick += new EventHandler(this._timer_Tick);
			// 
			// Nag
			// 
			this.AutoScaleDimensions = new SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.CancelButton = this._buttonCancel;
			this.ClientSize = new Size(324, 114);
			this.Controls.Add(this._labelMessage);
			this.Controls.Add(this._buttonContinue);
			this.Controls.Add(this._buttonActivate);
			this.Controls.Add(this._buttonCancel);
			this.FormBorderStyle = FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "Nag";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Lormevia Explorer Trial";
			this.ResumeLayout(false);
		}

		#endregion Designer

		#region Form Management

		private void _timer_Tick(object sender, EventArgs e)
		{
			// The constructor already shows "(5)", so the first four ticks show 4 to 1 and the
			// fifth tick reaches 0 and enables the button, about five seconds in all.
			if (--_secondsLeft > 0)
			{
				_buttonContinue.Text = "Continue (" + _secondsLeft + ")";
			}
			else
			{
				_timer.Stop();
				_buttonContinue.Text = "Continue";
				_buttonContinue.Enabled = true;
			}
		}

		private void _buttonActivate_Click(object sender, EventArgs e)
		{
			// The nag closes without OK, so no explorer opens, and the Activate dialog follows.
			Hide();
			this.DialogResult = DialogResult.Cancel;
			_manager.ExecuteCommand(Command.Activate);
		}

		#endregion Form Management
	}
}
