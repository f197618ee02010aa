/*
 * Reports whether a process runs under WOW64, the 32-bit layer of 64-bit Windows, through
 * kernel32's IsWow64Process. A failed call, or any exception such as denied access to
 * process.Handle, gives false. StringExtensions.IsInteger is true when int.TryParse accepts the
 * string.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Gold_Manager
{
    public static class Win64Emulator
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool IsWow64Process(IntPtr hProcess, out bool wow64Process);

        //Запущен ли 32-битный процесс в эмуляторе 64-битной Windows
        public static bool IsWin64Emulator(Process process)
        {
            try
            {
                // True only when the call succeeds and also reports WOW64, since a failed call
                // leaves the out flag meaningless.
                return IsWow64Process(process.Handle, out bool wow64) && wow64;
            }
            catch
            {
                return false;
            }
        }
    }

    public static class StringExtensions
    {
        public static bool IsInteger(this string s)
        {
            return int.TryParse(s, out _);
        }
    }
}
