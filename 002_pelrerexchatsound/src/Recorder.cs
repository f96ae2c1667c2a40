using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.DirectX.DirectSound;
using System.Windows.Forms;  
using System.Diagnostics;

namespace pelrerex.chat.sound
{
    /// <summary>
    /// This is a WinForms Sound Recorder class. It allows for recording in a somewhat basic manner,
    /// and has built-in algorithms for voice activation thresholds.
    /// </summary>
    public class Recorder : IDisposable
    {
        #region Constructors and Destructors

        /// <summary>
        /// Constructs and initializes the Recorder class, using many default settings.
        /// </summary>
        public Recorder()
        {
            // Default format: 16-bit mono PCM at 8000 Hz, so BlockAlign is 2 bytes and the byte
            // rate is 8000 * 16 / 8 = 16000.
            m_format.BitsPerSample = 16;
            m_format.BlockAlign = 2;
            m_format.Channels = 1;
            m_format.FormatTag = WaveFormatTag.Pcm;
            m_format.SamplesPerSecond = 8000;
            m_format.AverageBytesPerSecond = m_format.SamplesPerSecond * m_format.BitsPerSample / 8;
        }

        /// <summary>
        /// Releases all resources used by this class.
        /// </summary>
        public void Dispose()
        {
            // The flag is set before Stop so that Stop skips OnRecordStop and the worker thread
            // returns on its next wake-up. The capture objects, kept after Stop for GetAudio, go
            // here.
            m_disposing = true;
            Stop();
            if (m_capture_buffer != null)
                m_capture_buffer.Dispose();
            if (m_capture != null)
                m_capture.Dispose();
            m_event.Close();
        }

        #endregion

        #region Preset voice activation sensitivity constants

        /// <summary>
        /// A voice activation modifier that allows for low to moderate sensitivity (much noise, still picks
        /// up noise above normal levels)
        /// </summary>
        public const double VoiceActivationModifierLow = 1.1;

        /// <summary>
        /// A voice activation modifier that allows for high sensitivity.
        /// </summary>
        public const double VoiceActivationModifierHigh = 2.0;

        /// <summary>
        /// The default voice activation modifier.
        /// </summary>
        public const double VoiceActivationModifierDefault = 1.5;
        
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the device id of the device used for recording. If set to System.Guid.Empty, the default
        /// recording device is used. To enumerate devices, you may either use this class or the one provided
        /// by DirectX, Capture.
        /// </summary>
        public System.Guid CaptureDeviceID
        {
            get
            {
                return m_capture_id;
            }
            set
            {
                m_capture_id = value;
            }
        }


        /// <summary>
        /// Gets or sets the format in which recording will be performed.
        /// The default input format is 8000Hz mono PCM.
        /// </summary>
        public WaveFormat InputFormat
        {
            get
            {
                return m_format;
            }
            set
            {
                m_format = value;
            }
        }

        /// <summary>
        /// Gets or sets the number of milliseconds to record.
        /// The default value is 2000.
        /// </summary>
        public int MillisecondBufferSize
        {
            get
            {
                return m_ms_buffer_size;
            }
            set
            {
                m_ms_buffer_size = value;
            }
        }

        /// <summary>
        /// Gets or sets the number of milliseconds to capture before an event is triggered.
        /// This value should be less than MillisecondBufferSize.
        /// The default value is 40.
        /// </summary>
        public int MillisecondEventSize
        {
            get
            {
                return m_ms_event_size;
            }
            set
            {
                m_ms_event_size = value;
            }
        }

        /// <summary>
        /// Gets or sets the alignment, in milliseconds, used to keep sizing consistent across
        /// voice activation and recording code.
        /// The default value is 20.
        /// </summary>
        public int MillisecondAlignSize
        {
            get
            {
                return m_ms_align_size;
            }
            set
            {
                m_ms_align_size = value;
            }
        }

        /// <summary>
        /// Gets the buffer size, in bytes.
        /// </summary>
        public int ByteBufferSize
        {
            get
            {
                return m_buffer_size;
            }
        }

