/*
 * Holds one chunk of a file: its index, a hash and the data bytes.
 */
using System;

namespace pelrerex.chat.core.io {
	public class FileChunk {
		public int ChunkIndex = 0;
		public Byte[] ChunkHash = null;
		public Byte[] ChunkData = null;
	}
}
