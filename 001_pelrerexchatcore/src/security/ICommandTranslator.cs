/*
 * Contract for objects that write themselves to a binary stream and read back.
 */
using System.IO;

namespace pelrerex.chat.core.security
{
    public interface ICommandTranslator
    {
        void CommandFromNetwork(BinaryReader reader);
        void CommandToNetwork(BinaryWriter writer);
    }
}