        /// <summary>
        /// Gets the event size, in bytes.
        /// </summary>
        public int ByteEventSize
        {
            get
            {
                return m_event_size;
            }
        }

        /// <summary>
        /// Gets the align size, in bytes.
        /// </summary>
        public int ByteAlignSize
        {
            get
            {
                return m_align_size;
            }
        }

        /// <summary>
        /// Gets whether this class is currently recording audio data.
        /// </summary>
        public bool IsRecording
        {
            get
            {
                return m_is_recording;
            }
        }

        /// <summary>
        /// Gets or sets whether voice activation is enabled. When enabled, audio is sent
        /// through the OnDataAvailable event only when audio is above the specified threshold.
        /// </summary>
        public bool IsVoiceActivationEnabled
        {
            get
            {
                return m_va_enabled;
            }
            set
            {
                m_va_enabled = value;
            }
        }
        
        /// <summary>
        /// Gets or sets whether automatic thresholding of voice activation is enabled. When set to true,
        /// the voice activation threshold is calculated constantly based upon the noise level. This
        /// allows for a more robust voice activation modification process.
        /// </summary>
        public bool IsVoiceActivationAutomatic
        {
            get
            {
                return m_va_auto;
            }
            set
            {
                m_va_auto = value;
            }
        }

        /// <summary>
        /// Gets the lowest cutoff threshold for determining whether or not audio is 
        /// contained within a particular frame.
        /// </summary>
        public double VoiceLowThreshold
        {
            get
            {
                return m_silence_threshold;
            }
        }

        /// <summary>
        /// Gets the middle cutoff threshold for determining whether or not audio is 
        /// contained within a particular frame.
        /// </summary>
        public double VoiceHighThreshold
        {
            get
            {
                return m_high_threshold;
            }
        }

        /// <summary>
        /// Gets or sets the voice activation threshold. This value should be between 0 and 1, where
        /// 1 is the maximum value. This is a modifier to the automatic
        /// voice threshold calculation. If voice activation is set to manual, it is used directly as the
        /// cutoff value instead.
        /// </summary>
        public double VoiceActivationThreshold
        {
            get
            {
                return m_va_threshold;
            }
            set
            {
                // Values outside 0 to 1 throw. In automatic mode the worker overwrites this value
                // on every frame.
                if (value < 0 || value > 1)
                    throw new Exception("Out of bounds");
                m_va_threshold = value;
            }
        }

        /// <summary>
        /// Gets or sets the voice activation modifier that will be used in automatic thresholding calculations.
        /// At higher values (max VoiceActivationModifierHigh,) the voice activation threshold will be higher
        /// than the noise floor. You may also use
        /// VoiceActivationModifierLow, Default, or High to set low, default, or high sensitivity levels, respectively.
        /// </summary>
        public double VoiceActivationModifier
        {
            get
            {
                return m_va_average_to_voice;
            }
            set
            {
                // Values outside VoiceActivationModifierLow to VoiceActivationModifierHigh are
                // ignored without an error, and the old value stays.
                if (value >= VoiceActivationModifierLow && value <= VoiceActivationModifierHigh)
                    m_va_average_to_voice = value;
            }
        }

        /// <summary>
        /// Gets or sets the timeout, in milliseconds, after which recording should cease. Must
        /// be between 500 and 60000 milliseconds (60 seconds.)
        /// </summary>
        public int VoiceActivationTimeout
        {
            get
            {
                return m_va_ms_timeout;
            }
            set
            {
                if (value < 500 || value > 60000)
                    throw new Exception( "Out of range" );
                m_va_ms_timeout = value;
            }
        }

        /// <summary>
        /// Gets the current voice level.
        /// </summary>
        public double CurrentVoiceLevel
        {
            get
            {
                return m_last_frame_high;
            }
        }

        /// <summary>
        /// Gets or sets whether automatic gain control will be applied internally.
        /// </summary>
        public bool IsAGCEnabled
        {
            get
            {
                return m_agc_enabled;
            }
            set
            {
                m_agc_enabled = value;
            }
        }

