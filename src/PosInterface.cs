/*
 * Exposes a point-of-sale payment client to COM callers, together with the result objects it
 * returns. For each request PCPos starts a background thread that checks the shared busy flag and
 * the configured executor, builds the command bytes with CommandMessageUtil and hands them to the
 * CommandExecuter set by InitLAN or InitSerial. Results come back through ITransactionDoneHandler:
 * OnTransactionDone collects TransactionResult objects and OnFinish ends the run. The sync methods
 * pass the PCPos itself as handler and block on a ManualResetEvent that OnFinish sets. An Init
 * method must run first; otherwise each request ends at once with an error text through OnFinish.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using PosInterface.CommandMessage;
using PosInterface.CommandExecutor;
using System.Threading;

namespace PosInterface
{
    /// <summary>
    /// Holds the fields shared by every transaction outcome; the public string fields start empty.
    /// AutoDual makes COM generate a dual class interface, so both script and early-bound clients
    /// can reach the members. Subclasses add their own identifiers and must implement Clone.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public abstract class TransactionResult
    {
        string _ErrorMsg = "";
        string _PaymentAmount = "";
        string _RRN = "";
        string _Stan = "";
        string _dateTime = "";
        string _MerchantId = "";
        string _TerminalId = "";
        string _CardNumber = "";
        string _MessageId = "";
        string _sendId;
        int _RecievedLen;
        string _RecievdId;
        byte[] _RecievedDataByte;
        string _RecivedDatastr;
        string _Recievdutf8;

        Enums.TransactionType _TranType;
        int _ErrorCode;


        /// <summary>
        /// Receive-side values are kept private, and neither ToString nor Clone includes them.
        /// </summary>
        private string SendId
        {
            get
            {
                return _sendId;
            }
            set
            {
                _sendId = value;
            }
        }

        private int RecievedLen
        {
            get
            {
                return _RecievedLen;
            }
            set
            {
                _RecievedLen = value;
            }
        }
        private string RecievdId
        {
            get
            {
                return _RecievdId;
            }
            set
            {
                _RecievdId = value;
            }
        }

        private byte[] RecievedDataByte
        {
            get
            {
                return _RecievedDataByte;
            }
            set
            {
                _RecievedDataByte = value;
            }
        }
        private string RecivedDatastr
        {
            get
            {
                return _RecivedDatastr;
            }
            set
            {
                _RecivedDatastr = value;
            }
        }
        private string Recievdutf8
        {
            get
            {
                return _Recievdutf8;
            }
            set
            {
                _Recievdutf8 = value;
            }
        }

        public Enums.TransactionType TranType
        {
            get
            {
                return _TranType;
            }
            set
            {
                _TranType = value;
            }
        }

        /// <summary>
        /// The PCPos sync methods set this to -1 when a run ends without any result.
        /// </summary>
        public int ErrorCode
        {
            get
            {
                return _ErrorCode;
            }
            set
            {
                _ErrorCode = value;
            }
        }

        public string ErrorMsg
        {
            get
            {
                return _ErrorMsg;
            }
            set
            {
                _ErrorMsg = value;
            }
        }
        public string PaymentAmount
        {
            get
            {
                return _PaymentAmount;
            }
            set
            {
                _PaymentAmount = value;
            }
        }
        public string RRN
        {
            get
            {
                return _RRN;
            }
            set
            {
                _RRN = value;
            }
        }
        public string Stan
        {
            get
            {
                return _Stan;
            }
            set
            {
                _Stan = value;
            }
        }
        /// <summary>
        /// Inside this class and its subclasses, the bare name DateTime resolves to this string
        /// property, so the System.DateTime type has to be written with its namespace here.
        /// </summary>
        public string DateTime
        {
            get
            {
                return _dateTime;
            }
            set
            {
                _dateTime = value;
            }
        }

        public string MerchantId
        {
            get
            {
                return _MerchantId;
            }
            set
            {
                _MerchantId = value;
            }
        }

        public string TerminalId
        {
            get
            {
                return _TerminalId;
            }
            set
            {
                _TerminalId = value;
            }
        }

        public string CardNumber
        {
            get
            {
                return _CardNumber;
            }
            set
            {
                _CardNumber = value;
            }
        }

        public string MessageId
        {
            get
            {
                return _MessageId;
            }
            set
            {
                _MessageId = value;
            }
        }

        /// <summary>
        /// Joins the fields as name = value pairs separated by semicolons; subclasses append their
        /// own pairs after this text.
        /// </summary>
        public override string ToString()
        {
            string res = "ErrorCode = " + ErrorCode + ";ErrorMsg = " + ErrorMsg +
                ";PaymentAmount = " + PaymentAmount + ";RRN = " + RRN + ";Stan = " + Stan +
                ";DateTime = " + DateTime + ";MerchantId = " + MerchantId + ";TerminalId = " + TerminalId +
                ";CardNumber = " + CardNumber + ";MessageId = " + MessageId;
            return res;
        }

        public abstract TransactionResult Clone();
    }


    /// <summary>
    /// Result of a card payment, adding an invoice number to the shared fields.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class PaymentResult : TransactionResult
    {
        string _InvoiceNumber = "";
        public String InvoiceNumber
        {
            get
            {
                return _InvoiceNumber;
            }
            set
            {
                _InvoiceNumber = value;
            }
        }
        public override string ToString()
        {
            string res = base.ToString() + ";InvocieNumber =" + InvoiceNumber + ";";
            return res;
        }

        /// <summary>
        /// Builds a new PaymentResult and applies String.Copy to each public string, so the copy
        /// shares no string instances. ErrorCode and TranType are copied as values, and the private
        /// receive fields stay at their defaults. A null string property makes String.Copy throw.
        /// </summary>
        public override TransactionResult Clone()
        {
            PaymentResult res = new PaymentResult();
            res.CardNumber = String.Copy(CardNumber);
            res.DateTime = String.Copy(DateTime);
            res.ErrorCode = ErrorCode;
            res.ErrorMsg = String.Copy(ErrorMsg);
            res.InvoiceNumber = String.Copy(InvoiceNumber);
            res.MerchantId = String.Copy(MerchantId);
            res.MessageId = String.Copy(MessageId);
            res.PaymentAmount = String.Copy(PaymentAmount);
            res.RRN = String.Copy(RRN);
            res.Stan = String.Copy(Stan);
            res.TerminalId = String.Copy(TerminalId);
            res.TranType = TranType;

            return res;
        }
    }


    /// <summary>
    /// Result of a bill payment, adding the payment and bill identifiers.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class BillPaymentResult : TransactionResult
    {
        string _PaymentId = "";
        string _BillId = "";
        public String PaymentId
        {
            get
            {
                return _PaymentId;
            }
            set
            {
                _PaymentId = value;
            }
        }
        public String BillId
        {
            get
            {
                return _BillId;
            }
            set
            {
                _BillId = value;
            }
        }
        public override string ToString()
        {
            string res = base.ToString() + ";PaymentId =" + PaymentId +
                ";BillId = " + BillId + ";";
            return res;
        }

        /// <summary>
        /// Follows the same copying rule as PaymentResult.Clone, with BillId and PaymentId in place
        /// of the invoice number.
        /// </summary>
        public override TransactionResult Clone()
        {
            BillPaymentResult res = new BillPaymentResult();
            res.BillId = String.Copy(BillId);
            res.CardNumber = String.Copy(CardNumber);
            res.DateTime = String.Copy(DateTime);
            res.ErrorCode = ErrorCode;
            res.ErrorMsg = String.Copy(ErrorMsg);
            res.MerchantId = String.Copy(MerchantId);
            res.MessageId = String.Copy(MessageId);
            res.PaymentAmount = String.Copy(PaymentAmount);
            res.PaymentId = String.Copy(PaymentId);
            res.RRN = String.Copy(RRN);
            res.Stan = String.Copy(Stan);
            res.TerminalId = String.Copy(TerminalId);
            
            res.TranType = TranType;
            return res;
        }

    }

    /// <summary>
    /// Entry point for callers. It implements ITransactionDoneHandler itself so that the sync
    /// methods can collect results and wait on their own completion callback.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class PCPos : ITransactionDoneHandler
    {
        #region Atribute
        /// <summary>
        /// Static, so the busy check in every worker thread sees one flag shared by all PCPos
        /// instances; Stop sets it back to false.
        /// </summary>
        public static bool IsExecutionInProgress = false;
        /// <summary>
        /// Holds the last text passed to OnFinish, which becomes ErrorMsg when a sync call gets no
        /// result.
        /// </summary>
        private string finishMsg;
        /// <summary>
        /// Null until InitLAN or InitSerial runs; until then each worker thread reports an error
        /// through OnFinish and sends nothing.
        /// </summary>
        private CommandExecuter executor;
        /// <summary>
        /// Every async call replaces this, so Stop can only abort the most recent worker.
        /// </summary>
        private Thread currentExecuterThread;
        /// <summary>
        /// Created signaled; each sync method resets it before starting work, and OnFinish sets it
        /// again.
        /// </summary>
        private ManualResetEvent ExecutionFinished = new ManualResetEvent(true);
        /// <summary>
        /// Filled by OnTransactionDone and emptied before each run; the sync methods read its first
        /// entry.
        /// </summary>
        private List<TransactionResult> transactionResults = new List<TransactionResult>();
        /// <summary>
        /// Milliseconds passed to the executor for each command; 180000 is three minutes.
        /// </summary>
        int _timeOutPerTransaction = 180000;// 3Min timeout is By default.
        #endregion
        
        #region Constructor
        public PCPos()
        {

        }
        #endregion
        
        #region Public Method
        /// <summary>
        /// Replaces the executor with a socket executor for the given address and port; any earlier
        /// executor is not closed here.
        /// </summary>
        public void InitLAN(string ipAddress, int portNumber)
        {
            executor = new SocketCommandExecuter(ipAddress, portNumber);

        }
        /// <summary>
        /// Replaces the executor with a serial executor; the constructor takes the baud rate before
        /// the port name.
        /// </summary>
        public void InitSerial(string serialPortName, int baudRate)
        {
            executor = new SerialPortCommandExecuter(baudRate, serialPortName);
        }

        /// <summary>
        /// APPENDIX L
        /// 
        /// Sync Method
        /// Make new Payment Transaction
        /// </summary>
        /// <param name="PaymentAmount"></param>
        /// <param name="Tashim"></param>
        /// <param name="InvoiceNumber"></param>
        /// <param name="Date"></param>
        /// <returns>PaymentResult</returns>
        public PaymentResult DoSyncPayment(string PaymentAmount, string Tashim, string InvoiceNumber, DateTime Date)
        {
            // Must come before the worker starts. The event is created signaled and the previous
            // OnFinish leaves it signaled, so without this reset WaitOne would return at once.
            ExecutionFinished.Reset();

            // Passes this instance as handler, so results land in transactionResults and OnFinish
            // releases the wait.
            DoASyncPayment(PaymentAmount, Tashim, InvoiceNumber, Date, this);

            // Blocks the caller until OnFinish. Each early return in the worker calls OnFinish
            // first, so busy, uninitialised or oversized requests also release the wait.
            ExecutionFinished.WaitOne();

            // Only the first collected result is returned, cast to PaymentResult.
            if (transactionResults.Count > 0)
                return (PaymentResult)transactionResults[0];

            else
            {
                // No result arrived, so the finish text becomes the error, for example the message
                // of a rejected request, with ErrorCode -1.
                PaymentResult res = new PaymentResult();
                res.ErrorCode = -1;
                res.ErrorMsg = finishMsg;
                return res;
            }
        }


        /// <summary>
        /// APPENDIX L
        /// 
        /// Sync Method
        /// Make new Payment Transaction with an application id
        /// </summary>
        /// <param name="PaymentAmount"></param>
        /// <param name="Tashim"></param>
        /// <param name="InvoiceNumber"></param>
        /// <param name="pcposAppId"></param>
        /// <param name="Date"></param>
        /// <returns>PaymentResult</returns>
        public PaymentResult DoSyncPayment(string PaymentAmount, string Tashim, string InvoiceNumber, string pcposAppId , DateTime Date)
        {
            // Uses the same wait protocol as the other overload, but forwards pcposAppId instead
            // of leaving it empty.
            ExecutionFinished.Reset();

            DoASyncPayment(PaymentAmount, Tashim, InvoiceNumber, pcposAppId,  Date, this);

            ExecutionFinished.WaitOne();

            if (transactionResults.Count > 0)
                return (PaymentResult)transactionResults[0];

            else
            {
                PaymentResult res = new PaymentResult();
                res.ErrorCode = -1;
                res.ErrorMsg = finishMsg;
                return res;
            }
        }

        /// <summary>
        /// APPENDIX L
        /// 
        /// Sync Method
        /// Make new Payment Transaction after InquiryTransaction
        /// </summary>
        /// <param name="inquiryCode"></param>
        /// <param name="PaymentAmount"></param>
        /// <param name="Tashim"></param>
        /// <param name="InvoiceNumber"></param>
        /// <param name="Date"></param>
        /// <returns>PaymentResult</returns>
        public PaymentResult DoSyncPaymentWithInquiry(int inquiryCode, string PaymentAmount, string Tashim, string InvoiceNumber, DateTime Date)
        {
            // Uses the same wait protocol to start the inquiry-based payment; an inquiryCode of
            // zero or less ends with ErrorCode -1 and the rejection text.
            ExecutionFinished.Reset();

            DoASyncPaymentWithInquiry(inquiryCode, PaymentAmount, Tashim, InvoiceNumber, Date, this);

            ExecutionFinished.WaitOne();

            if (transactionResults.Count > 0)
                return (PaymentResult)transactionResults[0];

            else
            {
                PaymentResult res = new PaymentResult();
                res.ErrorCode = -1;
                res.ErrorMsg = finishMsg;
                return res;
            }
        }
        
        /// <summary>
        /// APPENDIX L
        /// 
        /// Sync Method
        /// Get list of unsettled payments
        /// </summary>
        /// <returns>PaymentResult</returns>
        public PaymentResult DoSyncInquiry()
        {
            // Uses the same wait protocol around the inquiry request, which takes no parameters.
            ExecutionFinished.Reset();

            DoASyncInquiry(this);

            ExecutionFinished.WaitOne();

            if (transactionResults.Count > 0)
                return (PaymentResult)transactionResults[0];

            else
            {
                PaymentResult res = new PaymentResult();
                res.ErrorCode = -1;
                res.ErrorMsg = finishMsg;
                return res;
            }
        }

        /// <summary>
        /// APPENDIX L
        /// 
        /// Async Method
        /// Make new Payment Transaction
        /// </summary>
        /// <param name="PaymentAmount"></param>
        /// <param name="Tashim"></param>
        /// <param name="InvoiceNumber"></param>
        /// <param name="Date"></param>
        /// <param name="handler"></param>
        /// <returns></returns>
        public void DoASyncPayment(string PaymentAmount, string Tashim, string InvoiceNumber, DateTime Date, ITransactionDoneHandler handler)
        {
            // This overload sends an empty application id to the message builder.
            string pcposAppId = "";
            // Cleared on the calling thread before the worker starts. The busy and executor checks
            // return before InitForNewExecution runs, so without this a sync caller would read the
            // previous run's result.
            transactionResults.Clear();

            // The worker does all the checks and the send, so this method returns at once and
            // every outcome reaches the handler.
            currentExecuterThread = new Thread(() =>
            {
                // Checked inside the worker, so a rejected request is reported through the handler
                // instead of as an exception.
                if (IsExecutionInProgress)
                {
                    handler.OnFinish("هم‌اکنون درخواست قبلی در حال اجرا است و امکان درخواست جدید نیست");
                    return;
                }

                if (executor == null)
                {
                    handler.OnFinish("ابتدا می‌بایست سوکت یا سریال را با فراخوانی توابع مربوطه مقداردهی اولیه کنید");
                    return;
                }

                int nPayment;

                // Clears the collected results and the CommandMessageUtil maps before a new
                // message is built.
                InitForNewExecution();
                byte[] messageBytes = CommandMessageUtil.MakePaymentCommand(PaymentAmount, Tashim, InvoiceNumber, pcposAppId, Date, out nPayment);
                 // The count is checked after building but before sending: with nPayment 11 the
                 // handler gets OnFinish and nothing is passed to the executor.
                 if (nPayment > 10)
                        {
                            handler.OnFinish("حداکثر ۱۰ شبا مجاز است");
                            return;
                        }
                // Passes 1 as the count argument, where the bill request passes its builder's
                // nPayment.
                executor.ExecuteCommand(messageBytes, handler, 1, TimeOutPerTransaction);
            });

            // A background thread does not keep the process alive if the caller exits mid-run.
            currentExecuterThread.IsBackground = true;
            currentExecuterThread.Start();
        }
        /// <summary>
        /// APPENDIX L
        /// 
        /// Async Method
        /// Make new Payment Transaction
        /// </summary>
        /// <param name="PaymentAmount"></param>
        /// <param name="Tashim"></param>
        /// <param name="InvoiceNumber"></param>
        /// <param name="pcposAppId"></param>
        /// <param name="Date"></param>
        /// <param name="handler"></param>
        /// <returns></returns>
        public void DoASyncPayment(string PaymentAmount, string Tashim, string InvoiceNumber, string pcposAppId, DateTime Date, ITransactionDoneHandler handler)
        {
            // Follows the same flow as the overload above, but passes the caller's pcposAppId to
            // the message builder.
            transactionResults.Clear();

            currentExecuterThread = new Thread(() =>
            {
                if (IsExecutionInProgress)
                {
                    handler.OnFinish("هم‌اکنون درخواست قبلی در حال اجرا است و امکان درخواست جدید نیست");
                    return;
                }

                if (executor == null)
                {
                    handler.OnFinish("ابتدا می‌بایست سوکت یا سریال را با فراخوانی توابع مربوطه مقداردهی اولیه کنید");
                    return;
                }

                int nPayment;

                InitForNewExecution();
                byte[] messageBytes = CommandMessageUtil.MakePaymentCommand(PaymentAmount, Tashim, InvoiceNumber, pcposAppId, Date, out nPayment);
                if (nPayment > 10)
                {
                    handler.OnFinish("حداکثر ۱۰ شبا مجاز است");
                    return;
                }
                executor.ExecuteCommand(messageBytes, handler, 1, TimeOutPerTransaction);
            });

            currentExecuterThread.IsBackground = true;
            currentExecuterThread.Start();
        }

        /// <summary>
        /// APPENDIX L
        /// 
        /// Async Method
        /// Make new Bill Payment Transaction
        /// </summary>
        /// <param name="PaymentIds"></param>
        /// <param name="BillIds"></param>
        /// <param name="Date"></param>
        /// <param name="handler"></param>
        /// <returns></returns>
        public  void DoASyncBillPayment( string PaymentIds, string BillIds, DateTime Date, ITransactionDoneHandler handler)
        {
            // Unlike the other async methods, this one does not clear results here. They are
            // cleared only once the checks below pass and InitForNewExecution runs.
            currentExecuterThread = new Thread(() =>
            {
                if (IsExecutionInProgress)
                {
                    handler.OnFinish("هم‌اکنون درخواست قبلی در حال اجرا است و امکان درخواست جدید نیست");
                    return;
                }

                if (executor == null)
                {
                    handler.OnFinish("ابتدا می‌بایست سوکت یا سریال را با فراخوانی توابع مربوطه مقداردهی اولیه کنید");
                    return;
                }

                string message = "";
                // Rejects null lists or unequal item counts, and appends any detail message to the
                // generic format error.
                if (!CheckBillParam(PaymentIds, BillIds, ref message))
                {
                    handler.OnFinish("فرمت درخواست ورودی صحیح نیست" + message);
                    return;

                }

                InitForNewExecution();
                int nPayment;
                byte[] messageBytes = CommandMessageUtil.MakeBillCommand(PaymentIds, BillIds, Date, out nPayment);
                // Above ten items the request is rejected after building, before anything reaches
                // the executor.
                if (nPayment > 10)
                {
                    handler.OnFinish("فراخوانی درخواست برای حداکثر ۱۰ قبض مجاز است");
                    return;
                }
                // Passes the builder's nPayment as the count argument, where the other requests
                // pass 1.
                executor.ExecuteCommand(messageBytes, handler, nPayment, TimeOutPerTransaction);
            });

            currentExecuterThread.IsBackground = true;
            currentExecuterThread.Start();
        }

        /// <summary>
        /// APPENDIX L
        /// 
        /// Async Method
        /// Get list of unsettled payments
        /// </summary>
        /// <param name="handler"></param>
        /// <returns></returns>
        public void DoASyncInquiry(ITransactionDoneHandler handler)
        {
            // Cleared before the worker starts, for the same reason as in DoASyncPayment.
            transactionResults.Clear();
            currentExecuterThread = new Thread(() =>
            {
                if (IsExecutionInProgress)
                {
                    handler.OnFinish("هم‌اکنون درخواست قبلی در حال اجرا است و امکان درخواست جدید نیست");
                    return;
                }

                if (executor == null)
                {
                    handler.OnFinish("ابتدا می‌بایست سوکت یا سریال را با فراخوانی توابع مربوطه مقداردهی اولیه کنید");
                    return;
                }

                InitForNewExecution();
                // The inquiry command takes no input, so no count or limit check applies.
                byte[] messageBytes = CommandMessageUtil.MakeInquiryCommand();
                executor.ExecuteCommand(messageBytes, handler, 1, TimeOutPerTransaction);
            });

            currentExecuterThread.IsBackground = true;
            currentExecuterThread.Start();
        }

        /// <summary>
        /// APPENDIX L
        /// 
        /// Async Method
        /// Make new Payment Transaction after InquiryTransaction
        /// </summary>
        /// <param name="inquiryCode"></param>
        /// <param name="PaymentAmount"></param>
        /// <param name="Tashim"></param>
        /// <param name="InvoiceNumber"></param>
        /// <param name="Date"></param>
        /// <param name="handler"></param>
        /// <returns></returns>
        public void DoASyncPaymentWithInquiry(int inquiryCode, string PaymentAmount, string Tashim, string InvoiceNumber, DateTime Date, ITransactionDoneHandler handler)
        {
            transactionResults.Clear();
            currentExecuterThread = new Thread(() =>
            {
                if (IsExecutionInProgress)
                {
                    handler.OnFinish("هم‌اکنون درخواست قبلی در حال اجرا است و امکان درخواست جدید نیست");
                    return;
                }

                if (executor == null)
                {
                    handler.OnFinish("ابتدا می‌بایست سوکت یا سریال را با فراخوانی توابع مربوطه مقداردهی اولیه کنید");
                    return;
                }
                // An inquiryCode of 0 or -5 is rejected before any message is built.
                if (inquiryCode <= 0)
                {
                    handler.OnFinish("کد استعلام صحیح نیست");
                    return;
                }
                int nPayment;
                InitForNewExecution();
                byte[] messageBytes = CommandMessageUtil.MakePaymentWithInquiryCommand(inquiryCode, PaymentAmount, Tashim, InvoiceNumber, Date, out nPayment);
              
                if (nPayment > 10)
                {
                    handler.OnFinish("حداکثر ۱۰ شبا مجاز است");
                    return;
                }
                executor.ExecuteCommand(messageBytes, handler, 1, TimeOutPerTransaction);

            });

            currentExecuterThread.IsBackground = true;
            currentExecuterThread.Start();
        }

        /// <summary>
        /// Public, and also called by every worker. ClearMaps is called on the CommandMessageUtil
        /// class, so its effect is not tied to this PCPos instance.
        /// </summary>
        public void InitForNewExecution()
        {
            transactionResults.Clear();
            CommandMessageUtil.ClearMaps();
        }

        /// <summary>
        /// Appends results in arrival order; the sync methods return only index 0.
        /// </summary>
        public void OnTransactionDone(TransactionResult result)
        {
            transactionResults.Add(result);
        }

        /// <summary>
        /// Stores the message before setting the event, so a released sync caller reads this run's
        /// text in finishMsg.
        /// </summary>
        public void OnFinish(string message)
        {
            this.finishMsg = message;
            ExecutionFinished.Set();
        }
        
        #endregion Public Method
        
        #region Property
        public int TimeOutPerTransaction
        {
            get { return _timeOutPerTransaction; }
            set
            {

                // Both bounds are exclusive and other values are ignored: 120000 is kept, while
                // 60000 or 300000 leaves the previous value in place.
                if (value > 60000 && value < 300000)
                    _timeOutPerTransaction = value;

            }
        }
        #endregion
        
        #region Private Metod
        /// <summary>
        /// Aborts the latest worker, waits for it to end, then closes the executor and clears the
        /// shared busy flag. The executor object itself stays assigned.
        /// </summary>
        public void Stop()
        {
            try
            {
                // Any exception from Abort is ignored. If the abort does not take effect, the wait
                // loop below waits for the worker to end on its own.
                if (currentExecuterThread != null)
                    currentExecuterThread.Abort();

            }
            catch (Exception ex)
            {

            }

            // Polls until the aborted thread has ended, so that the executor is not closed
            // underneath it.
            while (currentExecuterThread != null && currentExecuterThread.IsAlive)
            {
                Thread.Sleep(10);
            }

            if (executor != null)
                executor.Close();
            // Static, so this releases the busy check for every PCPos instance, not just this one.
            IsExecutionInProgress = false;


        }

        /// <summary>
        /// Checks only that the item counts match, not what the items contain. A null list fails
        /// the check.
        /// </summary>
        private bool CheckBillParam(string PaymentIds, string BillIds, ref String Message)
        {
            // On null, Message is left as passed in, so the caller shows only the generic format
            // text.
            if (PaymentIds == null || BillIds == null)
                return false;
            // Example: "1;2;3" and "a;b" split into 3 and 2 items and fail with the count message,
            // while two empty strings each split into one item and pass.
            string[] vPaymentId = PaymentIds.Split(';');
            string[] vBillId = BillIds.Split(';');
            if (vPaymentId.GetLength(0) != vBillId.GetLength(0))
            {
                Message = "تعداد شناسه قبض ها و شناسه پرداخت ها برابر نیست";
                return false;
            }

            return true;
        }
        #endregion
    }
}
