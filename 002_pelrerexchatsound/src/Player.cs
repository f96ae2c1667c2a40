/*
 * Plays 16-bit PCM, by default mono at 8000 Hz, through a looping DirectSound buffer used as a
 * ring. Write copies whole frames at m_write_position, splitting them at the ring end, and lays a
 * tenth-of-buffer block of silence after them. A highest-priority thread wakes each time playback
 * crosses a 40 ms notification point. It stops playback when the queue is empty or the wake-ups
 * stall, and otherwise reports the free space to the overridable OnNotificationEvent. Format,
 * buffer and frame sizes must be set before Initialize, which must run before Start, Write or the
 * queue queries.
 */
namespace pelrerex.chat.sound {
	using System;
	using System.Diagnostics;
	using System.Threading;
	using System.Windows.Forms;
	using Microsoft.DirectX.DirectSound;

	#region Player

	public class Player : IDisposable
	{
		public const int MillisecondsBetweenNotifications = 40;
		public const int DefaultBufferLength = 1000;
		public const int DefaultFrameLength = 20;
		public const int SampleDownMillisecondThreshold = 500;
		public const int SampleUpMillisecondThreshold = 70;
		public const double RequiredBufferSpaceRatio = 0.5;

		#region Settings

		Control m_owner;
		Guid m_device_guid = Guid.Empty;

		Device m_device;
		SecondaryBuffer m_buffer;
		BufferDescription m_buffer_desc;
		WaveFormat m_format = new WaveFormat();

		/// <summary>
		/// Set once the play cursor is judged to have run past the written data. While it is set,
		/// the queue and space queries report 0, and only Stop clears it.
		/// </summary>
		bool m_buffer_wrapped;

		int m_buffer_size;
		int m_half_size;
		int m_sixty_size;
		int m_tenth_size;
		int m_bytes_used;

		int m_ms_buffer_size = DefaultBufferLength;
		int m_ms_align_size = DefaultFrameLength;

		int m_align_size;

		int m_write_position;

		ParamEqEffect m_eq;
		Notify m_notify;
		AutoResetEvent m_notify_event = new AutoResetEvent(false);
		Stopwatch m_last_live_feed = new Stopwatch();
		BufferPositionNotify[] m_buf_pos_notify;

		ThreadStart m_notify_thread_start;
		Thread m_notify_thread;
		int m_notify_bytes;
		byte[] m_silence_buffer;

		bool m_is_playing_last_state;
		/// <summary>
		/// Stall limit for the notify thread. Initialize replaces it with 75% of the millisecond
		/// buffer size, which is 750 for the default.
		/// </summary>
		long m_elapsed_ms_overflow = 750;

		bool m_exit_thread;

		#endregion

		#region Constructor

		/// <summary>
		/// Default format: 8000 * 16 / 8 = 16000 bytes per second, with one channel.
		/// </summary>
		public Player()
		{
			m_format.BitsPerSample = 16;
			m_format.BlockAlign = 2;
			m_format.Channels = 1;
			m_format.FormatTag = WaveFormatTag.Pcm;
			m_format.SamplesPerSecond = 8000;
			m_format.AverageBytesPerSecond = m_format.SamplesPerSecond * m_format.BitsPerSample / 8;

			m_notify_thread_start = new ThreadStart(this.NotifyThreadEntryPoint);
		}

		#endregion

		#region Dispose / Finalize

		public void Dispose()
		{
			this.Uninitialize();
		}

		public void DisposeUponStop()
		{
			if(!this.IsPlaying)
			{
				this.Dispose();
			}
			else
			{
				ThreadPool.QueueUserWorkItem(new WaitCallback(DisposeUponStopThread));
			}
		}

		#endregion

		#region Public interface

		/// <summary>
		/// DirectSound volume runs in hundredths of a decibel, from DSBVOLUME_MIN (-10000) up to 0,
		/// and is mapped linearly onto 0..1: -2500 gives 7500 / 10000 = 0.75. Without a buffer the
		/// getter returns -1 and the setter does nothing.
		/// </summary>
		public float Volume
		{
			get
			{
				if(m_buffer == null)
				{
					return(-1.0f);
				}

				int vol = m_buffer.Volume;

				if(vol <= DirectSound.DSBVOLUME_MIN)
				{
					return(0.0f);
				}
				else if(vol >= 0)
				{
					return(1.0f);
				}

				vol += Math.Abs(DirectSound.DSBVOLUME_MIN);

				return(((float)vol) / Math.Abs(DirectSound.DSBVOLUME_MIN));
			}

			set
			{
				if(m_buffer == null)
				{
					return;
				}

				// Values are clamped to 0.2..1, so the quietest setting is -8000; 0.5 gives 5000 -
				// 10000 = -5000.
				float float_vol = value;

				if(float_vol < 0.2f)
				{
					float_vol = 0.2f;
				}
				else if(float_vol > 1.0f)
				{
					float_vol = 1.0f;
				}

				int vol = (int)(Math.Abs(DirectSound.DSBVOLUME_MIN) * float_vol);

				vol -= Math.Abs(DirectSound.DSBVOLUME_MIN);

				m_buffer.Volume = vol;
			}
		}

