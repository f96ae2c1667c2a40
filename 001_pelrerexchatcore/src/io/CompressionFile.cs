/*
 * Keeps one file's bytes in memory and tracks whether they are raw Deflate compressed, along with
 * their MD5 hash and MD5-hashed chunks used for patching. Bytes come in through LoadFile or
 * LoadData. Setting FileState then compresses or uncompresses them in place. The hash is computed
 * lazily on whatever bytes are current and cached until the next load or state change. Chunks
 * exist only after BuildFileChunks and are not rebuilt when the data changes later, so call it
 * again after loading or changing the state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using pelrerex.chat.core.util;
using System.Security.Cryptography;

namespace pelrerex.chat.core.io
{
    public class CompressionFile
    {
        #region Private Variables
        private CompressionState m_state;
        private string m_filename = string.Empty;
        private byte[] m_file_data;
        private int m_file_size;
        private byte[] m_file_hash;

        /// <summary>
        /// So we can store bytes necessary for patching
        /// </summary>
        private List<FileChunk> m_file_chunk = new List<FileChunk>();
        #endregion

        #region Constructors
        public CompressionFile()
        {
        }

        /// <summary>
        /// Any load failure is logged and swallowed, so the object can end up with a file name but
        /// null data and size 0.
        /// </summary>
        public CompressionFile(string filename, CompressionState file_state)
        {
            try
            {
                m_filename = System.IO.Path.GetFileName(filename);
                LoadFile(filename, file_state);
            }
            catch (Exception e)
            {
                Logger.ReleaseException(e);
            }
        }
        #endregion

        #region Properties
        public CompressionState FileState
        {
            get
            {
                return m_state;
            }

            set
            {        
                // Compressed data is uncompressed on any change. Other data is compressed only when
                // Compressed is asked for; between Unknown and Uncompressed only the label changes.
                if (value == m_state)
                {
                    return;
                }

                // Must clear cached hash
                m_file_hash = null;

                // If conversion throws, the state stays as it was, but the cached hash has already
                // been cleared and will just be recomputed.
                try
                {
                    // Leaving Compressed always inflates, even when going to Unknown.
                    if (m_state == CompressionState.Compressed)
                    {
                        m_file_data = UncompressData(m_file_data);
                        m_file_size = m_file_data.Length;
                    }
                    else if (value == CompressionState.Compressed)
                    {
                        m_file_data = CompressData(m_file_data);
                        m_file_size = m_file_data.Length;
                    }
                }
                catch (Exception e)
                {
                    Logger.ReleaseException(e);
                    return;
                }

                m_state = value;
            }
        }

        public string FileName
        {
            get { return m_filename; }
            set { m_filename = value; }
        }


        public byte[] FileData
        {
            get { return m_file_data; }
        }

        public int FileSize
        {
            get { return m_file_size; }
        }

        public byte[] FileHash
        {
            get 
            {
                if (m_file_hash != null)
                {
                    return m_file_hash;
                }

                if (m_file_data == null)
                {
                    return null;
                }

                // The hash covers the bytes in their current form, so compressed and uncompressed
                // data of one file give different hashes.
                m_file_hash = new MD5CryptoServiceProvider().ComputeHash(m_file_data);
                return m_file_hash;
            }

            
        }
        #endregion

        #region Public Interface
        /// <summary>
        /// Only the byte array is dropped; FileSize, any cached hash and built chunks remain.
        /// </summary>
        public void FreeResources()
        {
            m_file_data = null;
        }

        public void LoadFile(string filename, CompressionState file_state)
        {
            // Must clear cached hash
            m_file_hash = null;

            FileInfo info = new FileInfo(filename);   


            if (!info.Exists)
            {
                // A missing file fails here before any member is changed.
                throw new Exception("File contains no data");
            }
            
            using (FileStream stream = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                byte[] temp_data = new byte[info.Length];

                // The whole file is expected from one Read call; a short read throws instead of
                // looping.
                if (stream.Read(temp_data, 0, temp_data.Length) != temp_data.Length)
                {
                    throw new Exception("Was unable to read all the file data");
                }

                // Set out file data members
                m_state = file_state;
                m_filename = System.IO.Path.GetFileName(filename);
                m_file_data = temp_data;
                m_file_size = m_file_data.Length;
            }
        }

        public void LoadData(byte[] file_data, CompressionState file_state)
        {
            m_state = file_state;
            // The caller's array is stored as is, so later changes to it show through FileData; a
            // null array throws on Length.
            m_file_data = file_data;
            m_file_size = m_file_data.Length;

            // Must clear cached hash
            m_file_hash = null;
        }

        public void SaveFile(string filename)
        {
            if (m_file_data == null)
            {
                return;
            }

            // FileMode.Create truncates an existing file; with no data, the early return means no
            // file is created at all.
            using (FileStream stream = new FileStream(filename, FileMode.Create, FileAccess.Write))
            {
                if (m_file_data != null)
                {
                    stream.Write(m_file_data, 0, m_file_data.Length);
                }
            }
        }

        public FileChunk this[int chunk_index]
        {
            get
            {
                // Out-of-range indexes, including any index before BuildFileChunks has run, give
                // null instead of throwing.
                if ((chunk_index < 0) || (chunk_index >= m_file_chunk.Count))
                {
                    return null;
                }

                return m_file_chunk[chunk_index];
            }
        }

        /// <summary>
        /// Cuts the current bytes into sequential chunks of chunk_size, the last one shorter. For
        /// 10 bytes and chunk_size 4, chunks 0, 1 and 2 hold 4, 4 and 2 bytes. The index advances
        /// by chunk_size, so it must be positive.
        /// </summary>
        public void BuildFileChunks(int chunk_size)
        {
            m_file_chunk.Clear();

            if (m_file_data == null)
            {
                return;
            }

            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();

            int current_index = 0;
            int chunk_count = 0;

            while (current_index < m_file_data.Length)
            {
                FileChunk chunk = new FileChunk();

                chunk.ChunkIndex = chunk_count;

                int chunk_data_length = m_file_data.Length - current_index;

                if (chunk_data_length > chunk_size)
                {
                    chunk_data_length = chunk_size;
                }

                chunk.ChunkData = new byte[chunk_data_length];

                for (int i=0; i < chunk.ChunkData.Length; ++i)
                {
                    chunk.ChunkData[i] = m_file_data[current_index + i];
                }

                chunk.ChunkHash = md5.ComputeHash(chunk.ChunkData);

                // Add the chunk to our sequential chunk list
                m_file_chunk.Add(chunk);

                current_index += chunk_size;
                ++chunk_count;
            }
        }
        #endregion

        #region Static Public Methods
        /// <summary>
        /// Produces raw Deflate data with no gzip or zlib header. UncompressData reverses it.
        /// </summary>
        public static byte[] CompressData(byte[] file_data)
        {
            if (file_data == null)
            {
                return null;
            }

            byte[] file_buffer;
            MemoryStream strm = new MemoryStream();

            // Deflate Compressomundo!
            using (System.IO.Compression.DeflateStream file_writer = new System.IO.Compression.DeflateStream(strm, System.IO.Compression.CompressionMode.Compress, true))
            {
                file_writer.Write(file_data, 0, file_data.Length);
                // Closing flushes the final Deflate block, so ToArray must come after it to get
                // complete output.
                file_writer.Close();
                file_buffer = strm.ToArray();
            }

            return file_buffer;
        }

        public static byte[] UncompressData(byte[] file_data)
        {
            // This buffer is only the read block; the loop below gathers output of any size, so
            // the 20x factor does not limit it. Empty input gives an empty result.
            byte[] file_buffer = new byte[file_data.Length * 20];

            MemoryStream file_stream = new MemoryStream(file_data);
            MemoryStream result_stream = new MemoryStream();
            System.IO.Compression.DeflateStream file_reader = new System.IO.Compression.DeflateStream(file_stream, System.IO.Compression.CompressionMode.Decompress);

            // Read until the whole compressed stream has been inflated
            int read;
            while ((read = file_reader.Read(file_buffer, 0, file_buffer.Length)) > 0)
            {
                result_stream.Write(file_buffer, 0, read);
            }
            file_reader.Close();

            return result_stream.ToArray();
        }
        #endregion

        #region Public Enums
        /// <summary>
        /// Represents current state of a file object
        /// </summary>
        public enum CompressionState : byte  
        {
            Unknown = 0,
            Uncompressed = 1,
            Compressed = 2
        };
        #endregion
    }
}
