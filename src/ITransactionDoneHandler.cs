using PosInterface.CommandMessage;
using System.Security.Cryptography;

namespace PosInterface
{
    public interface ITransactionDoneHandler
    {
        void OnTransactionDone(TransactionResult result);
        void OnFinish(string message);
    }
}
