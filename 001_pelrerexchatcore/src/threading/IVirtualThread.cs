using System.Threading;

namespace pelrerex.chat.core.threading
{
    /// <summary>
    /// Objects holding a Virtual Thread must implement this interface
    /// so that it can be safely used by the ThreadManager class.
    /// </summary>
    public interface IVirtualThread
    {
        /// <summary>
        /// Should return the delegate the thread manager can use to start job thread
        /// </summary>
        WaitCallback GetThreadHandler();

        /// <summary>
        /// Should return true is the virtual thread is busy or false if unemployed.
        /// </summary>
        bool IsThreadBusy();
    }
}
