/*
 * Gates browser save-file transfer on the platform capability flag. TryDownload reports its
 * outcome through a bool and an error message, and RequestImport reports through a
 * WebGLFileSelectionResult passed to its callback. HandleImportCompleted takes the stored
 * pendingImport callback and clears it. It then turns the native status code, byte pointer and
 * name pointer into a result that holds managed copies of the file bytes and a UTF-8 file name.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace InternetCafeIdle
{
    internal readonly struct WebGLFileSelectionResult
    {
        public WebGLFileSelectionResult(
            WebGLFileSelectionStatus status,
            string fileName,
            byte[] bytes)
        {
            Status = status;
            // A null file name becomes empty; Bytes stays null for results without data.
            FileName = fileName ?? string.Empty;
            Bytes = bytes;
        }

        public WebGLFileSelectionStatus Status { get; }
        public string FileName { get; }
        public byte[] Bytes { get; }
    }

    internal static class WebGLFileTransferBridge
    {
        private static Action<WebGLFileSelectionResult> pendingImport;

        public static bool IsSupported => RuntimePlatformCapabilities.Current.SupportsBrowserFileTransfer;

        public static bool TryDownload(string fileName, byte[] bytes, out string errorMessage)
        {
            errorMessage = string.Empty;
            // An unsupported platform and null or empty data all give the same unavailable
            // message.
            if (!IsSupported || bytes == null || bytes.Length == 0)
            {
                errorMessage = "Browser save download is unavailable.";
                return false;
            }

            errorMessage = "Browser save download is only available in a WebGL player.";
            return false;
        }

        public static void RequestImport(
            int maximumByteCount,
            Action<WebGLFileSelectionResult> completed)
        {
            // A null callback throws before any platform check.
            if (completed == null)
            {
                throw new ArgumentNullException(nameof(completed));
            }

            if (!IsSupported)
            {
                completed(new WebGLFileSelectionResult(
                    WebGLFileSelectionStatus.Failed,
                    string.Empty,
                    null));
                return;
            }

            // Reports Busy while an earlier import is still waiting for its native completion.
            if (pendingImport != null)
            {
                completed(new WebGLFileSelectionResult(
                    WebGLFileSelectionStatus.Busy,
                    string.Empty,
                    null));
                return;
            }

            completed(new WebGLFileSelectionResult(
                WebGLFileSelectionStatus.Failed,
                string.Empty,
                null));
        }

        public static bool IsSafariIframe()
        {
            return false;
        }

        private static void HandleImportCompleted(
            IntPtr fileNamePointer,
            IntPtr bytesPointer,
            int byteCount,
            int status)
        {
            // The callback is taken and cleared before it is invoked, so a repeated native
            // completion returns early and the callback can start another import without getting
            // Busy.
            Action<WebGLFileSelectionResult> callback = pendingImport;
            pendingImport = null;
            if (callback == null)
            {
                return;
            }

            WebGLFileSelectionResult result;
            try
            {
                // Status codes outside the enum map to Failed.
                WebGLFileSelectionStatus nativeStatus =
                    Enum.IsDefined(typeof(WebGLFileSelectionStatus), status)
                        ? (WebGLFileSelectionStatus)status
                        : WebGLFileSelectionStatus.Failed;
                // A failed status, a null data pointer or a count of 0 or below carries the status
                // through with an empty name and no bytes.
                if (nativeStatus != WebGLFileSelectionStatus.Success ||
                    bytesPointer == IntPtr.Zero ||
                    byteCount <= 0)
                {
                    result = new WebGLFileSelectionResult(nativeStatus, string.Empty, null);
                }
                else
                {
                    // Copies the data into a managed array so the result does not reference the
                    // native buffer after this method returns.
                    byte[] copied = new byte[byteCount];
                    Marshal.Copy(bytesPointer, copied, 0, byteCount);
                    result = new WebGLFileSelectionResult(
                        WebGLFileSelectionStatus.Success,
                        ReadUtf8String(fileNamePointer),
                        copied);
                }
            }
            catch (Exception)
            {
                // Any error while copying or decoding is reported as Failed.
                result = new WebGLFileSelectionResult(
                    WebGLFileSelectionStatus.Failed,
                    string.Empty,
                    null);
            }

            callback(result);
        }

        private static string ReadUtf8String(IntPtr pointer)
        {
            if (pointer == IntPtr.Zero)
            {
                return string.Empty;
            }

            // Scans for the terminating zero byte; the bytes 'a', 'b', 0 give length 2 and decode
            // to "ab".
            int length = 0;
            while (Marshal.ReadByte(pointer, length) != 0)
            {
                length++;
            }

            if (length == 0)
            {
                return string.Empty;
            }

            byte[] bytes = new byte[length];
            Marshal.Copy(pointer, bytes, 0, length);
            return Encoding.UTF8.GetString(bytes);
        }

        private delegate void ImportCompletedDelegate(
            IntPtr fileNamePointer,
            IntPtr bytesPointer,
            int byteCount,
            int status);

        /// <summary>
        /// A static readonly field keeps this delegate instance reachable for as long as the type
        /// is loaded.
        /// </summary>
        private static readonly ImportCompletedDelegate ImportCompletedCallback =
            HandleImportCompleted;
    }
}
