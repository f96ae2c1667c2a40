using System;
using System.IO;
using System.Net.Sockets;
using System.Collections.Generic;

using Command = pelrerex.chat.core.command.Command;
using Logger = pelrerex.chat.core.util.Logger;

namespace pelrerex.chat.core.net {
  /// <summary>
  /// TCP client that frames commands as [ushort id][ushort payload length][payload]. BitConverter
  /// byte order is used, which is little-endian on x86.
  /// </summary>
  public class NetClient : IDisposable {
    private const ushort InitialBufferSize = 1024;
    private const int DefaultReceiveBufferSize = 1024*4;
    private const int DefaultSendBufferSize = 1024*4;
    /// <summary>
    /// Two ushorts make a header of 4 bytes, so the largest frame is 4 + 65535 bytes.
    /// </summary>
    private const int HeaderSize = 4; // Two ushorts
    private const int DefaultReceiveTimeout = 10000;  // Milliseconds
    private const int DefaultSendTimeout = 10000;     // Milliseconds

    public delegate bool ReceiveHandler( Command.CommandID command_id );

    public NetClient() {
      m_client = new Socket( AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp );
      InitClient( m_client );
      // SetLength lets GetBuffer expose four writable bytes. Position tracks how many header bytes
      // have arrived so far.
      m_receive_header.SetLength( HeaderSize );
    }

    public NetClient( Socket client ) {
      m_client = client;
      InitClient( m_client );
      m_receive_header.SetLength( HeaderSize );

      // An accepted socket must already be connected. The receiver still waits for StartReceiver.
      if( m_client.Connected == false )
        throw new Exception( "Cannot instantiate a Client without a connection." );

      m_connected = true;
      m_receiver_busy = false;
    }

    // Should only used after assigning an OnReceiveHandler
    public void StartReceiver() {
      // The flag starts true for the default constructor, so there it only blocks a start.
      // Receiving begins from BeginConnectCallback instead.
      if( m_receiver_busy ) return; // Already active

      m_receiver_busy = true;
      ReadSocket();
    }

    #region IDisposable Members

    public void Dispose() {
      lock( m_state_lock ) {
        if( m_disposed ) return;
        m_disposed = true;
        // A Close that follows, from a failing callback, installs no new socket.
        m_client.Close();
      }
    }

    public bool IsDisposed { get { return m_disposed; } }

    #endregion

    public ReceiveHandler OnReceiveHandler { // Event driven receive handler, executes in the context of
      get {                                  // the receive socket thread, terminates if false is returned.
        return m_receive_handler;
      }
      set {
        // A null assignment is ignored, so the handler cannot be cleared once it is set.
        if( value != null )
          m_receive_handler = value;
      }
    }

    protected virtual void OnConnectionSuccessful() {}
    protected virtual void OnConnectionFailed( Exception ex ) {}
    protected virtual void OnConnectionClosed() {}
    protected virtual void OnConnecting() {}

    public bool IsConnected {
      get {
        if( m_client == null )
          return false;

        return m_client.Connected;
      }
    }

    public void Open( string hostaddr, int port ) {
      // The previous connection is closed first. A new socket is created by Close only if the
      // client was connected.
      Close();

      OnConnecting();

      m_hostname = hostaddr;
      m_port = port;

      try {
        m_client.BeginConnect( m_hostname, m_port, BeginConnectCallback, null );
      } catch( Exception ex ) {
        OnConnectionFailed( ex );
        // This rethrow resets the exception's stack trace.
        throw ex;
      }
    }

