/*
 * Callbacks a caller supplies: one per parsed response, then one final message.
 */
using PosInterface.CommandMessage;

namespace PosInterface
{
    public interface ITransactionDoneHandler
    {
        void OnTransactionDone(TransactionResult result);
        void OnFinish(string message);
    }
}
