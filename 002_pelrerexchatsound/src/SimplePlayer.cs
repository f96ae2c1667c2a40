/*
 * Plays one in-memory audio clip through DirectSound. The constructor opens a device, creates a
 * secondary buffer exactly the clip's size and writes the clip into it once. Play and Stop then
 * act on that buffer. Dispose or the finalizer release the buffer, its description and the device.
 * If setup fails, the buffer stays null, so Play and Stop do nothing.
 */
using System;
using System.Windows.Forms;
using Microsoft.DirectX.DirectSound;

using BufferDescription = Microsoft.DirectX.DirectSound.BufferDescription;
using WaveFormat = Microsoft.DirectX.DirectSound.WaveFormat;

namespace pelrerex.chat.sound
{
public class SimplePlayer : IDisposable
{
	private Control         m_owner  = null;
	private Device          m_device = null;
	private SecondaryBuffer m_buffer = null;

	private WaveFormat      m_format      = new WaveFormat();
	private BufferDescription m_buffer_desc = null;
	//--------------------------------------------
	public SimplePlayer(Control owner, ref WaveFormat format, byte[] audio, int audio_length, Guid device_id)
	{
		m_format = format;
		// Derived from rate and sample size, e.g. 22050 samples/s at 16 bits gives 22050*16/8 =
		// 44100.
		m_format.AverageBytesPerSecond = m_format.SamplesPerSecond * m_format.BitsPerSample / 8;
		try
		{
			// An empty id selects the default output device.
			if (device_id == Guid.Empty)
			{
				m_device = new Device();
			}
			else
			{
				m_device = new Device(device_id);
			}
			m_device.SetCooperativeLevel(owner, CooperativeLevel.Normal);
				
			m_buffer_desc = new BufferDescription(m_format);
			// GlobalFocus keeps the sound audible when the owner window is not focused.
			m_buffer_desc.GlobalFocus            = true;
			m_buffer_desc.CanGetCurrentPosition  = false;
			m_buffer_desc.ControlPositionNotify  = false;
			// Sizing the buffer to audio_length lets the whole clip go in with one write at offset
			// 0.
			m_buffer_desc.BufferBytes            = audio_length;

			m_buffer = new SecondaryBuffer(m_buffer_desc, m_device);
			
			m_buffer.Write(0, audio, LockFlag.None);
		}
		catch
		{
			// A failed setup releases what it made and leaves every member null.
			if (m_buffer != null)
				m_buffer.Dispose();
			if (m_device != null)
				m_device.Dispose();
			m_device      = null;
			m_buffer_desc = null;
			m_buffer      = null;
		}
	}
	//--------------------------------------------
	public SimplePlayer(Control owner, ref WaveFormat format, byte[] audio, int audio_length):this(owner, ref format, audio, audio_length, Guid.Empty)
	{}
	//--------------------------------------------
	public void Dispose()
	{
		Uninitialize();
	}
	//--------------------------------------------
	public void Play()
	{
		if (m_buffer == null)
			return;
		try
		{		
			if (m_buffer.Status.Playing)
				return; // don't call on already playing buffer
			// Rewinding first makes every Play start at the clip's beginning, even after Stop.
			m_buffer.SetCurrentPosition(0);
			// Default flags play the clip once, without looping.
			m_buffer.Play(0, BufferPlayFlags.Default);
		}
		catch
		{}
	}
	//--------------------------------------------
	public void Stop()
	{
		if (m_buffer == null)
			return;
		// Stop keeps the current position, but the next Play rewinds anyway.
		m_buffer.Stop();
	}
	//--------------------------------------------
	public WaveFormat OutputFormat
	{
		get
		{
			return m_format;
		}
	}
	//============================================
	void Uninitialize()
	{
		if (m_buffer != null)
		{
			if (m_buffer.Disposed == false)
			{
				m_buffer.Stop();
				m_buffer.Dispose();
			}
			// Nulling each member makes a second Uninitialize a no-op.
			m_buffer = null;
		}
	
		if (m_buffer_desc != null)
		{
			m_buffer_desc.Dispose();
			m_buffer_desc = null;
		}
	
		if (m_device != null)
		{
			m_device.Dispose();
			m_device = null;
		}
	}
	//:::::::::::::::::::::::::::::::::::::::::
	~SimplePlayer()
	{
		Dispose();
	}
}
}
