using pelrerex.chat.core.io;

namespace pelrerex.chat.core.patcher
{
    /// <summary>
    /// Everything required to have a single "patch" session
    /// </summary>
    public class PatchSession
    {
        public PatchSession()
        {
        }
    }
}
