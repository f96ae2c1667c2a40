/*
 * Defines the numbered message types exchanged over the chat connection and the base class every
 * message derives from. Each concrete command reads its own payload from a BinaryReader and writes
 * it to a BinaryWriter. NetClient.Prepare reserves a four-byte header, lets the command write its
 * payload after it, then fills in the ID and the payload length. KeepAlive carries no payload, so
 * its frame is the header alone.
 */
using System.IO;

namespace pelrerex.chat.core.command {
  public abstract class Command : pelrerex.chat.core.security.ICommandTranslator {
    /// <summary>
    /// Backed by ushort because Prepare writes the ID as the first two header bytes; the receiver
    /// also uses NULL (0) as its marker that no payload is in progress.
    /// </summary>
    public enum CommandID : ushort {
      NULL = 0,

      // ServerConfig commands
      AUTHORIZE = 0x0001,
      AUTHENTICATE = 0x0002,
      AUTHENTICATE_REPLY = 0x0003,

      PATCH_REQUEST = 0x0004,
      PATCH_REQUEST_REPLY = 0x0005,
      PATCH_REDIRECT = 0x0006,
      PATCH_FILE_INFO = 0x0007,
      PATCH_FILE = 0x0008,
      PATCH_FILE_REPLY = 0x0009,

      // UserList commands
      LOG_ON = 0x000A,
      LOG_ON_REPLY = 0x000B,
      LOG_OFF = 0x000C,
      LOG_OFF_REPLY = 0x000D,

      JOIN_CHANNEL = 0x000E,
      JOIN_CHANNEL_REPLY = 0x000F,

      GET_CHANNEL_LIST = 0x0010,
      GET_CHANNEL_LIST_REPLY = 0x0011,

      HOST_CHANNEL = 0x0012,
      HOST_CHANNEL_REPLY = 0x0013,

      // ChannelManagement commands
      USER_INFO = 0x0014,
      CHANNEL_INFO = 0x0015,
      CHANNEL_MOTD = 0x0016,

      CHANNEL_RELOAD = 0x0017,
      CHANNEL_USER_INFO = 0x0018,
      CHANNEL_USER_INFO_BULK = 0x0019,
      CHANNEL_USER_STATUS = 0x001A,

      CHANNEL_USER_ADD = 0x001B,
      CHANNEL_USER_REMOVE = 0x001C,
      CHANNEL_USER_CHANGE_TYPE = 0x001D,

      CHANNEL_USER_CHANGE_GROUP = 0x001E,
      CHANNEL_USER_CHANGE_GROUP_REPLY = 0x001F,

      CHANNEL_USER_GRANT = 0x0020,
      CHANNEL_USER_REVOKE = 0x0021,

      CHANNEL_USER_KICK = 0x0022,
      CHANNEL_USER_BAN = 0x0023,

      CHANNEL_MESSAGE = 0x0024,
      CHANNEL_VOIP_MESSAGE = 0x0025,
      CHANNEL_VOIP_STOP = 0x0026,

      CHANNEL_GROUP = 0x0027,
      CHANNEL_GROUP_ADD = 0x0028,
      CHANNEL_GROUP_REMOVE = 0x0029,
      CHANNEL_GROUP_MODIFY = 0x002A,

      CHANNEL_CHANGE_STATE = 0x002B,

      KEEP_ALIVE = 0x002C,

      // VoiceManager commands
      AQUIRE_VOICE_SEAT = 0x002D,
      AQUIRE_VOICE_SEAT_REPLY = 0x002E,
      RELEASE_VOICE_SEAT = 0x002F,

      // FriendsList commands
      FRIEND_ADD = 0x0030,
      FRIEND_ADD_REPLY = 0x0031,
      FRIEND_REMOVE = 0x0032,
      FRIEND_REMOVE_REPLY = 0x0033,
      FRIEND_CHANGE_GROUP = 0x0034,
      FRIEND_CHANGE_GROUP_BULK = 0x0035,
      FRIENDS_LIST = 0x0036,

      LOCATE_USER = 0x0037,
      LOCATE_USER_REPLY = 0x0038,
      CONTACT_USER = 0x0039,
      CONTACT_USER_REPLY = 0x003A,

      FEEDBACK_PUBLIC_KEY = 0x003B,
      FEEDBACK_SUBMIT = 0x003C,
    }

    public Command( CommandID command_id ) { m_command_id = command_id;  }
    public CommandID ID { get { return m_command_id; } }

    /// <summary>
    /// Called by NetClient.GetCommand with the reader at the start of the payload; it must read the
    /// fields in the same order CommandToNetwork wrote them.
    /// </summary>
    public abstract void CommandFromNetwork( BinaryReader stream );
    /// <summary>
    /// Writes only the payload; Prepare adds the header afterwards and throws if the payload
    /// exceeds 65535 bytes.
    /// </summary>
    public abstract void CommandToNetwork( BinaryWriter stream );

    /// <summary>
    /// Gives the same framed buffer as Prepare with its 1024-byte initial capacity.
    /// </summary>
    public static explicit operator MemoryStream( Command cmd ) {
      return pelrerex.chat.core.net.NetClient.Prepare( cmd );
    }

    private CommandID m_command_id;

    /// <summary>
    /// Hidden so every command must be built with an ID.
    /// </summary>
    private Command() {}
  }

  /// <summary>
  /// Framed as KEEP_ALIVE with length zero; the receiver skips such frames without calling the
  /// receive handler.
  /// </summary>
  public class KeepAlive : Command {  // Not an actual command, here to make code cleaner
    public KeepAlive() : base( CommandID.KEEP_ALIVE ) {}
    public override void CommandFromNetwork( BinaryReader reader ) {}
    public override void CommandToNetwork( BinaryWriter writer ) {}
  }
}
