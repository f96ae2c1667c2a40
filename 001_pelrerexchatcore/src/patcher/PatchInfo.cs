/*
 * Holds one shared constant: a chunk size of 16384, typed UInt16.
 */
using System;

namespace pelrerex.chat.core.patcher
{
    public class PatchInfo
    {
        public const UInt16 ChunkSize = 16384;
    }
}
