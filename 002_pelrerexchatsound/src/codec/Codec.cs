using System;

namespace pelrerex.chat.sound.codec
{
	/// <summary>
	/// The base class for all codec operations. This class should be implemented by all
	/// codec implementations to facilitate sharing. 
	/// </summary>
	public class Codec
	{
		#region Constructor and Destructor

		/// <summary>
		/// Constructor. This should be called by any derived classes after they have determined
		/// whatever defaults they want to use.
		/// </summary>
		/// <param name="sample_rate">The sampling rate.</param>
		/// <param name="channel_count">The number of channels (stereo or mono)..</param>
		/// <param name="quality_factor">The quality factor, generally from 1 to 10.</param>
		/// <param name="vbr_enabled">True if the codec supports variable bitrates, false otherwise.</param>
        public Codec(int sample_rate, int channel_count, int quality_factor, bool vbr_enabled)
		{
            // These values are only stored here; a derived class reads them back through the
            // virtual properties when it creates its native state.
            m_sample_rate = sample_rate;
            m_channels = channel_count;
            m_quality = quality_factor;
            m_vbr_enabled = vbr_enabled;
		}

        /// <summary>
        /// Private, so no derived class can skip supplying rate, channels, quality and VBR.
        /// </summary>
        private Codec()
        {
        }

		#endregion

		#region Property accessors

		/// <summary>
		/// Gets the sampling rate specified during construction.
		/// </summary>
		public virtual int SampleRate
		{
			get
			{
                return m_sample_rate;
			}
		}

		/// <summary>
		/// Gets the number of channels specified during construction.
		/// </summary>
		public virtual int ChannelCount
		{
			get
			{
				return m_channels;
			}
		}

		/// <summary>
		/// Gets the codec quality specified during construction.
		/// </summary>
		public virtual int QualityFactor
		{
			get
			{
				return m_quality;
			}
		}

		/// <summary>
		/// Gets whether the codec was constructed to use a variable number of bits per second.
		/// </summary>
		public virtual bool VBREnabled
		{
			get
			{
				return m_vbr_enabled;
			}
		}

		/// <summary>
		/// Gets the size of frames this coded works with, in total number of samples.
		/// </summary>
		public virtual int FrameSamples
		{
			get
			{
				// The base class has no frame model; every codec-specific member throws
				// UnsupportedCodecEntity until a derived class overrides it.
				throw new UnsupportedCodecEntity();				
			}
		}

		/// <summary>
		/// Gets the number of bytes in a frame after encoding. This can be used to properly
		/// size buffers when encoding media.
		/// </summary>
		public virtual int FrameBytes
		{
			get
			{
				throw new UnsupportedCodecEntity();
			}
		}

        /// <summary>
        /// Gets the number of bits per sample for this codec. You must use this value to
        /// properly determine bitrates, as codec encoding can be accomplished using different
        /// sample types (8bit or 16bit).
        /// </summary>
        public virtual int BitsPerSample
        {
            get
            {
                throw new UnsupportedCodecEntity();
            }
        }

		#endregion 

		#region Codec options

		/// <summary>
		/// Prepares the codec class for encoding. You may call this multiple times without
		/// negative consequences, however calling more than once between a corresponding
		/// call to UninitializeEncoder will have no effect. This should be called instead of the constructor where possible, as it allows
		/// easier manipulation of codec states and may possibly save resources.
		/// </summary>
		public virtual void InitializeEncoder()
		{
			throw new UnsupportedCodecEntity();
		}

		/// <summary>
		/// Frees all resources associated with any encoding operation. This should be done
		/// as soon as you discover they are no longer needed. 
		/// </summary>
		public virtual void UninitializeEncoder()
		{
			throw new UnsupportedCodecEntity();
		}

		/// <summary>
		/// Encodes the PCM waveform data to its compressed form. 
        /// </summary>
        /// <param name="input">The uncompressed audio input.</param>
        /// <param name="input_size">The size, in bytes (based filled input length,) of the input buffer.</param>
        /// <returns>
        /// A buffer containing the encoded output. You should check the returned
        /// encoded buffer's length for proper size calculation.
		/// </returns>
        public virtual byte[] Encode(byte[] input, int input_size)
        {
            // This is the worst possible scenario in encoding, although it is unlikely to occur.
            byte[] output = new byte[input_size];
            // The output array is input_size bytes, on the assumption that encoding never makes
            // data larger than the raw input.
            int bytes_encoded = Encode(input, input_size, output);
            // A result of zero or less is returned as null, not as an empty array, so callers must
            // check for null.
            if (bytes_encoded <= 0)
                return null;
            // The result is copied into an array of exactly the encoded length, so its Length is
            // the encoded size.
            byte[] real_output = new byte[bytes_encoded];
            BlitzCopy(output, real_output, bytes_encoded);
            return real_output;
        }

