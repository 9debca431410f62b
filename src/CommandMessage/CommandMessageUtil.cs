/*
 * Builds the ASCII command frames sent to the POS terminal and parses the frames it sends back.
 * Each builder takes a fresh message id from a static counter and writes comma-separated fields
 * after "PC" and a three-letter command code. It then wraps them as $<data>*<XOR checksum in
 * hex>\r\n. The payment builders record the invoice number under that id, and
 * ExtractCommandResponse copies it onto the matching response by MessageId and drops the entry.
 * Parsing gives callers three outcomes: complete, still incomplete (keep reading) and invalid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PosInterface.CommandMessage
{
    class CommandMessageUtil
    {
        /// <summary>
        /// Last id handed out. It is shared by all builders, so ids rise across command types.
        /// </summary>
        private static int currentId = 0;
        /// <summary>
        /// Pending invoice numbers keyed by message id. The payment builders fill it, and matching
        /// responses or ClearMaps empty it.
        /// </summary>
        private static Dictionary<int, string> InvoiceNumberDictionary = new Dictionary<int, string>();

        public static byte[] MakeBillCommand(string PaymentIds, string BillIds, DateTime Date, out int ExpectedResponseCount)
        {
            int id = GetCurrentId();
            return MakeBillCommand(PaymentIds, BillIds, Date, id, out ExpectedResponseCount);
        }

        public static byte[] MakePaymentCommand(string PaymentAmount, string Tashim, string InvoiceNumber,
            string pcposAppId, DateTime Date, out int ShebaCount)
        {
            int id = GetCurrentId();
            // Dictionary.Add throws ArgumentException if this id still has an entry, so the id
            // must not be pending from an earlier command.
            InvoiceNumberDictionary.Add(id, string.Copy(InvoiceNumber));
            return MakePaymentCommand(PaymentAmount, Tashim, InvoiceNumber, pcposAppId, Date, out ShebaCount, id);
        }

        public static byte[] MakePaymentWithInquiryCommand(int inquiryCode, string PaymentAmount, string Tashim,
            string InvoiceNumber, DateTime Date, out int ShebaCount)
        {
            int id = GetCurrentId();
            InvoiceNumberDictionary.Add(id, string.Copy(InvoiceNumber));
            return MakePaymentWithInquiryCommand(inquiryCode, PaymentAmount, Tashim, InvoiceNumber, Date, out ShebaCount, id);
        }

        public static byte[] MakeInquiryCommand()
        {
            int id = GetCurrentId();
            return MakeInquiryCommand(id);
        }

        /// <summary>
        /// Maps a known error code to its fixed display text; any code not listed gets the generic
        /// failure text.
        /// </summary>
        private static string GetMsg(int ErrorCode)
        {
            if (ErrorCode == (int)ErrorCodes.Accepted) return "تراکنش موفق";
            else if (ErrorCode == (int)ErrorCodes.InvaildMerchant) return "پذیرنده فروشگاهی نا معتبر";
            else if (ErrorCode == (int)ErrorCodes.TimeOut) return "زمان انتظار به اتمام رسيد";
            else if (ErrorCode == (int)ErrorCodes.Cancelled) return "از انجام تراکنش صرف نظر شد";
            else if (ErrorCode == (int)ErrorCodes.Error) return "بروز خطا";
            else if (ErrorCode == (int)ErrorCodes.InvaildCommand) return "تراکنش نا معتبر";
            else if (ErrorCode == (int)ErrorCodes.InsufficientCredit) return "موجودي کافي نمي باشد";
            else if (ErrorCode == (int)ErrorCodes.InvaildCardAccount) return "رمز کارت نامعتبر است";
            else if (ErrorCode == (int)ErrorCodes.InvaildCard) return "کارت نامعتبر است";
            else if (ErrorCode == (int)ErrorCodes.ExceededTransactionLimit) return "مبلغ تراکنش بيش از حد مجاز مي باشد";
            else if (ErrorCode == (int)ErrorCodes.SwithIssuerUnavailable) return "بانک صادر کننده کارت پاسخ نميدهد";
            else if (ErrorCode == (int)ErrorCodes.PosGetsNoResponseFromSwitch) return "پوز جوابی از سوئیچ دریافت نکرده است";
            else if (ErrorCode == (int)ErrorCodes.ErrorConnectingToSwitch) return "عدم برقراری ارتباط با سوئیچ";
            else if (ErrorCode == (int)ErrorCodes.ErrorPosResponse) return "ارسال ناموفق پوز";
            else if (ErrorCode == (int)ErrorCodes.ErrorRecipt) return "چاپ رسید ناموفق پوز";
            else if (ErrorCode == (int)ErrorCodes.ErrorParseRequest) return "خطا در پارس کردن درخواست توسط پوز";
            else if (ErrorCode == (int)ErrorCodes.ClientCancelledBillPayment) return "لغو پرداخت قبض";
            else if (ErrorCode == (int)ErrorCodes.MissingPosRequirements) return "عدم انجام پیش نیازها در پوز: لاگین و تسویه و برگشت و";
            else if (ErrorCode == (int)ErrorCodes.ErrorCanelTransaction) return "لغو تراکنش توسط کاربر";
            else return "تراکنش نا موفق";
        }

        /// <summary>
        /// True only for a non-empty string that parses as a long greater than zero. For example,
        /// "12" is true, while "0", "-5" and "1.5" are false.
        /// </summary>
        private static bool IsPositiveNumber(string param)
        {
            if (string.IsNullOrEmpty(param))
                return false;
            else
            {
                long i;
                if (!long.TryParse(param, out i)) return false;
                else if (!(i > 0)) return false;
                else return true;
            }
        }


        /// <summary>
        /// Pairs each payment id with the bill id at the same position. Example: PaymentIds "11;22"
        /// and BillIds "A;B" give PCBIL,&lt;date&gt;,&lt;id&gt;,2,A,11,B,22 before framing.
        /// </summary>
        private static byte[] MakeBillCommand(string PaymentIds, string BillIds, DateTime Date, 
            int MessageId, out int ExpectedResponseCount)
        {
            string iCommand = string.Empty;

            string[] PaymentIdArray = PaymentIds.Split(new char[] { ';' });
            string[] BillIdArray = BillIds.Split(new char[] { ';' });
            // The count comes from PaymentIds alone; BillIds needs at least as many entries or the
            // indexing below throws.
            ExpectedResponseCount = PaymentIdArray.GetLength(0);

            iCommand = "PC";
            iCommand += "BIL,";
            iCommand += SetDateTimeFormat(Date) + "," + Convert.ToString(MessageId) + "," + Convert.ToString(ExpectedResponseCount);
            for (int i = 0; i < ExpectedResponseCount; i++)
            {
                iCommand += "," + BillIdArray[i] + "," + PaymentIdArray[i];
            }

            byte[] ReqPacket = MakeByteArrayCommand(ref iCommand);
            return ReqPacket;
        }

        /// <summary>
        /// Tashim is split on ';' and read in pairs. Example: "S1;100;S2;200" gives ShebaCount 2
        /// and
        /// PCBUY,&lt;amount&gt;,&lt;invoice&gt;,&lt;date&gt;,&lt;id&gt;,2,S1,100,S2,200,&lt;pcposAppId&gt;
        /// before framing.
        /// </summary>
        private static byte[] MakePaymentCommand(string PaymentAmount, string Tashim, string InvoiceNumber,
            string pcposAppId, DateTime Date, out int ShebaCount, int MessageId)
        {
            string iCommand = string.Empty;

            string[] shebaArray = Tashim.Split(new char[] { ';' });
            // Integer division drops an unpaired last entry. An empty Tashim splits into one empty
            // entry and gives 0.
            ShebaCount = shebaArray.GetLength(0) / 2;

            iCommand = "PC";
            iCommand += "BUY,";
            iCommand += PaymentAmount + "," + InvoiceNumber + "," + SetDateTimeFormat(Date);
            iCommand += "," + Convert.ToString(MessageId);
            iCommand += "," + Convert.ToString(ShebaCount);
            for (int i = 0; i < ShebaCount; i++)
                iCommand += "," + shebaArray[2 * i] + "," + shebaArray[2 * i + 1];
            iCommand += "," + pcposAppId;

            byte[] ReqPacket = MakeByteArrayCommand(ref iCommand);

            return ReqPacket;
        }

        /// <summary>
        /// Same layout as the payment command, but with code BWI, the inquiry code as the first
        /// field and no trailing app id.
        /// </summary>
        private static byte[] MakePaymentWithInquiryCommand(int inquiryCode, string PaymentAmount, string Tashim, string InvoiceNumber, DateTime Date, out int ShebaCount, int MessageId)
        {
            string iCommand = string.Empty;

            string[] shebaArray = Tashim.Split(new char[] { ';' });
            ShebaCount = shebaArray.GetLength(0) / 2;

            iCommand = "PC";
            iCommand += "BWI,";
            iCommand += Convert.ToString(inquiryCode);
            iCommand += "," + PaymentAmount + "," + InvoiceNumber + "," + SetDateTimeFormat(Date);
            iCommand += "," + Convert.ToString(MessageId);
            iCommand += "," + Convert.ToString(ShebaCount);
            for (int i = 0; i < ShebaCount; i++)
                iCommand += "," + shebaArray[2 * i] + "," + shebaArray[2 * i + 1];

            byte[] ReqPacket = MakeByteArrayCommand(ref iCommand);

            return ReqPacket;
        }

        private static byte[] MakeInquiryCommand(int MessageId)
        {
            string iCommand = string.Empty;
            iCommand = "PC";
            iCommand += "INQ,";
            iCommand += Convert.ToString(MessageId);

            byte[] ReqPacket = MakeByteArrayCommand(ref iCommand);

            return ReqPacket;
        }

        /// <summary>
        /// Because data is passed by ref, the closing comma is also appended to the caller's string
        /// before it is framed. Example: "AB" becomes "AB,", whose bytes 0x41 ^ 0x42 ^ 0x2C give
        /// checksum 0x2F, so the frame is $AB,*2F\r\n. ASCII encoding turns any non-ASCII character
        /// into '?', and the checksum covers that replaced byte.
        /// </summary>
        private static byte[] MakeByteArrayCommand(ref string data)
        {
            data += ",";

            byte[] ba = Encoding.ASCII.GetBytes(data);
            byte ckSum = MakeCheckSum(ba);

            // Always two uppercase hex digits, the same form ExtractTransactionResult builds when
            // it compares checksums.
            string ckSumstr = ckSum.ToString("X2");
            byte[] ckSumBa = Encoding.ASCII.GetBytes(ckSumstr);

            byte[] starter = Encoding.ASCII.GetBytes("$");
            byte[] ckStarter = Encoding.ASCII.GetBytes("*");
            byte[] ender = Encoding.ASCII.GetBytes("\r\n");

            List<byte> finalData = new List<byte>();
            finalData.AddRange(starter);
            finalData.AddRange(ba);
            finalData.AddRange(ckStarter);
            finalData.AddRange(ckSumBa);
            finalData.AddRange(ender);

            ba = finalData.ToArray();

            return ba;
        }

        /// <summary>
        /// Produces yyyyMMddHHmmss. The year is written as-is and every other part is padded to two
        /// digits, so month 3 becomes "03".
        /// </summary>
        private static string SetDateTimeFormat(DateTime dateTime)
        {
            return dateTime.Year.ToString() + dateTime.Month.ToString().PadLeft(2, '0') + dateTime.Day.ToString().PadLeft(2, '0')
             + dateTime.Hour.ToString().PadLeft(2, '0') + dateTime.Minute.ToString().PadLeft(2, '0') + dateTime.Second.ToString().PadLeft(2, '0');
        }

        /// <summary>
        /// XOR of all bytes. Seeding with the first byte equals XOR from zero, and an empty array
        /// yields 0.
        /// </summary>
        private static byte MakeCheckSum(byte[] OriginalData)
        {
            int i = 0;
            byte CheckSum = 0;

            foreach (byte b in OriginalData)
            {
                if (i == 0)
                    CheckSum = b;
                else
                    CheckSum ^= b;

                i++;
            }

            return CheckSum;
        }

        /// <summary>
        /// Returns true only for a complete frame with a known prefix and a passing checksum. A
        /// null buffer, or text not yet ending in \r\n, gives false with isValidData true, so
        /// callers keep reading. An unknown prefix, text shorter than 8 characters, or a checksum
        /// mismatch gives false with isValidData false. Only the first size bytes are decoded.
        /// </summary>
        public static bool ExtractCommandResponse(byte[] buffer, int size, out bool isValidData, out TransactionResult result)
        {
            if (buffer == null)
            {
                return ExtractCommandResponseReturnIncomplete(out isValidData, out result);
            }
            string strbuffer = Encoding.ASCII.GetString(buffer, 0, size);
            if (!strbuffer.EndsWith("\r\n"))
            {
                return ExtractCommandResponseReturnIncomplete(out isValidData, out result);
            }

            // Fields are split on every comma. Index 0 holds the prefix without its trailing
            // comma, so data fields start at index 1.
            string[] DataArray = strbuffer.Split(new string[] { "," }, StringSplitOptions.None);
            switch (strbuffer.Length < 8 ? "" : strbuffer.Substring(0, 8))
            {
                case "$POSBUY,":
                    {
                        result = new PaymentResult();
                        bool retVal = ExtractTransactionResult(DataArray, result, strbuffer, out isValidData);
                        
                        int messageId;
                        string str;
                        // Restores the invoice number recorded when the payment command was built,
                        // then removes the entry so it is used only once.
                        if (int.TryParse(result.MessageId, out messageId))
                            if (InvoiceNumberDictionary.TryGetValue(messageId, out str))
                            {
                                ((PaymentResult)result).InvoiceNumber = str;
                                InvoiceNumberDictionary.Remove(messageId);
                            }

                        return retVal;
                    }
                case "$POSBIL,":
                    {
                        result = new BillPaymentResult();

                        bool retVal = ExtractTransactionResult(DataArray, result, strbuffer, out isValidData);

                        if (retVal)
                        {
                            // Bill responses carry the bill id and payment id in fields 10 and 11,
                            // after the common fields.
                            if (DataArray.Length > 10)
                            {
                                if (!string.IsNullOrEmpty(DataArray[10]))
                                    ((BillPaymentResult)result).BillId = string.Copy(DataArray[10]);
                            }

                            if (DataArray.Length > 11)
                            {
                                if (!string.IsNullOrEmpty(DataArray[11]))
                                    ((BillPaymentResult)result).PaymentId = string.Copy(DataArray[11]);
                            }

                            isValidData = true;
                        }

                        return retVal;
                    }
                case "$POSINQ,":
                    {
                        result = new PaymentResult();

                        bool retVal = ExtractTransactionResult(DataArray, result, strbuffer, out isValidData);
                        int messageId;
                        string str;
                        if (int.TryParse(result.MessageId, out messageId))
                            if (InvoiceNumberDictionary.TryGetValue(messageId, out str))
                            {
                                ((PaymentResult)result).InvoiceNumber = str;
                                InvoiceNumberDictionary.Remove(messageId);
                            }

                        return retVal;
                    }
                default:
                    {
                        return ExtractCommandResponseReturnInvaild(out isValidData, out result);
                    }
            }
        }

        /// <summary>
        /// Checks the checksum, then copies the positional fields into result. The checksum covers
        /// the bytes after the leading '$' up to the first '*', and its hex text is compared with
        /// the bytes between '*' and the first carriage return. When no '*' is found, or it is the
        /// first byte, the check is skipped and the fields are parsed anyway. On a mismatch, only
        /// this method's copy of result is set to null, so the caller's object remains, unfilled.
        /// </summary>
        private static bool ExtractTransactionResult(string[] DataArray, TransactionResult result, 
            string strbuffer, out bool isValidData)
        {
            var CheckSumStarter = Encoding.ASCII.GetBytes("*");
            var bytes = Encoding.ASCII.GetBytes(strbuffer);
            var lstBytes = new List<byte>(bytes);
            int fromIndex = lstBytes.FindIndex(i => i == CheckSumStarter[0]);
            // The first carriage return, which in a complete frame follows the two checksum
            // characters.
            int toIndex = lstBytes.FindIndex(i => i == (byte)13);
            if (fromIndex > 0)
            {
                var originalDataList = lstBytes.GetRange(1, fromIndex - 1);
                byte theCkSum = MakeCheckSum(originalDataList.ToArray());
                string theCkSumstr = theCkSum.ToString("X2");

                var ckSumList = lstBytes.GetRange(fromIndex+1, toIndex - fromIndex-1);
                string ckSum = Encoding.ASCII.GetString(ckSumList.ToArray());
                if (ckSum != theCkSumstr)
                {
                    return ExtractCommandResponseReturnInvaild(out isValidData, out result);
                }
            }
            if (DataArray.Length > 1)
            {
                if (!string.IsNullOrEmpty(DataArray[1]))
                {
                    // Field 1 is the error code, and a non-numeric value makes Convert.ToInt32
                    // throw to the caller. An empty field, here and below, leaves the result's
                    // existing value untouched.
                    result.ErrorCode = Convert.ToInt32(DataArray[1]);
                    result.ErrorMsg = GetMsg(Convert.ToInt32(DataArray[1]));
                }
            }
            if (DataArray.Length > 2)
                if (!string.IsNullOrEmpty(DataArray[2]))
                    result.PaymentAmount = string.Copy(DataArray[2]);
            if (DataArray.Length > 3) 
                if (!string.IsNullOrEmpty(DataArray[3]))
                    result.RRN = string.Copy(DataArray[3]);
            if (DataArray.Length > 4) 
                if (!string.IsNullOrEmpty(DataArray[4]))
                    result.Stan = string.Copy(DataArray[4]);
            if (DataArray.Length > 5)
                if (!string.IsNullOrEmpty(DataArray[5]))
                    result.DateTime = string.Copy(DataArray[5]);
            if (DataArray.Length > 6) 
                if (!string.IsNullOrEmpty(DataArray[6]))
                    result.MerchantId = string.Copy(DataArray[6]);
            if (DataArray.Length > 7)
                if (!string.IsNullOrEmpty(DataArray[7]))
                    result.TerminalId = string.Copy(DataArray[7]);
            if (DataArray.Length > 8) 
                if (!string.IsNullOrEmpty(DataArray[8]))
                    result.CardNumber = string.Copy(DataArray[8]);
            if (DataArray.Length > 9)
                if (!string.IsNullOrEmpty(DataArray[9]))
                    result.MessageId = string.Copy(DataArray[9]);

            // Reached on a matching checksum or when no checksum was found.
            isValidData = true;
            return true;
        }

        /// <summary>
        /// Incomplete: isValidData stays true and there is no result, so the caller keeps reading.
        /// </summary>
        private static bool ExtractCommandResponseReturnIncomplete(out bool isValidData,
            out TransactionResult result)
        {
            isValidData = true;
            result = null;
            return false;
        }

        /// <summary>
        /// Invalid: tells the caller to stop and report a bad format.
        /// </summary>
        private static bool ExtractCommandResponseReturnInvaild(out bool isValidData,
            out TransactionResult result)
        {
            isValidData = false;
            result = null;
            return false;
        }

        /// <summary>
        /// Ids run from 1 up to int.MaxValue - 1. Reaching int.MaxValue wraps to 1, so 0 and
        /// int.MaxValue are never returned.
        /// </summary>
        private static int GetCurrentId()
        {
            currentId++;
            if (currentId == int.MaxValue)
                currentId = 1;
            return currentId;
        }

        /// <summary>
        /// Drops every pending invoice mapping, so responses arriving afterwards get no invoice
        /// number.
        /// </summary>
        public static void ClearMaps()
        {
            InvoiceNumberDictionary.Clear();
        }
    }
}
