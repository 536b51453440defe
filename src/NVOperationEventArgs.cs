namespace evtaTix.QMSL_NET
{
    /// <summary>
    /// The text of one message raised through QCPhone.NVOperationCallback.
    /// </summary>
    public class NVOperationEventArgs : QCPhoneOperationEventArgs
    {
        public NVOperationEventArgs(string message) : base(message)
        {
        }
    }
}
