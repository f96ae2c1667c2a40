/*
 * Scales 16-bit signed PCM in place by a float factor, either as raw bytes read two per sample or
 * as short samples. Each product is clamped to the short range instead of being allowed to wrap.
 */
namespace pelrerex.chat.sound {
	public static class AudioAmplifier
	{
		public const float Min16bitSample = short.MinValue;
		public const float Max16bitSample = short.MaxValue;

		public static void AmplifySigned16Bit(
			byte[] bytes,
			float modifier)
		{
			if(modifier == 1.0f)
			{
				return;
			}

			// A trailing odd byte is left untouched, and BitConverter uses the host byte order
			// both when reading and when writing.
			int num_samples = bytes.Length / 2;
			int num_done = 0;
			int i = 0;
			byte[] b;

			while(num_done < num_samples)
			{
				short current_sample = System.BitConverter.ToInt16(bytes, i);
				float new_sample = current_sample * modifier;

				if(new_sample > Max16bitSample)
				{
					current_sample = short.MaxValue;
				}
				else if(new_sample < Min16bitSample)
				{
					current_sample = short.MinValue;
				}
				else
				{
					// The cast truncates toward zero: 1001 * 0.5 gives 500, and -1001 * 0.5 gives
					// -500.
					current_sample = (short)new_sample;
				}

				b = System.BitConverter.GetBytes(current_sample);
				bytes[i] = b[0];
				bytes[i+1] = b[1];
				++num_done;
				i += 2;
			}
		}

		public static void AmplifySigned16Bit(
			short[] samples,
			float modifier)
		{
			if(modifier == 1.0f)
			{
				return;
			}

			for(int i=0;i<samples.Length;i++)
			{
				float new_sample = samples[i] * modifier;

				if(new_sample > Max16bitSample)
				{
					samples[i] = short.MaxValue;
				}
				else if(new_sample < Min16bitSample)
				{
					samples[i] = short.MinValue;
				}
				else
				{
					samples[i] = (short)new_sample;
				}
			}
		}
	}
}
