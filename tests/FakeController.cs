/*
 * Acts as a controller on a loopback TCP port, for the FTDI library that the program opens
 * adapters through. The constructor starts listening on a free port and starts a background accept
 * thread; each connection gets its own read thread. Every chunk that is read is appended to a
 * shared, locked buffer. The reply is the echoed chunk, plus the value of each Replies key that
 * the whole received text now ends with, plus whatever Answer returns. Plug writes the adapter
 * list into the environment variable and so needs the controllers created first. WaitFor and Pump
 * pump window messages while they wait.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using FTD2XX_NET;

namespace _Tests
{
    /// <summary>
    /// Plays the controller at the far end of the FTDI stand-in: listens on a port of 127.0.0.1
    /// that FTD2XX_DEVICES names, echoes what it gets and answers the commands in Replies.
    /// </summary>
    public sealed class FakeController : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port; Port reads the chosen one once Start has run.
        /// </summary>
        private readonly TcpListener mListener = new TcpListener(IPAddress.Loopback, 0);
        private readonly StringBuilder mReceived = new StringBuilder();
        /// <summary>
        /// Holds only the most recently accepted socket, which is the one Send, Unplug and Dispose
        /// act on.
        /// </summary>
        private Socket mClient;

        /// <summary>
        /// Tests change these while read threads run; each chunk reads them at the moment it is
        /// handled.
        /// </summary>
        public bool Echo = true;
        public readonly Dictionary<string, string> Replies = new Dictionary<string, string>();
        public Func<string, string> Answer;
        /// <summary>
        /// Counts of accepted connections and finished read loops, raised with Interlocked from the
        /// background threads.
        /// </summary>
        public int Connections;
        public int Closed;

        public FakeController()
        {
            mListener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)mListener.LocalEndpoint).Port; }
        }

        public string Received
        {
            get { lock (mReceived) return mReceived.ToString(); }
        }

        /// <summary>
        /// Lists the given adapters with the stand-in: each is (serial, description, controller or port).
        /// </summary>
        public static void Plug(params object[] pDevices)
        {
            var lEntries = new List<string>();
            // Entries are taken three at a time. For example, ("A", "B", a controller on port
            // 5000) gives "A,B,5000". A plain number in the third place is written as it stands,
            // so a test can name a port where nothing listens.
            for (int i = 0; i < pDevices.Length; i += 3)
            {
                lEntries.Add(pDevices[i] + "," + pDevices[i + 1] + "," + (pDevices[i + 2] is FakeController ? ((FakeController)pDevices[i + 2]).Port : pDevices[i + 2]));
            }
            Environment.SetEnvironmentVariable(FTDI.DEVICES_VARIABLE, string.Join(";", lEntries));
        }

        public void Send(string pText)
        {
            // Blocks, pumping messages, until a client has connected, and throws after 5 s if none
            // does.
            WaitFor(() => mClient != null);
            try
            {
                mClient.Send(Encoding.ASCII.GetBytes(pText));
            }
            catch (SocketException)
            {
                // the far end has let go; Closed tells
            }
        }

        /// <summary>
        /// Closes the connection, as an adapter pulled from its socket.
        /// </summary>
        public void Unplug()
        {
            WaitFor(() => mClient != null);
            // Closing the socket makes its ReadLoop end, and that loop then increments Closed.
            mClient.Close();
        }

        private void AcceptLoop()
        {
            try
            {
                // Runs until Stop in Dispose makes AcceptSocket throw; the empty catch ends the
                // thread quietly.
                while (true)
                {
                    Socket lClient = mListener.AcceptSocket();
                    mClient = lClient;
                    Interlocked.Increment(ref Connections);
                    new Thread(() => ReadLoop(lClient)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
            }
        }

        private void ReadLoop(Socket pClient)
        {
            byte[] lBuffer = new byte[256];
            try
            {
                int lCount;
                // Receive returns 0 when the far end shuts down. If the socket is closed here,
                // Receive throws and the catch below takes it. In either case Closed is
                // incremented once per connection.
                while ((lCount = pClient.Receive(lBuffer)) > 0)
                {
                    string lText = Encoding.ASCII.GetString(lBuffer, 0, lCount);
                    string lAll;
                    lock (mReceived)
                    {
                        // Replies are matched against everything received so far, not against this
                        // chunk. So a command that arrives split, as "\rv" and then "@\r", still
                        // matches once its last part is in.
                        lAll = mReceived.Append(lText).ToString();
                    }
                    string lReply = Echo ? lText : "";
                    foreach (var lCommand in Replies)
                    {
                        // Each key that the text ends with adds its value to the reply.
                        if (lAll.EndsWith(lCommand.Key))
                        {
                            lReply += lCommand.Value;
                        }
                    }
                    if (Answer != null)
                    {
                        lReply += Answer(lAll);
                    }
                    // When echo is off and nothing matched, nothing is sent, and the program sees
                    // silence.
                    if (lReply.Length > 0)
                    {
                        pClient.Send(Encoding.ASCII.GetBytes(lReply));
                    }
                }
            }
            catch (Exception)
            {
            }
            Interlocked.Increment(ref Closed);
        }

        public void Dispose()
        {
            // Stopping the listener ends AcceptLoop; clearing the variable keeps later tests from
            // seeing these adapters.
            mListener.Stop();
            if (mClient != null)
            {
                mClient.Close();
            }
            Environment.SetEnvironmentVariable(FTDI.DEVICES_VARIABLE, null);
        }

        /// <summary>
        /// Lets pMilliseconds pass, pumping the window messages of this thread meanwhile.
        /// </summary>
        public static void Pump(int pMilliseconds)
        {
            // Pump is WaitFor with a deadline. Its timeout is one second longer than the wait, so
            // it throws only if a single round of message handling overruns that second.
            DateTime lUntil = DateTime.Now.AddMilliseconds(pMilliseconds);
            WaitFor(() => DateTime.Now > lUntil, pMilliseconds + 1000);
        }

        /// <summary>
        /// Waits for a condition, pumping the window messages of this thread meanwhile.
        /// </summary>
        public static void WaitFor(Func<bool> pCondition, int pTimeout = 5000)
        {
            DateTime lEnd = DateTime.Now.AddMilliseconds(pTimeout);
            // The condition is checked first, so one that is already true returns without pumping.
            // Otherwise each round pumps messages and sleeps 10 ms, and the timeout is tested only
            // after a false result.
            while (!pCondition())
            {
                if (DateTime.Now > lEnd)
                {
                    throw new TimeoutException("condition not met in " + pTimeout + " ms");
                }
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }
    }
}
