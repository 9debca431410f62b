// A till's first payment through PosInterface:
//   Example.exe lan <ip> <port> <amount> <invoiceNumber>
//   Example.exe serial <portName> <baudRate> <amount> <invoiceNumber>
using System;
using PosInterface;

namespace Example
{
    class Program
    {
        static void Main(string[] args)
        {
            PCPos pos = new PCPos();
            if (args[0] == "lan")
                pos.InitLAN(args[1], int.Parse(args[2]));
            else
                pos.InitSerial(args[1], int.Parse(args[2]));

            PaymentResult result = pos.DoSyncPayment(args[3], "", args[4], DateTime.Now);
            Console.WriteLine(result);
        }
    }
}
