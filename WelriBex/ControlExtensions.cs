/*
 * Runs an action on a control's UI thread, queuing it without waiting when called from another
 * thread, and silently skips it when the control is disposing, disposed or has no handle.
 */
using System;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace WelriBex
{
	//https://stackoverflow.com/questions/661561/how-do-i-update-the-gui-from-another-thread

	public static class ControlExtensions
	{
		public static void InvokeOnUiThreadIfRequired(this Control control, Action action)
		{
			if (!control.Disposing && !control.IsDisposed && control.IsHandleCreated )
			{
				if (control.InvokeRequired)
				{
					control.BeginInvoke((MethodInvoker)delegate { action(); });
				}
				else
				{
					action();
				}
			}
		}

	}
}
