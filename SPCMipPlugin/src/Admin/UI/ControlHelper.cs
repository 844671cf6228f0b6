/*
 * Runs an action on the control's UI thread, using a blocking Invoke only when called from another
 * thread.
 */
using System.Windows.Forms;

namespace SPCMipPlugin.Admin.UI
{
	static class ControlHelper
	{
		public static void InvokeIfRequired(this Control control, MethodInvoker action)
		{
			if (control.InvokeRequired) {
				control.Invoke(action);
			} else {
				action();
			}
		}
	}
}