        /// <summary>
        /// Gets or sets the gain adjustment to apply to all recorded data.
        /// </summary>
        public double GainAdjustment
        {
            get
            {
                return m_gain_adjustment;
            }
            set
            {
                if (value < 0 || value > 10)
                    throw new Exception( "Out of range." );
                m_gain_adjustment = value;
            }
        }

        #endregion        
        #region Public Events

        /// <summary>
        /// Called when audio data is available, according to the schedule set up in the various properties
        /// of this class. Use the GetAudio() method to retrieve audio data from the internal buffers.
        /// </summary>
        public event EventHandler OnDataAvailable;

        /// <summary>
        /// Called when the recording process starts. This does not necessarily mean that audio data is currently
        /// available to GetAudio, so be careful with this callback. The OnDataAvailable callback would be best
        /// to start retrieving data. This callback does not mean that voice activation has been triggered, however
        /// so you may want to monitor two events (OnRecordStart and OnDataAvailable) to properly start encoding.
        /// </summary>
        public event EventHandler OnRecordStart;

        /// <summary>
        /// Called after the recording process stops. This does not necessarily mean that all audio data has been
        /// retrieved from this class, so you should check some other time for remaining audio (for instance,
        /// OnDataAvailable is another suitable time to check for remaining audio data.
        /// </summary>
        public event EventHandler OnRecordStop;
        #endregion

        #region Public Methods

        /// <summary>
        /// Starts recording.
        /// </summary>
        /// <param name="start_paused">True if recording should be started paused, false for normal start.</param>
        public void Start(bool start_paused)
        {
            // Any earlier session is stopped first, so only one worker thread and one capture
            // buffer exist at a time.
            this.Stop();

            lock (m_critical_lock)
            {
                // Align the sizing numbers to something sensibile
                m_ms_buffer_size -= m_ms_buffer_size % m_ms_align_size;
                m_ms_event_size -= m_ms_event_size % m_ms_align_size;
                m_va_ms_prefetch -= m_va_ms_prefetch % m_ms_align_size;

                // The previous session's capture objects are released before new ones are made.
                if (m_capture_buffer != null)
                    m_capture_buffer.Dispose();
                if (m_capture != null)
                    m_capture.Dispose();

                // Initialize the capturing device
                if (m_capture_id == Guid.Empty)
                    m_capture = new Capture();
                else
                    m_capture = new Capture(m_capture_id);

                // Compute any sizes we need for buffers in this recording session
                m_buffer_size = SoundUtility.GetFormatBytesFromMilliseconds(m_format, m_ms_buffer_size);
                m_event_size = SoundUtility.GetFormatBytesFromMilliseconds(m_format, m_ms_event_size);
                m_align_size = SoundUtility.GetFormatBytesFromMilliseconds(m_format, m_ms_align_size);
                // Byte sizes come from the millisecond values. At 16000 bytes per second, 40 ms is
                // 640 bytes and the 2000 ms buffer is 32000 bytes.
                m_va_prefetch = SoundUtility.GetFormatBytesFromMilliseconds(m_format, m_va_ms_prefetch);

                // Create the capture buffer
                CaptureBufferDescription cap_desc = new CaptureBufferDescription();
                cap_desc.BufferBytes = m_buffer_size;
                cap_desc.ControlEffects = false;
                cap_desc.Format = m_format;
                cap_desc.WaveMapped = true;

                // Create the capturing buffer
                m_capture_buffer = new CaptureBuffer(cap_desc, m_capture);
                m_read_position = 0;

                // Select our thread creation function based on our output bitsize
                switch (m_format.BitsPerSample)
                {
                    case 8:
                        m_start = new ThreadStart(EntryPoint8bit);
                        break;

                    case 16:
                        m_start = new ThreadStart(EntryPoint16bit);
                        break;
                }

                // Prepare the callback and notification mechanisms
                BufferPositionNotify[] pos_notifications = new BufferPositionNotify[m_ms_buffer_size / m_ms_event_size];
                for (int i = 0; i < pos_notifications.Length; i++)
                {
                    // Each notification fires at the last byte of its slice; for a 640-byte slice
                    // these are 639, 1279, and so on.
                    pos_notifications[i].Offset = m_event_size * i + m_event_size - 1;
                    pos_notifications[i].EventNotifyHandle = m_event.Handle;
                }

                m_sound_notification = new Notify(m_capture_buffer);
                m_sound_notification.SetNotificationPositions(pos_notifications);

                // Recording initializes when we make this call to start the capture buffer
                if (!start_paused)
                {
                    m_capture_buffer.Start(true);
                    // With voice activation on, recording stays false until a frame crosses the
                    // threshold, so OnRecordStart is held back until then.
                    m_is_recording = !m_va_enabled;
                    if (m_is_recording && this.OnRecordStart != null)
                        this.OnRecordStart(this, new EventArgs());
                }
                else
                    m_is_recording = false;

                // Thread starts here. The loop is marked live before it starts, so a Stop that
                // comes first still ends it.
                m_thread = new Thread(m_start);
                m_exit_thread = false;
                // The worker polls capture positions, so it runs at the highest priority to avoid
                // falling behind the circular buffer.
                m_thread.Priority = ThreadPriority.Highest;
                m_thread.Start();
            }
        }

