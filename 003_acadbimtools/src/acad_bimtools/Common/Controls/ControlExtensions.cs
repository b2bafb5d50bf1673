/*
 * Runs an action on the thread that owns a control.
 */
using System;
using System.Windows.Forms;

namespace acad_bimtools.Common.Controls
{
    public static class ControlExtensions
    {
        /// <summary>
        /// From another thread, BeginInvoke queues the action and returns at once, so the caller
        /// may continue before the action runs. On the UI thread, the action runs synchronously.
        /// </summary>
        public static void InvokeOnUiThreadIfRequired(this Control control, Action action)
        {
            //If we're NOT on the UI thread, 
            //we need to use the Invoke method (to jump onto the UI thread) 
            if (control.InvokeRequired)
                control.BeginInvoke(action);
            //If we ARE on the UI thread already, just call the action directly
            else
                action();
        }
    }
}
