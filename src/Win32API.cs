/*
 * Declares the user32 RegisterWindowMessage call that Form1 uses to get its message numbers.
 */
using System.Runtime.InteropServices;

namespace SmartByteTelemetry
{
    public static class Win32API
    {
        private const string USER32 = "user32.dll";

        [DllImport(USER32, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern uint RegisterWindowMessage(string lpString);
    }
}
