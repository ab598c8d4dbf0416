/*
 * Wraps a native token handle so it is closed once, when the handle is disposed or finalized.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>A Windows user token, closed with CloseHandle.</summary>
    public sealed class SafeTokenHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// ownsHandle true lets ReleaseHandle run; interop marshaling uses the private
        /// parameterless constructor to build the handle from a native call's result.
        /// </summary>
        private SafeTokenHandle() : base(true)
        {
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        protected override bool ReleaseHandle()
        {
            // Zero and -1 count as invalid, so this runs only for a real handle; returning false
            // reports a failed close.
            return CloseHandle(handle);
        }
    }
}
