/*
 * Numeric codes for transaction kind and connection medium, exposed to COM through an AutoDual
 * class interface.
 */
using System.Runtime.InteropServices;


namespace PosInterface
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class Enums
    {
        public enum TransactionType
        {
            Payment = 0x1,
            Bill = 0x2
        }

        public enum ComunicationType
        {
            None = 0,
            SerialPort = 1,
            LAN = 2
        }
    }
}
