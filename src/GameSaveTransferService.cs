/*
 * Moves save data between the game and files outside it. Export rejects an empty payload and
 * builds a file name from the cafe name. It then either hands the bytes to the browser bridge or
 * shows a native save dialog, writes the file and checks its length. Import reports through a
 * callback: the browser bridge answers whenever it finishes, while the native path shows a dialog,
 * checks that the file exists and is at most 16 MiB, and calls back before returning. The browser
 * bridge is checked first, so it is used whenever it reports support.
 */
using System;
using System.IO;

namespace InternetCafeIdle
{
    internal readonly struct SaveFileSelectionResult
    {
        public SaveFileSelectionResult(SaveFileSelectionStatus status, string fileName, byte[] bytes, string errorMessage = null)
        {
            Status = status;
            // A null file name or error message becomes an empty string, so readers need no null
            // checks. Bytes is stored as passed and is null for every non-success result built
            // here.
            FileName = fileName ?? string.Empty;
            Bytes = bytes;
            ErrorMessage = errorMessage ?? string.Empty;
        }

        public SaveFileSelectionStatus Status { get; }
        public string FileName { get; }
        public byte[] Bytes { get; }
        public string ErrorMessage { get; }
    }

    public readonly struct ImportedSaveSummary
    {
        public ImportedSaveSummary(string sourceFilePath, string cafeName, int saveVersion)
        {
            SourceFilePath = sourceFilePath ?? string.Empty;
            // The file name comes from the already normalized path, so a null source path gives an
            // empty name.
            FileName = Path.GetFileName(SourceFilePath);
            CafeName = cafeName ?? string.Empty;
            SaveVersion = saveVersion;
        }

        public string SourceFilePath { get; }
        public string FileName { get; }
        public string CafeName { get; }
        public int SaveVersion { get; }
    }

    internal readonly struct SaveImportSelection
    {
        public SaveImportSelection(string sourceFileName, byte[] bytes, ImportedSaveSummary summary)
        {
            SourceFileName = sourceFileName ?? string.Empty;
            Bytes = bytes;
            Summary = summary;
        }

        public string SourceFileName { get; }
        public byte[] Bytes { get; }
        public ImportedSaveSummary Summary { get; }
        /// <summary>
        /// A null array and a zero-length array both count as no file.
        /// </summary>
        public bool HasFile => Bytes != null && Bytes.Length != 0;
    }

    public sealed class GameSaveTransferService
    {
        /// <summary>
        /// Native dialogs need both the platform capability flag and the dialog wrapper's own
        /// support check.
        /// </summary>
        public bool IsNativeFileDialogSupported =>
            RuntimePlatformCapabilities.Current.SupportsNativeFileDialog &&
            WindowsNativeFileDialog.IsSupported;

        public bool IsExportSupported => IsNativeFileDialogSupported || WebGLFileTransferBridge.IsSupported;
        public bool IsImportSupported => IsNativeFileDialogSupported || WebGLFileTransferBridge.IsSupported;

