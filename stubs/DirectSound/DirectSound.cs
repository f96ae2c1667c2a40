// Stand-in for Managed DirectX DirectSound (Microsoft.DirectX.DirectSound), the Windows sound
// device API that no registry here serves. It holds only the members that pelrerex.chat.sound
// calls. No device is driven: a playing or capturing buffer moves its cursor at the format's byte
// rate on a background thread and sets the notification events it passes. Played bytes are
// appended to the raw PCM file named by DIRECTSOUND_PLAYBACK_FILE; captured bytes are read from
// the raw PCM file named by DIRECTSOUND_CAPTURE_FILE, then silence.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace Microsoft.DirectX.DirectSound {
  public enum WaveFormatTag : short { Pcm = 1 }
  public enum CooperativeLevel { Normal = 1 }
  public enum LockFlag { None = 0 }
  public enum BufferPlayFlags { Default = 0, Looping = 1 }

  public struct WaveFormat {
    public WaveFormatTag FormatTag;
    public short Channels;
    public int SamplesPerSecond;
    public int AverageBytesPerSecond;
    public short BlockAlign;
    public short BitsPerSample;
  }

  public static class DirectSound {
    public const int DSBVOLUME_MIN = -10000;
  }

  public static class DSoundHelper {
    public static readonly Guid StandardParamEqGuid = new Guid( "de74c8fd-e4e5-4700-b93b-c9379fb04988" );
  }

  public struct EffectDescription {
    public Guid GuidEffectClass;
  }

  public struct EffectsParamEq {
    public float Center;
    public float Bandwidth;
    public float Gain;
  }

  /// <summary>Holds its parameters only; it does not change the audio.</summary>
  public class ParamEqEffect : IDisposable {
    public const float GainMin = -15f;
    public const float GainMax = 15f;
    public EffectsParamEq AllParameters = new EffectsParamEq { Center = 8000f, Bandwidth = 12f, Gain = 0f };
    public bool Disposed { get; private set; }
    public void Dispose() { Disposed = true; }
  }

  public struct BufferPositionNotify {
    public int Offset;
    public IntPtr EventNotifyHandle;
  }

  public struct BufferStatus {
    public bool Playing;
  }

  public class Device : IDisposable {
    public Device() {}
    public Device( Guid device ) {}
    /// <summary>
    /// Does nothing in this stub, whereas DirectSound sets how the device is shared with other
    /// applications for the owner window.
    /// </summary>
    public void SetCooperativeLevel( Control owner, CooperativeLevel level ) {}
    public bool Disposed { get; private set; }
    public void Dispose() { Disposed = true; }
  }

  public class Capture : IDisposable {
    public Capture() {}
    public Capture( Guid device ) {}
    public void Dispose() {}
  }

  public class BufferDescription : IDisposable {
    public BufferDescription( WaveFormat format ) { Format = format; }
    public WaveFormat Format;
    public bool GlobalFocus, CanGetCurrentPosition, ControlPositionNotify, ControlEffects;
    public int BufferBytes;
    public void Dispose() {}
  }

  public class CaptureBufferDescription {
    public WaveFormat Format;
    public bool ControlEffects, WaveMapped;
    public int BufferBytes;
  }

  /// <summary>
  /// A ring of bytes whose cursor, while running, moves at the format's AverageBytesPerSecond.
  /// </summary>
  public abstract class CursorBuffer : IDisposable {
    protected CursorBuffer( WaveFormat format, int bytes ) {
      m_format = format;
      m_data = new byte[bytes];
    }

    public bool Disposed { get; private set; }

    public void Dispose() {
      Stop();
      Disposed = true;
    }

    /// <summary>Returns at once; the cursor thread sees it is no longer current and ends.</summary>
    public void Stop() {
      lock( m_lock ) m_thread = null;
    }

    protected void Run( bool looping ) {
      lock( m_lock ) {
        if( m_thread != null ) return;
        m_looping = looping;
        m_thread = new Thread( CursorThread ) { IsBackground = true };
        m_thread.Start( m_thread );
      }
    }

    protected int Cursor { get { lock( m_lock ) return m_position; } set { lock( m_lock ) m_position = value % m_data.Length; } }
    protected bool Running { get { lock( m_lock ) return m_thread != null; } }

    /// <summary>Called as the cursor passes data[offset, offset + count).</summary>
    protected abstract void OnPassed( int offset, int count );

    internal void SetNotifications( BufferPositionNotify[] positions ) {
      var events = new List<KeyValuePair<int, EventWaitHandle>>();
      foreach( BufferPositionNotify p in positions ) {
        var e = new EventWaitHandle( false, EventResetMode.AutoReset );
        e.SafeWaitHandle = new SafeWaitHandle( p.EventNotifyHandle, false );
        events.Add( new KeyValuePair<int, EventWaitHandle>( p.Offset, e ) );
      }
      lock( m_lock ) m_notifications = events;
    }

    void CursorThread( object me ) {
      Stopwatch clock = Stopwatch.StartNew();
      long moved = 0;
      int align = Math.Max( 1, (int)m_format.BlockAlign );
      while( true ) {
        Thread.Sleep( 5 );
        lock( m_lock ) {
          if( m_thread != me ) return;
          long due = (long)( clock.Elapsed.TotalSeconds * m_format.AverageBytesPerSecond );
          int count = (int)( due - moved );
          count -= count % align;
          if( !m_looping ) count = Math.Min( count, m_data.Length - m_position );
          moved += count;
          while( count > 0 ) {
            int run = Math.Min( count, m_data.Length - m_position );
            OnPassed( m_position, run );
            foreach( var n in m_notifications )
              if( n.Key >= m_position && n.Key < m_position + run ) n.Value.Set();
            count -= run;
            m_position = ( m_position + run ) % m_data.Length;
            if( m_position == 0 && !m_looping ) {
              m_thread = null;
              return;
            }
          }
        }
      }
    }

    protected readonly object m_lock = new object();
    protected readonly byte[] m_data;
    protected readonly WaveFormat m_format;
    List<KeyValuePair<int, EventWaitHandle>> m_notifications = new List<KeyValuePair<int, EventWaitHandle>>();
    Thread m_thread;
    bool m_looping;
    int m_position;
  }

  public class SecondaryBuffer : CursorBuffer {
    public SecondaryBuffer( BufferDescription desc, Device device ) : base( desc.Format, desc.BufferBytes ) {
      m_effects_allowed = desc.ControlEffects;
    }

    public void Write( int offset, Array data, LockFlag flags ) {
      lock( m_lock ) System.Buffer.BlockCopy( data, 0, m_data, offset, System.Buffer.ByteLength( data ) );
    }

    public void Play( int priority, BufferPlayFlags flags ) { Run( flags == BufferPlayFlags.Looping ); }
    public void SetCurrentPosition( int position ) { Cursor = position; }
    public int PlayPosition { get { return Cursor; } }
    /// <summary>
    /// Equals the play cursor in this stub, whereas in DirectSound the write cursor runs ahead of
    /// the play cursor.
    /// </summary>
    public int WritePosition { get { return Cursor; } }
    public BufferStatus Status { get { return new BufferStatus { Playing = Running }; } }
    /// <summary>
    /// Only stored here: it never changes the bytes written to the playback file, whereas
    /// DirectSound attenuates the output by this value.
    /// </summary>
    public int Volume { get; set; }

    public void SetEffects( EffectDescription[] effects ) {
      if( !m_effects_allowed ) throw new InvalidOperationException( "The buffer was not created with ControlEffects." );
      m_effects.Clear();
      foreach( EffectDescription e in effects )
        if( e.GuidEffectClass == DSoundHelper.StandardParamEqGuid ) m_effects.Add( new ParamEqEffect() );
        else throw new ArgumentException( "Unsupported effect " + e.GuidEffectClass );
    }

    public object GetEffects( int index ) { return m_effects[index]; }

    protected override void OnPassed( int offset, int count ) {
      string file = Environment.GetEnvironmentVariable( "DIRECTSOUND_PLAYBACK_FILE" );
      if( string.IsNullOrEmpty( file ) ) return;
      using( FileStream s = new FileStream( file, FileMode.Append, FileAccess.Write, FileShare.Read ) ) s.Write( m_data, offset, count );
    }

    readonly bool m_effects_allowed;
    readonly List<ParamEqEffect> m_effects = new List<ParamEqEffect>();
  }

  public class CaptureBuffer : CursorBuffer {
    public CaptureBuffer( CaptureBufferDescription desc, Capture capture ) : base( desc.Format, desc.BufferBytes ) {
      string file = Environment.GetEnvironmentVariable( "DIRECTSOUND_CAPTURE_FILE" );
      m_source = string.IsNullOrEmpty( file ) ? new byte[0] : File.ReadAllBytes( file );
    }

    /// <summary>
    /// The looping argument is ignored and capture always wraps. In DirectSound, Start(false) stops
    /// capturing when the end of the buffer is reached.
    /// </summary>
    public void Start( bool looping ) { Run( true ); }

    public void GetCurrentPosition( out int capture_position, out int read_position ) {
      // Both positions are the same cursor here, whereas in DirectSound the read position trails
      // the capture position.
      capture_position = read_position = Cursor;
    }

    /// <summary>Reads counts[0] elements of element_type from offset, wrapping at the end.</summary>
    public Array Read( int offset, Type element_type, LockFlag flags, params int[] counts ) {
      int bytes = counts[0] * Marshal.SizeOf( element_type );
      byte[] raw = new byte[bytes];
      lock( m_lock )
        for( int i = 0; i < bytes; i++ ) raw[i] = m_data[( offset + i ) % m_data.Length];
      Array result = Array.CreateInstance( element_type, counts[0] );
      System.Buffer.BlockCopy( raw, 0, result, 0, bytes );
      return result;
    }

    protected override void OnPassed( int offset, int count ) {
      for( int i = 0; i < count; i++, m_source_position++ )
        m_data[offset + i] = m_source_position < m_source.Length ? m_source[m_source_position] : (byte)0;
    }

    readonly byte[] m_source;
    long m_source_position;
  }

  public class Notify : IDisposable {
    public Notify( SecondaryBuffer buffer ) { m_buffer = buffer; }
    public Notify( CaptureBuffer buffer ) { m_buffer = buffer; }

    public void SetNotificationPositions( BufferPositionNotify[] positions ) { m_buffer.SetNotifications( positions ); }

    public void SetNotificationPositions( BufferPositionNotify[] positions, int count ) {
      BufferPositionNotify[] used = new BufferPositionNotify[count];
      Array.Copy( positions, used, count );
      m_buffer.SetNotifications( used );
    }

    public bool Disposed { get; private set; }

    public void Dispose() {
      m_buffer.SetNotifications( new BufferPositionNotify[0] );
      Disposed = true;
    }

    readonly CursorBuffer m_buffer;
  }
}
