using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PosTerminal;
using Xunit;

namespace PosInterface.Tests
{
    /// <summary>
    /// Being in the "terminal" collection, this class gets the one TerminalFixture that xUnit
    /// passes to the constructor, and it runs apart from the other classes.
    /// </summary>
    [Collection("terminal")]
    public class PaymentTests
    {
        /// <summary>
        /// The terminals in here outlive a single test, so RRN, STAN and lastApproved go on from
        /// one test to the next.
        /// </summary>
        readonly TerminalFixture terminals;

        public PaymentTests(TerminalFixture terminals)
        {
            this.terminals = terminals;
        }

        [Fact]
        public void PaymentBeforeInitIsRefused()
        {
            // Neither InitLAN nor InitSerial is called, so the library refuses the payment with -1
            // and does not send anything.
            PaymentResult result = new PCPos().DoSyncPayment("1000", "", "1", DateTime.Now);

            Assert.Equal(-1, result.ErrorCode);
            Assert.Equal("ابتدا می‌بایست سوکت یا سریال را با فراخوانی توابع مربوطه مقداردهی اولیه کنید", result.ErrorMsg);
        }

        [Theory]
        [InlineData("lan")]
        [InlineData("serial")]
        public void SyncPayment(string link)
        {
            // The fixture's default code is "00", which Payment turns into an approved reply, so
            // ErrorCode must come back as 0.
            PaymentResult result = terminals.Pos(link).DoSyncPayment("125000", "", "4711", DateTime.Now);

            Assert.Equal(0, result.ErrorCode);
            Assert.Equal("تراکنش موفق", result.ErrorMsg);
            Assert.Equal("125000", result.PaymentAmount);
            // Terminal.Answer copies field 4 of a PCBUY body into its reply as the message id, so
            // the result must carry that same value.
            Assert.Equal(terminals.Terminal(link).LastRequest.Split(',')[4], result.MessageId);
            Assert.Equal("4711", result.InvoiceNumber);
        }

        [Fact]
        public void PaymentWithApplicationId()
        {
            // This overload takes one more string before the date, and the terminal must see that
            // string as the last field of its request.
            PaymentResult result = terminals.Pos("lan").DoSyncPayment("5000", "", "12", "7781", DateTime.Now);

            Assert.Equal(0, result.ErrorCode);
            Assert.Equal("12", result.InvoiceNumber);
            Assert.EndsWith(",7781,", terminals.Terminal("lan").LastRequest);
        }

        [Fact]
        public void SplitPaymentSendsPairsAndRefusesElevenBeforeSending()
        {
            Terminal terminal = terminals.Terminal("lan");
            PCPos pos = terminals.Pos("lan");

            // The split string holds IBAN and amount pairs separated by semicolons. The request
            // must carry them as a count of 2, followed by the pairs separated by commas.
            Assert.Equal(0, pos.DoSyncPayment("9000", "IR01;4000;IR02;5000", "13", DateTime.Now).ErrorCode);
            Assert.Contains(",2,IR01,4000,IR02,5000,", terminal.LastRequest);

            string sent = terminal.LastRequest;
            // Eleven pairs break the limit. Answer sets a new LastRequest string for each valid
            // frame, so Assert.Same shows that nothing was sent.
            PaymentResult refused = pos.DoSyncPayment("1100", string.Join(";", Enumerable.Repeat("IR03;100", 11)), "14", DateTime.Now);
            Assert.Equal(-1, refused.ErrorCode);
            Assert.Equal("حداکثر ۱۰ شبا مجاز است", refused.ErrorMsg);
            Assert.Same(sent, terminal.LastRequest);
        }

        [Fact]
        public void InquiryReturnsTheLastApprovedPayment()
        {
            // Approved payments are kept in lastApproved, and PCINQ replies with them. The
            // inquiry's amount, RRN, STAN and date must therefore match this payment's.
            PaymentResult paid = terminals.Pos("lan").DoSyncPayment("7700", "", "15", DateTime.Now);
            PaymentResult inquiry = terminals.Pos("lan").DoSyncInquiry();

            Assert.Equal(0, inquiry.ErrorCode);
            Assert.Equal(new[] { paid.PaymentAmount, paid.RRN, paid.Stan, paid.DateTime },
                new[] { inquiry.PaymentAmount, inquiry.RRN, inquiry.Stan, inquiry.DateTime });
        }

        [Fact]
        public void PaymentWithInquiry()
        {
            PCPos pos = terminals.Pos("lan");

            // An inquiry code of 0 is refused. Code 3 goes out as field 1 of PCBWI, and the amount
            // goes out as field 2.
            Assert.Equal("کد استعلام صحیح نیست", pos.DoSyncPaymentWithInquiry(0, "2000", "", "16", DateTime.Now).ErrorMsg);

            PaymentResult result = pos.DoSyncPaymentWithInquiry(3, "2000", "", "16", DateTime.Now);
            Assert.Equal(0, result.ErrorCode);
            Assert.Equal("2000", result.PaymentAmount);
            Assert.Equal("16", result.InvoiceNumber);
            Assert.StartsWith("PCBWI,3,2000,16,", terminals.Terminal("lan").LastRequest);
        }