        /// <summary>
        /// A true return means no error occurred, which includes the user cancelling. Exported says
        /// whether bytes actually reached a destination. On false, errorMessage holds the reason.
        /// </summary>
        public bool TryExport(
            string cafeName,
            byte[] bytes,
            out bool exported,
            out string errorMessage)
        {
            exported = false;
            errorMessage = string.Empty;
            if (bytes == null || bytes.Length == 0)
            {
                errorMessage = "The exported save payload is empty.";
                return false;
            }

            string suggestedFileName = BuildSuggestedExportFileName(cafeName);
            // On the browser path the download result is both exported and the return value, so a
            // failed download counts as an error.
            if (WebGLFileTransferBridge.IsSupported)
            {
                exported = WebGLFileTransferBridge.TryDownload(suggestedFileName, bytes, out errorMessage);
                return exported;
            }

            if (!IsNativeFileDialogSupported)
            {
                errorMessage = "Save export is unavailable on this platform.";
                return false;
            }

            if (!WindowsNativeFileDialog.TryShowSaveDialog(suggestedFileName, out string destinationFilePath))
            {
                // Closing the save dialog without choosing a path is not an error: the method
                // returns true and exported stays false.
                return true;
            }

            try
            {
                File.WriteAllBytes(destinationFilePath, bytes);
                var info = new FileInfo(destinationFilePath);
                // The file is checked again after writing. If 1000 bytes were sent and 990 are on
                // disk, the method reports failure even though a file exists.
                if (!info.Exists || info.Length != bytes.Length)
                {
                    errorMessage = "The exported save could not be written completely.";
                    return false;
                }

                exported = true;
                return true;
            }
            catch (Exception exception)
            {
                // IO and permission exceptions become a false result carrying their message
                // instead of propagating.
                errorMessage = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// A null callback throws before any dialog opens. On the native paths completed runs
        /// before this method returns. On the browser path it runs whenever the bridge delivers its
        /// result.
        /// </summary>
        internal void RequestImport(Action<SaveFileSelectionResult> completed)
        {
            if (completed == null)
            {
                throw new ArgumentNullException(nameof(completed));
            }

            if (WebGLFileTransferBridge.IsSupported)
            {
                // 16 MiB is 16,777,216 bytes, the same cap the native path checks below.
                WebGLFileTransferBridge.RequestImport(
                    1024 * 1024 * 16,
                    result => completed(ConvertWebSelection(result)));
                return;
            }

            if (!IsNativeFileDialogSupported)
            {
                // Neither mechanism is available, so this returns Failed with an empty error
                // message.
                completed(new SaveFileSelectionResult(SaveFileSelectionStatus.Failed, string.Empty, null));
                return;
            }

            if (!TrySelectImportSource(out string sourceFilePath))
            {
                completed(new SaveFileSelectionResult(SaveFileSelectionStatus.Canceled, string.Empty, null));
                return;
            }

            try
            {
                var info = new FileInfo(sourceFilePath);
                if (!info.Exists)
                {
                    completed(new SaveFileSelectionResult(
                        SaveFileSelectionStatus.Failed,
                        string.Empty,
                        null,
                        "The selected save file does not exist."));
                    return;
                }

                // The size is checked before reading, so an oversized file is never loaded.
                // Exactly 16,777,216 bytes passes and one byte more is TooLarge. TooLarge keeps
                // the file name for the caller's message.
                if (info.Length > 1024 * 1024 * 16)
                {
                    completed(new SaveFileSelectionResult(SaveFileSelectionStatus.TooLarge, info.Name, null));
                    return;
                }

                // ReadAllBytes runs inside the try, so a read failure after the checks still
                // reaches the callback as Failed.
                completed(new SaveFileSelectionResult(
                    SaveFileSelectionStatus.Success,
                    info.Name,
                    File.ReadAllBytes(sourceFilePath)));
            }
            catch (Exception exception)
            {
                completed(new SaveFileSelectionResult(SaveFileSelectionStatus.Failed, string.Empty, null, exception.Message));
            }
        }

        /// <summary>
        /// Uses only the native dialog, with no support check and no browser path.
        /// </summary>
        public bool TrySelectExportDestination(string cafeName, out string destinationFilePath)
        {
            return WindowsNativeFileDialog.TryShowSaveDialog(
                BuildSuggestedExportFileName(cafeName),
                out destinationFilePath);
        }

        public bool TrySelectImportSource(out string sourceFilePath)
        {
            return WindowsNativeFileDialog.TryShowOpenDialog(out sourceFilePath);
        }

        /// <summary>
        /// Trims the name and drops every whitespace character and every character the current
        /// platform forbids in file names. For example "Cafe / One" becomes "CafeOne.ic98save". A
        /// null name, or one with nothing left, gives "InternetCafe98.ic98save".
        /// </summary>
        private static string BuildSuggestedExportFileName(string cafeName)
        {
            string normalized = (cafeName ?? string.Empty).Trim();
            char[] invalidCharacters = Path.GetInvalidFileNameChars();
            var safe = new System.Text.StringBuilder(normalized.Length);
            foreach (char character in normalized)
            {
                if (!char.IsWhiteSpace(character) && Array.IndexOf(invalidCharacters, character) < 0)
                {
                    safe.Append(character);
                }
            }

            string baseName = safe.ToString();
            if (string.IsNullOrEmpty(baseName))
            {
                baseName = "InternetCafe98";
            }

            return baseName + ".ic98save";
        }

        private static SaveFileSelectionResult ConvertWebSelection(WebGLFileSelectionResult result)
        {
            // Known bridge statuses map one to one and any other value becomes Failed. Only the
            // status, file name and bytes carry over, with no error message.
            SaveFileSelectionStatus status = result.Status switch
            {
                WebGLFileSelectionStatus.Success => SaveFileSelectionStatus.Success,
                WebGLFileSelectionStatus.Canceled => SaveFileSelectionStatus.Canceled,
                WebGLFileSelectionStatus.TooLarge => SaveFileSelectionStatus.TooLarge,
                WebGLFileSelectionStatus.Busy => SaveFileSelectionStatus.Busy,
                _ => SaveFileSelectionStatus.Failed
            };

            return new SaveFileSelectionResult(
                status,
                result.FileName,
                result.Bytes);
        }
    }
}
