/*
 * Implements a request/reply channel between processes over one named shared-memory segment, laid
 * out as a header followed by a ring of fixed-size rows, each a row header (flag and data size)
 * plus data. IPCServerShareMemory creates the segment, writes its header and a named server event,
 * and its background thread reads each row between its own read point and the client point stored
 * in the first four bytes, raising OnRead per row. IPCShareMemory attaches to the same segment by
 * name, writes a request into the row at the client point, advances that point and sets the server
 * event; its WriteData then waits on a per-row notify event for the reply. The server answers with
 * WriteData at the same row index: inline when the reply fits a row, or through a separate named
 * segment handed over by WaitClientThread when it does not. Requests too large for a row likewise
 * travel in a per-row extra segment the client creates and holds until its reply arrives.
 */
using System;
using System.Text;

using System.Threading;
namespace IPCShareMemory
{
    /// <summary>
    /// Hands one reply larger than a row to the client: it creates a named segment sized to the
    /// reply and fills it, then on its own thread signals the client's per-row notify event and
    /// waits for the client's wait event before releasing the segment and both events. Each
    /// instance serves a single reply and disposes itself when its thread ends.
    /// </summary>
    public class WaitClientThread: IDisposable
    {
        public delegate void OnWaitLogEvent(string ustrALog);
        /// <summary>
        /// Raised only when creating, setting or waiting on the events throws on the worker thread;
        /// the server subscribes its own Log, so these messages carry the server's tag.
        /// </summary>
        public event OnWaitLogEvent OnLog;

        /// <summary>
        /// Milliseconds the worker waits for the client to confirm it has attached; once this
        /// passes, the segment is released anyway.
        /// </summary>
        private int intFTimeOut = 10000;
        private string ustrFSMName = "";
        private string ustrFWaitEvent = "";
        private string ustrFNotifyEvent = "";

        private int intFSMSize = 0;
        private IntPtr inpFNotifyEvent = System.IntPtr.Zero;
        private IntPtr inpFWaitEvent = System.IntPtr.Zero;
 
        private Segment segFShareMemory = null;

        /// <summary>
        /// The title is the server's segment name followed by the row index, so the segment and the
        /// two event names built here are the same names the client builds for that row. The
        /// segment is created at intASMSize right away, before Start fills it.
        /// </summary>
        public WaitClientThread(string ustrASMTitleName, int intASMSize)
        {
            intFSMSize = intASMSize;
            ustrFSMName = ustrASMTitleName + IpcSharedData.ustrSRP_EXTRA_NAME;
            ustrFWaitEvent = ustrASMTitleName + IpcSharedData.ustrSWAIT_EVENT_NAME;
            ustrFNotifyEvent = ustrASMTitleName + IpcSharedData.ustrSNOTIFY_EVENT_NAME;

            //create sharememory
            segFShareMemory = new Segment(ustrFSMName,
                enumSharedMemoryCreation.Create, intFSMSize,
                Kernel32Native.FileMap.FILE_MAP_ALL_ACCESS);

            return;
        }//function

        /// <summary>
        /// Finalizer path; Dispose can run twice without harm because every handle is zeroed or
        /// nulled once closed.
        /// </summary>
        ~WaitClientThread()
        {
            Dispose();
        }//function

        /// <summary>
        /// Closes both events and the segment; called from the worker's finally block and from the
        /// finalizer, and the zero and null checks turn a second call into a no-op.
        /// </summary>
        public void Dispose()
        {

            if (inpFNotifyEvent != System.IntPtr.Zero)
            {
                Kernel32Native.CloseHandle(inpFNotifyEvent);
                inpFNotifyEvent = System.IntPtr.Zero;
            }

            if (inpFWaitEvent != System.IntPtr.Zero)
            {
                //close handle
                Kernel32Native.CloseHandle(inpFWaitEvent); 
                inpFWaitEvent = System.IntPtr.Zero;
            }


            if (segFShareMemory != null)
            {
                segFShareMemory.Dispose();
                segFShareMemory = null;
            }

        }//function

        /// <summary>
        /// Passes the message to subscribers, or does nothing when there are none.
        /// </summary>
        private void Log(string ustrALog)
        {
            if (OnLog != null)
            {

                OnLog(ustrALog);
            }

        }//private void Log(string ustrALog)

        //put the reply in the segment, then hand it on to the client on a thread of its own
        public void Start(byte[] arybytAData)
        {
            // Array.Resize gives the parameter an array of exactly the segment size, zero-padding
            // a short input or cutting a long one, so SetByteArray fills the whole segment without
            // overrunning it; the caller's own array is not modified.
            System.Array.Resize(ref arybytAData, intFSMSize);
            segFShareMemory.SetByteArray(arybytAData, 0);
            // The data is in place before the thread starts, so the segment already holds the full
            // reply when the client is signalled.
            new Thread(new ThreadStart(this.ThreadProc)).Start();
        }//public void Start(byte[] arybytAData)

        /// <summary>
        /// The order matters: the notify event wakes the client, which attaches to the segment and
        /// then sets the wait event; only after that wait returns, or after intFTimeOut ms, does
        /// finally dispose the segment. Both events are named and auto-reset, so CreateEvent opens
        /// the client's event when it already exists.
        /// </summary>
        private void ThreadProc()
        {
            uint uintAResult = 0x00;

            try
            {
                //create notify and wait events
                inpFNotifyEvent = Kernel32Native.CreateEvent(IntPtr.Zero, false, false, ustrFNotifyEvent);
                inpFWaitEvent = Kernel32Native.CreateEvent(IntPtr.Zero, false, false, ustrFWaitEvent);

                //Notify to RP
                Kernel32Native.SetEvent(inpFNotifyEvent);

                //wait RP finish data processing
                uintAResult = Kernel32Native.WaitForSingleObject(inpFWaitEvent, intFTimeOut);

            }
            catch (Exception ex)
            {
                Log("WaitClientThread.ThreadProc exception,Msg=" + ex.ToString());
            }
            finally
            {
                // Runs whether the wait succeeded, timed out or threw, so the segment and event
                // handles are released at the end of every reply thread.
                Dispose();
            }

            return;
        }//private void ThreadProc()


    }//class WaitClientThread