        [Fact]
        public void AsyncPaymentTellsTheHandler()
        {
            RecordingHandler handler = new RecordingHandler();
            // The handler is called from another thread, so the test waits up to 10 s on Finished
            // before it reads the lists.
            terminals.Pos("lan").DoASyncPayment("3300", "", "17", DateTime.Now, handler);

            Assert.True(handler.Finished.WaitOne(10000));
            PaymentResult result = (PaymentResult)Assert.Single(handler.Results);
            Assert.Equal("3300", result.PaymentAmount);
            Assert.Equal("17", result.InvoiceNumber);
            Assert.Equal("پایان عملیات", Assert.Single(handler.Finishes));
        }
    }

    /// <summary>
    /// A plain listener stands in the terminal's place here, so that a test chooses when and what
    /// it answers.
    /// </summary>
    [Collection("terminal")]
    public class RequestLifeTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own port and its own
        /// PCPos.
        /// </summary>
        readonly int port = TerminalFixture.FreePort();
        readonly PCPos pos = new PCPos();

        public RequestLifeTests()
        {
            pos.InitLAN("127.0.0.1", port);
        }

        /// <summary>
        /// Builds the reply of a code "00" terminal. It can flip the second checksum digit, which
        /// sits just before CR LF: "…*4A\r\n" becomes "…*40\r\n". It then connects back to the
        /// library's listener on the same port.
        /// </summary>
        bool Answer(string request, bool breakCheckSum = false)
        {
            byte[] reply = new Terminal("00").Answer(request)[0];
            if (breakCheckSum)
                reply[reply.Length - 3] = (byte)(reply[reply.Length - 3] == '0' ? '1' : '0');
            return Terminal.SendBack(new IPEndPoint(IPAddress.Loopback, port), reply);
        }

        [Fact]
        public async Task SecondRequestWhileOneRunsIsRefused()
        {
            // The listener is bound before the payment starts, so the library's connection finds
            // it.
            Task<string> request = TerminalFixture.TakeRequest(port);
            RecordingHandler first = new RecordingHandler();
            RecordingHandler second = new RecordingHandler();

            pos.DoASyncPayment("100", "", "18", DateTime.Now, first);
            string sent = await request;
            // This request starts while the first one still waits for its reply.
            pos.DoASyncPayment("200", "", "19", DateTime.Now, second);

            // The second request is ended by OnFinish alone, and the first one still completes
            // once it is answered.
            Assert.True(second.Finished.WaitOne(5000));
            Assert.Equal("هم‌اکنون درخواست قبلی در حال اجرا است و امکان درخواست جدید نیست", Assert.Single(second.Finishes));
            Assert.True(Answer(sent));
            Assert.True(first.Finished.WaitOne(5000));
            Assert.Equal("18", ((PaymentResult)Assert.Single(first.Results)).InvoiceNumber);
        }

        [Fact]
        public void ReplyWithWrongCheckSumIsRefused()
        {
            Task<string> request = TerminalFixture.TakeRequest(port);
            // The reply is sent in the background because DoSyncPayment blocks until it gets a
            // reply or gives up.
            Task.Run(() => Answer(request.Result, true));

            PaymentResult result = pos.DoSyncPayment("100", "", "20", DateTime.Now);

            Assert.Equal(-1, result.ErrorCode);
            Assert.Equal("فرمت پاسخ دریافتی از پوز معتبر نیست", result.ErrorMsg);
        }

        [Fact]
        public async Task StopEndsAWaitingRequest()
        {
            Task<string> request = TerminalFixture.TakeRequest(port);
            RecordingHandler handler = new RecordingHandler { FinishDelay = 300 };
            pos.DoASyncPayment("100", "", "21", DateTime.Now, handler);
            await request;
            // The library now listens for the reply, and reads one that never ends.
            Thread.Sleep(300);
            // The frame has "$" but no "*" and no CR LF, and the socket stays open.
            Socket reply = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            reply.Connect(IPAddress.Loopback, port);
            reply.Send(Encoding.ASCII.GetBytes("$POSBUY,00,100,"));
            Thread.Sleep(300);

            // With FinishDelay at 300 ms, OnFinish is slow. The single Finishes entry checked
            // right after Stop thus shows that Stop waited for the handler.
            pos.Stop();

            // Stop returns once the request's thread has ended.
            Assert.StartsWith("دریافت پاسخ ناموفق", Assert.Single(handler.Finishes));
            reply.Close();
            // After Stop, the same PCPos must be free for a new payment, which is answered by hand
            // below.
            Assert.False(PCPos.IsExecutionInProgress);
            request = TerminalFixture.TakeRequest(port);
            Task<bool> answered = Task.Run(() => Answer(request.Result));
            Assert.Equal(0, pos.DoSyncPayment("300", "", "22", DateTime.Now).ErrorCode);
            Assert.True(await answered);
        }