    public static MemoryStream Prepare( Command command, ushort default_size ) {
      MemoryStream command_buffer = new MemoryStream( default_size );
      BinaryWriter command_buffer_writer = new BinaryWriter( command_buffer );
      // Skips the header space so the payload is written first; its size is then known before the
      // header is filled in.
      command_buffer_writer.Seek( NetClient.HeaderSize, SeekOrigin.Begin );

      command.CommandToNetwork( command_buffer_writer );

      int command_size = (int)command_buffer.Position - NetClient.HeaderSize;

      // The length field is a ushort. For example, a 70000-byte payload cannot be framed and
      // throws here.
      if( command_size > ushort.MaxValue ) // No need to check the lower bound, it's 0, always fit.
        throw new Exception( "Illegal buffer requirement, command overflow." );

      // Seeking back to 0 does not shorten the stream. Length stays header plus payload, which is
      // what the senders transmit.
      command_buffer_writer.Seek( 0, SeekOrigin.Begin );
      command_buffer_writer.Write( (ushort)command.ID );  // ID
      command_buffer_writer.Write( (ushort)command_size ); // BUFFER_LENGTH

      return command_buffer;
    }

    public static MemoryStream Prepare( Command command ) {
      return Prepare( command, InitialBufferSize );
    }

    public void SendKeepAlive() {
      Send( s_keep_alive );
    }

    public void Send( Command command ) {
      try {
        MemoryStream command_buffer = Prepare( command );
        Send( command_buffer );
      } catch( Exception ex ) {
        Logger.DebugException( ex );
        Close();
      }
    }

    /// <summary>
    /// Only one BeginSend is in flight at a time. Later buffers are queued and sent in order from
    /// BeginWriteCallback, which keeps frames from interleaving.
    /// </summary>
    public void Send( MemoryStream command ) {
      try {
        lock( m_sender_sync ) {
          if( m_sender_busy ) {
            m_sender_queue.Enqueue( command );
            return;
          }

          // We are the first to send data ( since m_sender_busy == false ), we can
          // now assign m_sender_busy := true ( since this thread is about to send command )
          m_sender_busy = true;
        }

        // GetBuffer returns the internal array, which can be longer than the data, so only Length
        // bytes are sent. The stream must not be changed until it has been sent.
        byte[] command_bytes = command.GetBuffer(); // This should not block
        SendState ss = new SendState( command_bytes, (int)command.Length );
        m_client.BeginSend( command_bytes, 0, (int)command.Length, SocketFlags.None, BeginWriteCallback, ss );
      } catch( Exception ex ) {
        Logger.DebugException( ex );
        Close();
      }
    }

    public void SendAsync( Command command ) {
      try {
        MemoryStream command_buffer = Prepare( command );
        SendAsync( command_buffer );
      } catch( Exception ex ) {
        Logger.DebugException( ex );
        Close();
      }      
    }

    public void SendAsync( MemoryStream command ) {
      try {
        lock( m_sender_sync ) {
          if( m_sender_busy ) {
            m_sender_queue.Enqueue( command );
            return;
          }

          // We are the first to send data ( since m_sender_busy == false ), we can
          // now assign m_sender_busy := true ( since this thread is about to send command )
          m_sender_busy = true;
        }

        byte[] command_bytes = command.GetBuffer(); // This should not block
        SendState ss = new SendState( command_bytes, (int)command.Length );
        m_client.BeginSend( command_bytes, 0, (int)command.Length, SocketFlags.None, BeginWriteCallback, ss );
      }
      catch( Exception ex ) {
        Logger.DebugException( ex );
        Close();
      }
    }

    /// <summary>
    /// Any failure path lands here. It runs once per connection, then installs a fresh socket so
    /// that Open can reconnect.
    /// </summary>
    public void Close() {
      lock( m_state_lock ) {
        if( m_connected == false ) return; // Already closed

        m_connected = false;

        try {
          m_client.Close();
        } catch( Exception ex ) {
          Logger.DebugException( ex );
        }

        // The new socket is unconnected. Sends and receives already queued against the old socket
        // fail on their own objects. A disposed client gets none.
        if( !m_disposed ) {
          m_client = new Socket( AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp );
          InitClient( m_client );
        }
      }

      // Called outside the lock so that subclasses can call back into the client without
      // deadlocking.
      OnConnectionClosed();
    }

    public Socket BaseClient { get { return m_client; } }

