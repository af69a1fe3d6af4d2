using System;
using System.Drawing;
using System.Windows.Forms;

namespace syneTo
{
	/// <summary>
	/// Covers one secondary screen while the login form is shown on the primary one. Clicking or
	/// activating it hands the focus back to the login form, and only CloseBlocker closes it.
	/// </summary>
	public class ScreenBlockerForm : Form
	{
		private readonly Action m_activateAuthForm;
		private bool m_closeRequested;

		public ScreenBlockerForm(Action activateAuthForm)
		{
			m_activateAuthForm = activateAuthForm;
			FormBorderStyle = FormBorderStyle.None;
			StartPosition = FormStartPosition.Manual;
			TopMost = true;
			ShowInTaskbar = false;
			BackColor = Color.Black;
			MouseDown += (s, e) => m_activateAuthForm?.Invoke();
		}

		public void SetScreen(Screen screen)
		{
			Bounds = screen.Bounds;
		}

		public void CloseBlocker()
		{
			m_closeRequested = true;
			Close();
		}

		protected override void OnActivated(EventArgs e)
		{
			base.OnActivated(e);
			m_activateAuthForm?.Invoke();
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			// A user cannot close the blocker, Alt+F4 included; other reasons, such as Windows shutdown,
			// still can.
			if (!m_closeRequested && e.CloseReason == CloseReason.UserClosing)
			{
				e.Cancel = true;
				return;
			}

			base.OnFormClosing(e);
		}
	}
}