		public float Gain
		{
			get
			{
				if(m_eq == null)
				{
					return(-1.0f);
				}

				float gain = m_eq.AllParameters.Gain;

				float abs_min_gain = Math.Abs(ParamEqEffect.GainMin);
				float max_plus_start = ParamEqEffect.GainMax + abs_min_gain;

				float gain_plus_start = gain + abs_min_gain;

				return(gain_plus_start / max_plus_start);
			}

			set
			{
				if(m_eq == null)
				{
					return;
				}

				float float_gain = value;

				if(float_gain < 0.0f)
				{
					float_gain = 0.0f;
				}
				else if(float_gain > 1.0f)
				{
					float_gain = 1.0f;
				}

				float abs_min_gain = Math.Abs(ParamEqEffect.GainMin);
				float max_plus_start = ParamEqEffect.GainMax + abs_min_gain;

				float gain_plus_start = max_plus_start * float_gain;
				float gain = gain_plus_start - abs_min_gain;

				EffectsParamEq p = m_eq.AllParameters;
				p.Gain = gain;
				// Setting Gain also rewrites the band center, to the sample-rate value. The getter
				// maps gain linearly from GainMin..GainMax onto 0..1.
				p.Center = m_format.SamplesPerSecond;
				m_eq.AllParameters = p;
			}
		}

		public void Initialize(
			Control owner)
		{
			// Tears down any earlier device, buffer and notify thread first, so Initialize can be
			// called again to rebuild.
			this.Uninitialize();
			m_exit_thread = false;

			m_owner = owner;

			if(m_device_guid == Guid.Empty)
			{
				m_device = new Device();
			}
			else
			{
				m_device = new Device(m_device_guid);
			}

			m_device.SetCooperativeLevel(m_owner, CooperativeLevel.Normal);

			// Make sure the user didn't screw this up by using a value
			// to too close to the next frame length multiple.
			m_ms_buffer_size -= m_ms_buffer_size % m_ms_align_size;

			// With the defaults this gives 16000 bytes, a 1600-byte silence block and a 320-byte
			// frame. A 1030 ms request with 20 ms frames is first cut to 1020 ms.
			m_buffer_size = SoundUtility.GetFormatBytesFromMilliseconds(
				m_format,
				m_ms_buffer_size);
			m_half_size = m_buffer_size / 2;
			m_sixty_size = (int)(m_buffer_size * 0.6f);

			m_silence_buffer = new byte[(int)(m_buffer_size * 0.1f)];
			for(int i=0;i<m_silence_buffer.Length;i++)
			{
				m_silence_buffer[i] = 0;
			}

			m_align_size = SoundUtility.GetFormatBytesFromMilliseconds(
				m_format,
				m_ms_align_size);

			m_elapsed_ms_overflow = (long)(m_ms_buffer_size * 0.75);

			m_buffer_desc = new BufferDescription(m_format);
			// The play cursor must be readable for queue accounting, and position notify is needed
			// for the event. GlobalFocus keeps the buffer audible while another application has
			// focus, and effects control allows the equalizer below.
			m_buffer_desc.GlobalFocus = true;
			m_buffer_desc.CanGetCurrentPosition = true;
			m_buffer_desc.ControlPositionNotify = true;
			m_buffer_desc.BufferBytes = m_buffer_size;
			m_buffer_desc.ControlEffects = true;
			m_buffer = new SecondaryBuffer(m_buffer_desc, m_device);

			// The parametric equalizer that Gain reads and writes.
			EffectDescription[] effects = new EffectDescription[1];
			effects[0].GuidEffectClass = DSoundHelper.StandardParamEqGuid;
			m_buffer.SetEffects(effects);
			m_eq = (ParamEqEffect)m_buffer.GetEffects(0);

			m_write_position = 0;

			// One notification per 40 ms of buffer, all signalling the same auto-reset event. For
			// 1000 ms that gives 25 offsets: 0, 640, ..., 15360 bytes. Any remainder past the last
			// 40 ms multiple gets no notification.
			m_buf_pos_notify =
				new BufferPositionNotify[m_ms_buffer_size / MillisecondsBetweenNotifications];
			m_notify_bytes = SoundUtility.GetFormatBytesFromMilliseconds(
				m_format,
				MillisecondsBetweenNotifications);

			for(int i=0;i<m_buf_pos_notify.Length;i++)
			{
				m_buf_pos_notify[i].Offset = i * m_notify_bytes;
				m_buf_pos_notify[i].EventNotifyHandle =
					m_notify_event.SafeWaitHandle.DangerousGetHandle();
			}

			m_notify = new Notify(m_buffer);
			m_notify.SetNotificationPositions(
				m_buf_pos_notify,
				m_buf_pos_notify.Length);

			m_notify_thread = new Thread(m_notify_thread_start);
			m_notify_thread.Priority = ThreadPriority.Highest;
			m_notify_thread.Start();
		}

