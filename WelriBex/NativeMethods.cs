/*
 * Declares the user32 SetProcessDPIAware call, which marks the whole process as DPI aware so
 * Windows stops bitmap-scaling its windows; the returned bool reports whether the call succeeded.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;

// from our tutorial, https://social.msdn.microsoft.com/Forums/vstudio/en-US/c060e893-b5f7-44b3-86d7-9894234f91ce/doing-controlpaint-etc-in-a-visual-studio-2005-tools-application-outlook-2007-addin?forum=vststools
// and additional Info to set DPI awareness https://social.msdn.microsoft.com/Forums/azure/en-US/fd1a6a9e-e20a-40e9-8c55-e5d70c6305f3/scale-this-application-with-new-high-dpi-features-support-proposal-tooling-gap?forum=windowssdk

namespace WelriBex
{
    internal class NativeMethods
    {
        [DllImport("user32.dll")]
        internal static extern bool SetProcessDPIAware();
    }
}
