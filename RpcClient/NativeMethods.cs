/*
 * Declares Kernel32's FormatMessage for AbstractClient to look up Win32 error text; the Unicode
 * charset binds the wide variant, which writes into the StringBuilder.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Evritra.Vantage
{
    internal static class NativeMethods
    {
        [DllImport("Kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern int FormatMessage(
              int dwFlags,
              IntPtr lpSource,
              int dwMessageId,
              int dwLanguageId,
              StringBuilder lpBuffer,
              int nSize,
              IntPtr[]? arguments);
    }
}