		public void Uninitialize()
		{
			m_exit_thread = true;

			// m_exit_thread is set before Stop and before the event is signalled, so the woken
			// notify thread sees it and returns instead of calling back into the buffer. It is
			// waited for, unless this is that thread, so it has returned before anything below is
			// released and before Initialize can start another.
			this.Stop();

			if(m_notify_thread != null)
			{
				m_notify_event.Set();
				if(m_notify_thread != Thread.CurrentThread)
				{
					m_notify_thread.Join();
				}
				m_notify_thread = null;
			}

			if(m_notify != null)
			{
				if(!m_notify.Disposed)
				{
					m_notify.Dispose();
				}
				m_notify = null;
			}

			if(m_buffer != null)
			{
				if(!m_buffer.Disposed)
				{
					m_buffer.Dispose();
				}
				m_buffer = null;
			}

			if(m_buffer_desc != null)
			{
				m_buffer_desc.Dispose();
				m_buffer_desc = null;
			}

			if(m_device != null)
			{
				if(!m_device.Disposed)
				{
					m_device.Dispose();
				}
				m_device = null;
			}

			if(m_eq != null)
			{
				if(!m_eq.Disposed)
				{
					m_eq.Dispose();
				}
				m_eq = null;
			}

			m_silence_buffer = null;
		}

		public bool IsInitialized
		{
			get
			{
				return(m_device != null);
			}
		}

		public Guid DeviceID
		{
			get
			{
				return(m_device_guid);
			}

			set
			{
				m_device_guid = value;
			}
		}

		/// <summary>
		/// The first Play argument is a priority, not a position, so playback resumes where Stop
		/// parked the cursor. The stopwatch restart gives the notify thread a fresh window.
		/// </summary>
		public void Start()
		{
			if(m_buffer != null)
			{
				m_buffer.Play(0, BufferPlayFlags.Looping);
			}

			m_last_live_feed.Reset();
			m_last_live_feed.Start();
		}
		
		/// <summary>
		/// Parking the play cursor on the write position empties the queue, so the next Start plays
		/// only data written after this call.
		/// </summary>
		public void Stop()
		{
			m_last_live_feed.Reset();

			if(m_buffer != null)
			{
				m_buffer.Stop();
				m_buffer.SetCurrentPosition(m_write_position);
			}

			m_bytes_used = 0;
			m_buffer_wrapped = false;
		}

        /// <summary>
        /// Otherwise a pool thread sleeps for the queued time and stops playback once under 10 ms
        /// remain.
        /// </summary>
        public void StopWhenQueueRunsOut()
        {
            if (!IsPlaying)
                return;
            int queued_ms = GetQueuedAudioInMilliseconds();
            if (queued_ms <= 0)
            {
                Stop();
                return;
            }
            ThreadPool.QueueUserWorkItem(new WaitCallback(this.StopWhenQueueRunsOutThread));
        }

		/// <summary>
		/// The queue is read first because that call may set m_buffer_wrapped. The silence block is
		/// subtracted so a write of the returned size still has room for its trailing silence: 4000
		/// queued leaves 16000 - 4000 - 1600 = 10400.
		/// </summary>
		public int GetSpaceLeftInBytes()
		{
			int used_bytes = GetQueuedAudioInBytes();

			if(m_buffer_wrapped)
			{
				return(0);
			}

			int space_left = m_buffer_size - used_bytes;

			return(space_left - m_silence_buffer.Length);
		}

