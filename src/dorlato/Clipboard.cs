using System;
using System.Text;

using System.Runtime.InteropServices;
using System.ComponentModel;

namespace dorlato
{
    /// <summary>
    /// a simple class to access the system clipboard
    /// </summary>
    public class Clipboard
    {
        // --- Consts

        const int LMEM_FIXED = 0;
        const int LMEM_ZEROINIT = 0x40;
        /// <summary>
        /// 0x40 | 0 asks for fixed memory filled with zeros, so the two bytes after the copied text
        /// form the string terminator.
        /// </summary>
        const int LPTR = (LMEM_ZEROINIT | LMEM_FIXED);

        // --- DLL Import functions

        [DllImport("coredll.dll", SetLastError = true)]
        static extern IntPtr LocalAlloc(uint uFlags, uint Bytes);

        [DllImport("coredll.dll", SetLastError = true)]
        static extern IntPtr LocalFree(IntPtr hMem);

        [DllImport("coredll.dll", SetLastError = true)]
        static extern bool OpenClipboard(IntPtr hWndNewOwner);

        [DllImport("coredll.dll", SetLastError = true)]
        static extern bool CloseClipboard();

        [DllImport("coredll.dll", SetLastError = true)]
        static extern bool EmptyClipboard();

        [DllImport("coredll.dll", SetLastError = true)]
        static extern bool IsClipboardFormatAvailable(ClipboardFormats uFormat);

        [DllImport("coredll.dll", SetLastError = true)]
        static extern IntPtr GetClipboardData(ClipboardFormats uFormat);

        [DllImport("coredll.dll", SetLastError = true)]
        static extern IntPtr SetClipboardData(ClipboardFormats uFormat, IntPtr hMem);

        [DllImport("coredll.dll", SetLastError = true)]
        static extern int CountClipboardFormats();

        [DllImport("coredll.dll", SetLastError = true)]
        static extern ClipboardFormats EnumClipboardFormats(ClipboardFormats uFormat);

        // --- Constructors

        /// <summary>
        /// there must not be an instance of the clipboard
        /// just use the static members
        /// </summary>
        private Clipboard()
        { 
        }

        // --- Static Properties

        /// <summary>
        /// get/set the clipboard text
        /// </summary>
        public static string Text
        {
            get
            {
                // Without a Unicode text format, or if the clipboard cannot be opened, the getter
                // returns an empty string; a zero data handle returns null.
                if (IsClipboardFormatAvailable(ClipboardFormats.UnicodeText))
                {
                    if (OpenClipboard(System.IntPtr.Zero))
                    {
                        IntPtr hGlobal = GetClipboardData(ClipboardFormats.UnicodeText);
                        if (hGlobal == IntPtr.Zero)
                        {
                            CloseClipboard();
                            return null;
                        }
                        // The text is copied into a managed string before closing, since the
                        // clipboard data handle is only meant to be read while the clipboard is
                        // open.
                        string sResult = Marshal.PtrToStringUni(hGlobal);
                        CloseClipboard();
                        return sResult;
                    }
                    return "";
                }
                return "";
            }
            set
            {
                // If the clipboard cannot be opened, the new text is not set and nothing is
                // reported. If the text cannot be set, its memory is freed and the clipboard
                // closed before the error is thrown.
                if (OpenClipboard(System.IntPtr.Zero))
                {
                    IntPtr ptrGlobal = StringToHGlobalUni(value);
                    // Removes every existing format so only the new text remains.
                    EmptyClipboard();
                    if (SetClipboardData(ClipboardFormats.UnicodeText, ptrGlobal) == IntPtr.Zero)
                    {
                        int nError = Marshal.GetLastWin32Error();
                        LocalFree(ptrGlobal);
                        CloseClipboard();
                        throw new Win32Exception(nError, "Unable to set Clipboard data");
                    }
                    CloseClipboard();
                }
            }
        }

        /// <summary>
        /// empties the clipboard
        /// </summary>
        public static void Clear()
        {
            if (OpenClipboard(System.IntPtr.Zero))
            {
                EmptyClipboard();
                CloseClipboard();
            }
        }

        // --- Local functions

        private static IntPtr StringToHGlobalUni(string s)
        {
            if (s == null)
                return IntPtr.Zero;

            // Example: "abc" takes (3 + 1) * 2 = 8 bytes, six for the text and two for the zero
            // terminator.
            int nBytes = (s.Length + 1) * 2;
            IntPtr ptrMem = LocalAlloc(LPTR, (uint)nBytes);
            byte[] abText = Encoding.Unicode.GetBytes(s);
            Marshal.Copy(abText, 0, ptrMem, abText.Length);
            return ptrMem;
        }
    }
}
