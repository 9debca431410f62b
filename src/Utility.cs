using System;
using System.Text;

namespace PosInterface
{
    class Utility
    {
        /// <summary>
        /// تبدیل داده های هگز به باینری
        /// </summary>
        /// <param name="inputStr"></param>
        /// <returns></returns>
        public static byte[] HexToBin(string inputStr)
        {
            int i, j;
            // An odd length drops the last nibble from the sized array, but writing that final
            // nibble still indexes past the end. Callers should pass an even length.
            byte[] outStr = new byte[inputStr.Length / 2];
            j = 0;
            i = 0;
            // An empty input returns null rather than an empty array. Any non-hex character also
            // returns null.
            if (inputStr.Length == 0)
                return null;
            while (i < inputStr.Length)
            {
                int binTemp;
                // Convert from: hex digit in (upper)case.
                if (inputStr[i] >= '0' && inputStr[i] <= '9') binTemp = inputStr[i] - '0';
                else if (inputStr[i] >= 'A' && inputStr[i] <= 'F')
                    binTemp = inputStr[i] - 'A' + 10;
                else if (inputStr[i] >= 'a' && inputStr[i] <= 'f')
                    binTemp = inputStr[i] - 'a' + 10;
                else return null;
                // Even positions set the high nibble and odd positions add the low one. For
                // example, "A5" gives 0xA0 + 0x05 = 0xA5.
                if ((j & 1) != 0) outStr[j >> 1] += (byte)(binTemp);
                else outStr[j >> 1] = (byte)(binTemp << 4);
                i++; j++;
            }
            j >>= 1;
            return outStr;
        }

        /// <summary>
        /// تبدیل مقدار هگز به رشته گرافیکی
        /// </summary>
        /// <param name="inputB"></param>
        /// <returns></returns>
        public static string BinToHex(byte[] inputB)
        {
            int i;
            int j;
            i = inputB.Length;
            string cVal = "0123456789ABCDEF";
            string outString = "";
            for (j = 0; j < i; j++)
            {
                // Output is uppercase, two characters per byte. For example, 0x3C gives "3C".
                outString += cVal[inputB[j] >> 4];
                outString += cVal[inputB[j] & 0xF];
            }
            return outString;
        }

        /// <summary>
        /// تبدیل یک رشته آسکی به هگز
        /// </summary>
        /// <param name="asciiString"></param>
        /// <returns></returns>
        public static string Ascii2Hex(string asciiString)
        {
            string hex = "";

            for (int i = 0; i < asciiString.Length; i++)
            {
                // Lowercase, two or more digits per character. Characters above 0xFF produce more
                // than two hex digits.
                hex += string.Format("{0:x2}", (int)asciiString[i]);
            }

            return hex;
        }

        string Hex2Str(string srIn)
        {
            // Convert String of ASCII Codes to the Unicode String
            string srOut = Encoding.ASCII.GetString(Utility.HexToBin(srIn));
            return srOut;
        }




        /// <summary>
        /// تبدیل آرایه بایتی به رشته در مبنای 16
        /// </summary>
        /// <param name="ba"></param>
        /// <returns></returns>
        public static string ByteArrayToString(byte[] ba)
        {
            // Lowercase output, unlike BinToHex, which produces uppercase.
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }
    }
}
