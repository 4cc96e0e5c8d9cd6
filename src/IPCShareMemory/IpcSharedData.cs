namespace IPCShareMemory
{
    internal class IpcSharedData
    {
        //InterProcess variables
        public static string ustrSSERVER_EVENT_NAME = "RQEVENT";
        public static string ustrSWAIT_EVENT_NAME = "RPWAITEVENT";
        public static string ustrSNOTIFY_EVENT_NAME = "RPNOTIFYEVENT";
        public static string ustrSRQ_EXTRA_NAME = "KGIEXTRANAME_RQ";
        public static string ustrSRP_EXTRA_NAME = "KGIEXTRANAME";

        //----------------------------
        // byteArrayToStructure(byte[] arybytAData, object objAStruct)
        // Convert the bytes array to Struct
        //----------------------------
        public static object byteArrayToStructure(byte[] arybytAData, object objAStruct)
        {
            // objAStruct only supplies the type, and its field values are ignored. arybytAData
            // must hold at least Marshal.SizeOf of that type, since that many bytes are read.
            object objAResult = null;

            //Pin the managed byte array in memory. Native code uses the data
            System.Runtime.InteropServices.GCHandle gHandle = System.Runtime.InteropServices.GCHandle.Alloc(
                arybytAData, System.Runtime.InteropServices.GCHandleType.Pinned);

            //Marshall the pinned bytes into the structure
            objAResult = System.Runtime.InteropServices.Marshal.PtrToStructure(
                gHandle.AddrOfPinnedObject(), objAStruct.GetType());

            //Free the GCHandle
            gHandle.Free();

            return objAResult;
        }
        /// <summary>
        /// Reads Marshal.SizeOf(objAStruct) bytes from the stream's current position and advances
        /// it. If fewer bytes remain, the rest of the buffer stays zero.
        /// </summary>
        public static object MemoryToStructure(ref System.IO.MemoryStream mmsAOutData, object objAStruct)
        {
            object objAResult = null;
            byte[] tary = new byte[System.Runtime.InteropServices.Marshal.SizeOf(objAStruct)];
            mmsAOutData.Read(tary, 0, System.Runtime.InteropServices.Marshal.SizeOf(objAStruct));

            //Pin the managed byte array in memory. Native code uses the data
            System.Runtime.InteropServices.GCHandle gHandle = System.Runtime.InteropServices.GCHandle.Alloc(
                tary, System.Runtime.InteropServices.GCHandleType.Pinned);

            //Marshall the pinned bytes into the structure
            objAResult = System.Runtime.InteropServices.Marshal.PtrToStructure(
                gHandle.AddrOfPinnedObject(), objAStruct.GetType());

            //Free the GCHandle
            gHandle.Free();

            return objAResult;
        }
    } // class
}
