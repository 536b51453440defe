using System;

namespace evtaTix.QMSL_NET
{
    /// <summary>
    /// The text of one message raised through QCPhone.QcPhoneCallback.
    /// </summary>
    public class QCPhoneOperationEventArgs : EventArgs
    {
        public QCPhoneOperationEventArgs(string message)
        {
            this.Message = message;
        }

        public string Message { get; private set; }
    }
}