    /// <summary>
    /// Server side of the channel: it owns the segment and its header, listens on the named server
    /// event, reads new requests in ring order and raises OnRead, and writes replies back into the
    /// requesting row. Call Open first; the event thread it starts keeps looping until Dispose sets
    /// the termination flag.
    /// </summary>
    public class IPCServerShareMemory: IDisposable
    {
        public delegate void OnErrorLogEvent(int intATag, string ustrALog);
        public event OnErrorLogEvent OnErrorLog;

        /// <summary>
        /// intASMIndex is the row the request occupied; pass it back to WriteData so the reply
        /// lands in the row and event the client is waiting on.
        /// </summary>
        public delegate void OnReadEvent(int intATag, byte[] aryubytAData, int intACount, int intASMIndex);
        public event OnReadEvent OnRead;


        /// <summary>
        /// Passed unchanged with every OnErrorLog and OnRead call, so one handler attached to
        /// several servers can tell them apart.
        /// </summary>
        private int intFTag = 0;
        /// <summary>
        /// Next row the event thread will read. It is kept across signals so each request is
        /// delivered once, and Open copies it into the header's server point.
        /// </summary>
        private int intFServerPoint = 0;

        private int intFRowCount = 0; //record count
        private int intFRowSize = 0; //record size
        private int intFTotalRowSize = 0; //intFRowSize + HeaderSize
        private int intFSMSize = 0;   //shared momory size

        private Segment segFShareMemory = null;

        //local variables
        private string ustrFSMName = "";
        /// <summary>
        /// Name of the auto-reset event clients set after publishing a request; built in Open from
        /// the segment name.
        /// </summary>
        private string ustrFEventName = "";

        /// <summary>
        /// Handle the event thread waits on; zero until Open creates it.
        /// </summary>
        private IntPtr inpFServerEvent = System.IntPtr.Zero;

        private int intFSMHeaderSize = 0;
        private int intFSMRowHeaderSize = 0;  //header size of per row


        //thread event
        private System.Threading.Thread thrFEventThread = null;
        /// <summary>
        /// Wait slice in milliseconds for the event thread; the loop re-checks bolFThreadTerminated
        /// after every timeout, so Dispose ends the thread within about this long.
        /// </summary>
        private int intFThreadTimeout = 200;
        private bool bolFThreadTerminated = false;

        private delegate void OnThreadEvent();
        /// <summary>
        /// Bound to OnEventSignal in the constructor and invoked by ThreadProc whenever the server
        /// event is signalled.
        /// </summary>
        private event OnThreadEvent OnThreadNotify;


        /// <summary>
        /// Used only to obtain the marshalled header size; Open builds its own header instance.
        /// </summary>
        private SMParentStruct_Header sttFSMHeader;

        /// <summary>
        /// Only measures the header and row header with Marshal.SizeOf and wires the thread
        /// notification; no OS objects exist until Open.
        /// </summary>
        public IPCServerShareMemory()
        {
            //init
            sttFSMHeader = new SMParentStruct_Header();
            //Write the parent's sharememory header length
            SMChildStruct_RowHeader tstruct = new SMChildStruct_RowHeader();
            //parent's sharememory header length
            intFSMHeaderSize = System.Runtime.InteropServices.Marshal.SizeOf(sttFSMHeader);

            //child's sharememory header length
            //RowHeader is the child's struct
            intFSMRowHeaderSize = System.Runtime.InteropServices.Marshal.SizeOf(tstruct);

            //--------------------------------------------------
            // for event thread
            //--------------------------------------------------

            OnThreadNotify = new OnThreadEvent(this.OnEventSignal);
        }//function
        ~IPCServerShareMemory()
        {
            Dispose();
        }//function
        /// <summary>
        /// Setting the termination flag first lets the event thread's loop end at its next timeout;
        /// the event handle and segment are then closed. A repeated call finds them cleared and
        /// does nothing more.
        /// </summary>
        public void Dispose()
        {
            bolFThreadTerminated = true;

            if (inpFServerEvent != System.IntPtr.Zero)
            {
                Kernel32Native.CloseHandle(inpFServerEvent);
                inpFServerEvent = System.IntPtr.Zero;
            }

            if (segFShareMemory != null)
            {
                segFShareMemory.Dispose();
                segFShareMemory = null;
            }

        }//function

        /// <summary>
        /// Forwards to Dispose() and ignores disposing.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            Dispose();
        }//function

        /// <summary>
        /// Arbitrary caller-chosen number echoed in every OnErrorLog and OnRead callback.
        /// </summary>
        public int Tag
        {
            get
            {
                return this.intFTag;
            }
            set
            {
                this.intFTag = value;
            }
        }

        /// <summary>
        /// Prefixes the text and adds the tag; nothing happens when no handler is attached.
        /// </summary>
        private void Log(string ustrALog)
        {
            if (OnErrorLog != null)
            {
                OnErrorLog(intFTag, "IPCServerLog=" + ustrALog);
            }
            
        }//private void Log(string ustrALog)

        /// <summary>
        /// Event thread body. The server event is auto-reset, so several client writes made before
        /// the thread wakes still cause one OnEventSignal, which drains all of them. Exceptions are
        /// logged and the loop keeps going.
        /// </summary>
        private void ThreadProc()
        {
            uint uintAResult;

            while (bolFThreadTerminated == false)
            {
                try
                {
                    uintAResult = Kernel32Native.WaitForSingleObject(inpFServerEvent, intFThreadTimeout);

                    // Any other result, such as a timeout, just loops back to the termination
                    // check.
                    if (uintAResult == 0) //WAIT_OBJECT_0
                    {
                        if (OnThreadNotify != null)
                        {
                            OnThreadNotify();
                        }
                    }
                }//try
                catch (Exception ex)
                {
                    Log("ThreadProc exception,Msg=" + ex.ToString());
                }

            }//while

            Log("EventThread is terminiated");

            return;
        }//private void ThreadProc()

