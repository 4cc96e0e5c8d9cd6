/*
 * Exercises the client and server over real named mappings. Each test opens a server on its own
 * name, attaches a client, sends rows and checks what the server's OnRead saw or what reply came
 * back. Servers record rows from a handler that runs off the test thread. The tests therefore poll
 * with WaitFor instead of asserting right after a send. Cases cover refused opens, wrapping past
 * the last row, size limits, replies larger than a row, timeouts and the client's byte helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace IPCShareMemory.Tests
{
    public class IPCShareMemoryTests
    {
        //the stand-in's names are seen machine-wide
        private static string Name(string ustrATest)
        {
            // Prefixing the process id keeps concurrent test runs from colliding on the same
            // mapping name.
            return "IPCT" + Environment.ProcessId + ustrATest;
        }

        private static void WaitFor(Func<bool> fncACondition)
        {
            // SpinUntil returns false after 5000 ms, which fails the test instead of hanging it.
            Assert.True(SpinWait.SpinUntil(fncACondition, 5000));
        }

        //a server that records each row as "index:text" and, when bolAReply, answers "ECHO " + text
        private static IPCServerShareMemory OpenServer(string ustrAName, int intARowCount, int intARowSize,
            List<string> lstARows, bool bolAReply)
        {
            IPCServerShareMemory ipcServer = new IPCServerShareMemory();
            ipcServer.OnRead += (intATag, arybytAData, intACount, intAIndex) =>
            {
                // Only intACount bytes are decoded, so trailing row bytes beyond the data never
                // reach the record.
                string ustrText = Encoding.ASCII.GetString(arybytAData, 0, intACount);
                // The handler runs on the server's thread while the test thread reads the list,
                // hence the lock.
                lock (lstARows)
                {
                    lstARows.Add(intAIndex + ":" + ustrText);
                }
                if (bolAReply)
                {
                    // The zero byte lets FilterBreakChar on the client end the reply text.
                    byte[] arybytReply = Encoding.ASCII.GetBytes("ECHO " + ustrText + "\0");
                    ipcServer.WriteData(arybytReply, arybytReply.Length, intAIndex);
                }
            };
            Assert.True(ipcServer.Open(ustrAName, intARowCount, intARowSize));
            return ipcServer;
        }

        private static IPCShareMemory OpenClient(string ustrAName, List<string> lstALogs)
        {
            IPCShareMemory ipcClient = new IPCShareMemory();
            ipcClient.OnErrorLog += (ustrALog) => lstALogs.Add(ustrALog);
            Assert.True(ipcClient.Open(ustrAName));
            return ipcClient;
        }

        [Fact]
        public void ServerOpenAndDispose()
        {
            List<string> lstLogs = new List<string>();
            IPCServerShareMemory ipcServer = new IPCServerShareMemory();
            // The tag is what the log handler receives as intATag, so the expected entry starts
            // with "7:".
            ipcServer.Tag = 7;
            ipcServer.OnErrorLog += (intATag, ustrALog) => lstLogs.Add(intATag + ":" + ustrALog);
            Assert.True(ipcServer.Open(Name("open"), 4, 16));
            // The client is disposed before the server so that no handle keeps the mapping alive.
            OpenClient(Name("open"), new List<string>()).Dispose();

            ipcServer.Dispose();
            WaitFor(() => lstLogs.Contains("7:IPCServerLog=EventThread is terminiated"));
            IPCShareMemory ipcClient = new IPCShareMemory();
            // After the server's Dispose the name no longer resolves, so a fresh client's Open
            // fails.
            Assert.False(ipcClient.Open(Name("open")));
            ipcClient.Dispose();
        }

        [Fact]
        public void OpenRefused()
        {
            // An empty name, zero rows or a zero row size are each refused by the server's Open.
            Assert.False(new IPCServerShareMemory().Open("", 4, 16));
            Assert.False(new IPCServerShareMemory().Open(Name("refused"), 0, 16));
            Assert.False(new IPCServerShareMemory().Open(Name("refused"), 4, 0));

            Assert.False(new IPCShareMemory().Open(""));
            IPCShareMemory ipcClient = new IPCShareMemory();
            Assert.False(ipcClient.Open(Name("noserver")));
            ipcClient.Dispose();

            IPCServerShareMemory ipcServer = OpenServer(Name("twice"), 4, 16, new List<string>(), false);
            ipcClient = OpenClient(Name("twice"), new List<string>());
            // A client that is already open refuses a second Open, even on the same name.
            Assert.False(ipcClient.Open(Name("twice")));
            ipcClient.Dispose();
            ipcServer.Dispose();
        }

        [Fact]
        public void ServerReadsEachRowInOrderAcrossTheRingsEnd()
        {
            List<string> lstRows = new List<string>();
            ManualResetEventSlim mreGate = new ManualResetEventSlim(false);
            IPCServerShareMemory ipcServer = OpenServer(Name("ring"), 3, 16, lstRows, false);
            // This handler is added after the recording one, and handlers run in subscription
            // order. "b" is therefore in the list before the gate blocks, which is why the count
            // of 2 is reached.
            ipcServer.OnRead += (intATag, arybytAData, intACount, intAIndex) =>
            {
                //hold the server on "b" so that "c" and "d" wrap past the last row before it reads them
                if (arybytAData[0] == (byte)'b')
                {
                    mreGate.Wait(5000);
                    //a reply of 2 bytes from a buffer longer than a row leaves the waiting "c" alone
                    ipcServer.WriteData(new byte[40], 2, intAIndex);
                }
            };
            IPCShareMemory ipcClient = OpenClient(Name("ring"), new List<string>());

            // With 3 rows, "a" goes to row 0 and "b" to row 1. While the server is held, "c" takes
            // row 2 and "d" wraps to row 0, and after release "e" lands in row 1.
            Assert.True(ipcClient.WriteDataNoWait(Encoding.ASCII.GetBytes("a")));
            WaitFor(() => lstRows.Count == 1);
            Assert.True(ipcClient.WriteDataNoWait(Encoding.ASCII.GetBytes("b")));
            WaitFor(() => lstRows.Count == 2);
            Assert.True(ipcClient.WriteDataNoWait(Encoding.ASCII.GetBytes("c")));
            Assert.True(ipcClient.WriteDataNoWait(Encoding.ASCII.GetBytes("d")));
            mreGate.Set();
            WaitFor(() => lstRows.Count == 4);
            Assert.True(ipcClient.WriteDataNoWait(Encoding.ASCII.GetBytes("e")));
            WaitFor(() => lstRows.Count == 5);
            // The pause gives any extra or repeated read time to appear before the exact
            // comparison below.
            Thread.Sleep(100);

            Assert.Equal(new[] { "0:a", "1:b", "2:c", "0:d", "1:e" }, lstRows);
            ipcClient.Dispose();
            ipcServer.Dispose();
        }

        [Fact]
        public void SendWithoutWaiting()
        {
            List<string> lstRows = new List<string>();
            List<string> lstLogs = new List<string>();
            IPCServerShareMemory ipcServer = OpenServer(Name("nowait"), 4, 8, lstRows, false);
            IPCShareMemory ipcClient = OpenClient(Name("nowait"), lstLogs);

            Assert.True(ipcClient.WriteDataNoWait(Encoding.ASCII.GetBytes("one")));
            WaitFor(() => lstRows.Count == 1);
            Assert.True(ipcClient.WriteDataNoWaitNoMutex(Encoding.ASCII.GetBytes("two")));
            WaitFor(() => lstRows.Count == 2);
            Assert.Equal(new[] { "0:one", "1:two" }, lstRows);

            //the row size read from the server's header refuses a bigger row
            Assert.False(ipcClient.WriteDataNoWait(new byte[9]));
            Assert.False(ipcClient.WriteDataNoWaitNoMutex(new byte[9]));
            Assert.Equal(2, lstLogs.FindAll(ustrALog => ustrALog.StartsWith("Write SharedMem(DataSize=9>RowSize=8)")).Count);

            // A client that was never opened has no view, so a send fails with a log and adds no
            // row.
            IPCShareMemory ipcUnmapped = new IPCShareMemory();
            ipcUnmapped.OnErrorLog += (ustrALog) => lstLogs.Add(ustrALog);
            Assert.False(ipcUnmapped.WriteDataNoWait(new byte[0]));
            Assert.Contains(lstLogs, ustrALog => ustrALog.EndsWith("is not mapping"));
            Assert.Equal(2, lstRows.Count);

            ipcClient.Dispose();
            ipcServer.Dispose();
        }

        [Fact]
        public void RequestAndReplyWithinARow()
        {
            IPCServerShareMemory ipcServer = OpenServer(Name("reply"), 4, 32, new List<string>(), true);
            IPCShareMemory ipcClient = OpenClient(Name("reply"), new List<string>());

            byte[] arybytReply = null;
            Assert.True(ipcClient.WriteData(Encoding.ASCII.GetBytes("ping"), ref arybytReply));
            // The 32-byte row holds both "ping" and the 10-byte reply "ECHO ping" plus its zero
            // byte.
            Assert.Equal("ECHO ping", ipcClient.FilterBreakChar(arybytReply));

            ipcClient.Dispose();
            ipcServer.Dispose();
        }

        [Fact]
        public void ReplyBiggerThanARow()
        {
            IPCServerShareMemory ipcServer = OpenServer(Name("bigreply"), 4, 8, new List<string>(), true);
            IPCShareMemory ipcClient = OpenClient(Name("bigreply"), new List<string>());

            byte[] arybytReply = null;
            // The 8-byte request just fits an 8-byte row, while the 14-byte reply does not, yet it
            // still arrives whole.
            Assert.True(ipcClient.WriteData(Encoding.ASCII.GetBytes("abcdefgh"), ref arybytReply));
            Assert.Equal("ECHO abcdefgh", ipcClient.FilterBreakChar(arybytReply));

            ipcClient.Dispose();
            ipcServer.Dispose();
        }

        [Fact]
        public void RequestBiggerThanARow()
        {
            List<string> lstRows = new List<string>();
            IPCServerShareMemory ipcServer = OpenServer(Name("bigrequest"), 4, 8, lstRows, true);
            IPCShareMemory ipcClient = OpenClient(Name("bigrequest"), new List<string>());

            byte[] arybytReply = null;
            // Unlike the no-wait sends, WriteData accepts 24 bytes for 8-byte rows, and the server
            // still records it as one row at index 0.
            Assert.True(ipcClient.WriteData(Encoding.ASCII.GetBytes("a request of 24 bytes..."), ref arybytReply));
            Assert.Equal(new[] { "0:a request of 24 bytes..." }, lstRows);
            Assert.Equal("ECHO a request of 24 bytes...", ipcClient.FilterBreakChar(arybytReply));

            ipcClient.Dispose();
            ipcServer.Dispose();
        }

        [Fact]
        public void NoReplyWithinTimeOut()
        {
            List<string> lstLogs = new List<string>();
            IPCServerShareMemory ipcServer = OpenServer(Name("timeout"), 4, 32, new List<string>(), false);
            IPCShareMemory ipcClient = OpenClient(Name("timeout"), lstLogs);
            ipcClient.TimeOut = 300;

            byte[] arybytReply = null;
            // With no reply, WriteData returns false after about 300 ms, leaves the reference null
            // and logs the row index.
            Assert.False(ipcClient.WriteData(Encoding.ASCII.GetBytes("ping"), ref arybytReply));
            Assert.Null(arybytReply);
            Assert.Contains("Wait time out : Index=0", lstLogs);

            ipcClient.Dispose();
            ipcServer.Dispose();
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct TestRow
        {
            public byte bytFlag;
            public int intDataSize;
        }

        [Fact]
        public void ReplyAsTextAndStructureBytes()
        {
            IPCShareMemory ipcClient = new IPCShareMemory();
            // Text stops at the first zero byte, so the byte after it is dropped.
            Assert.Equal("ECHO", ipcClient.FilterBreakChar(new byte[] { 69, 67, 72, 79, 0, 88 }));
            //text with no zero byte ends with the array; past a large array the memory is not always zero
            for (int intI = 0; intI < 40; intI++)
            {
                // Lengths run from 90000 to 139999, for example 90000 + 55433 % 50000 = 95433 when
                // intI is 7. The array is filled with a non-zero byte, so the result must end
                // exactly at the array's end.
                byte[] arybytText = new byte[90000 + intI * 7919 % 50000];
                Array.Fill(arybytText, (byte)65);
                Assert.Equal(arybytText.Length, ipcClient.FilterBreakChar(arybytText).Length);
            }//for

            MemoryStream mmsData = new MemoryStream();
            TestRow tstruct = new TestRow();
            tstruct.bytFlag = 1;
            tstruct.intDataSize = 258;
            ipcClient.StructureToMemory(ref mmsData, tstruct);
            // 258 is 0x0102, stored little-endian as 2, 1, 0, 0 right after the flag byte 1.
            Assert.Equal(new byte[] { 1, 2, 1, 0, 0 }, mmsData.ToArray());
        }
    }
}
