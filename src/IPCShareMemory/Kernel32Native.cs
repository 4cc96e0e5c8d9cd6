/*
 * Declares the kernel32 entry points and constants used to create, open, map and unmap named file
 * mappings. It also covers named event creation, signalling and waiting. Handles returned here are
 * raw IntPtr values that callers must release with CloseHandle.
 */
using System;
using System.Runtime.InteropServices;

namespace IPCShareMemory
{
    //kernel32 calls for named events and file mappings
    internal class Kernel32Native
    {
        public enum FileMap : uint
        {
            FILE_MAP_WRITE = 0x0002,
            /// <summary>
            /// FILE_MAP_ALL_ACCESS grants read and write; FILE_MAP_WRITE alone is the narrower
            /// option for attaching.
            /// </summary>
            FILE_MAP_ALL_ACCESS = 0x000F001F
        }

        public const uint PAGE_READWRITE = 0x04;
        /// <summary>
        /// Passed as the file handle to CreateFileMapping, so the mapping is backed by the paging
        /// file and not by a disk file.
        /// </summary>
        public static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        [DllImport("kernel32.dll")]
        public static extern IntPtr CreateEvent(IntPtr inpAEventAttributes, bool bolAManualReset,
            bool bolAInitialState, string ustrAName);

        [DllImport("kernel32.dll")]
        public static extern bool SetEvent(IntPtr inpAEvent);

        /// <summary>
        /// The timeout is in milliseconds; the uint result tells a signalled object apart from a
        /// timeout.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern uint WaitForSingleObject(IntPtr inpAHandle, int intAMilliseconds);

        [DllImport("kernel32.dll")]
        public static extern bool CloseHandle(IntPtr inpAHandle);

        [DllImport("kernel32.dll")]
        public static extern IntPtr CreateFileMapping(IntPtr inpAFile, IntPtr inpAAttributes, uint uintAProtect,
            uint uintAMaximumSizeHigh, uint uintAMaximumSizeLow, string ustrAName);

        [DllImport("kernel32.dll")]
        public static extern IntPtr OpenFileMapping(FileMap enmADesiredAccess, bool bolAInheritHandle, string ustrAName);

        [DllImport("kernel32.dll")]
        public static extern IntPtr MapViewOfFile(IntPtr inpAFileMapping, FileMap enmADesiredAccess,
            uint uintAFileOffsetHigh, uint uintAFileOffsetLow, UIntPtr uinpANumberOfBytesToMap);

        [DllImport("kernel32.dll")]
        public static extern bool UnmapViewOfFile(IntPtr inpABaseAddress);
    }//class Kernel32Native
}