        /// <summary>
        /// Reads every row from intFServerPoint up to, but not including, the client point, which
        /// marks where the next request will go. After each pass it re-reads the client point and
        /// repeats until the point stops moving, so requests written during a pass are handled
        /// before returning. Example with 4 rows: server point 1 and client point 3 read rows 1 and
        /// 2; server point 3 and client point 1 take the wrap branch and read row 3, then row 0.
        /// </summary>
        private void OnEventSignal()
        {
            SMChildStruct_RowHeader tstruct = new SMChildStruct_RowHeader();
            
            int intOffset = 0;
            // -1 can never equal a valid client point, so the loop body runs at least once.
            int intSMFinishPoint = -1;
            int intUpdatedFinishPoint = this.intFServerPoint;
            byte[] arybytAData = null;
            

            //Updated by Client
            int intReadFinishPoint = ReadClientPoint(intUpdatedFinishPoint);

            while (intSMFinishPoint != intReadFinishPoint)
            {
                intSMFinishPoint = intReadFinishPoint;
                // Equal points mean no new rows, and the for loop then runs zero times.
                if (intSMFinishPoint >= intUpdatedFinishPoint)
                {
                    //packet is not a cycle
                    for (int intIndex = intUpdatedFinishPoint; intIndex < intSMFinishPoint; intIndex++)
                    {
                        // Row start is the header size plus index times (row header size plus row
                        // data size).
                        intOffset = (intFTotalRowSize * intIndex) + intFSMHeaderSize;

                        arybytAData = segFShareMemory.GetByteArray(intOffset, this.intFSMRowHeaderSize);

                        // The row header supplies the data size the client recorded for this
                        // request.
                        tstruct = (SMChildStruct_RowHeader)IpcSharedData.byteArrayToStructure(arybytAData, tstruct);

                        // ReadRowData chooses between the row itself and the client's extra
                        // segment.
                        arybytAData = ReadRowData(intOffset, intIndex, tstruct.intDataSize);

                        if (OnRead != null)
                        {
                            OnRead(intFTag, arybytAData, tstruct.intDataSize, intIndex);
                        }

                    }//for

                }
                else
                {
                    //packet is a cycle loop
                    for (int intIndex = intUpdatedFinishPoint; intIndex < intFRowCount; intIndex++)
                    {
                        intOffset = (intFTotalRowSize * intIndex) + intFSMHeaderSize;

                        arybytAData = segFShareMemory.GetByteArray(intOffset, this.intFSMRowHeaderSize);

                        tstruct = (SMChildStruct_RowHeader)IpcSharedData.byteArrayToStructure(arybytAData, tstruct);

                        arybytAData = ReadRowData(intOffset, intIndex, tstruct.intDataSize);

                        if (OnRead != null)
                        {
                            OnRead(intFTag, arybytAData, tstruct.intDataSize, intIndex);
                        }

                    }//for

                    // Second half of the wrap: rows 0 up to the client point.
                    for (int intIndex = 0; intIndex < intSMFinishPoint; intIndex++)
                    {
                        intOffset = (intFTotalRowSize * intIndex) + intFSMHeaderSize;

                        arybytAData = segFShareMemory.GetByteArray(intOffset, this.intFSMRowHeaderSize);

                        tstruct = (SMChildStruct_RowHeader)IpcSharedData.byteArrayToStructure(arybytAData, tstruct);

                        arybytAData = ReadRowData(intOffset, intIndex, tstruct.intDataSize);

                        if (OnRead != null)
                        {
                            OnRead(intFTag, arybytAData, tstruct.intDataSize, intIndex);
                        }


                    }// for
                }//if
                // The next pass starts where this one stopped.
                intUpdatedFinishPoint = intSMFinishPoint;

                // The default is this pass's end point, so an unreadable value makes the loop stop
                // instead of re-reading rows.
                intReadFinishPoint = ReadClientPoint(intSMFinishPoint);

            }//while

            // Saved only after all passes finish, so the next signal resumes exactly after the
            // last delivered row.
            this.intFServerPoint = intSMFinishPoint;
            return;
        }//private void OnEventSignal()

        /// <summary>
        /// Returns the client point from the first four header bytes when it lies in [0,
        /// intFRowCount); otherwise it logs and returns intADefault.
        /// </summary>
        private int ReadClientPoint(int intADefault)
        {
            byte[] ary = segFShareMemory.GetByteArray(0, 4);
            int intAPoint = BitConverter.ToInt32(ary, 0);
            if ((intAPoint < 0) || (intAPoint >= intFRowCount))
            {
                Log("ClientPoint out of range(" + intAPoint + ")");
                return intADefault;
            }
            return intAPoint;
        }//private int ReadClientPoint(int intADefault)

        //a request bigger than a row is in the client's extra segment
        private byte[] ReadRowData(int intAOffset, int intAIndex, int intADataSize)
        {
            // A request larger than a row stores only its header in the row; the body sits in a
            // segment the client created, named from the segment name, row index and request
            // suffix. The attached segment is disposed in finally after the bytes are copied out.
            // If it cannot be found, the method logs and falls back to the row, clipped by
            // RowReadLength.
            if (intADataSize > intFRowSize)
            {
                Segment segTmp = new Segment(ustrFSMName + intAIndex.ToString() + IpcSharedData.ustrSRQ_EXTRA_NAME,
                    enumSharedMemoryCreation.Attach, 0, Kernel32Native.FileMap.FILE_MAP_ALL_ACCESS);
                try
                {
                    if (segTmp.IPCHandle != IntPtr.Zero)
                    {
                        return segTmp.GetByteArray(0, intADataSize);
                    }
                    Log("Extra segment not found : Index=" + intAIndex);
                }
                finally
                {
                    segTmp.Dispose();
                }
            }
            return segFShareMemory.GetByteArray(intAOffset + this.intFSMRowHeaderSize, RowReadLength(intADataSize));
        }//private byte[] ReadRowData(int intAOffset, int intAIndex, int intADataSize)

        /// <summary>
        /// Clamps the length to [0, intFRowSize]. With a 100-byte row: -5 gives 0, 60 gives 60 and
        /// 250 gives 100, so a bad size never reads beyond the row.
        /// </summary>
        private int RowReadLength(int intADataSize)
        {
            if (intADataSize < 0)
            {
                return 0;
            }
            return intADataSize > intFRowSize ? intFRowSize : intADataSize;
        }//private int RowReadLength(int intADataSize)