            /// <summary>
		/// Encodes the PCM waveform data to its compressed form. The exact number of
		/// samples to encode is derived from the input's length (so the caller cannot
		/// overflow the input). You must allocate buffers which are guaranteed to hold
		/// the potential number of outputs. In forced encoding of media formats, it is
		/// desirable to always use a fixed buffer size, which equals the number of bytes
		/// in whatever frame is the most likely to occur, and limiting the input buffer to the 
		/// number of samples per frame. The return value is the number of bytes that were
		/// encoded. This is the proper call to use when the output buffer may be larger
		/// than the encoded data.
		/// </summary>
        /// <param name="input">The uncompressed audio input.</param>
        /// <param name="input_size">The size, in bytes (based filled input length,) of the input buffer.</param>
        /// <param name="output">A buffer allocated by the caller to contain the resulting encoded output.</param>
		/// <returns>A length in the number of bytes written to the output buffer.</returns>
        public virtual int Encode(byte[] input, int input_size, byte[] output)
        {
            throw new UnsupportedCodecEntity();
        }

        #endregion

        #region Decoding

        /// <summary>
		/// Decodes a previously-encoded buffer of data (with the codec this class represents,) into decoded
        /// audio data.
        /// </summary>
        /// <param name="encoded_input">The compressed audio input.</param>
        /// <param name="input_size">The size, in bytes (based filled input length,) of the input buffer.</param>
        /// <returns>An audio buffer that is the result of the decoding operation.</returns>
        public virtual byte[] Decode(byte[] encoded_input, int input_size)
        {
            // This is the worst possible scenario in that HighestEncodingRatio is the factor. In some situations, this is way beyond the required output.
            byte[] output = new byte[input_size * HighestEncodingRatio];
            // Worst case: every input byte expands by HighestEncodingRatio; for example, 20
            // encoded bytes give a 3200-byte work buffer.
            int size = Decode(encoded_input, input_size, output);
            // Returns null when nothing was decoded.
            if (size <= 0)
                return null;
            // The decoder returns a sample count, so the trimmed length is that many samples in bytes.
            size = size * BitsPerSample / 8;
            byte[] real_output = new byte[size];
            BlitzCopy(output, real_output, size);
            return real_output;
        }

            /// <summary>
		/// Decodes a previously-encoded buffer of data (with the codec this class represents,) into decoded
		/// audio data. The "highest encoding ratio" constant supplied from this class should be used
		/// to compute the maximum output size for any decoding operation. The return value in the decode
		/// operation is the number of samples that were decoded. This is an operation result that can be
		/// used for processing other library calls.
		/// </summary>
		/// <param name="encoded_input">The compressed audio to decode.</param>
		/// <param name="input_size">The number of bytes in the input buffer.</param>
		/// <param name="output">A buffer sized by the caller to contain the number of output bytes.</param>
        public virtual int Decode(byte[] encoded_input, int input_size, byte[] output)
        {
            throw new UnsupportedCodecEntity();
        }

		/// <summary>
		/// Prepares the codec class for decoding. You may call this multiple times without
		/// negative consequences, however calling more than once between a corresponding
		/// call to UninitializeDecoder will have no effect. This should be called instead of the constructor where possible, as it allows
		/// easier manipulation of codec states and may possibly save resources.
		/// </summary>
		public virtual void InitializeDecoder()
		{
			throw new UnsupportedCodecEntity();
		}

		/// <summary>
		/// Frees all resources associated with any decoding operation. This should be done
		/// as soon as you discover they are no longer needed. 
		/// </summary>
		public virtual void UninitializeDecoder()
		{
			throw new UnsupportedCodecEntity();
		}

		#endregion

		#region Exception Classes

        public class UnsupportedCodecEntity : Exception
        {
            public override string ToString()
            {
                return "The call made to this codec is not supported.";
            }
        }

        public class InvalidCodecState : Exception
        {
            public override string ToString()
            {
                return "The call made to this codec is invalid in its current state.";
            }
        }
		
		#endregion

        #region Private Members

        /// <summary>
        /// The maximum ratio between encoded and decoded audio.
        /// </summary>
        public const int HighestEncodingRatio = 160;
        private bool m_vbr_enabled;
        private int m_sample_rate = 8000;
        private int m_channels = 1;
        private int m_quality = 3;
        #endregion

        #region Private Copy Methods

        /// <summary>
        /// Internal, very fast memory copying. Any knowledgeable developer would know to avoid
        /// using this method when it is at all possible.
        /// </summary>
        /// <param name="src">The source region.</param>
        /// <param name="dst">The destination region.</param>
        /// <param name="sz">The size of the source region.</param>
        private unsafe static void BlitzCopy(byte[] src, byte[] dst, int sz)
        {
            // Both arrays are pinned together; the caller must ensure each holds at least sz
            // bytes, because nothing here checks the bounds.
            fixed (byte* srcptr = src, dstptr = dst)
            {
                byte* psrc = srcptr, pdst = dstptr;
                // Copies four bytes at a time, then the remaining bytes one by one; for example,
                // sz = 11 gives two int copies and three byte copies.
                for (int i = 0; i < sz / 4; ++i)
                {
                    *((int*)pdst) = *((int*)psrc);
                    pdst += 4;
                    psrc += 4;
                }
                for (int i = 0; i < sz % 4; ++i)
                {
                    *pdst = *psrc;
                    ++pdst;
                    ++psrc;
                }
            }
        }

        #endregion
	}
}
