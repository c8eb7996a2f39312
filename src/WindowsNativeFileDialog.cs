/*
 * Shows the Windows common save or open dialog for an exported save file and returns the chosen
 * path. Both public entry points go through TryShow. TryShow fills the native OPENFILENAMEW layout
 * with a filter, a default extension and an unmanaged path buffer, calls comdlg32, and reads the
 * path back out of that buffer.
 */
using System;
using System.Runtime.InteropServices;

namespace InternetCafeIdle
{
    /// <summary>
    /// The Windows common save and open dialogs for exported saves. Elsewhere IsSupported is false
    /// and both dialogs report a cancel.
    /// </summary>
    public static class WindowsNativeFileDialog
    {
        /// <summary>
        /// Path buffer size in characters. The suggested name is cut to 4095 characters so a
        /// terminating zero always remains.
        /// </summary>
        private const int MaxPathChars = 4096;
        /// <summary>
        /// Win32 OFN_ flag values. Both dialogs use the Explorer style, leave the current directory
        /// unchanged and need an existing folder; save adds an overwrite prompt and open needs an
        /// existing file.
        /// </summary>
        private const int OfnOverwritePrompt = 0x00000002;
        private const int OfnNoChangeDir = 0x00000008;
        private const int OfnPathMustExist = 0x00000800;
        private const int OfnFileMustExist = 0x00001000;
        private const int OfnExplorer = 0x00080000;
        /// <summary>
        /// Pairs of display text and pattern, each ended by a zero, with one more zero closing the
        /// list.
        /// </summary>
        private const string Filter = "Internet Cafe save (*" + GameSaveService.ExportFileExtension + ")\0*" + GameSaveService.ExportFileExtension + "\0\0";

        /// <summary>
        /// Field order, field sizes and Unicode strings must match the native OPENFILENAMEW.
        /// lStructSize passes the marshalled size so the function knows which layout it received.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OpenFileName
        {
            public int lStructSize;
            public IntPtr hwndOwner;
            public IntPtr hInstance;
            public string lpstrFilter;
            public IntPtr lpstrCustomFilter;
            public int nMaxCustFilter;
            public int nFilterIndex;
            public IntPtr lpstrFile;
            public int nMaxFile;
            public IntPtr lpstrFileTitle;
            public int nMaxFileTitle;
            public string lpstrInitialDir;
            public string lpstrTitle;
            public int Flags;
            public short nFileOffset;
            public short nFileExtension;
            public string lpstrDefExt;
            public IntPtr lCustData;
            public IntPtr lpfnHook;
            public IntPtr lpTemplateName;
            public IntPtr pvReserved;
            public int dwReserved;
            public int FlagsEx;
        }

        /// <summary>
        /// Returns false on a cancel as well as on a failure; no error code is collected.
        /// </summary>
        [DllImport("comdlg32.dll", EntryPoint = "GetSaveFileNameW", CharSet = CharSet.Unicode, SetLastError = false)]
        private static extern bool GetSaveFileNameW(ref OpenFileName openFileName);

        [DllImport("comdlg32.dll", EntryPoint = "GetOpenFileNameW", CharSet = CharSet.Unicode, SetLastError = false)]
        private static extern bool GetOpenFileNameW(ref OpenFileName openFileName);

        public static bool IsSupported => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

        public static bool TryShowSaveDialog(string suggestedFileName, out string destinationFilePath)
        {
            return TryShow(true, suggestedFileName, out destinationFilePath);
        }

        public static bool TryShowOpenDialog(out string sourceFilePath)
        {
            return TryShow(false, null, out sourceFilePath);
        }

        /// <summary>
        /// False, with an empty path, on a cancel or where the dialog does not exist.
        /// </summary>
        private static bool TryShow(bool save, string suggestedFileName, out string filePath)
        {
            filePath = string.Empty;
            if (!IsSupported)
            {
                return false;
            }

            // A zero-filled array is copied into the buffer, giving the dialog its starting name,
            // or an empty one, already zero-terminated.
            char[] initial = new char[MaxPathChars];
            if (!string.IsNullOrEmpty(suggestedFileName))
            {
                suggestedFileName.CopyTo(0, initial, 0, Math.Min(suggestedFileName.Length, MaxPathChars - 1));
            }

            IntPtr buffer = Marshal.AllocHGlobal(MaxPathChars * sizeof(char));
            try
            {
                Marshal.Copy(initial, 0, buffer, MaxPathChars);
                // The default extension is given without its dot. The dialog adds it when the user
                // types a name without an extension.
                OpenFileName dialog = new OpenFileName
                {
                    lStructSize = Marshal.SizeOf(typeof(OpenFileName)),
                    lpstrFilter = Filter,
                    nFilterIndex = 1,
                    lpstrFile = buffer,
                    nMaxFile = MaxPathChars,
                    lpstrDefExt = GameSaveService.ExportFileExtension.TrimStart('.'),
                    Flags = OfnExplorer | OfnNoChangeDir | OfnPathMustExist
                        | (save ? OfnOverwritePrompt : OfnFileMustExist)
                };

                bool accepted = save ? GetSaveFileNameW(ref dialog) : GetOpenFileNameW(ref dialog);
                if (!accepted)
                {
                    return false;
                }

                // The dialog writes the chosen path into the same buffer. Reading stops at the
                // first zero, and an empty result counts as a cancel.
                filePath = Marshal.PtrToStringUni(buffer) ?? string.Empty;
                return filePath.Length > 0;
            }
            finally
            {
                // Freed in finally, so a cancel or an exception does not leak the unmanaged
                // buffer.
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
