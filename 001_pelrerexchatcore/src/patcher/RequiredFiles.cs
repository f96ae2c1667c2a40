/*
 * Keeps a set of compression files keyed by file name and derives one MD5 over all their hashes.
 * Files are added, replaced or removed by name; UpdateCompleteFileHash walks them in sorted key
 * order, joins each file's hash as lowercase hex, and hashes that text, which CompleteHash then
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

using pelrerex.chat.core.io;
using pelrerex.chat.core.security;
using pelrerex.chat.core.util;

namespace pelrerex.chat.core.patcher
{
    // client loads all data, hashes everything
    // this allows us to store hashes and stuff on this thing.

    public class RequiredFiles
    {
        /// <summary>
        /// Stays null until UpdateCompleteFileHash has run at least once, and is not refreshed when
        /// files are later added or removed.
        /// </summary>
        private byte[] m_complete_hash = null;

        private SortedDictionary<string, CompressionFile> m_files = new SortedDictionary<string, CompressionFile>();
        private MD5CryptoServiceProvider m_algorithm = new MD5CryptoServiceProvider();

        public void AddFile(CompressionFile file)
        {
            // A second file with the same name replaces the first.
            m_files[file.FileName] = file;
        }

        public void RemoveFile(CompressionFile file)
        {
            m_files.Remove(file.FileName);
        }

        public CompressionFile this[string filename]
        {
            get
            {
                CompressionFile cf;
                if (!m_files.TryGetValue(filename, out cf))
                    return null;
                return cf;
            }
        }

        public List<CompressionFile> GetFiles()
        {
            List<CompressionFile> files = new List<CompressionFile>();
            foreach (CompressionFile file in m_files.Values)
                files.Add(file);
            return files;
        }

        public byte[] CompleteHash
        {
            get { return m_complete_hash; }
        }

        public void UpdateCompleteFileHash()
        {
            StringBuilder sb = new StringBuilder(m_files.Keys.Count);

            Logger.LogTimeStamp("*** Loading dependencies...");
            int i = 0;
            foreach (string key in m_files.Keys)
            {
                try
                {
                    Logger.Log(String.Format("* {0} of {1}: {2}", i+1, m_files.Count, key));
                    // A null hash adds an empty string and a throwing file adds nothing; either
                    // way that file is left out of the joined text.
                    string hash = Hasher.HashToString(m_files[key].FileHash);
                    sb.Append(hash);
                    Logger.Log(String.Format("  Hash: {0}", hash));
                }
                catch (Exception e)
                {
                    Logger.ReleaseException(e);
                }
                i++;
            }
            Logger.LogTimeStamp("*** Dependencies loaded!");
            Logger.LogFlush(); // flush to preserve the most data

            // Example: two files whose hashes read "ab" and "cd" give the MD5 of the ASCII bytes
            // of "abcd"; the sorted keys keep the order, and so the result, stable.
            m_complete_hash = m_algorithm.ComputeHash(new ASCIIEncoding().GetBytes(sb.ToString()));
        }
    }
}
