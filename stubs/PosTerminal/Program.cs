// Stand-in for the card POS terminal, a device that cannot be had here. It is not the device: it
// speaks the protocol that src/CommandMessage/CommandMessageUtil.cs writes and reads, over LAN or
// a serial port, and answers every request with the code given on its command line.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PosTerminal
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2 || (args[0] != "lan" && args[0] != "serial"))
            {
                Console.Error.WriteLine("usage: PosTerminal.exe lan <port> [code] | serial <portName> [code]");
                return 2;
            }

            Terminal terminal = new Terminal(args.Length > 2 ? args[2] : "00");
            Console.WriteLine("PosTerminal stand-in: " + args[0] + " " + args[1] + ", code " + terminal.Code);
            if (args[0] == "lan")
                terminal.ServeLan(int.Parse(args[1]));
            else
                terminal.ServeSerial(args[1]);
            return 0;
        }
    }

    public class Terminal
    {
        public const string MerchantId = "000000123456";
        public const string TerminalId = "10203040";
        public const string CardNumber = "6037990000001234";

        /// <summary>
        /// After a reply with one of these codes the terminal gives up the rest of a bill payment.
        /// </summary>
        static readonly int[] stopCodes = { 902, 907, 908, 909 };

        int rrn = 0;
        int stan = 0;
        string[] lastApproved;

        public Terminal(string code)
        {
            Code = code;
        }

        public string Code { get; private set; }

        /// <summary>
        /// The body of the last request that passed its checksum, for example "PCBUY,1000,...,".
        /// </summary>
        public string LastRequest { get; private set; }

        /// <summary>
        /// "$" + body + "*" + the XOR of the body's bytes in two hex digits + CR LF.
        /// </summary>
        public static byte[] Frame(string body)
        {
            return Encoding.ASCII.GetBytes("$" + body + "*" + CheckSum(body) + "\r\n");
        }

        static string CheckSum(string body)
        {
            byte sum = 0;
            foreach (byte b in Encoding.ASCII.GetBytes(body))
                sum ^= b;
            return sum.ToString("X2");
        }

        /// <summary>
        /// The replies to one framed request, one frame each; none when the frame or its checksum
        /// is wrong.
        /// </summary>
        public List<byte[]> Answer(string frame)
        {
            List<byte[]> replies = new List<byte[]>();
            int start = frame.IndexOf('$');
            int star = frame.LastIndexOf('*');
            if (start < 0 || star < start || frame.Length < star + 3 ||
                CheckSum(frame.Substring(start + 1, star - start - 1)) != frame.Substring(star + 1, 2))
                return replies;

            string body = frame.Substring(start + 1, star - start - 1);
            LastRequest = body;
            string[] f = body.Split(',');
            string now = DateTime.Now.ToString("yyyyMMddHHmmss");
            switch (f[0])
            {
                case "PCBUY":
                    replies.Add(Payment(f[1], f[4], now));
                    break;
                case "PCBWI":
                    replies.Add(Payment(f[2], f[5], now));
                    break;
                case "PCINQ":
                    if (lastApproved == null)
                        replies.Add(Frame(Reply("INQ", "12", "", "", "", now, f[1])));
                    else
                        replies.Add(Frame(Reply("INQ", Code, lastApproved[0], lastApproved[1], lastApproved[2], lastApproved[3], f[1])));
                    break;
                case "PCBIL":
                    int count = int.Parse(f[3]);
                    for (int i = 0; i < count; i++)
                    {
                        string billId = f[4 + 2 * i];
                        string paymentId = f[5 + 2 * i];
                        long amount;
                        long.TryParse(paymentId.Substring(0, Math.Max(0, paymentId.Length - 5)), out amount);
                        replies.Add(Frame(Reply("BIL", Code, Convert.ToString(amount * 1000), NextRrn(), NextStan(), now, f[2]) + billId + "," + paymentId + ","));
                        if (Array.IndexOf(stopCodes, int.Parse(Code)) >= 0)
                            break;
                    }
                    break;
            }
            return replies;
        }

        byte[] Payment(string amount, string messageId, string now)
        {
            string[] payment = { amount, NextRrn(), NextStan(), now };
            if (int.Parse(Code) == 0)
                lastApproved = payment;
            return Frame(Reply("BUY", Code, payment[0], payment[1], payment[2], payment[3], messageId));
        }

        string Reply(string kind, string code, string amount, string rrn, string stan, string date, string messageId)
        {
            return "POS" + kind + "," + code + "," + amount + "," + rrn + "," + stan + "," + date + "," +
                MerchantId + "," + TerminalId + "," + CardNumber + "," + messageId + ",";
        }

        string NextRrn()
        {
            return (++rrn).ToString("D12");
        }

        string NextStan()
        {
            return (++stan).ToString("D6");
        }

        /// <summary>
        /// The library connects, sends a request and disconnects, then listens itself on the same
        /// port for one connection per reply. So the listening socket is closed as soon as the
        /// request's connection is accepted, and opened again once the replies are sent.
        /// </summary>
        public void ServeLan(int port)
        {
            while (true)
            {
                Socket request;
                using (Socket listener = Listen(port))
                    request = listener.Accept();

                IPAddress library = ((IPEndPoint)request.RemoteEndPoint).Address;
                StringBuilder frame = new StringBuilder();
                try
                {
                    byte[] buffer = new byte[1000];
                    int n;
                    request.ReceiveTimeout = 10000;
                    while ((n = request.Receive(buffer)) > 0)
                        frame.Append(Encoding.ASCII.GetString(buffer, 0, n));
                }
                catch (SocketException) { }
                request.Close();

                foreach (byte[] reply in Answer(frame.ToString()))
                    if (!SendBack(new IPEndPoint(library, port), reply))
                        break;
            }
        }

        /// <summary>
        /// Retries while the library still listens on the port for the last request's replies.
        /// </summary>
        static Socket Listen(int port)
        {
            while (true)
            {
                Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    listener.Bind(new IPEndPoint(IPAddress.Any, port));
                    listener.Listen(1);
                    return listener;
                }
                catch (SocketException)
                {
                    listener.Close();
                    Thread.Sleep(50);
                }
            }
        }

        public static bool SendBack(IPEndPoint library, byte[] reply)
        {
            for (int attempt = 0; attempt < 100; attempt++)
            {
                using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    try
                    {
                        socket.Connect(library);
                        socket.Send(reply);
                        socket.Shutdown(SocketShutdown.Send);
                        return true;
                    }
                    catch (SocketException)
                    {
                        Thread.Sleep(50);
                    }
                }
            }
            return false;
        }

        public void ServeSerial(string portName)
        {
            SerialPort port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One);
            port.Open();
            StringBuilder received = new StringBuilder();
            byte[] buffer = new byte[1000];
            while (true)
            {
                int n = port.Read(buffer, 0, buffer.Length);
                received.Append(Encoding.ASCII.GetString(buffer, 0, n));
                int end;
                while ((end = received.ToString().IndexOf("\r\n")) >= 0)
                {
                    string frame = received.ToString(0, end + 2);
                    received.Remove(0, end + 2);
                    foreach (byte[] reply in Answer(frame))
                    {
                        port.Write(reply, 0, reply.Length);
                        Thread.Sleep(200);
                    }
                }
            }
        }
    }
}
