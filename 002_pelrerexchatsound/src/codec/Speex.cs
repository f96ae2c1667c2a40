using System;
using System.Runtime.InteropServices;

namespace pelrerex.chat.sound.codec
{
    /// <summary>
    /// Wrapper class for the Speex codec. Using this class, you can encode raw input audio
    /// to speex, or decode speex and get raw audio (see the Codec class
    /// for more information).
    /// You must call Dispose() when you are finished using this class.
    /// </summary>
    public class Speex : Codec, IDisposable
    {
        #region DLL Imports

        // General calls that are not operation specific
        [DllImport("libspeex.dll")]
        private static extern IntPtr mspeex_init( int sample_rate, int channels, int quality, int vbr_enabled, int complexity );
        [DllImport("libspeex.dll")]
        private static extern void mspeex_uninit( IntPtr mspeex );
        [DllImport("libspeex.dll")]
        private static extern int mspeex_frame_size( IntPtr mspeex );
        [DllImport("libspeex.dll")]
        private static extern int mspeex_frame_bytes( IntPtr mspeex );
        
        // Encoder-specific calls
        [DllImport("libspeex.dll")]
        private static extern void mspeex_encoder_init( IntPtr mspeex, int denoise_enabled, int denoise_level, int agc_enabled, float agc_level );
        [DllImport("libspeex.dll")]
        private static extern void mspeex_encoder_unint( IntPtr mspeex );
        [DllImport("libspeex.dll")]
        private unsafe static extern int mspeex_encode_pre( IntPtr mspeex, byte* input, int input_size );
        [DllImport("libspeex.dll")]
        private static extern int mspeex_encode_size( IntPtr mspeex );
        [DllImport("libspeex.dll")]
        private unsafe static extern int mspeex_encode_post( IntPtr mspeex, byte* output, int output_size );

        // Decoder-specific calls
        [DllImport("libspeex.dll")]
        private static extern void mspeex_decoder_init( IntPtr mspeex, int enhancer_enabled );
        [DllImport("libspeex.dll")]
        private static extern void mspeex_decoder_unint( IntPtr mspeex );
        [DllImport("libspeex.dll")]
        private unsafe static extern int mspeex_decode( IntPtr mspeex, byte* input, int input_size, byte* output );

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Creates a new Speex codec class with the specified settings.
        /// </summary>
        /// <param name="sample_rate">The sampling rate that the Speex codec will work with.</param>
        /// <param name="channel_count">The number of channels, monaural or stereo, for the codec to work with.</param>
        /// <param name="quality_factor">The quality versus compression factor (1 to 10, 1 being the lowest quality and highest compression).</param>
        /// <param name="vbr_enabled">True if you would like to enable variable bitrate, false otherwise.</param>
        /// <param name="complexity">The encoding complexity, 1 through 10, 10 being the most CPU intensive and best quality.</param>
        public Speex( int sample_rate, int channel_count, int quality_factor, bool vbr_enabled, int complexity, 
            bool denoise_enabled, int denoise_level, bool agc_enabled, float agc_level, bool enhancer_enabled )
            : base( sample_rate, channel_count, quality_factor, vbr_enabled )
        {
            // The native handle is created here and released only in Dispose; every other native
            // call in this class passes it back, so none of them may run after Dispose.
            m_speex = mspeex_init( this.SampleRate, this.ChannelCount, this.QualityFactor, this.VBREnabled ? 1 : 0, complexity );
            // The native calls take integer flags, so each bool is stored as 1 or 0 and passed
            // through unchanged when the encoder is initialized.
            m_denoise_enabled = denoise_enabled ? 1 : 0;
            m_denoise_level = denoise_level;
            m_agc_enabled = agc_enabled ? 1 : 0;
            m_agc_level = agc_level;
            // The enhancer flag is passed to the decoder when it is initialized.
            m_enhancer_enabled = enhancer_enabled ? 1 : 0;
        }

        /// <summary>
        /// Creates a new Speex codec with a default complexity of 4.
        /// </summary>
        /// <param name="sample_rate">The sampling rate that the Speex codec will work with.</param>
        /// <param name="channel_count">The number of channels, monaural or stereo, for the codec to work with.</param>
        /// <param name="quality_factor">The quality versus compression factor (1 to 10, 1 being the lowest quality and highest compression).</param>
        /// <param name="vbr_enabled">True if you would like to enable variable bitrate, false otherwise.</param>
        public Speex( int sample_rate, int channel_count, int quality_factor, bool vbr_enabled )
            : this( sample_rate, channel_count, quality_factor, vbr_enabled, 4, true, -25, false, 8000, true )
        {
        }

        /// <summary>
        /// Destroys the Speex class and releases all associated resources.
        /// </summary>
        public void Dispose()
        {
            // A second Dispose finds the handle cleared and does nothing.
            if ( m_speex == IntPtr.Zero )
                return;
            // The coders are released before the shared handle, because their release calls still
            // pass that handle.
            UninitializeCoders();
            mspeex_uninit( m_speex );
            m_speex = IntPtr.Zero;
        }

        #endregion 

        #region Codec Class Overrides

        public override int FrameSamples
        {
            get
            {
                // Asked from the native side on each read rather than cached, so the value always
                // matches the settings given to mspeex_init.
                return mspeex_frame_size(m_speex);
            }
        }