		/// <summary>
		/// Writes as many whole frames as fit and returns the number of bytes taken from the start
		/// of the array, which may be 0. The caller keeps whatever remains.
		/// </summary>
		public int Write(
			byte[] audio)
		{
			int used_byte_range =
				audio.Length;

			// Only whole frames are written: 1000 bytes with 320-byte frames become 960, and less
			// than one frame writes nothing.
			used_byte_range =
				used_byte_range -
				(used_byte_range % m_align_size);

			if(used_byte_range < m_align_size)
			{
				return(0);
			}

			int queued_audio = GetQueuedAudioInBytes();

			int space_left = GetSpaceLeftInBytes();

			if(space_left < used_byte_range)
			{
				used_byte_range =
					space_left -
					space_left % m_align_size;

				if(used_byte_range < m_align_size)
				{
					return(0);
				}
			}

			byte[] aud_copy = audio;

			if(used_byte_range < audio.Length)
			{
				aud_copy = new byte[used_byte_range];
				Array.Copy(
					audio,
					aud_copy,
					used_byte_range);
			}

			int write_position_after_write =
				m_write_position + used_byte_range;

			// A write that crosses the ring end is split: at position 15680 of 16000, 640 bytes go
			// as 320 at the end and 320 at offset 0. A write ending exactly at the end takes the
			// single write, and the modulo then wraps the position to 0.
			if(write_position_after_write > m_buffer_size)
			{
				byte[] first_bytes = new byte[m_buffer_size - m_write_position];
				byte[] second_bytes = new byte[used_byte_range - first_bytes.Length];

				Array.Copy(aud_copy, 0, first_bytes, 0, first_bytes.Length);
				Array.Copy(aud_copy, first_bytes.Length, second_bytes, 0, second_bytes.Length);

				m_buffer.Write(m_write_position, first_bytes, LockFlag.None);
				m_buffer.Write(0, second_bytes, LockFlag.None);
			}
			else
			{
				m_buffer.Write(m_write_position, aud_copy, LockFlag.None);
			}

			m_write_position = write_position_after_write;
			m_write_position %= m_buffer_size;

			m_bytes_used = queued_audio + used_byte_range;

			// The silence follows the new data and is split the same way at the ring end. The
			// write position does not move past it, so the next Write overwrites it, and if data
			// stops the cursor runs into zeros first.
			int silence_write_position_after_write =
				m_write_position + m_silence_buffer.Length;

			if(silence_write_position_after_write > m_buffer_size)
			{
				byte[] first_bytes = new byte[m_buffer_size - m_write_position];
				byte[] second_bytes = new byte[m_silence_buffer.Length - first_bytes.Length];

				Array.Copy(m_silence_buffer, 0, first_bytes, 0, first_bytes.Length);
				Array.Copy(m_silence_buffer, first_bytes.Length, second_bytes, 0, second_bytes.Length);

				m_buffer.Write(m_write_position, first_bytes, LockFlag.None);
				m_buffer.Write(0, second_bytes, LockFlag.None);
			}
			else
			{
				m_buffer.Write(m_write_position, m_silence_buffer, LockFlag.None);
			}

			return(used_byte_range);
		}

		/// <summary>
		/// Measures the distance from the play cursor forward to the write position around the
		/// ring: write 1000 and play 15000 give -14000 + 16000 = 2000 bytes. Each call also updates
		/// m_bytes_used.
		/// </summary>
		public int GetQueuedAudioInBytes()
		{
			if(m_buffer_wrapped)
			{
				return(0);
			}

			int play_position = m_buffer.PlayPosition;
			int used_bytes = m_write_position - play_position;

			if(used_bytes < 0)
			{
				// Wrap it around.
				used_bytes = m_buffer_size + used_bytes;
			}

			// A jump of more than half the buffer since the last reading is taken as the cursor
			// having passed the write position. For example, a last reading of 500 and a new one
			// of 15900 differ by 15400 > 8000, so 0 is reported until Stop.
			if(Math.Abs(m_bytes_used - used_bytes) > m_half_size)
			{
				m_buffer_wrapped = true;
				return(0);
			}

			m_bytes_used = used_bytes;
			return(used_bytes);
		}

		public int GetQueuedAudioInMilliseconds()
		{
			return(
				SoundUtility.GetFormatMillisecondsFromBytes(
				m_format,
				GetQueuedAudioInBytes()));
		}

		public Control Parent
		{
			get
			{
				return(m_owner);
			}
		}