        /// <summary>
        /// Temporarily pauses recording.
        /// </summary>
        public void Pause()
        {
            lock (m_critical_lock)
            {
                if (m_capture_buffer != null)
                {
                    m_capture_buffer.Stop();
                    if (m_is_recording && OnRecordStop != null)
                        OnRecordStop(this, new EventArgs());
                    m_is_recording = false;
                }
            }
        }

        /// <summary>
        /// Resumes recording after a pause.
        /// </summary>
        public void Resume()
        {
            lock (m_critical_lock)
            {
                if (m_capture_buffer != null)
                {
                    m_capture_buffer.Start(true);
                    m_is_recording = !m_va_enabled;
                    if (m_is_recording && this.OnRecordStart != null)
                        this.OnRecordStart(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Stops recording and releases all resources associated with the recording process.
        /// </summary>
        public void Stop()
        {
            bool forced_stop = false;

            lock (m_critical_lock)
            {
                // m_exit_thread is false only from a Start until its worker is stopped, so this
                // block runs once for each Start; later calls do nothing.
                if (m_exit_thread == false)
                {
                    m_exit_thread = true;
                    m_capture_buffer.Stop();
                    m_is_recording = false;
                    if (m_sound_notification != null)
                    {
                        m_sound_notification.Dispose();
                        m_sound_notification = null;
                    }
                    // Wakes the worker so it can see the exit flag at once instead of waiting up
                    // to 2 seconds.
                    m_event.Set();
                    forced_stop = true;
                }
            }

            // The worker is waited for, and the event raised, outside the lock so that handlers
            // calling back into the recorder cannot deadlock. A handler that stops the recorder
            // from the worker does not wait for itself.
            if (forced_stop && m_thread != Thread.CurrentThread)
                m_thread.Join();
            if (forced_stop && !m_disposing && OnRecordStop != null)
                OnRecordStop(this, new EventArgs());
        }

        /// <summary>
        /// Retrieves the currently available audio data and purges the internal buffers.
        /// </summary>
        /// <returns>An array of bytes that represent the audio data, or null if no audio data is available.</returns>
        public byte[] GetAudio()
        {
            // The limits mean at least 1 byte and at most 16777215 bytes; the amount returned is
            // still trimmed to whole events.
            return GetAudio(1, 16777215);
        }

        /// <summary>
        /// Retrieves the currently available audio data within the supplied minimum and maximum constraints.
        /// </summary>
        /// <param name="byte_min_size">The minimum number of bytes that must be available for audio to be returned.</param>
        /// <param name="byte_max_size">The maximum number of bytes that can be returned in any one call.</param>
        /// <returns>An array of bytes that represent the audio data, or null if no audio data is available.</returns>
        public byte[] GetAudio(int byte_min_size, int byte_max_size)
        {
            lock (m_critical_lock)
            {
                byte[] ret = null;
                int bytes_available = GetAudioBytesAvailable(byte_min_size, byte_max_size);

                if (bytes_available <= 0)
                    return null;

                ret = (byte[])m_capture_buffer.Read( m_read_position, typeof(byte), LockFlag.None, bytes_available);
                m_read_position += ret.Length;
                // The read position wraps modulo the buffer size to follow the circular capture
                // buffer.
                m_read_position %= m_buffer_size;

                return ret;
            }
        }

        /// <summary>
        /// Gets the number of milliseconds worth of audio available for retrieval via the GetAudio methods.
        /// The amount of audio reported here can affect voice activation, so use care when mixing it with those
        /// properties and calls. Call this method only from the thread that has retrieved audio data normally,
        /// otherwise results may vary.
        /// </summary>
        public int GetAudioMillisecondsAvailable()
        {
            lock (m_critical_lock)
            {
                int bytes = GetAudioBytesAvailable(this.ByteEventSize, 16777215);
                // Only complete events are counted, so less than one event's worth reports 0 ms.
                if (bytes == 0)
                    return 0;
                return SoundUtility.GetFormatMillisecondsFromBytes(m_format, bytes);
            }
        }

        #endregion

        #region Private Methods

        private int GetAudioBytesAvailable(int byte_min_size, int byte_max_size)
        {
            int play_position, write_position;

            m_capture_buffer.GetCurrentPosition(out play_position, out write_position);
            // A negative difference means the writer has wrapped past the end, so one buffer
            // length is added back.
            int available_to_read = write_position - m_read_position; 
            if (available_to_read < 0)
                available_to_read += m_buffer_size;

            if (available_to_read > byte_max_size)
                available_to_read = byte_max_size;

            // Trimmed to a whole number of events; for example, 1500 bytes with 640-byte events
            // gives 1280.
            available_to_read -= available_to_read % m_event_size;
            // Returns 0 when fewer than byte_min_size bytes remain after trimming.
            if (available_to_read < byte_min_size)
                return 0;
            return available_to_read;
        }

        private void EntryPoint8bit()
        {
            // Start has already cleared m_exit_thread, which Stop uses to know that there is a
            // thread to stop.
            try
            {
                while (m_exit_thread == false)
                {
                    // The 2-second timeout keeps the loop checking the exit and dispose flags even
                    // if no notification arrives.
                    m_event.WaitOne(2000, false);
                    if (m_disposing)
                        return;
                    sbyte[] peek = PeekLastEvent8bit();
                    if (peek != null)
                    {
                        if (m_va_enabled)
                        {
                            if (ProcessVoiceActivation8bit(peek))
                                if (OnDataAvailable != null)
                                    OnDataAvailable(this, new EventArgs());
                        }
                        else if (OnDataAvailable != null)
                            OnDataAvailable(this, new EventArgs());
                    }
                }
            }
            catch (Exception e)
            {
            }
        }

        private void EntryPoint16bit()
        {
            try
            {
                while (m_exit_thread == false)
                {
                    m_event.WaitOne(2000, false);
                    if (m_disposing)
                        return;
                    short[] peek = PeekLastEvent16bit();
                    if (peek != null)
                    {
                        if (m_va_enabled)
                        {
                            if (ProcessVoiceActivation16bit(peek))
                                if (OnDataAvailable != null)
                                    OnDataAvailable(this, new EventArgs());
                        }
                        else if (OnDataAvailable != null)
                            OnDataAvailable(this, new EventArgs());
                    }
                }
            }
            catch (Exception e)
            {
            }
        }

        private sbyte[] PeekLastEvent8bit()
        {
            int play_position, write_position;
            m_capture_buffer.GetCurrentPosition(out play_position, out write_position);

            // Reads the latest full event slice that ends at the write cursor. The read position
            // does not move, so GetAudio still returns this data.
            int current_read = write_position - m_event_size;
            if (current_read < 0)
                current_read += m_buffer_size;

            return (sbyte[])m_capture_buffer.Read(current_read, typeof(sbyte), LockFlag.None, m_event_size);
        }

        private short[] PeekLastEvent16bit()
        {
            int play_position, write_position;
            m_capture_buffer.GetCurrentPosition(out play_position, out write_position);

            int current_read = write_position - m_event_size;
            if (current_read < 0)
                current_read += m_buffer_size;

            // The count is in samples: m_event_size bytes hold m_event_size / 2 shorts.
            return (short[])m_capture_buffer.Read(current_read, typeof(short), LockFlag.None, m_event_size / 2);
        }

        private void SeekToBeginning()
        {
            int play_position, write_position;
            m_capture_buffer.GetCurrentPosition(out play_position, out write_position);
        }

        private void SeekPosition(int bytes)
        {
            int play_position, write_position;
            m_capture_buffer.GetCurrentPosition(out play_position, out write_position);

            int seek_position = write_position - m_event_size;
            if (seek_position < 0)
                seek_position += m_buffer_size;

            int where = seek_position + bytes;
            if (where < 0)
                where += m_buffer_size;
            else if (where + m_event_size > m_buffer_size)
                where -= m_buffer_size;
            // Under the lock, so it cannot land inside a GetAudio's read and advance.
            lock (m_critical_lock)
                m_read_position = where;
        }

        private bool ProcessVoiceActivation8bit(sbyte[] audio)
        {
            // Each frame level is its peak absolute sample, scaled by the maximum positive sample
            // so it falls roughly between 0 and 1.
            bool value_met = false;
            double highest = 0;

            // Compute the highest value in this frame
            foreach (sbyte s in audio)
            {
                // 8-bit PCM is unsigned with silence at 128, so the byte is centred first.
                // Max8bitSample is a double, so this division is floating point; -128 scales to
                // about 1.008.
                double value_abs = Math.Abs(((byte)s - 128) / Max8bitSample);
                if (value_abs > highest)
                    highest = value_abs;
            }

            if (m_va_auto)
            {
                m_average_count++;
                m_average_total += highest;
                // Threshold equals the running mean of frame peaks times the modifier; for
                // example, a mean of 0.02 with the default 1.5 gives 0.03.
                m_va_threshold = (m_average_total / m_average_count) * m_va_average_to_voice;

                // Give more relevance to recent values
                if (m_average_count > 600)
                {
                    m_average_count /= 2;
                    m_average_total /= 2;
                }
            }

            // Handle the case of this voice being likely
            if (highest >= m_va_threshold)
                value_met = true;
            m_last_frame_high = highest;

            return ProcessVoiceActivationThreshold(value_met);
        }

        private bool ProcessVoiceActivation16bit(short[] audio)
        {
            bool value_met = false;
            double highest = 0;

            // Compute the highest value in this frame
            foreach (short s in audio)
            {
                double value_abs = Math.Abs(s / Max16bitSample);
                if (value_abs > highest)
                    highest = value_abs;
            }

            if (m_va_auto)
            {
                m_average_count++;
                m_average_total += highest;
                m_va_threshold = (m_average_total / m_average_count) * m_va_average_to_voice;

                // Give more relevance to recent values
                if (m_average_count > 600)
                {
                    m_average_count /= 2;
                    m_average_total /= 2;
                }
            }

            // Handle the case of this voice being likely
            if (highest >= m_va_threshold)
                value_met = true;
            m_last_frame_high = highest;

            return ProcessVoiceActivationThreshold(value_met);
        }

        private bool ProcessVoiceActivationThreshold(bool threshold_met)
        {
            // This is the case of "that wasn't voice"
            if (threshold_met == false)
            {
                if (m_is_recording)
                {
                    // Stopwatch not running means no frame has crossed the threshold since it was
                    // last reset, so recording ends at once.
                    if (!m_va_start.IsRunning)
                    {
                        SeekToBeginning();
                        m_is_recording = false;
                        if (OnRecordStop != null)
                            OnRecordStop(this, new EventArgs());
                        return false;
                    }
                    else if (m_va_start.ElapsedMilliseconds > m_va_ms_timeout)
                    {
                        SeekToBeginning();
                        m_is_recording = false;
                        if (OnRecordStop != null)
                            OnRecordStop(this, new EventArgs());
                        return false;
                    }
                    return true;
                }
                SeekToBeginning();
            }
            else
            {
                if (!m_is_recording)
                {
                    m_is_recording = true;
                    // On a voice onset the read position moves back by the prefetch amount, so
                    // GetAudio also returns the audio captured just before the loud frame.
                    SeekPosition(-m_va_prefetch);
                    if (OnRecordStart != null)
                        OnRecordStart(this, new EventArgs());
                }
                // Each loud frame restarts the silence timer.
                m_va_start.Reset();
                m_va_start.Start();
                return true;
            }

            return false;
        }

        private void Process8bitThresholds( sbyte[] audio )
        {
            double total = 0, value_abs;
            foreach (sbyte s in audio)
            {
                value_abs = Math.Abs(((byte)s - 128) / Max8bitSample);
                total += value_abs;
            }
            // Same scheme as voice activation, but using the mean absolute level and halving after
            // 100 frames instead of 600.
            m_average_count++;
            double this_frame = total / audio.Length;
            m_average_total += this_frame;
            m_va_threshold = (m_average_total / m_average_count) * m_va_average_to_voice;
            if (m_average_count > 100)
            {
                m_average_count /= 2;
                m_average_total /= 2;
            }
        }

        private void Process16bitThresholds(short[] audio)
        {
            double total = 0, value_abs;
            foreach (short s in audio)
            {
                value_abs = Math.Abs(s / Max16bitSample);
                total += value_abs;
            }
            m_average_count++;
            double this_frame = total / audio.Length;
            m_average_total += this_frame;
            m_va_threshold = (m_average_total / m_average_count) * m_va_average_to_voice;
            if (m_average_count > 100)
            {
                m_average_count /= 2;
                m_average_total /= 2;
            }
        }
        #endregion

        #region Private Members

        private object m_critical_lock = new object();
        private Thread m_thread = null;
        private ThreadStart m_start = null;

        // Recording
        private Capture m_capture = null;
        private Guid m_capture_id = Guid.Empty;
        private WaveFormat m_format = new WaveFormat();
        private int m_ms_buffer_size = 2000;
        private int m_buffer_size;
        private int m_ms_event_size = 40;
        private int m_event_size;
        private int m_ms_align_size = 20;
        private int m_align_size;

        private AutoResetEvent m_event = new AutoResetEvent(false);
        private bool m_exit_thread = true;
        
        private CaptureBuffer m_capture_buffer = null;
        private bool m_is_recording = false;
        private Notify m_sound_notification = null;
        private int m_read_position = 0;

        // Voice Activation
        private bool m_va_enabled = false;
        private int m_va_ms_prefetch = 60;
        private int m_va_prefetch;
        private int m_va_ms_timeout = 1000;
        /// <summary>
        /// The manual threshold starts at 1.0, the full-scale level, so nothing triggers until it
        /// is lowered or automatic mode sets it.
        /// </summary>
        private double m_va_threshold = 1.0;
        private double m_last_frame_high = 0;

        private Stopwatch m_va_start = new Stopwatch();

        // Thresholding
        private bool m_va_auto = true;
        private double m_high_threshold = 0.01;
        private double m_silence_threshold = 0.001;

        // AGC
        private bool m_agc_enabled = true;
        private double m_gain_adjustment = 1;

        // Average values
        private int m_average_count = 1;
        /// <summary>
        /// Seeded with a count of 1 and a total of 0.01, so the first automatic threshold uses a
        /// mean of about 0.01 rather than dividing by zero.
        /// </summary>
        private double m_average_total = 0.01;
        private double m_va_average_to_voice = VoiceActivationModifierDefault;
        private bool m_disposing = false;

        // Constants
        private const double SilenceFloor = 0.001;
        private const double SilenceToNoiseRatio = 0.1;
        private const double SilenceToVoiceActivationRatio = 1.3;
        private const double Min8bitSample = -128;
        private const double Max8bitSample = 127;
        private const double Min16bitSample = -32768;
        private const double Max16bitSample = 32767;

        // Gain ceiling can't be equal to 1 (no gain) otherwise you get unwanted effects, so it's limited to 1-5%
        private const double GainCeiling = 0.95;
        #endregion

    }
}