    /// <summary>
    /// Meant to be called from within the receive handler, while m_receive_buffer holds the payload
    /// of the current command.
    /// </summary>
    protected void GetCommand( Command command ) {
      try {
        m_receive_buffer.Position = 0; // Assure that the Command receiver start at the top of the buffer
        BinaryReader command_buffer_reader = new BinaryReader( m_receive_buffer );
        command.CommandFromNetwork( command_buffer_reader );
      } catch( Exception ex ) {
        Close();
        throw ex;  // Rethrow
      }
    }

    private void SendKeepAliveCallback( IAsyncResult ar ) { // No need to synchronize, only one thread
      try {                                                 // can use this callback at a time ( send thread )
        if( m_client.EndSend( ar ) < 0 )
          throw new Exception( "Connection closed" );
      } catch( Exception ex ) {
        Logger.DebugException( ex );
        Close();
      }
    }

    private void BeginWriteCallback( IAsyncResult ar ) {
      // From this point on, until finish with all pending sends (and continuing sends in the BeginWriteCallback's)
      // we treat m_sender_busy as TRUE, since some thread has already (from our perspective) engaged itself
      // in a send process, and we aren't allowed to use the m_client by another thread.
      try {
        SendState ss = (SendState)ar.AsyncState;

        // A partial send is normal for a stream socket. The rest is resent from SendPosition.
        int send = m_client.EndSend( ar );

        if( send <= 0 )
          throw new Exception( "Connection closed" );

        ss.SendPosition += send;
        int remain = ss.SendLength - ss.SendPosition;

        if( remain > 0 ) { // Send more
          m_client.BeginSend( ss.SendBytes, ss.SendPosition, remain, SocketFlags.None, BeginWriteCallback, ss );
          return;
        }

        // This send is finished, get next send package from queue:
        MemoryStream command;
        lock( m_sender_sync ) {
          if( m_sender_queue.Count == 0 ) { // No more sends this session
            // Clearing the flag under the same lock as Enqueue guarantees that a queued buffer is
            // never left unsent.
            m_sender_busy = false;
            return;
          }
          command = m_sender_queue.Dequeue();
        }

        byte[] command_bytes = command.GetBuffer();
        ss = new SendState( command_bytes, (int)command.Length );
        m_client.BeginSend( command_bytes, 0, (int)command.Length, SocketFlags.None, BeginWriteCallback, ss );
      } catch( Exception ex ) {
        Logger.DebugException( ex );
        Close();
      }
    }

    private void BeginConnectCallback( IAsyncResult ar ) {
      try {
        m_client.EndConnect( ar );
        // Set again after the connect, because the option is applied to the socket that actually
        // connected.
        m_client.NoDelay = true;

        // Anything queued or half-sent for an earlier connection is dropped, so a new session
        // starts with a clean sender, and a frame half-read from it is dropped too.
        lock( m_sender_sync ) {
          m_sender_busy = false;
          m_sender_queue.Clear();
        }
        m_incoming_command_id = Command.CommandID.NULL;
        m_receive_header.Position = 0;

        m_connected = true;

        OnConnectionSuccessful();

        ReadSocket();
      } catch( Exception ex ) {
        Logger.DebugException( ex );
        Close();
        OnConnectionFailed( ex );
      }
    }

    private static SocketError GetSocketError( Exception ex ) {
      SocketException se = ex as SocketException;
      if( se == null ) {
        return SocketError.Success;
      }
      return se.SocketErrorCode;
    }

    private static void InitClient( Socket client ) {
      client.NoDelay = true;
      client.Blocking = false;
      client.ReceiveTimeout = DefaultReceiveTimeout;
      client.SendTimeout = DefaultSendTimeout;
      client.SendBufferSize = DefaultSendBufferSize;
      client.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.KeepAlive, false );
    }

