using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PosInterface;
using PosTerminal;
using Xunit;

// PCPos.IsExecutionInProgress and CommandMessageUtil's counters and maps are static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PosInterface.Tests
{
    /// <summary>
    /// Stand-in terminals hosted in the test process, one per link and reply code: over LAN on a
    /// free port of 127.0.0.1, over serial on a socat pty pair (the process runs with the ptymodem
    /// shim preloaded, as test.sh does).
    /// </summary>
    public class TerminalFixture : IDisposable
    {
        readonly Dictionary<string, Terminal> terminals = new Dictionary<string, Terminal>();
        readonly Dictionary<string, Action<PCPos>> joins = new Dictionary<string, Action<PCPos>>();
        readonly List<Process> cables = new List<Process>();

        public Terminal Terminal(string link, string code = "00")
        {
            string key = link + code;
            if (terminals.ContainsKey(key))
                return terminals[key];

            Terminal terminal = new Terminal(code);
            ThreadStart serve;
            if (link == "lan")
            {
                int port = FreePort();
                joins[key] = pos => pos.InitLAN("127.0.0.1", port);
                serve = () => terminal.ServeLan(port);
            }
            else
            {
                string pty = Path.Combine(Path.GetTempPath(), "pos-test-" + Process.GetCurrentProcess().Id + "-" + code);
                cables.Add(Process.Start("socat", "pty,raw,echo=0,link=" + pty + "-pc pty,raw,echo=0,link=" + pty + "-terminal"));
                for (int i = 0; i < 100 && !(File.Exists(pty + "-pc") && File.Exists(pty + "-terminal")); i++)
                    Thread.Sleep(50);
                joins[key] = pos => pos.InitSerial(pty + "-pc", 115200);
                serve = () => terminal.ServeSerial(pty + "-terminal");
            }
            new Thread(serve) { IsBackground = true }.Start();
            terminals[key] = terminal;
            return terminal;
        }

        /// <summary>
        /// A PCPos joined to the stand-in terminal for this link and code.
        /// </summary>
        public PCPos Pos(string link, string code = "00")
        {
            Terminal(link, code);
            // The stand-in shares its port with the library: give it time to listen again after
            // the last request's replies.
            Thread.Sleep(300);
            PCPos pos = new PCPos();
            joins[link + code](pos);
            return pos;
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A plain listener in the terminal's place: takes one request and answers nothing. It
        /// throws at once when the port is still taken.
        /// </summary>
        public static Task<string> TakeRequest(int port)
        {
            Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Bind(new IPEndPoint(IPAddress.Any, port));
            listener.Listen(1);
            return Task.Run(() =>
            {
                Socket request = listener.Accept();
                listener.Close();
                StringBuilder text = new StringBuilder();
                byte[] buffer = new byte[1000];
                int n;
                while ((n = request.Receive(buffer)) > 0)
                    text.Append(Encoding.ASCII.GetString(buffer, 0, n));
                request.Close();
                return text.ToString();
            });
        }

        public void Dispose()
        {
            foreach (Process cable in cables)
                cable.Kill();
        }
    }

    /// <summary>
    /// What a till's own handler is told, in order.
    /// </summary>
    public class RecordingHandler : ITransactionDoneHandler
    {
        public readonly List<TransactionResult> Results = new List<TransactionResult>();
        public readonly List<string> Finishes = new List<string>();
        public readonly ManualResetEvent Finished = new ManualResetEvent(false);
        public int FinishDelay;

        public void OnTransactionDone(TransactionResult result)
        {
            lock (this) Results.Add(result);
        }

        public void OnFinish(string message)
        {
            Thread.Sleep(FinishDelay);
            lock (this) Finishes.Add(message);
            Finished.Set();
        }
    }

    [CollectionDefinition("terminal")]
    public class TerminalCollection : ICollectionFixture<TerminalFixture> { }
}