        public override int FrameBytes
        {
            get
            {
                return mspeex_frame_bytes(m_speex);
            }
        }

        public override int BitsPerSample
        {
            get
            {
                return 16;  // Speex is a 16bit codec.
            }
        }

        #endregion
    
        #region Encoding

        /// <summary>
        /// Prepares the Speex class for encoding.
        /// </summary>
        public override void InitializeEncoder()
        {
            // Encoder and decoder share one native handle, so only one may be active at a time;
            // initializing either one first releases both.
            UninitializeCoders(); // Make sure anything we will be previously using is released.
            // The flag is set before the native call, so if that call throws, UninitializeEncoder
            // will still release the encoder.
            m_encoder_initialized = true;
            mspeex_encoder_init( m_speex, m_denoise_enabled, m_denoise_level, m_agc_enabled, m_agc_level );
        }

        /// <summary>
        /// Releases any resources related to the Speex encoder.
        /// </summary>
        public override void UninitializeEncoder()
        {
            // Repeated or unmatched calls return early, so the native release call runs at most
            // once for each initialization.
            if ( false == m_encoder_initialized )
                return;
            m_encoder_initialized = false;
            mspeex_encoder_unint(m_speex);
        }

        /// <summary>
        /// Encodes the specified input according to its length in number of samples
        /// and places it in the output buffer. The output buffer is guaranteed to 
        /// be at least as large as the FrameBytes value on the Codec.
        /// </summary>
        /// <param name="input">The data to encode.</param>
        /// <param name="input_size">The length to encode, in samples.</param>
        /// <param name="output">The buffer that will hold the encoded data.</param>
        /// <returns>The number of bytes placed in the output buffer.</returns>
        public override int Encode(byte[] input, int input_size, byte[] output)
        {
                // Encoding on a handle that is not set up as an encoder is refused with
                // InvalidCodecState rather than passed to native code.
                if ( false == m_encoder_initialized )
                    throw new Codec.InvalidCodecState();

                unsafe
                {
                    // Both arrays are pinned for the length of the native calls so the collector
                    // cannot move them while native code holds the pointers.
                    fixed( byte* input_ptr = input )
                    {
                        fixed( byte* output_ptr = output )
                        {
                            // Encoding takes two steps: pre consumes the input samples and reports
                            // a size, and post writes the packed bytes into the output.
                            int sz = mspeex_encode_pre( m_speex, input_ptr, input_size );
                            // Zero or a negative size means nothing was produced; this returns 0
                            // and post is skipped.
                            if ( sz <= 0 )
                                return 0;
                            // output.Length is passed as the limit, so the whole array counts as
                            // capacity, not just the part the caller means to fill.
                            return mspeex_encode_post( m_speex, output_ptr, output.Length );
                        }
                    }
                }   
        }

        #endregion

        #region Decoding

        /// <summary>
        /// Prepares the Speex class for decoding.
        /// </summary>
        public override void InitializeDecoder()
        {
            // Starting the decoder releases an active encoder first, because both use the same
            // handle.
            UninitializeCoders(); // Make sure anything we will be previously using is released.
            m_decoder_initialized = true;
            mspeex_decoder_init( m_speex, m_enhancer_enabled );
        }

        /// <summary>
        /// Releases any resources related to the Speex decoder.
        /// </summary>
        public override void UninitializeDecoder()
        {
            if ( false == m_decoder_initialized )
                return;
            m_decoder_initialized = false;
            mspeex_decoder_unint(m_speex);
        }

        /// <summary>
        /// Decodes the specified input buffer according to its length in encoded bytes, 
        /// and places the audio in the output buffer. The output buffer is guaranteed
        /// to be as large as the FrameSize property on the Codec, expanded by the highest
        /// possible ratio between the samples and encoded bytes.
        /// </summary>
        /// <param name="encoded_input">The data to decode.</param>
        /// <param name="input_size">The length to decode, in encoded bytes.</param>
        /// <param name="output">The buffer that will hold the decoded data.</param>
        /// <returns>The number of samples in the output.</returns>
        public override int Decode(byte[] encoded_input, int input_size, byte[] output)
        {
                // Decoding before InitializeDecoder is refused with InvalidCodecState.
                if ( false == m_decoder_initialized )
                    throw new Codec.InvalidCodecState();

                unsafe
                {
                    fixed( byte* input_ptr = encoded_input )
                    {
                        fixed( byte* output_ptr = output )
                        {
                           // The native call gets no output length, so the caller must size output
                           // for the largest possible frame; the base Decode uses input_size *
                           // HighestEncodingRatio.
                           return mspeex_decode( m_speex, input_ptr, input_size, output_ptr );
                        }
                    }
                }
        }

        #endregion

        #region Miscellaneous handling

        /// <summary>
        /// Both release methods return early when inactive, so this is safe to call in any state,
        /// including from Dispose.
        /// </summary>
        private void UninitializeCoders()
        {
            UninitializeEncoder();
            UninitializeDecoder();
        }

        #endregion

        #region Private Members

        private IntPtr m_speex;
        private bool m_encoder_initialized;
        private bool m_decoder_initialized;

        private int m_denoise_enabled;
        private int m_denoise_level;
        private int m_agc_enabled;
        private float m_agc_level;
        private int m_enhancer_enabled;
        #endregion
    }
}