    private void ReadSocketCallback( IAsyncResult ar ) {
      // AsyncState is the socket the receive was posted on. A receive left over from a closed
      // connection fails on that socket and must not close the connection that replaced it.
      Socket client = (Socket)ar.AsyncState;
      try {
        // Header bytes are awaited while no command is in progress, payload bytes otherwise.
        bool reading_header = m_incoming_command_id == Command.CommandID.NULL;
        int read = client.EndReceive( ar );

        if( read <= 0 )
          throw new Exception( "Connection closed." );

        if( reading_header ) {
          m_receive_header.Position += read;

          if( m_receive_header.Position < HeaderSize ) { // Insufficient data
            client.BeginReceive( m_receive_header.GetBuffer(), (int)m_receive_header.Position,
                                  (int)(HeaderSize - m_receive_header.Position), SocketFlags.None,
                                  ReadSocketCallback, client );
            return; // No need to ReadSocket, its done by continuing the async ReceiveHeader
          }
          else { // Enough data for header
            m_receive_header.Position = 0; // Reset to the start of the buffer
            Byte[] header = m_receive_header.GetBuffer();
            Command.CommandID cmd = (Command.CommandID)( BitConverter.ToUInt16( header, 0 ) );
            int data_length = BitConverter.ToUInt16( header, 2 );

            if( data_length == 0 ) {
              if( cmd == Command.CommandID.KEEP_ALIVE ) {
                // Do nothing
              }
              else {
                // Returning false stops the read loop, so no further receive is posted.
                if( m_receive_handler( cmd ) == false ) return; // No need to ReadSocket, its done by 
                                                                // continuing the async ReadCallback
              }
            }
            else {
              m_incoming_command_id = cmd;
              m_receive_buffer.Position = 0;
              // Grows with 20% headroom to avoid reallocating for similar sizes. For example, 5000
              // bytes becomes a capacity of 6000.
              if( m_receive_buffer.Capacity < data_length ) m_receive_buffer.Capacity = (int)( data_length * 1.2 );
              m_receive_buffer.SetLength( data_length );
            }
          }
        }
        else {
          m_receive_buffer.Position = m_receive_buffer.Position + read;
        }

        //
        // At this point we have either received more incoming command data, or
        // we have finished the receive of a complete command ( being read from
        // inside the m_receive_header.Position < HeaderSize )
        //
        ReadSocket();
      } catch( Exception ex ) {
        Logger.DebugException( ex );
        if( client == m_client ) Close();
      }
    }

