/*
 * Wraps one named file mapping and a single view of it, exposing byte copies in and out at offsets
 * within the view. Create makes the mapping or throws if that fails. Attach only opens an existing
 * mapping, and when none exists it leaves both the handle and the view zero instead of throwing.
 * Callers can test IPCHandle against IntPtr.Zero to tell whether an attach found anything. Dispose
 * releases the view and then the handle.
 */
using System;
using System.Runtime.InteropServices;

namespace IPCShareMemory
{
    internal enum enumSharedMemoryCreation
    {
        Create,
        Attach
    }

    //a named shared memory segment over kernel32's file mappings
    internal class Segment : IDisposable
    {
        private IntPtr inpFHandle = System.IntPtr.Zero;
        private IntPtr inpFView = System.IntPtr.Zero;

        //Create makes or opens the mapping of intASize bytes, Attach opens an existing one
        public Segment(string ustrAName, enumSharedMemoryCreation enmACreation, int intASize,
            Kernel32Native.FileMap enmAAccess)
        {
            if (enmACreation == enumSharedMemoryCreation.Create)
            {
                // The size goes only into the low 32 bits, so a segment is limited to what fits in
                // a uint.
                inpFHandle = Kernel32Native.CreateFileMapping(Kernel32Native.INVALID_HANDLE_VALUE, IntPtr.Zero,
                    Kernel32Native.PAGE_READWRITE, 0, (uint)intASize, ustrAName);
                if (inpFHandle == System.IntPtr.Zero)
                {
                    throw new InvalidOperationException("CreateFileMapping(" + ustrAName + ") failed");
                }
            }
            else
            {
                //stays IntPtr.Zero when no segment has that name
                inpFHandle = Kernel32Native.OpenFileMapping(enmAAccess, false, ustrAName);
            }

            if (inpFHandle != System.IntPtr.Zero)
            {
                // A zero byte count maps the whole mapping, so every offset up to the created size
                // is reachable through inpFView.
                inpFView = Kernel32Native.MapViewOfFile(inpFHandle, enmAAccess, 0, 0, UIntPtr.Zero);
            }
        }//function

        public IntPtr IPCHandle
        {
            get
            {
                return this.inpFHandle;
            }
        }

        /// <summary>
        /// Copies intALength bytes from the view into a new array. Callers must keep intAOffset
        /// plus intALength within the mapped size and must have a non-zero view, since nothing here
        /// checks either.
        /// </summary>
        public byte[] GetByteArray(int intAOffset, int intALength)
        {
            byte[] arybytResult = new byte[intALength];
            Marshal.Copy(IntPtr.Add(inpFView, intAOffset), arybytResult, 0, intALength);
            return arybytResult;
        }//public byte[] GetByteArray(int intAOffset, int intALength)

        public void SetByteArray(byte[] arybytAData, int intAOffset)
        {
            // The whole array is copied, so its length, not a separate count, decides how many
            // bytes are written.
            Marshal.Copy(arybytAData, 0, IntPtr.Add(inpFView, intAOffset), arybytAData.Length);
        }//public void SetByteArray(byte[] arybytAData, int intAOffset)

        /// <summary>
        /// The view is unmapped before its mapping handle is closed. Both fields are zeroed, so a
        /// second Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
            if (inpFView != System.IntPtr.Zero)
            {
                Kernel32Native.UnmapViewOfFile(inpFView);
                inpFView = System.IntPtr.Zero;
            }

            if (inpFHandle != System.IntPtr.Zero)
            {
                Kernel32Native.CloseHandle(inpFHandle);
                inpFHandle = System.IntPtr.Zero;
            }
        }//function
    }//class Segment
}
