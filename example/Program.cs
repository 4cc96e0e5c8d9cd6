/*
 * A command-line demonstration of the shared-memory request channel, run either as a server or as
 * a client. The server opens a named region of ROWS rows of ROWSIZE bytes and prints each row it
 * receives. It then writes an upper-cased "ECHO" reply back into the same row. The client attaches
 * by name and sends each remaining argument separately, in one of three send modes. The exit code
 * is 0 on success, 1 when Open fails and 2 on bad usage.
 */
using System;
using System.Text;

namespace IPCShareMemory
{
    //server NAME ROWS ROWSIZE, or client NAME wait|nowait|nomutex TEXT...
    public class Program
    {
        public static int Main(string[] aryustrAArgs)
        {
            // The server needs NAME, ROWS and ROWSIZE after the mode word; int.Parse throws
            // FormatException on non-numeric ROWS or ROWSIZE rather than falling through to the
            // usage text.
            if ((aryustrAArgs.Length >= 4) && (aryustrAArgs[0] == "server"))
            {
                IPCServerShareMemory ipcServer = new IPCServerShareMemory();
                ipcServer.OnErrorLog += (intATag, ustrALog) => Console.WriteLine("log: " + ustrALog);
                // The index passed to this handler is the row the request arrived in, and it is
                // reused below as the destination of the reply.
                ipcServer.OnRead += (intATag, arybytAData, intACount, intAIndex) =>
                {
                    // The whole array is decoded here, not only intACount bytes, so the printed
                    // text is whatever the array holds.
                    string ustrText = Encoding.UTF8.GetString(arybytAData);
                    Console.WriteLine("row " + intAIndex + ", " + intACount + " bytes: " + ustrText);

                    //the reply ends with a zero byte, for FilterBreakChar
                    byte[] arybytReply = Encoding.UTF8.GetBytes("ECHO " + ustrText.ToUpperInvariant() + "\0");
                    // Writing into the request's own row index is what lets a client waiting in
                    // WriteData pick up this reply.
                    ipcServer.WriteData(arybytReply, arybytReply.Length, intAIndex);
                };

                if (ipcServer.Open(aryustrAArgs[1], int.Parse(aryustrAArgs[2]), int.Parse(aryustrAArgs[3])) == false)
                {
                    Console.WriteLine("Open failed");
                    return 1;
                }
                Console.WriteLine("server " + aryustrAArgs[1] + " is open, Enter ends it");
                // Main blocks here, and requests are handled through OnRead while it waits;
                // Dispose after Enter closes the server.
                Console.ReadLine();
                ipcServer.Dispose();
                return 0;
            }

            if ((aryustrAArgs.Length >= 3) && (aryustrAArgs[0] == "client"))
            {
                IPCShareMemory ipcClient = new IPCShareMemory();
                ipcClient.OnErrorLog += (ustrALog) => Console.WriteLine("log: " + ustrALog);
                if (ipcClient.Open(aryustrAArgs[1]) == false)
                {
                    Console.WriteLine("Open failed: no server " + aryustrAArgs[1]);
                    return 1;
                }

                // The texts start at argument 3, so "client NAME wait" with no text opens, sends
                // nothing and exits 0.
                for (int intIndex = 3; intIndex < aryustrAArgs.Length; intIndex++)
                {
                    byte[] arybytData = Encoding.UTF8.GetBytes(aryustrAArgs[intIndex]);
                    // Any mode word other than "wait" or "nowait", for example "xyz", falls to the
                    // no-mutex send.
                    if (aryustrAArgs[2] == "wait")
                    {
                        byte[] arybytReply = null;
                        bool bolResult = ipcClient.WriteData(arybytData, ref arybytReply);
                        // FilterBreakChar cuts the reply at its zero byte, which the server
                        // appends.
                        Console.WriteLine(bolResult ? "reply: " + ipcClient.FilterBreakChar(arybytReply) : "no reply");
                    }
                    else if (aryustrAArgs[2] == "nowait")
                    {
                        Console.WriteLine("WriteDataNoWait: " + ipcClient.WriteDataNoWait(arybytData));
                    }
                    else
                    {
                        Console.WriteLine("WriteDataNoWaitNoMutex: " + ipcClient.WriteDataNoWaitNoMutex(arybytData));
                    }
                }//for
                ipcClient.Dispose();
                return 0;
            }

            Console.WriteLine("usage: server NAME ROWS ROWSIZE | client NAME wait|nowait|nomutex TEXT...");
            return 2;
        }//public static int Main(string[] aryustrAArgs)
    }//class Program
}