        /// <summary>
        /// Validates the arguments, computes the layout, creates the segment, writes its header,
        /// creates the server event and starts the event thread. It returns false for an empty
        /// name, a zero row count or row size, or any exception, which is logged.
        /// </summary>
        public bool Open(string ustrASMName, int intARowCount, int intARowSize)
        {
            if (ustrASMName.Length == 0)
            {
                return false;
            }

            if ((intARowCount == 0) || (intARowSize == 0))
            {
                return false;
            }


            

            System.IO.MemoryStream fms = new System.IO.MemoryStream();

            try
            {

                //the head of sharememory
                ustrFSMName = ustrASMName;
                ustrFEventName = ustrASMName + IpcSharedData.ustrSSERVER_EVENT_NAME;
                intFRowCount = intARowCount;
                intFRowSize = intARowSize;

                //----------------------------------
                intFTotalRowSize = intFRowSize + intFSMRowHeaderSize;
                // With 10 rows of 100 data bytes and a row header of H bytes, the segment is
                // 10*(100+H) bytes plus the header size, and row i starts at i*(100+H) past the
                // header.
                intFSMSize = (intFTotalRowSize * intFRowCount) + intFSMHeaderSize;



                //create sharememory
                segFShareMemory = new Segment(ustrFSMName,
                    enumSharedMemoryCreation.Create, intFSMSize,
                    Kernel32Native.FileMap.FILE_MAP_ALL_ACCESS);

                //Initialize the ShareMemory header
                // ReInitialize the SMParentHeader,because the sttFSMHeader is just a field variable.
                SMParentStruct_Header tstruct = new SMParentStruct_Header();

                // the InputType of byteArrayToStrucutre is byte[],so we must change sharememory to byte[]
                byte[] ary = segFShareMemory.GetByteArray(0, intFSMHeaderSize);
                // byte[],we also change the Struct to byte[]
                tstruct = (SMParentStruct_Header)IpcSharedData.byteArrayToStructure(ary, tstruct);

                // Only these four fields are written; the bytes read just before this point are
                // overwritten.
                tstruct.intClientPoint = 0;
                tstruct.intServerPoint = intFServerPoint;
                tstruct.intRowCount = intFRowCount;
                tstruct.intRowSize = intFRowSize;

                //In order to updated the new sharememory header
                //we write each header field as 4 bytes
                fms.Write(BitConverter.GetBytes(tstruct.intClientPoint), 0, 4);
                // The header fields land at byte offsets 0, 4, 8 and 12 in this order.
                // ReadClientPoint and the client's UpdatedClientPoint rely on the client point
                // being at 0, and the client's Open reads the row count and row size from this
                // header.
                fms.Write(BitConverter.GetBytes(tstruct.intServerPoint), 0, 4);
                fms.Write(BitConverter.GetBytes(tstruct.intRowCount), 0, 4);
                fms.Write(BitConverter.GetBytes(tstruct.intRowSize), 0, 4);

                //then write tmp memory to sharememory
                segFShareMemory.SetByteArray(fms.ToArray(), 0);

                //create event
                inpFServerEvent =
                    Kernel32Native.CreateEvent(IntPtr.Zero, false, false, ustrFEventName);


                //create thread
                thrFEventThread = new Thread(new ThreadStart(this.ThreadProc));
                // Started only after the event exists, because ThreadProc begins waiting on it at
                // once.
                thrFEventThread.Start();

                return true;
            }
            catch (Exception ex)
            {
                Log("Create exception(" + ustrFSMName + "),Msg=" + ex.ToString());
                return false;
            }
            finally
            {
                if (fms != null)
                {
                    fms.Dispose();
                    fms = null;
                }
            }
        }//public bool Open(string ustrASMName, int intARowCount, int intARowSize)

