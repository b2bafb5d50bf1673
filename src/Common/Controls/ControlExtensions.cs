/*
 * Runs an action on the control's UI thread: queued with BeginInvoke when called from another
 * thread, otherwise run at once.
 */
using System;
using System.Windows.Forms;

namespace acad_bimtools.Common.Controls
{
    public static class ControlExtensions
    {
        public static void InvokeOnUiThreadIfRequired(this Control control, Action action)
        {
            if (control.InvokeRequired)
                control.BeginInvoke(action);
            else
                action();
        }
    }
}