    /// <summary>
    /// Loop that reads synchronously while Poll reports data, and switches to BeginReceive when
    /// none is pending. There is at most one outstanding receive at a time.
    /// </summary>
    private void ReadSocket() {
      // Reads only from the socket current at the start, so a loop still running for a closed
      // connection fails on that socket instead of reading from or closing the one that replaced it.
      Socket client = m_client;
      try {
        while( true ) { // Just supports data available directly.
          // NULL means no payload is pending, so the next bytes belong to a header.
          if( m_incoming_command_id == Command.CommandID.NULL ) {
            // Get next command header off the socket to determine type
            if( !client.Poll( 0, SelectMode.SelectRead ) ) {
              client.BeginReceive( m_receive_header.GetBuffer(), (int)m_receive_header.Position,
                                    (int)( HeaderSize - m_receive_header.Position ), SocketFlags.None,
                                    ReadSocketCallback, client );
              return; // ReadSocket is restarted through the ReadCallback
            }
            else {
              // There is sufficient data available
              int read = client.Receive( m_receive_header.GetBuffer(), 
                                          (int)( HeaderSize - m_receive_header.Position ), SocketFlags.None );
              m_receive_header.Position += read;

              if( m_receive_header.Position < HeaderSize ) { // Insufficient data
                client.BeginReceive( m_receive_header.GetBuffer(), (int)m_receive_header.Position,
                                      (int)( HeaderSize - m_receive_header.Position ), SocketFlags.None,
                                      ReadSocketCallback, client );
                return;
              }
              else {
                m_receive_header.Position = 0; // Reset to the start of the buffer
                Byte[] header = m_receive_header.GetBuffer();
                Command.CommandID cmd = (Command.CommandID)( BitConverter.ToUInt16( header, 0 ) );
                int data_length = BitConverter.ToUInt16( header, 2 );

                // A zero-length command is dispatched straight from its header, without touching
                // m_receive_buffer.
                if( data_length == 0 ) {
                  if( cmd == Command.CommandID.KEEP_ALIVE ) {
                    continue;
                  }
                  else {
                    if( m_receive_handler( cmd ) ) continue;

                    // Stop reading more commands for now
                    return;    // ReadSocket is restarted through the ReadCallback
                  }
                }
                else {
                  m_incoming_command_id = cmd;
                  m_receive_buffer.Position = 0;
                  if( m_receive_buffer.Capacity < data_length ) m_receive_buffer.Capacity = (int)( data_length * 1.2 );
                  m_receive_buffer.SetLength( data_length );
                }
              }
            }
          }

          if( m_receive_buffer.Position == m_receive_buffer.Length ) {
            // A false return here leaves m_incoming_command_id set. No further receive is posted,
            // so reading stops for good.
            if( m_receive_handler( m_incoming_command_id ) == false ) return;
            m_incoming_command_id = Command.CommandID.NULL;
          }
          else {
            int remain = (int)m_receive_buffer.Length - (int)m_receive_buffer.Position;

            if( !client.Poll( 0, SelectMode.SelectRead ) ) {
              client.BeginReceive( m_receive_buffer.GetBuffer(), (int)m_receive_buffer.Position, remain,
                                    SocketFlags.None, ReadSocketCallback, client );
              return; // ReadSocket is restarted by the ReadCallback
            }
            else {
              int read = client.Receive( m_receive_buffer.GetBuffer(), (int)m_receive_buffer.Position, remain, SocketFlags.None );
              // Readable with nothing to read means the peer has closed.
              if( read <= 0 )
                throw new Exception( "Connection closed." );
              m_receive_buffer.Position = m_receive_buffer.Position + read;
              // No need for a ReadSocket, continue looping and check receive_data Length
              // to decide whether or not to process it and fetch the next comand header.
            }
          }
        }
      } catch( Exception ex ) {
        Logger.DebugException( ex );
        if( client == m_client ) Close();
      }
    }

    #region Instance variables

    /// <summary>
    /// Built once and shared across all clients. Its content never changes, so it can be sent
    /// repeatedly.
    /// </summary>
    private static MemoryStream s_keep_alive = Prepare( new pelrerex.chat.core.command.KeepAlive() );

    private bool m_disposed;
    private string m_hostname = string.Empty;
    private Socket m_client;
    private bool m_connected;
    private object m_state_lock = new object();

    private int m_port;

    // Only instance single threaded read member vars
    private MemoryStream m_receive_header = new MemoryStream( HeaderSize );
    private MemoryStream m_receive_buffer = new MemoryStream( DefaultReceiveBufferSize );
    private Command.CommandID m_incoming_command_id = Command.CommandID.NULL;

    private ReceiveHandler m_receive_handler;

    // Sender member vars
    private object m_sender_sync = new object();
    private bool m_sender_busy;
    private Queue<MemoryStream> m_sender_queue = new Queue<MemoryStream>();
    #endregion

    #region Init
    /// <summary>
    /// Starts true so that the default constructor never begins receiving before a handler exists.
    /// The socket constructor resets it to false.
    /// </summary>
    bool m_receiver_busy = true; //  We need to set this initially to true, so we can wait with start receival until
                                 //  a receive handler has been attached.
    #endregion Init
  }

  /// <summary>
  /// Tracks progress through one frame across partial sends. SendLength excludes the unused tail of
  /// the buffer.
  /// </summary>
  internal class SendState {
    internal SendState( byte[] bytes, int length ) { SendBytes = bytes; SendLength = length; }
    internal byte[] SendBytes;
    internal int SendPosition;
    internal int SendLength;
  }
}
