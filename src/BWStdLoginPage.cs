/*
 * Wraps a BWLoginPage1 control as a login page, and its navigation strip and dispose hooks do
 * nothing. enablePane toggles each direct child control, keeps btnCancel usable when disabling,
 * and remembers the state so postInit can apply it again.
 */
using BWSmartClientCore;
using System.Drawing;
using System.Windows.Forms;

namespace JalnoVio
{
	public class BWStdLoginPage: BWLoginPageIfc
	{

		BWController _uiCtrl;
		BWLoginPage1 _page = null;
		bool _enable = true;

		public BWStdLoginPage (BWController c)
		{
			_uiCtrl = c;
		}

		public Control createPane ()
		{
			_page = new BWLoginPage1 (_uiCtrl);
			return _page;
		}

		public void dispose ()
		{
		}

		public void setNavStrip (ToolStrip s)
		{
		}

		public void postInit ()
		{
			if (!_enable) enablePane (false);
		}

		/// <summary>
		/// Before createPane runs, only _enable is recorded.
		/// </summary>
		public void enablePane (bool enable)
		{
			_enable = enable;
			Control c = _page;
			if (c != null) {
				foreach (Control e in c.Controls) {
					e.Enabled = enable;
				}
				if (!enable) c.Controls ["btnCancel"].Enabled = true;
			}
		}

		/// <summary>
		/// Writes into the label7 control in red, so createPane must have run first.
		/// </summary>
		public void setError (string title, string msg)
		{
			Control l = _page.Controls["label7"];
			l.ForeColor = Color.Red;
			l.Text = string.Format("{0}:\n{1}", title, msg);
		}

	}//BWStdLoginPage
}