		/// <summary>
		/// Buffer, frame and notification byte counts and the silence block are all derived from
		/// this format in Initialize, so it is locked afterwards.
		/// </summary>
		public WaveFormat OutputFormat
		{
			get
			{
				return(m_format);
			}

			set
			{
				if(this.IsInitialized)
				{
					throw(new Exception(
						"Cannot alter an already initialized" +
						" player."));
				}

				m_format = value;
			}
		}

		public int MillisecondBufferSize
		{
			get
			{
				return(m_ms_buffer_size);
			}

			set
			{
				if(this.IsInitialized)
				{
					throw(new Exception(
						"Cannot alter an already initialized" +
						" player."));
				}

				m_ms_buffer_size = value;
			}
		}

		public int MillisecondAlignSize
		{
			get
			{
				return(m_ms_align_size);
			}

			set
			{
				if(this.IsInitialized)
				{
					throw(new Exception(
						"Cannot alter an already initialized" +
						" player."));
				}

				m_ms_align_size = value;
			}
		}

		public int ByteBufferSize
		{
			get
			{
				return(m_buffer_size);
			}
		}

		public int ByteAlignSize
		{
			get
			{
				return(m_align_size);
			}
		}

		/// <summary>
		/// Any exception while reading the status is swallowed and the last known state returned;
		/// the setter only calls Start or Stop.
		/// </summary>
		public bool IsPlaying
		{
			get
			{
				try
				{
					m_is_playing_last_state =
						(m_buffer == null ? false : m_buffer.Status.Playing);
				}
				catch {}

				return(m_is_playing_last_state);
			}

			set
			{
				if(!value)
				{
					this.Stop();
				}
				else
				{
					this.Start();
				}
			}
		}

		public int PlayPosition
		{
			get
			{
				// Copied once so the null check and the read use the same reference even if
				// Uninitialize nulls the field meanwhile.
				SecondaryBuffer b = m_buffer;
				if(b == null)
				{
					return(-1);
				}

				return(b.PlayPosition);
			}
		}

		public int WritePosition
		{
			get
			{
				SecondaryBuffer b = m_buffer;
				if(b == null)
				{
					return(-1);
				}

				return(b.WritePosition);
			}
		}

		public int InternalWritePosition
		{
			get
			{
				return(m_write_position);
			}
		}

		#endregion

		/// <summary>
		/// Runs on the notify thread after each wake-up that finds audio queued. An override may
		/// Write up to space_left_in_bytes.
		/// </summary>
		protected virtual void OnNotificationEvent(
			int space_left_in_bytes)
		{
		}

		void DisposeUponStopThread(object state)
		{
			while(this.IsPlaying)
			{
				int queued_ms = GetQueuedAudioInMilliseconds();
				if(queued_ms < 10)
				{
					queued_ms = 10;
				}
				Thread.Sleep(queued_ms);
			}
			this.Dispose();
		}

        void StopWhenQueueRunsOutThread(object state)
        {
            while (this.IsPlaying)
            {
                int queued_ms = GetQueuedAudioInMilliseconds();
                if (queued_ms < 10)
                {
                    Stop();
                }
                else
                {
                    Thread.Sleep(queued_ms);
                }
            }
        }
		/// <summary>
		/// The exit flag is checked right after each wake, so the Set from Uninitialize ends the
		/// loop without touching the buffer.
		/// </summary>
		void NotifyThreadEntryPoint()
		{
			try
			{
				while(!m_exit_thread)
				{
					m_notify_event.WaitOne();
					if(m_exit_thread)
					{
						return;
					}
					if(this.IsPlaying)
					{
						// The stopwatch restarts at every wake that finds audio queued, so passing
						// the limit means wake-ups have stalled, and playback is stopped.
						if(m_last_live_feed.ElapsedMilliseconds > m_elapsed_ms_overflow)
						{
							m_buffer_wrapped = true;
							this.Stop();
						}
						else
						{
							int space_left_in_bytes = GetSpaceLeftInBytes();
							int queued_bytes = GetQueuedAudioInBytes();

							if(queued_bytes <= 0)
							{
								Stop();
							}
							else
							{
								m_last_live_feed.Reset();
								m_last_live_feed.Start();

								// Let's start copying more data to the
								// circular buffer, while its going.
								// We'll need to know how much space is
								// left in the buffer to decide how much
								// is safe to pass.
								OnNotificationEvent(space_left_in_bytes);
							}
						}
					}
				}
			}
			catch(ThreadAbortException)
			{
			}
		}
	}

	#endregion
}
