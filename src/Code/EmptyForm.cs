using System.Windows.Forms;

namespace CaldaRen.Code
{
	/// <summary>
	/// A plain empty form; the Manager shows and closes one at start-up.
	/// </summary>
	internal class EmptyForm : Form
	{
		public EmptyForm()
		{
			ShowInTaskbar = false;
			FormBorderStyle = FormBorderStyle.None;
			Size = new System.Drawing.Size(1, 1);
		}
	}
}