        /// <summary>
        /// Writes a reply into row intAIndex: a header with flag 1 and the size, then either the
        /// data followed by a signal on that row's notify event, or, for replies larger than a row,
        /// the header alone with a WaitClientThread carrying the data. True means the reply was
        /// handed off; in the large case the client may not have read it yet.
        /// </summary>
        public bool WriteData(byte[] aryubytAData, int intACount, int intAIndex)
        {
            System.IO.MemoryStream fms = null;
            // Same row offset formula OnEventSignal uses to read the request.
            int intOffset = intFTotalRowSize * intAIndex + intFSMHeaderSize;

            try
            {
                //datatable header
                fms = new System.IO.MemoryStream();
                SMChildStruct_RowHeader tstruct = new SMChildStruct_RowHeader();

                // Flag 1 marks the row as holding a reply; client requests carry 0, and the client
                // checks for 1 after it wakes.
                tstruct.bytFlag = 1;
                tstruct.intDataSize = intACount;

                //Write datatable header 1 Byte
                fms.Write(BitConverter.GetBytes((short)tstruct.bytFlag), 0, 1);
                fms.Write(BitConverter.GetBytes(tstruct.intDataSize), 0, 4);
                if (intACount > intFRowSize)
                {
                    // The header goes into the row before WaitClientThread signals, so the woken
                    // client sees flag 1 and an oversized count and takes the extra-segment path.
                    segFShareMemory.SetByteArray(fms.ToArray(), intOffset);

                    // Named from the segment name plus the row index, matching the names the
                    // client builds for the same row; sized to intACount, and Start trims or pads
                    // the data to that length.
                    WaitClientThread thrWait = new WaitClientThread(ustrFSMName + intAIndex.ToString(), intACount);
                    thrWait.OnLog += new WaitClientThread.OnWaitLogEvent(this.Log);
                    thrWait.Start(aryubytAData);
                }
                else
                {
                    // Copies intACount bytes, so aryubytAData must hold at least that many;
                    // otherwise the stream throws, the exception is logged and the method returns
                    // false.
                    fms.Write(aryubytAData, 0, intACount);
                    segFShareMemory.SetByteArray(fms.ToArray(), intOffset);

                    string tstrh = ustrFSMName + intAIndex.ToString() + IpcSharedData.ustrSNOTIFY_EVENT_NAME;

                    // Opens the named auto-reset event the client created for this row. Setting it
                    // and then closing this handle is enough, because the client's open handle
                    // keeps the event alive and signalled until its wait consumes it.
                    IntPtr tinp = Kernel32Native.CreateEvent(IntPtr.Zero, false, false, tstrh);

                    try
                    {
                        Kernel32Native.SetEvent(tinp);

                    }
                    finally
                    {
                        if (tinp != IntPtr.Zero)
                        {
                            Kernel32Native.CloseHandle(tinp);
                            tinp = IntPtr.Zero;
                        }
                    }
                }//if

                return true;
            }
            catch (Exception ex)
            {
                Log("WriteData exception,Msg=" + ex.ToString());
                return false;
            }
            finally
            {
                if (fms != null)
                {
                    fms.Close();
                    fms = null;
                }
            }
        }//public bool WriteData(byte[] aryubytAData, int intACount, int intAIndex)


    }//class IPCServerShareMemory
    /// <summary>
    /// Client side of the channel: Open attaches to a server's segment by name, and the three write
    /// methods publish a request into the next ring row and set the server event. They differ in
    /// whether the named mutex is taken and whether the call waits for a reply.
    /// </summary>
    public class IPCShareMemory: IDisposable
    {
        public delegate void OnErrorLogEvent(string ustrALog);
        public event OnErrorLogEvent OnErrorLog;

        private string ustrFSHAREMEMORY_NAME = "";
        private string ustrFSERVER_EVENT_NAME = "";
        /// <summary>
        /// Milliseconds WriteSharedMem waits for the writer mutex before giving up.
        /// </summary>
        private int intFSM_MUTEX_TIMEOUT = 5000;
        private string ustrFKGI_WRITER_MUTEX = "KGIMUTEX";

        private System.Threading.Mutex mutFMutex = null;
        /// <summary>
        /// Default reply wait in milliseconds for WriteData, exposed through TimeOut.
        /// </summary>
        private int intFTimeOut = 10000;

        /// <summary>
        /// Set by Open only when the segment was attached and its header read; CheckStatus refuses
        /// writes while it is false.
        /// </summary>
        private bool bolFMapping = false;

        /// <summary>
        /// Layout values copied from the server's header in Open; all stay 0 before a successful
        /// Open.
        /// </summary>
        private int intFSMHeaderSize = 0;
        private int intFServerPoint = 0;

        private int intFSMRowCount = 0;
        private int intFSMRowDataSize = 0;
        private int intFSMRowHeaderSize = 0;
        /// <summary>
        /// Example: a 100-byte data area with an H-byte row header gives 100+H.
        /// </summary>
        private int intFSMRowSize = 0; //rowheader+rowdatasize

        private IntPtr inpFServerEvent = System.IntPtr.Zero;

        private Segment segFShareMemory = null;


        public bool IsMapping
        {
            get
            {
                return this.bolFMapping;
            }
            set
            {
                this.bolFMapping = value;
            }
        }

        public int TimeOut
        {
            get
            {
                return this.intFTimeOut;
            }
            set
            {
                this.intFTimeOut = value;
            }
        }

        /// <summary>
        /// Makes Dispose run its body only once.
        /// </summary>
        private bool bolFAlreadyDisposed = false;

        /// <summary>
        /// InitializeComponent has an empty body, so construction creates no handles; all setup
        /// happens in Open.
        /// </summary>
        public IPCShareMemory()
        {
            try
            {
                InitializeComponent();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }//public IPCShareMemory()
        ~IPCShareMemory()
        {
            Dispose();
        }//function
        /// <summary>
        /// The body runs once; SuppressFinalize keeps the finalizer from calling it again.
        /// </summary>
        public void Dispose()
        {
            if (bolFAlreadyDisposed == false)
            {
                if (mutFMutex != null)
                {
                    mutFMutex.Close();
                    mutFMutex = null;
                }

                if (inpFServerEvent != System.IntPtr.Zero)
                {
                    Kernel32Native.CloseHandle(inpFServerEvent);
                    inpFServerEvent = System.IntPtr.Zero;
                }

                if (segFShareMemory != null)
                {
                    segFShareMemory.Dispose();
                    segFShareMemory = null;
                }

                bolFAlreadyDisposed = true;
                GC.SuppressFinalize(this);
            }
        }//function

        protected void Dispose(bool disposing)
        {
            Dispose();
        }//function

        private void InitializeComponent()
        {
        }//private void InitializeComponent()
        private void Log(string ustrALog)
        {
            if (OnErrorLog != null)
            {
                OnErrorLog(ustrALog);
            }
            
        }//private void Log(string ustrALog)

        /// <summary>
        /// The size is checked before the mapping. Before Open the row data size is 0, so any
        /// non-empty array fails here with the size message rather than the mapping one.
        /// </summary>
        private bool CheckStatus(int intACount)
        {
            if(intACount > this.intFSMRowDataSize)
            {
                Log("Write SharedMem(DataSize=" + intACount + ">RowSize=" + this.intFSMRowDataSize + ")");
                return false;
            }

            if (IsMapping == false)
            {
                Log("WriteData failed,SM(" + ustrFSHAREMEMORY_NAME + ") is not mapping");
                return false;
            }

            return true;
        }

        //Only call once
        public bool Open(string ustrAShareMemoryName)
        {
            // Returns false for an empty name, when already mapped, when the server's segment
            // cannot be attached, or on an exception. The row count and row size come from the
            // header the server wrote, so both sides share one layout. The mutex and event handles
            // are created before the attach and are kept even when it fails.
            try
            {
                if (ustrAShareMemoryName == "")
                {
                    return false;
                }

                if (IsMapping)
                {
                    return false;
                }

                //Record the KGI writer mutex
                mutFMutex = new System.Threading.Mutex(false, ustrAShareMemoryName + ustrFKGI_WRITER_MUTEX);

                //Record the class info
                ustrFSHAREMEMORY_NAME = ustrAShareMemoryName;
                // Built exactly as the server builds its event name, so both sides reach one named
                // event.
                ustrFSERVER_EVENT_NAME = ustrFSHAREMEMORY_NAME + IpcSharedData.ustrSSERVER_EVENT_NAME;

                //Record the parent sharememory header length
                SMParentStruct_Header tstruct = new SMParentStruct_Header();
                intFSMHeaderSize = System.Runtime.InteropServices.Marshal.SizeOf(tstruct);

                //Record the child sharememory header length
                SMChildStruct_RowHeader tstruct2 = new SMChildStruct_RowHeader();
                intFSMRowHeaderSize = System.Runtime.InteropServices.Marshal.SizeOf(tstruct2);

                // CreateEvent on a name that already exists opens the existing event, so this
                // works whether the server started first or later.
                inpFServerEvent = Kernel32Native.CreateEvent(IntPtr.Zero, false, false, ustrFSERVER_EVENT_NAME);

                //Mapping sharememory
                //if the Server is exist,the Mapping is true
                //Else is false
                segFShareMemory = new Segment(ustrFSHAREMEMORY_NAME,
                    enumSharedMemoryCreation.Attach, 0,
                    Kernel32Native.FileMap.FILE_MAP_WRITE);

                // Step1:Local Read the parents's Sharememory to memory
                //Step2: params InputType is byte[],so we must change to byte[] type.

                // tstruct is a Struct,so we must change to byte[] type
                if (segFShareMemory.IPCHandle != IntPtr.Zero)
                {
                    // tstruct is a Struct,so we must change to byte[] type
                    //Local read the parent's sharememory to temp memory
                    byte[] ary = segFShareMemory.GetByteArray(0, this.intFSMHeaderSize);

                    //Step3:The return value is object,we must change to SMParentStruct_Header
                    //Step4:ary is the source data byte[]
                    tstruct = (SMParentStruct_Header)IpcSharedData.byteArrayToStructure(ary, tstruct);
                    intFServerPoint = tstruct.intServerPoint;
                    intFSMRowCount = tstruct.intRowCount;//sering data, how much records
                    intFSMRowDataSize = tstruct.intRowSize;//per record size
                    // Full stride of one row, used to locate row offsets.
                    intFSMRowSize = intFSMRowDataSize + intFSMRowHeaderSize;//RowSize + RowHeaderSize
                    IsMapping = true;

                    return true;
                }//if
                else
                {
                    return false;
                }

            }//try
            catch (Exception ex)
            {
                Log("Mapping(" + ustrFSHAREMEMORY_NAME + ")：" + ex.ToString());
                return false;
            }//catch

        }//public bool Open(string ustrAShareMemoryName)

        /// <summary>
        /// Publishes a request without the mutex and without waiting for a reply; concurrent
        /// writers are not kept apart here, so two of them could choose the same row. The data must
        /// fit in a row, and only the server event is signalled.
        /// </summary>
        public bool WriteDataNoWaitNoMutex(byte[] arybytAData)
        {
            if (CheckStatus(arybytAData.Length) == false)
            {
                return false;
            }

            try
            {
                int intAFocusIndex = -1; //client rowheader's index
                IntPtr inpAEvent = IntPtr.Zero; //used for create wait event
                Segment segAExtraMemory = null;

                // -1 keeps WriteSharedMem from creating a notify event, and no extra segment is
                // made because CheckStatus limits the data to one row.
                if (WriteSharedMem(arybytAData, false,
                    ref intAFocusIndex, ref inpAEvent,
                    ref segAExtraMemory))
                {
                    //Event Begin
                    Kernel32Native.SetEvent(inpFServerEvent);
                    return true;
                }//if
                else
                {
                    return false;
                }//if

            }
            catch (Exception ex)
            {
                Log("Exception in WriteDataNoWaitNoMutex：" + ex.ToString());
                return false;
            }

        }//public bool WriteDataNoWaitNoMutex(byte[] arybytAData)

        /// <summary>
        /// Like WriteDataNoWaitNoMutex, except that the row is chosen and written while holding the
        /// named writer mutex; it returns as soon as the server event is set.
        /// </summary>
        public bool WriteDataNoWait(byte[] arybytAData)
        {
            if (CheckStatus(arybytAData.Length) == false)
            {
                return false;
            }

            try
            {
                int intAFocusIndex = -1; //client rowheader's index
                IntPtr inpAEvent = IntPtr.Zero; //used for create wait event
                Segment segAExtraMemory = null;

                // The focus index stays -1 here, so no notify event is created for this row.
                if (WriteSharedMem(arybytAData, true,
                    ref intAFocusIndex, ref inpAEvent,
                    ref segAExtraMemory))
                {
                    //Event Begin
                    Kernel32Native.SetEvent(inpFServerEvent);
                    return true;
                }//if
                else
                {
                    return false;
                }//if

            }
            catch (Exception ex)
            {
                Log("Exception in WriteDataNoWait：" + ex.ToString());
                return false;
            }


        }//public bool WriteDataNoWait(byte[] arybytAData)

        //Before return,the Segment must be Dispose

        public bool WriteData(byte[] arybytAData, ref byte[] arybytARtnData)
        {
            // Sends a request and blocks up to TimeOut ms for the reply, returned through
            // arybytARtnData. It returns false, with a log entry, on a write failure, a timeout, a
            // wrong flag or an exception. The notify event and any request extra segment are held
            // until finally, so the server can still attach to that segment while handling the
            // request.
            bool bolAResult = false;
            uint uintAResult = 0x00;
            string ustrEventName = "";

            // Starting at 0 rather than -1 makes WriteSharedMem create the row's notify event.
            int intAFocusIndex = 0; //client rowheader's index
            IntPtr inpAEvent = IntPtr.Zero; //used for create wait event
            IntPtr inpWaitEvent = IntPtr.Zero; 
            // The status check below is passed the row data size itself, so it effectively tests
            // only the mapping, and requests larger than a row get through and travel in the extra
            // segment.
            Segment segAExtraMemory = null;

            //server's rowdatasize is not equal to client's rowdatasstructsize
            if (CheckStatus(intFSMRowDataSize) == false)
            {
                return bolAResult;
            }

            try
            {

                //Step1: write sharemenory
                if (WriteSharedMem(arybytAData, true,
                    ref intAFocusIndex, ref inpAEvent,
                    ref segAExtraMemory))
                {
                    //Step2:Wait Event
                    Kernel32Native.SetEvent(inpFServerEvent);

                    // Waits on the notify event WriteSharedMem opened for this row before
                    // publishing it.
                    uintAResult = Kernel32Native.WaitForSingleObject(inpAEvent, TimeOut);

                    if (uintAResult == 0)//WAIT_OBJECT_0
                    {
                        //Read object from sharemenory
                        //-----------------------------------------
                        //initialize the row header
                        int intOffset = this.intFSMHeaderSize + (intAFocusIndex * intFSMRowSize);

                        // Reads the header of the same row the request was written to.
                        SMChildStruct_RowHeader tstruct = new SMChildStruct_RowHeader();

                        //Local read the child's sharememory to temp memory
                        byte[] ary = segFShareMemory.GetByteArray(intOffset, this.intFSMRowHeaderSize);
                        tstruct = (SMChildStruct_RowHeader)IpcSharedData.byteArrayToStructure(ary, tstruct);

                        // Only the server's WriteData writes flag 1; a value of 0 means the event
                        // fired without a reply in that row.
                        if (tstruct.bytFlag == 1)
                        {
                            // An oversized reply has only its header in the row; the data waits in
                            // WaitClientThread's segment.
                            if (tstruct.intDataSize > intFSMRowDataSize)
                            {

                                ustrEventName = ustrFSHAREMEMORY_NAME + intAFocusIndex.ToString() + IpcSharedData.ustrSWAIT_EVENT_NAME;
                                // Opens the wait event WaitClientThread is blocked on.
                                inpWaitEvent = Kernel32Native.CreateEvent(IntPtr.Zero, false, false, ustrEventName);

                                ustrEventName = ustrFSHAREMEMORY_NAME + intAFocusIndex.ToString() + IpcSharedData.ustrSRP_EXTRA_NAME;

                                // Attached before the signal below, so this side already holds the
                                // segment open when the server thread, released by that signal,
                                // disposes its own handle.
                                Segment segTmp = new Segment(ustrEventName,
                                    enumSharedMemoryCreation.Attach,
                                    0, Kernel32Native.FileMap.FILE_MAP_ALL_ACCESS);
                                try
                                {
                                    Kernel32Native.SetEvent(inpWaitEvent);

                                    arybytARtnData = segTmp.GetByteArray(0, tstruct.intDataSize);
                                }
                                finally
                                {
                                    if (segTmp != null)
                                    {
                                        segTmp.Dispose();
                                        segTmp = null;
                                    }

                                    //Wait Event Phase 2
                                    if (inpWaitEvent != System.IntPtr.Zero)
                                    {
                                        Kernel32Native.CloseHandle(inpWaitEvent);
                                        inpWaitEvent = System.IntPtr.Zero;
                                    }

                                }
                            }
                            else
                            {
                                // The reply fits in the row and sits right after the row header.
                                arybytARtnData = segFShareMemory.GetByteArray(
                                    intOffset + intFSMRowHeaderSize, tstruct.intDataSize);
                            }
                            bolAResult =  true;
                        }
                        else
                        {
                            Log("WriteData：SMChildStruct_RowHeader.Flag!=1");
                        }
                    }
                    else
                    {
                        Log("Wait time out : Index=" + intAFocusIndex);
                    }

                }
                else
                {
                    Log("WriteSharedMem failed");
                }
            }
            catch (Exception ex)
            {
                Log("WriteData Exception,Msg=" + ex.ToString());
            }
            finally
            {
                // The request extra segment is released only now, after the reply arrived or the
                // wait ended.
                if (segAExtraMemory != null)
                {
                    segAExtraMemory.Dispose();
                    segAExtraMemory = null;
                }

                if (inpAEvent != System.IntPtr.Zero)
                {
                    Kernel32Native.CloseHandle(inpAEvent);
                    inpAEvent = System.IntPtr.Zero;
                }
                
            }//finally
            return bolAResult;
        }//public bool WriteData(byte[] arybytAData, ref byte[] arybytARtnData)
        /// <summary>
        /// Picks the row at the current client point, writes a header with flag 0 and the data
        /// size, then the data inline or, for oversized data, into a new extra segment, and finally
        /// advances the client point with wrap-around. intAFocusIndex returns the row used. An
        /// out-of-range client point makes it return false.
        /// </summary>
        private bool WriteSharedMem(byte[] arybytAData, bool bolADoMutex,
            ref int intAFocusIndex, ref IntPtr inpAEvent,
            ref Segment segAExtraMemory)
        {

            System.IO.MemoryStream fms = null;
            System.IO.MemoryStream mmsh = null;

            int intAFinishedPoint = 0;
            try
            {
                if (bolADoMutex)
                {
                    try
                    {
                        // The mutex is shared by name across processes, so writers that use it
                        // take turns on the client point.
                        if (mutFMutex.WaitOne(intFSM_MUTEX_TIMEOUT))
                        {

                            // Updated Client Memory first( 0-3 4bytes)
                            // Read the clientpoint first
                            intAFinishedPoint = UpdatedClientPoint();

                            if ((intAFinishedPoint < 0) || (intAFinishedPoint >= intFSMRowCount))
                            {
                                Log("ClientPoint out of range(" + intAFinishedPoint + ")");
                                return false;
                            }

                            // Opened before the row is published, so this process holds the event
                            // when the server signals it. If the server created it first and
                            // closed its only handle, the event and its signal would vanish.
                            if (intAFocusIndex >= 0)
                            {
                                string tstrh = ustrFSHAREMEMORY_NAME + intAFinishedPoint.ToString() + IpcSharedData.ustrSNOTIFY_EVENT_NAME;

                                inpAEvent = Kernel32Native.CreateEvent(IntPtr.Zero, false, false, tstrh);
                            }

                            // Next point wraps around the ring: with 8 rows, row 7 leads to 0 and
                            // row 3 leads to 4.
                            intAFocusIndex = intAFinishedPoint; //Return the focus index

                            //Updated the Client Header
                            int intANextPoint =
                                intAFinishedPoint == intFSMRowCount - 1 ? 0 : intAFinishedPoint + 1;

                            //Initialize the writing offset
                            int intOffset = this.intFSMHeaderSize + (this.intFSMRowSize * intAFinishedPoint);

                            // Sized to one full row; the header goes in first and the data is
                            // appended.
                            fms = new System.IO.MemoryStream(intFSMRowSize);
                            fms.Position = 0;   //if not this,then the outdata will be append data,so,there will be added unknown things

                            //Initialize the local ClientHeader
                            SMChildStruct_RowHeader tstruct3 = new SMChildStruct_RowHeader();
                            
                            //Read the Client's Headers information
                            mmsh = new System.IO.MemoryStream(intFSMRowHeaderSize);
                            // mmsh is a fresh empty stream, so the structure comes from zeroed
                            // bytes; both of its fields are set next.
                            tstruct3 = (SMChildStruct_RowHeader)IpcSharedData.MemoryToStructure(ref mmsh, tstruct3);
                            

                            // Flag 0 marks a request; the server's reply header sets it to 1.
                            tstruct3.bytFlag = 0;
                            tstruct3.intDataSize = arybytAData.Length;
                            this.StructureToMemory(ref fms, tstruct3);

                            //Updated the SharedMemory
                            if (arybytAData.Length > intFSMRowDataSize)
                            {
                                // Named from the segment name, row index and request suffix, which
                                // is what the server's ReadRowData attaches to. It is returned
                                // through the ref parameter so it stays open until the caller
                                // disposes it; the row itself gets only the header.
                                string tstrh = ustrFSHAREMEMORY_NAME + intAFinishedPoint.ToString() + IpcSharedData.ustrSRQ_EXTRA_NAME;
                                segAExtraMemory = new Segment(tstrh,
                                    enumSharedMemoryCreation.Create,
                                    arybytAData.Length,
                                    Kernel32Native.FileMap.FILE_MAP_ALL_ACCESS);

                                segAExtraMemory.SetByteArray(arybytAData, 0);
                            }
                            else
                            {
                                fms.Write(arybytAData, 0, arybytAData.Length);
                            }

                            byte[] ary = fms.ToArray();

                            if (ary != null)
                            {
                                // The row is complete before the client point moves, because the
                                // server reads only rows below that point.
                                segFShareMemory.SetByteArray(ary, intOffset);
                            }


                            //Updated the Client point at the end,in order to Server sync the data.
                            byte[] ary2 = BitConverter.GetBytes(intANextPoint);
                            segFShareMemory.SetByteArray(ary2, 0);

                            return true;

                        }//if
                        else
                        {
                            Log(@"Mutex is timeout");
                            return false;
                        }//if

                    }//try
                    finally
                    {
                        // ReleaseMutex throws when the mutex is not held, as after a WaitOne
                        // timeout, so that case is swallowed. This finally also runs after the
                        // returns inside the try.
                        try
                        {
                            mutFMutex.ReleaseMutex();
                        }
                        catch
                        {
                        }

                    }//finally

                }//if 
                else
                {
                    // No mutex, notify event or extra segment on this path; the data is always
                    // written inline, since CheckStatus limited it to one row.
                    intAFinishedPoint = UpdatedClientPoint();

                    if ((intAFinishedPoint < 0) || (intAFinishedPoint >= intFSMRowCount))
                    {
                        Log("ClientPoint out of range(" + intAFinishedPoint + ")");
                        return false;
                    }

                    //Updated the Client Point
                    int intANextPoint =
                        intAFinishedPoint == intFSMRowCount - 1 ? 0 : intAFinishedPoint + 1;

                    //Initialize the writing offset
                    int intOffset = this.intFSMHeaderSize + (this.intFSMRowSize * intAFinishedPoint);

                    fms = new System.IO.MemoryStream(intFSMRowSize);
                    fms.Position = 0;

                    //Initialize the rwoheader
                    SMChildStruct_RowHeader tstruct3 = new SMChildStruct_RowHeader();
                    mmsh = new System.IO.MemoryStream(intFSMRowHeaderSize);
                    tstruct3 = (SMChildStruct_RowHeader)IpcSharedData.MemoryToStructure(ref mmsh, tstruct3);

                    tstruct3.bytFlag = 0;
                    tstruct3.intDataSize = arybytAData.Length;
                    this.StructureToMemory(ref fms, tstruct3);

                    //Write the data
                    fms.Write(arybytAData, 0, arybytAData.Length);

                    byte[] ary = fms.ToArray();

                    if (ary != null)
                    {
                        segFShareMemory.SetByteArray(ary, intOffset);
                    }

                    //Updated the Client Point at the end,in order to Server sync the data.
                    byte[] ary2 = BitConverter.GetBytes(intANextPoint);
                    segFShareMemory.SetByteArray(ary2, 0);

                    return true;
                }//if

                
            }//try
            catch (Exception ex)
            {
                Log("Exception in WriteSharedMem：" + ex.ToString());
                return false;
            }//catch
            finally
            {
                if(mmsh != null)
                {
                    mmsh.Close();
                    mmsh = null;
                }
                if (fms != null)
                {
                    fms.Close();
                    fms = null;
                }

            }
            
        }//private bool WriteSharedMem(byte[] arybytAData, bool bolADoMutex, ref int intAFocusIndex, ref IntPtr inpAEvent, ref Segment segAExtraMemory)

        /// <summary>
        /// Reads the client point from the first four bytes of the header, or returns 0 when no
        /// segment is attached.
        /// </summary>
        private int UpdatedClientPoint()
        {
            if (segFShareMemory != null)
            {
                byte[] ary = segFShareMemory.GetByteArray(0, 4);
                return BitConverter.ToInt32(ary, 0);
            }//if

            return 0;
        }//private int UpdatedClientPoint()

        /// <summary>
        /// Marshals the structure into a byte array of its marshalled size and appends that array
        /// at the stream's current position; the array is pinned only around StructureToPtr.
        /// </summary>
        public void StructureToMemory(ref System.IO.MemoryStream mmsAOutData, object objAStruct)
        {
            //STEP1:gets the data length
            //STEP2:Create the Byte as object
            byte[] tary = new byte[System.Runtime.InteropServices.Marshal.SizeOf(objAStruct)];

            //Pin the managed byte array in memory. Native code uses the data
            System.Runtime.InteropServices.GCHandle gHandle = System.Runtime.InteropServices.GCHandle.Alloc(
                tary, System.Runtime.InteropServices.GCHandleType.Pinned);
            
            //the objStruct is the SourceData,and gHandle is the SourceStructMemory
            //the third params is whether the old memory is freed first
            System.Runtime.InteropServices.Marshal.StructureToPtr(objAStruct, gHandle.AddrOfPinnedObject(), false);

            gHandle.Free();

            mmsAOutData.Write(tary, 0, tary.Length);

            return;
        }//public void StructureToMemory(ref System.IO.MemoryStream mmsAOutData, object objAStruct)
        
        /// <summary>
        /// Converts the bytes before the first zero byte into an ANSI string; with bytes 0x41,
        /// 0x42, 0, 0x43 the result is "AB". With no zero byte, the whole array is converted.
        /// </summary>
        public string FilterBreakChar(byte[] arybytAData)
        {
            string ustrResult = "";

            //Pin the managed byte array in memory. Native code uses the data
            System.Runtime.InteropServices.GCHandle gHandle = System.Runtime.InteropServices.GCHandle.Alloc(
                arybytAData, System.Runtime.InteropServices.GCHandleType.Pinned);

            //with no zero byte, the text ends at the array's end
            int intZeroIndex = arybytAData == null ? 0 : System.Array.IndexOf(arybytAData, (byte)0);
            ustrResult = intZeroIndex < 0
                ? System.Runtime.InteropServices.Marshal.PtrToStringAnsi(gHandle.AddrOfPinnedObject(), arybytAData.Length)
                : System.Runtime.InteropServices.Marshal.PtrToStringAnsi(gHandle.AddrOfPinnedObject());
            gHandle.Free();

            return ustrResult;
        }//public string FilterBreakChar(byte[] arybytAData)



    }
}
