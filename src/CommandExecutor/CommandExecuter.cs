/*
 * Sends one framed command to a POS terminal and collects a set number of responses, over either a
 * serial port or TCP. ExecuteCommand sets the shared in-progress flag and stores the handler. It
 * then starts a timer whose budget is the per-transaction timeout times the expected response
 * count, sends the bytes, and reads until CommandMessageUtil.ExtractCommandResponse reports a
 * complete response. Each response is cloned and handed to the handler on a background thread.
 * After the last response, or one whose error code ends the exchange, that thread waits for the
 * reading thread to exit and then calls OnFinish. Any failure goes through ExecutionError, which
 * closes the transport and reports a single finishing message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using System.IO.Ports;
using System.Threading;
using PosInterface.CommandMessage;

namespace PosInterface.CommandExecutor
{
    /// <summary>
    /// Base for the transport-specific executors. It holds the per-run state (timer, remaining
    /// response count, handler) that ExecuteCommand fills in and that the error and finish paths
    /// read. Each ExecuteCommand call overwrites these fields, so a second call on the same
    /// instance replaces the first run's state.
    /// </summary>
    abstract class CommandExecuter
    {
        /// <summary>
        /// Tracks the time budget of the current run. After every response it is reset to the count
        /// still expected times the per-transaction timeout.
        /// </summary>
        protected CsTimer executionTimer = new CsTimer();
        protected int expectedResponseCount;
        protected ITransactionDoneHandler handler;
        /// <summary>
        /// Size of each receive buffer in bytes. A response that reaches this length without
        /// parsing ends the read as incomplete.
        /// </summary>
        protected const int maxCommandLen = 1000;

        public abstract void ExecuteCommand(byte[] command, ITransactionDoneHandler handler,
            int expectedResponseCount, int timeOutPerTransaction);

        public abstract void Close();

        /// <summary>
        /// Closes the transport before notifying, so the port or sockets are released by the time
        /// the handler hears of the failure. When an exception is given, its message and stack
        /// trace are appended to msg to form the single text passed to OnFinish.
        /// </summary>
        protected void ExecutionError(Exception ex, string msg)
        {
            Close();
            string ExceptionMsg = "";
            if (ex != null)
            {
                ExceptionMsg += " Exception Message = " + ex.Message;
                ExceptionMsg += " Exception Stack Trace = " + ex.StackTrace;
            }
            OnFinish(msg + ExceptionMsg);
        }

        protected void ExecutionError(string msg)
        {
            ExecutionError(null, msg);
        }

        /// <summary>
        /// Clears the global in-progress flag before calling the handler, so code reacting in
        /// OnFinish sees no execution running. It uses the handler stored by the latest
        /// ExecuteCommand call.
        /// </summary>
        protected void OnFinish(string msg)
        {
            PCPos.IsExecutionInProgress = false;
            handler.OnFinish(msg);
        }

        /// <summary>
        /// Returns true while time remains. On timeout it reports the error itself, so callers only
        /// need to return when it yields false.
        /// </summary>
        protected bool CheckTimeOut()
        {
            if (executionTimer.isTimeOut())
            {
                ExecutionError("\u200Dمدت زمان تنظیم شده برای دریافت پاسخ به اتمام رسید");
                return false;
            }
            else return true;
        }

        /// <summary>
        /// Decides whether a response ends the run early: true for the three listed error codes and
        /// for 909, false for every other code, including success. Both the read loop and the
        /// delivery thread use it to stop waiting for further responses. Example: with 3 responses
        /// expected, a first response carrying ErrorConnectingToSwitch breaks the loop and triggers
        /// OnFinish without waiting for the other two.
        /// </summary>
        public bool PosRequsetToFinishExecution(TransactionResult result)
        {
            if (result.ErrorCode != (int)CommandMessage.ErrorCodes.ErrorConnectingToSwitch &&
                result.ErrorCode != (int)CommandMessage.ErrorCodes.MissingPosRequirements &&
                result.ErrorCode != (int)CommandMessage.ErrorCodes.ErrorCanelTransaction &&
                result.ErrorCode != 909)
                return false;
            return true;
        }
    }

    /// <summary>
    /// Executes over a serial port that is created fresh for each command, with 8 data bits, no
    /// parity and one stop bit at the configured baud rate.
    /// </summary>
    class SerialPortCommandExecuter : CommandExecuter
    {
        private SerialPort serialPort;
        private int baudRate;
        private string serialPortName;

        public SerialPortCommandExecuter(int baudRate, string serialPortName)
        {
            this.baudRate = baudRate;
            this.serialPortName = serialPortName;
        }

        public override void ExecuteCommand(byte[] command, ITransactionDoneHandler handler,
            int expectedResponseCount, int timeOutPerTransaction)
        {
            PCPos.IsExecutionInProgress = true;
            this.handler = handler;
            this.expectedResponseCount = expectedResponseCount;

            // Budget for the whole run. For example, 30000 ms per transaction with 3 expected
            // responses gives 90000 ms.
            executionTimer.TimeOut = timeOutPerTransaction * this.expectedResponseCount;
            executionTimer.Start();

            try
            {
                // Closes any port left open by an earlier run before creating a new one on the
                // same name.
                Close();
                serialPort = new SerialPort(serialPortName, baudRate, Parity.None, 8, StopBits.One);
                if (!serialPort.IsOpen) serialPort.Open();
            }
            catch (Exception ex)
            {
                ExecutionError(ex, "خطا در باز کردن پورت سریال");
                return;
            }

            if (!CheckTimeOut()) return;

            try
            {
                // Write and read timeouts are set from what is left of the budget, so a blocking
                // call cannot outlast the run.
                serialPort.WriteTimeout = (int)executionTimer.RemainTime();
                serialPort.Write(command, 0, command.Length);
            }
            catch (Exception ex)
            {
                ExecutionError(ex, "ارسال فرمان موفق نبود");
                return;
            }

            if (!CheckTimeOut()) return;

            // One pass per expected response. Each pass builds a fresh buffer and stops at a
            // complete response, a rejected format, a full buffer, an exception or the timer
            // running out.
            while (this.expectedResponseCount != 0)
            {
                byte[] buffer = new byte[maxCommandLen];
                int length = 0;
                TransactionResult result = null;
                bool isValidData = true;
                var isError = false;
                while (result == null && isValidData && length < maxCommandLen && !isError && !executionTimer.isTimeOut())
                {
                    try
                    {
                        serialPort.ReadTimeout = (int)executionTimer.RemainTime();
                        // Polls for available bytes and sleeps 10 ms when none have arrived, so
                        // the loop keeps checking the timer instead of blocking in Read.
                        var cnt = serialPort.BytesToRead;
                        if (cnt > 0)
                        {
                            // Reads no more than is available and no more than the buffer has room
                            // for. Bytes accumulate at offset length until a whole response is
                            // seen.
                            cnt = serialPort.Read(buffer, length, Math.Min(cnt, maxCommandLen - length));
                            length += cnt;
                        }
                        else
                        {
                            Thread.Sleep(10);
                            continue;
                        }
                        

                        // The whole accumulated buffer is parsed again after every read, because a
                        // response may arrive split across several reads.
                        if (CommandMessage.CommandMessageUtil.ExtractCommandResponse(buffer, length, out isValidData, out result))
                        {
                            // The count and a clone are captured before the thread starts, since
                            // the loop goes on decrementing expectedResponseCount. When this was
                            // the last expected response or a finishing error code, the thread
                            // first joins the reading thread. OnFinish therefore runs only after
                            // ExecuteCommand has closed the port and returned.
                            cnt = this.expectedResponseCount;
                            var res = result.Clone();
                            var worker = Thread.CurrentThread;
                            Thread t = new Thread(()=> {
                                handler.OnTransactionDone(res);
                                if (cnt == 1 || PosRequsetToFinishExecution(res))
                                {
                                    worker.Join();
                                    OnFinish("پایان عملیات");
                                }
                            });
                            t.IsBackground = true;
                            t.Start();
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        isError = true;
                        ExecutionError(ex, "دریافت پاسخ ناموفق");
                        return;
                    }
                }
                // Counted down even when the pass failed. The timer restarts with the remaining
                // count: 3 expected at 30000 ms leaves a 60000 ms budget after the first response.
                this.expectedResponseCount--;

                executionTimer.Stop();
                executionTimer.TimeOut = this.expectedResponseCount * timeOutPerTransaction;
                executionTimer.Start();

                // Failure checks run in this order: a rejected format first, then nothing received
                // at all (such as a timeout with an empty buffer), then a partial or
                // buffer-filling response that never parsed.
                if (!isValidData)
                {
                    ExecutionError("فرمت پاسخ دریافتی از پوز معتبر نیست");
                    return;
                }
                if (length == 0)
                {
                    ExecutionError("پاسخی از پوز دریافت نشد");
                    return;
                }
                if (result == null)
                {
                    ExecutionError("پاسخ کاملی از پوز دریافت نشد");
                    return;
                }
                // A finishing error code stops reading; the delivery thread started for this
                // response sends OnFinish.
                if (PosRequsetToFinishExecution(result))
                    break;
            }

            // Releases the port on normal exit. The delivery thread waits for this thread to end
            // before calling OnFinish.
            Close();
        }

        /// <summary>
        /// Closes the port only if it is open. The SerialPort object is kept and is replaced on the
        /// next run.
        /// </summary>
        public override void Close()
        {
            if (serialPort != null)
                if (serialPort.IsOpen) serialPort.Close();
        }
    }

    /// <summary>
    /// Executes over TCP in two phases. It connects to the terminal, sends the command and
    /// disconnects, then listens on the same port number on every local IPv4 address for the
    /// terminal to connect back with each response.
    /// </summary>
    class SocketCommandExecuter : CommandExecuter
    {
        private Socket clientSocket;
        private Socket serverSocket;
        private Socket receiveSocket;
        private string ipAddress;
        private int portNumber;

        public SocketCommandExecuter(string ipAddress, int portNumber)
        {
            this.ipAddress = ipAddress;
            this.portNumber = portNumber;
        }

        public override void ExecuteCommand(byte[] command, ITransactionDoneHandler handler,
            int expectedResponseCount, int timeOutPerTransaction)
        {
            PCPos.IsExecutionInProgress = true;
            this.handler = handler;
            this.expectedResponseCount = expectedResponseCount;

            executionTimer.TimeOut = timeOutPerTransaction * this.expectedResponseCount;
            executionTimer.Start();

            IPAddress serverIP;
            IPEndPoint ipe;

            try
            {
                // A malformed address is reported as a settings error before any connection
                // attempt. serverIP is kept to check who connects back.
                serverIP = IPAddress.Parse(ipAddress);
                ipe = new IPEndPoint(serverIP, portNumber);
                clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            }
            catch (Exception ex)
            {
                ExecutionError(ex, "تنظیمات وارد شده برای آدرس شبکه صحیح نیست");
                return;
            }

            clientSocket.ReceiveBufferSize = int.MaxValue;
            clientSocket.SendBufferSize = int.MaxValue;
            
            // Connection time comes from the run's remaining budget, not a fixed value.
            if (!ConnectWithTimeout(clientSocket, ipe, (int)executionTimer.RemainTime()))
            {
                ExecutionError("در زمان موردنظر اتصال برقرار نشد");
                return;
            }

            if (!CheckTimeOut()) return;

            try
            {
                int sent = 0;
                // Send may accept only part of the buffer, so it is repeated from the sent offset
                // until every byte is out or the timer expires.
                while (sent < command.Length && !executionTimer.isTimeOut())
                {
                    clientSocket.SendTimeout = (int)executionTimer.RemainTime();
                    sent += clientSocket.Send(command, sent, command.Length - sent, SocketFlags.None);
                }
            }
            catch (Exception ex)
            {
                ExecutionError(ex, "ارسال فرمان موفق نبود");
                return;
            }

            if (!CheckTimeOut()) return;

            try
            {
                // The outgoing connection is dropped before listening. Failures here are ignored
                // because the command has already been sent.
                clientSocket.Disconnect(false);
                clientSocket.Close();
            }
            catch (Exception) { }
            try
            {
                IPEndPoint ie = new IPEndPoint(IPAddress.Any, portNumber);

                serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                serverSocket.Bind(ie);

                // Allows a backlog of one pending connection, on which the terminal's reply is
                // received.
                serverSocket.Listen(1);
            }
            catch (Exception ex)
            {
                ExecutionError(ex, "اشکال در دریافت پاسخ از پوز");
                return;
            }
            if (!CheckTimeOut()) return;

            // Each response arrives on its own accepted connection, and the previous receive
            // socket is closed before waiting for the next one.
            while (this.expectedResponseCount > 0)
            {
                if (receiveSocket != null)
                    receiveSocket.Close();
                receiveSocket = AcceptWithTimeout(serverSocket, (int)executionTimer.RemainTime());
                if (receiveSocket == null)
                {
                    ExecutionError("Accept Socket: دریافت پاسخ ناموفوق");
                    return;
                }
                // A connection from any address other than the configured terminal is closed and
                // skipped without using up an expected response, as long as the budget lasts.
                if (!IsFromTerminal(receiveSocket, serverIP))
                {
                    receiveSocket.Close();
                    receiveSocket = null;
                    if (!CheckTimeOut()) return;
                    continue;
                }

                byte[] buffer = new byte[maxCommandLen];
                int length = 0;
                TransactionResult result = null;
                bool isValidData = true;
                bool isError = false;
                while (result == null && isValidData && length < maxCommandLen && !isError && !executionTimer.isTimeOut())
                {
                    try
                    {
                        receiveSocket.ReceiveTimeout = (int)executionTimer.RemainTime();
                        // Receive blocks for up to the remaining budget and appends at offset
                        // length. The buffer is parsed again after each call because a response
                        // may span several receives.
                        length += receiveSocket.Receive(buffer, length, maxCommandLen - length, SocketFlags.None);

                        if (CommandMessage.CommandMessageUtil.ExtractCommandResponse(buffer, length, out isValidData, out result))
                        {
                            // Same delivery scheme as the serial path, except that the finishing
                            // thread also closes the listening socket before OnFinish.
                            int cnt = this.expectedResponseCount;
                            var res = result.Clone();
                            var worker = Thread.CurrentThread;
                            Thread t = new Thread(()=> {
                                handler.OnTransactionDone(res);
                                if (cnt == 1 || PosRequsetToFinishExecution(res))
                                {
                                    worker.Join();
                                    serverSocket.Close();
                                    OnFinish("پایان عملیات");
                                }
                            });
                            t.IsBackground = true;
                            t.Start();
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        isError = true;
                        ExecutionError(ex, "دریافت پاسخ ناموفق");
                        return;
                    }
                }
                // The count goes down and the timer is reset exactly as in the serial path, then
                // failures are checked in the same order.
                this.expectedResponseCount--;

                executionTimer.Stop();
                executionTimer.TimeOut = this.expectedResponseCount * timeOutPerTransaction;
                executionTimer.Start();

                if (!isValidData)
                {
                    ExecutionError("فرمت پاسخ دریافتی از پوز معتبر نیست");
                    return;
                }
                if (length == 0)
                {
                    ExecutionError("پاسخی از پوز دریافت نشد");
                    return;
                }
                if (result == null)
                {
                    ExecutionError("پاسخ کاملی از پوز دریافت نشد");
                    return;
                }
                if (PosRequsetToFinishExecution(result))
                    break;
            }

            Close();
        }


        /// <summary>
        /// Closes whichever of the three sockets have been created; the fields keep their
        /// references afterwards.
        /// </summary>
        public override void Close()
        {
            if (serverSocket != null)
                serverSocket.Close();

            if (clientSocket != null)
                clientSocket.Close();

            if (receiveSocket != null)
                receiveSocket.Close();
        }

        /// <summary>
        /// Accepts a connection only when its remote IPv4 address equals the terminal's; the remote
        /// port is not compared.
        /// </summary>
        private static bool IsFromTerminal(Socket socket, IPAddress terminalAddress)
        {
            var remote = socket.RemoteEndPoint as IPEndPoint;
            return remote != null && remote.Address.Equals(terminalAddress);
        }

        /// <summary>
        /// Waits up to timeOut ms for an incoming connection. It returns null on timeout, or when
        /// EndAccept throws, because the callback swallows that exception and only signals the
        /// event.
        /// </summary>
        private static Socket AcceptWithTimeout(Socket serverSocket, int timeOut)
        {
            ManualResetEvent waitHandle = new ManualResetEvent(false);
            Socket connectedSocket = null;

            serverSocket.BeginAccept(
                result =>
                {
                    try
                    {
                        try
                        {
                            var listener = result.AsyncState as Socket;
                            connectedSocket = listener.EndAccept(result);
                        }
                        catch (Exception) { }
                    }
                    finally
                    {
                        // Signalled in finally so the waiter wakes whether EndAccept succeeded or
                        // failed.
                        waitHandle.Set();
                    }
                }, serverSocket);

            if (waitHandle.WaitOne(TimeSpan.FromMilliseconds(timeOut), false))
            {
                if (connectedSocket != null)
                {
                    return connectedSocket;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns true only when the connect callback finished within timeOut ms and EndConnect
        /// succeeded. A connect that finishes later is reported as failed.
        /// </summary>
        private static bool ConnectWithTimeout(Socket socket, IPEndPoint endpoint, int timeOut)
        {
            ManualResetEvent waitHandle = new ManualResetEvent(false);
            bool connected = false;

            socket.BeginConnect(endpoint,
                result =>
                {
                    try
                    {
                        try
                        {
                            var client = result.AsyncState as Socket;
                            client.EndConnect(result);
                            connected = true;
                            // The event is set only after this 200 ms pause, so the pause counts
                            // against timeOut.
                            Thread.Sleep(200);
                        }
                        catch (Exception)
                        {
                            connected = false;
                        }
                    }
                    finally
                    {
                        waitHandle.Set();
                    }
                }, socket);

            if (waitHandle.WaitOne(TimeSpan.FromMilliseconds(timeOut), false))
            {
                return connected;
            }
            else
            {
                return false;
            }
        }
    }
}
