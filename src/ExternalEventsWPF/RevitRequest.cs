using System.Threading;

namespace ExternalEventsWPF
{
    /// <summary>
    /// The commands the window can ask Revit to run through the external event.
    /// </summary>
    public enum RevitRequestId : int
    {
        None = 0,
        SaveSelection = 1,
        FixClash = 2,
        SelectMLink = 3
    }

    /// <summary>
    /// The pending request. The window's thread makes it and Revit's thread takes it, so the value
    /// is exchanged atomically.
    /// </summary>
    public class RevitRequest
    {
        private int m_request = (int)RevitRequestId.None;

        /// <summary>
        /// Returns the pending request and resets it to None.
        /// </summary>
        public RevitRequestId Take()
        {
            return (RevitRequestId)Interlocked.Exchange(ref m_request, (int)RevitRequestId.None);
        }

        public void Make(RevitRequestId request)
        {
            Interlocked.Exchange(ref m_request, (int)request);
        }
    }
}
