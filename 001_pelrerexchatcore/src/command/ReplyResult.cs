using System;
using System.IO;
using pelrerex.chat.core.security;

namespace pelrerex.chat.core.command
{
    /// <summary>
    /// Generic reply carrying a result code and a message, sent as an Int32 followed by a
    /// length-prefixed string.
    /// </summary>
    public class ReplyResult : ICommandTranslator
    {
        private RESULT m_result;
        private string m_message = string.Empty;

        public ReplyResult()
        {
        }

        public ReplyResult(RESULT result)
        {
            m_result = result;
        }

        public ReplyResult(RESULT result, string message)
        {
            m_result = result;
            m_message = message;
        }

        #region Properties
        public RESULT Result
        {
            get { return m_result; }
            set { m_result = value; }
        }

        public string Message
        {
            get { return m_message; }
            set { m_message = value; }
        }
        #endregion

        #region ICommandTranslator Members

        public void CommandFromNetwork(BinaryReader reader)
        {
            // Reads the fields in the same order CommandToNetwork writes them, and both sides must
            // keep that order. Any Int32 is cast without a range check, so a value outside RESULT
            // can come through.
            m_result = (RESULT)reader.ReadInt32();
            m_message = reader.ReadString();
        }

        public void CommandToNetwork(BinaryWriter writer)
        {
            writer.Write((Int32)m_result);
            // BinaryWriter.Write(string) throws on null, so Message must not be set to null before
            // the reply is sent.
            writer.Write(m_message);
        }

        #endregion

        /// <summary>
        /// Simple Response Type.
        /// </summary>
        public enum RESULT
        {
            /// <summary>
            /// These values go over the wire as their implicit numeric values starting at 0.
            /// Inserting or reordering members changes every value after that point, so new members
            /// go at the end.
            /// </summary>
            SUCCESS,

            SERVER_ERROR,

            /// <summary>
            /// Client is out of date and will need to either directly patch or be redirected
            /// to the patchign server.
            /// </summary>
            PATCH_REQUIRED,

            /// <summary>
            /// Whatever the client asked should be queried from the patching server.  E.g.y
            /// when redirecting because the client is out of date.
            /// </summary>
            PATCH_REDIRECT,

            /// <summary>
            /// For UI file chunk reqest. MD5 of server-side chunk matches the one requested
            /// Note: the numbers/ordering of these is exected to be hard coded when extracting
            /// from bytecode. In other words do not reorder or renumber these.  Instead add
            /// on to the end to preserve backwards compatabiliy.
            /// </summary>
            FILE_CHUNK_MATCH,

            /// <summary>
            /// For the UI file chunk request. Problen reading the file chunk server-side.
            /// </summary>
            FILE_CHUNK_NOT_FOUND,

            /// <summary>
            /// Returned when a loging attempt went welll except for the user name and/or password were wrong.
            /// </summary>
            INVALID_CREDENTIALS,

            /// <summary>
            /// The user locked their account and cannot currently login.
            /// </summary>
            ACCOUNT_NOT_ACTIVE,

            #region Chat System Return Values
            /// <summary>
            /// Returned by channel manager when channel already exists and
            /// there are no game servers free to host the new channel.
            /// If this is returned the client will attempt a UDP connect
            /// to the channel using by sending the appropriate UDP 
            /// packets and wait for the UDP_CONNECT_REPLY.
            /// </summary>
            CHANNEL_REDIRECT,

            /// <summary>
            /// Returned by the channel manager when a channel is requested
            /// but there are no available game servers to handle the
            /// reservation and no pre-existing channel to redirect to.
            /// </summary>
            CHANNEL_NOT_FOUND,

            /// <summary>
            /// When the particular requested channel has no room available
            /// </summary>
            CHANNEL_FULL,

            /// <summary>
            /// The game server returns this is the channel is a password channel and the
            /// user did not supply one.
            /// </summary>
            CHANNEL_REQUIRES_PASSWORD_OR_INVITE,

            /// <summary>
            /// The game server returns this is the channel requires an invite and the
            /// user did not have one.
            /// </summary>
            CHANNEL_REQUIRES_INVITE,

            /// <summary>
            /// When the user is banned from joing the channel.
            /// </summary>
            CHANNEL_ACCOUNT_BANNED,

            /// <summary>
            /// Returned when a requested channel is m_group channel
            /// and requires a uses join without a password
            /// </summary>
            CHANNEL_GROUP_REQUIRES_PASSWORD,
            #endregion
            /// <summary>
            /// Returned when the users account has been banned
            /// </summary>
            ACCOUNT_BANNED
        }
    }
}
