using System;

namespace TM.WebAccess
{
    public delegate void IWebTransactionCompletedEvent(IWebTransactionFromDotNet sender);
    public delegate void IWebTransactionErrorEvent(IWebTransactionFromDotNet sender, Exception ex);

    /// <summary>
    /// A web transaction with a progress label. The add-in hands one to TMSender, which sends
    /// through XMLMessage itself, so nothing starts the transaction.
    /// </summary>
    public interface IWebTransactionFromDotNet
    {
        string Label { set; }
        string Response { get; }
        event IWebTransactionCompletedEvent Completed;
        event IWebTransactionErrorEvent Error;
    }

    public class WebProgressDisplay : IWebTransactionFromDotNet
    {
        public string Label { get; set; }
        public string Response { get; private set; }
        public event IWebTransactionCompletedEvent Completed;
        public event IWebTransactionErrorEvent Error;
    }
}
