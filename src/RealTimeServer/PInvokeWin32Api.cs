/*
 * Reads, writes and deletes NTFS alternate data streams by handing the name file:stream to the
 * Win32 file functions. Text is stored as UTF-8 bytes with no byte-order mark. Every handle that
 * opens is closed in a finally block before the method returns.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace RealTimeServer
{
    /// <summary>
    /// NTFS alternate data streams (file:stream) through kernel32.
    /// </summary>
    public class PInvokeWin32Api
    {
        private const uint GENERIC_READ = 0x80000000;
        private const uint GENERIC_WRITE = 0x40000000;
        private const uint FILE_SHARE_READ = 1;
        private const uint CREATE_ALWAYS = 2;
        private const uint OPEN_EXISTING = 3;
        /// <summary>
        /// CreateFileW signals failure with -1, not zero, and both open calls compare against this
        /// value.
        /// </summary>
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool WriteFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToWrite, out uint lpNumberOfBytesWritten, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool DeleteFileW(string lpFileName);

        /// <summary>
        /// The text of a stream of a file; "" when the file has no such stream.
        /// </summary>
        public static string ReadAlternateStream(string FilePath, string StreamName)
        {
            // The stream is shared for reading only, so opening fails while another process has it
            // open for writing. That failure returns "" just as a missing stream does.
            IntPtr handle = CreateFileW(FilePath + ":" + StreamName, GENERIC_READ, FILE_SHARE_READ, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            if (handle == INVALID_HANDLE_VALUE)
                return "";
            try
            {
                MemoryStream text = new MemoryStream();
                byte[] buffer = new byte[4096];
                uint iRead;
                // The loop stops when ReadFile fails or reads zero bytes, which marks the end; a
                // failure midway returns the bytes read so far.
                while (ReadFile(handle, buffer, (uint)buffer.Length, out iRead, IntPtr.Zero) && iRead > 0)
                {
                    text.Write(buffer, 0, (int)iRead);
                }
                return Encoding.UTF8.GetString(text.ToArray());
            }
            finally
            {
                CloseHandle(handle);
            }
        }

        public bool WriteAlternateStream(string FilePath, string StreamName, string Data)
        {
            // CREATE_ALWAYS replaces any existing stream, so afterwards it holds only Data; share
            // mode 0 keeps others out while writing.
            IntPtr handle = CreateFileW(FilePath + ":" + StreamName, GENERIC_WRITE, 0, IntPtr.Zero, CREATE_ALWAYS, 0, IntPtr.Zero);
            if (handle == INVALID_HANDLE_VALUE)
                return false;
            try
            {
                // A null Data writes an empty stream instead of failing.
                byte[] bytes = Encoding.UTF8.GetBytes(Data ?? "");
                uint iWritten;
                return WriteFile(handle, bytes, (uint)bytes.Length, out iWritten, IntPtr.Zero);
            }
            finally
            {
                CloseHandle(handle);
            }
        }

        public bool DeleteAlternateStream(string FilePath, string StreamName)
        {
            // Deleting the name file:stream removes just that stream and leaves the file's main
            // data in place.
            return DeleteFileW(FilePath + ":" + StreamName);
        }
    }
}
