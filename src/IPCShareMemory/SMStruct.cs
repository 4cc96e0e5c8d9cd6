using System.Runtime.InteropServices;

namespace IPCShareMemory
{
    //header of the shared memory: four ints
    [StructLayout(LayoutKind.Sequential)]
    internal struct SMParentStruct_Header
    {
        public int intClientPoint;
        public int intServerPoint;
        public int intRowCount;
        public int intRowSize;
    }

    //header of each row: flag 1 byte, data size 4 bytes
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct SMChildStruct_RowHeader
    {
        /// <summary>
        /// Pack = 1 keeps the row header at 5 bytes, where default packing would put 3 bytes after
        /// the flag.
        /// </summary>
        public byte bytFlag;
        public int intDataSize;
    }
}
