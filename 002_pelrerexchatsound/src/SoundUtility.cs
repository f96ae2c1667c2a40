/*
 * Converts between durations, byte counts and sample counts using a WaveFormat's sample rate and
 * sample width, truncating toward zero. It also tests whether a default DirectSound device can be
 * created.
 */
namespace pelrerex.chat.sound {
	using Microsoft.DirectX.DirectSound;

	public static class SoundUtility
	{
		public static bool IsDirectSoundAvailable()
		{
			try
			{
				Device d = new Device();
				d.Dispose();
			}
			catch
			{
				return(false);
			}
			return(true);
		}

		public static int GetFormatMillisecondsFromBytes(
			WaveFormat format,
			int bytes)
		{
			// 8000 Hz at 16 bits is 16000 bytes per second, so 2000 bytes give 125 ms and 20 ms
			// give 320 bytes.
			double bytes_per_second =
				(double)format.SamplesPerSecond * (format.BitsPerSample / 8);
			int milliseconds =
				(int)(bytes * 1000.0 / bytes_per_second);
			return(milliseconds);
		}

		public static int GetFormatBytesFromMilliseconds(
			WaveFormat format,
			int milliseconds)
		{
			return((int)(
				(((format.SamplesPerSecond / 1000.0) * milliseconds) *
					(format.BitsPerSample)) / 8.0));
		}

		public static int GetFormatSamplesFromMilliseconds(
			WaveFormat format,
			int milliseconds)
		{
			return((int)(format.SamplesPerSecond / 1000.0 * milliseconds));
		}

		public static int GetFormatMillisecondsFromSamples(
			WaveFormat format,
			int samples)
		{
			return((int)(samples / (format.SamplesPerSecond / 1000.0)));
		}
	}
}
