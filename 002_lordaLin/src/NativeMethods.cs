/*
 * Exposes the Win32 OutputDebugString call, which sends text to an attached debugger.
 */
using System.Runtime.InteropServices;

internal static class NativeMethods
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    public static extern void OutputDebugString(string lpOutputString);
}
