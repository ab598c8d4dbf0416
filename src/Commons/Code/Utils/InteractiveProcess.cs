/*
 * Asks Windows, through kernel32, which session owns the physical console.
 */
using System;
using System.Runtime.InteropServices;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils
{
    public static class InteractiveProcess
    {
        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        /// <summary>The Windows session at the console; 0xFFFFFFFF where there is none.</summary>
        public static uint GetActiveSessionId()
        {
            // Where kernel32 or its export can't be found, as on a system without Windows, both
            // catches return the value the function itself uses for no console session, so callers
            // test one value.
            try
            {
                return WTSGetActiveConsoleSessionId();
            }
            catch (DllNotFoundException)
            {
                return 0xFFFFFFFF;
            }
            catch (EntryPointNotFoundException)
            {
                return 0xFFFFFFFF;
            }
        }
    }
}