        [Fact]
        public void SilentTerminalTimesOut()
        {
            // The listener accepts the request and never replies.
            TerminalFixture.TakeRequest(port);
            // A timeout of 60001 ms must end the call between 60 and 65 s.
            pos.TimeOutPerTransaction = 60001;
            Stopwatch watch = Stopwatch.StartNew();

            PaymentResult result = pos.DoSyncPayment("100", "", "23", DateTime.Now);

            Assert.Equal(-1, result.ErrorCode);
            Assert.Equal("Accept Socket: دریافت پاسخ ناموفوق", result.ErrorMsg);
            Assert.InRange(watch.ElapsedMilliseconds, 60000, 65000);
        }
    }

    [Collection("terminal")]
    public class BillPaymentTests
    {
        /// <summary>
        /// The terminal's amount is a payment id without its last five digits, times 1000. For
        /// example, "1200000123" gives 12000, and 12000 × 1000 = 12000000.
        /// </summary>
        const string PaymentIds = "1200000123;3400000456;5600000789";
        const string BillIds = "1110;2220;3330";
        readonly TerminalFixture terminals;

        public BillPaymentTests(TerminalFixture terminals)
        {
            this.terminals = terminals;
        }

        [Theory]
        [InlineData("lan")]
        [InlineData("serial")]
        public void EachBillGetsItsResult(string link)
        {
            RecordingHandler handler = new RecordingHandler();
            terminals.Pos(link).DoASyncBillPayment(PaymentIds, BillIds, DateTime.Now, handler);

            Assert.True(handler.Finished.WaitOne(10000));
            // The pause lets any callback that comes after OnFinish arrive, so that an extra
            // result would fail the checks below.
            Thread.Sleep(500);
            Assert.Equal(BillIds.Split(';'), handler.Results.Select(r => ((BillPaymentResult)r).BillId));
            Assert.Equal(PaymentIds.Split(';'), handler.Results.Select(r => ((BillPaymentResult)r).PaymentId));
            Assert.Equal("پایان عملیات", Assert.Single(handler.Finishes));
        }

        [Theory]
        [InlineData("lan")]
        [InlineData("serial")]
        public void SwitchErrorFinishesOnce(string link)
        {
            // Code 902 is in the terminal's stopCodes, so it sends one BIL reply and drops the
            // other two bills.
            PCPos pos = terminals.Pos(link, "902");
            RecordingHandler handler = new RecordingHandler();
            pos.DoASyncBillPayment(PaymentIds, BillIds, DateTime.Now, handler);

            Assert.True(handler.Finished.WaitOne(10000));
            // The longer wait gives any second result or second OnFinish time to show up.
            Thread.Sleep(1000);
            Assert.Equal(902, Assert.Single(handler.Results).ErrorCode);
            Assert.Single(handler.Finishes);

            // The terminal still answers 902, and the invoice number must come back even on that
            // error.
            PaymentResult next = pos.DoSyncPayment("100", "", "24", DateTime.Now);
            Assert.Equal("عدم برقراری ارتباط با سوئیچ", next.ErrorMsg);
            Assert.Equal("24", next.InvoiceNumber);
        }

        [Fact]
        public void BillListsAreChecked()
        {
            PCPos pos = terminals.Pos("lan");
            RecordingHandler differ = new RecordingHandler();
            RecordingHandler eleven = new RecordingHandler();
            RecordingHandler none = new RecordingHandler();
            // "1;2;…;11" is eleven ids, which is one more than the limit.
            string ids = string.Join(";", Enumerable.Range(1, 11));

            // The three calls send unequal lists, a null payment list and eleven bills. Each one
            // must end with a single OnFinish message and no results.
            pos.DoASyncBillPayment("1;2", "1", DateTime.Now, differ);
            Assert.True(differ.Finished.WaitOne(5000));
            pos.DoASyncBillPayment(null, "1", DateTime.Now, none);
            Assert.True(none.Finished.WaitOne(5000));
            pos.DoASyncBillPayment(ids, ids, DateTime.Now, eleven);
            Assert.True(eleven.Finished.WaitOne(5000));

            Assert.Equal("فرمت درخواست ورودی صحیح نیستتعداد شناسه قبض ها و شناسه پرداخت ها برابر نیست", Assert.Single(differ.Finishes));
            Assert.Equal("فرمت درخواست ورودی صحیح نیست", Assert.Single(none.Finishes));
            Assert.Equal("فراخوانی درخواست برای حداکثر ۱۰ قبض مجاز است", Assert.Single(eleven.Finishes));
            Assert.Empty(differ.Results.Concat(none.Results).Concat(eleven.Results));
        }
    }
}
