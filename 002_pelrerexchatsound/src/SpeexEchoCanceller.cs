/*
 * Wraps a native echo-cancellation state held as an opaque handle. Initialize creates it for a
 * frame size in samples and a filter length, and EchoPlayback hands it each frame sent out for
 * playback. EchoCapture passes a captured frame and returns a fresh array filled by the native
 * call. Uninitialize destroys the handle, and both Initialize and Dispose call it.
 */
namespace pelrerex.chat.sound {
	using System;
	using System.Runtime.InteropServices;

	public class SpeexEchoCanceller : IDisposable
	{
		IntPtr m_state = IntPtr.Zero;
		int m_frame_size = 0;
		int m_filter_length = 0;
		int m_frame_bytes = 0;

		[DllImport("libspeex.dll", EntryPoint="mspeex_echo_init")]
		static extern IntPtr mspeex_echo_init(
			int frame_size,
			int filter_length);

		[DllImport("libspeex.dll", EntryPoint="mspeex_echo_cancellation")]
		unsafe static extern void mspeex_echo_cancellation(
			IntPtr echo_state,
			byte * input_frame,
			byte * echo_frame,
			byte * output_frame);

		[DllImport("libspeex.dll", EntryPoint="mspeex_echo_playback")]
		unsafe static extern void mspeex_echo_playback(
			IntPtr echo_state,
			byte * echo_frame);

		[DllImport("libspeex.dll", EntryPoint="mspeex_echo_capture")]
		unsafe static extern void mspeex_echo_capture(
			IntPtr echo_state,
			byte * input_frame,
			byte * output_frame);

		[DllImport("libspeex.dll", EntryPoint="mspeex_echo_state_destroy")]
		static extern void mspeex_echo_state_destroy(
			IntPtr echo_state);

		[DllImport("libspeex.dll", EntryPoint="mspeex_echo_state_reset")]
		static extern void mspeex_echo_state_reset(
			IntPtr echo_state);

		public SpeexEchoCanceller(
			int frame_size,
			int filter_length)
		{
			this.Initialize(frame_size, filter_length);
		}

		public void Dispose()
		{
			this.Uninitialize();
		}

		public int FrameSize
		{
			get
			{
				return(m_frame_size);
			}
		}

		public int FilterLength
		{
			get
			{
				return(m_filter_length);
			}
		}

		public void Initialize(
			int frame_size,
			int filter_length)
		{
			this.Uninitialize();

			m_frame_size = frame_size;
			// Frames are 16-bit samples, so 160 samples make 320 bytes. The native calls receive
			// only pointers, so every array passed in must hold at least this many bytes.
			m_frame_bytes = m_frame_size * 2;
			m_filter_length = filter_length;

			m_state = mspeex_echo_init(frame_size, filter_length);
		}

		public void Uninitialize()
		{
			// The handle is cleared before it is destroyed, so a second call finds zero and does
			// nothing.
			IntPtr old_state = m_state;
			m_state = IntPtr.Zero;

			if(old_state != IntPtr.Zero)
			{
				mspeex_echo_state_destroy(old_state);
			}
		}

		public unsafe void EchoPlayback(
			byte[] echo_frame)
		{
			if(m_state == IntPtr.Zero)
			{
				throw new Exception("Not initialized");
			}

			// fixed pins the array so the collector cannot move it while native code holds the
			// pointer.
			fixed(byte * echo_frame_ptr = echo_frame)
			{
				mspeex_echo_playback(m_state, echo_frame_ptr);
			}
		}

		public unsafe byte[] EchoCapture(
			byte[] input_frame)
		{
			if(m_state == IntPtr.Zero)
			{
				throw new Exception("Not initialized");
			}

			byte[] dest_frame = new byte[m_frame_bytes];

			fixed(byte * input_frame_ptr = input_frame, dest_frame_ptr = dest_frame)
			{
				mspeex_echo_capture(m_state, input_frame_ptr, dest_frame_ptr);
			}

			return(dest_frame);
		}
	}
}
