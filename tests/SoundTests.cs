/*
 * Checks the sound library: Player streaming with gain and volume, SimplePlayer, Recorder capture
 * with its events and voice activation, the Speex codec, the echo canceller, AudioAmplifier and
 * SoundUtility conversions. Each test instance points DIRECTSOUND_PLAYBACK_FILE and
 * DIRECTSOUND_CAPTURE_FILE at temp files. Played audio is read back from the first, and capture
 * input is written into the second before recording starts; Dispose clears both variables. Pattern
 * and Speech build 16-bit test signals, Rms measures their level, and AssertPlayed compares the
 * playback file with what was written. Waits reuse NetTests.WaitFor.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.DirectX.DirectSound;
using pelrerex.chat.sound;
using pelrerex.chat.sound.codec;
using Xunit;

namespace pelrerex.chat.tests
{
    public class SoundTests : IDisposable
    {
        /// <summary>
        /// GetTempFileName creates both files. The playback file is deleted in the constructor so
        /// Played returns nothing until audio is actually played.
        /// </summary>
        readonly string m_played = Path.GetTempFileName(), m_captured = Path.GetTempFileName();

        public SoundTests()
        {
            File.Delete(m_played);
            Environment.SetEnvironmentVariable("DIRECTSOUND_PLAYBACK_FILE", m_played);
            Environment.SetEnvironmentVariable("DIRECTSOUND_CAPTURE_FILE", m_captured);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("DIRECTSOUND_PLAYBACK_FILE", null);
            Environment.SetEnvironmentVariable("DIRECTSOUND_CAPTURE_FILE", null);
        }

        /// <summary>16-bit samples that are never zero, so silence after them shows.</summary>
        static byte[] Pattern(int bytes)
        {
            short[] samples = new short[bytes / 2];
            // Values cycle 1000, 1100, up to 5900, then repeat every 50 samples (i=49 gives 5900,
            // i=50 gives 1000 again). No sample is zero, so any zero byte run in output marks
            // silence.
            for (int i = 0; i < samples.Length; i++) samples[i] = (short)(1000 + (i % 50) * 100);
            return ToBytes(samples);
        }

        static byte[] ToBytes(short[] samples)
        {
            byte[] bytes = new byte[samples.Length * 2];
            // BlockCopy keeps the host byte order, which matches the BitConverter.ToInt16 reads in
            // Rms.
            Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        /// <summary>Harmonics of 150 Hz under a 3 Hz envelope, at 8000 Hz.</summary>
        static byte[] Speech(int samples, double amplitude)
        {
            short[] s = new short[samples];
            for (int i = 0; i < samples; i++)
            {
                // The envelope swings between 0.2 and 1.0 three times a second. The three
                // harmonics add up to at most 1 + 0.5 + 0.3 = 1.8, so dividing by 1.8 keeps each
                // sample within plus or minus amplitude. Amplitude 16000 therefore fits a short.
                double t = i / 8000.0, envelope = 0.6 + 0.4 * Math.Sin(2 * Math.PI * 3 * t);
                s[i] = (short)(amplitude * envelope * (Math.Sin(2 * Math.PI * 150 * t) + 0.5 * Math.Sin(2 * Math.PI * 450 * t) + 0.3 * Math.Sin(2 * Math.PI * 750 * t)) / 1.8);
            }
            return ToBytes(s);
        }

        /// <summary>
        /// Covers the byte range from "from" up to but not including "to", two bytes per sample.
        /// For example 4000..16000 spans samples 2000 to 7999. The sample count uses integer
        /// division, so both offsets should be even.
        /// </summary>
        static double Rms(byte[] bytes, int from, int to)
        {
            double sum = 0;
            for (int i = from; i < to; i += 2) sum += Math.Pow(BitConverter.ToInt16(bytes, i), 2);
            return Math.Sqrt(sum / ((to - from) / 2));
        }

        byte[] Played()
        {
            // A missing file means nothing has been played since it was last deleted.
            if (!File.Exists(m_played)) return new byte[0];
            // The stand-in may be appending while the test reads.
            using (FileStream s = new FileStream(m_played, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                MemoryStream copy = new MemoryStream();
                s.CopyTo(copy);
                return copy.ToArray();
            }
        }

        /// <summary>The audio played in order, at least minimum bytes of it, then only silence.</summary>
        void AssertPlayed(byte[] audio, int minimum)
        {
            // Only the shorter of the two is compared as a prefix. Every played byte beyond
            // audio.Length must be zero. A minimum of audio.Length + 1 therefore requires at least
            // one byte of silence after the audio.
            byte[] played = Played();
            Assert.True(played.Length >= minimum, played.Length + " bytes played of " + audio.Length);
            Assert.Equal(audio.Take(played.Length), played.Take(audio.Length));
            Assert.All(played.Skip(audio.Length), b => Assert.Equal(0, b));
        }

        class StreamingPlayer : Player
        {
            public byte[] Source;
            public int Fed, Notifications, Finished, Delay;
            public ManualResetEvent Notified = new ManualResetEvent(false);

            /// <summary>
            /// The callback counts itself, signals Notified, then sleeps Delay to hold itself open.
            /// It then writes as much of the rest of Source as space allows. Fed advances by
            /// Write's return value, which may be less than the chunk. Finished is counted only
            /// after Write, so Notifications equal to Finished shows that no callback was cut off.
            /// </summary>
            protected override void OnNotificationEvent(int space_left_in_bytes)
            {
                Notifications++;
                Notified.Set();
                Thread.Sleep(Delay);
                byte[] chunk = new byte[Math.Min(space_left_in_bytes, Source.Length - Fed)];
                Array.Copy(Source, Fed, chunk, 0, chunk.Length);
                Fed += Write(chunk);
                Finished++;
            }
        }

        [Fact]
        public void PlayerStreamsWrittenAudioInOrderThenSilence()
        {
            StreamingPlayer player = new StreamingPlayer { Source = Pattern(24000) };
            player.Initialize(new Control());
            try
            {
                // Gain defaults to 0.5 and is clamped to 0..1: 3 reads back as 1 and -1 as 0.
                // Setting Volume to 0 reads back as 0.2.
                Assert.Equal(0.5f, player.Gain);
                player.Gain = 0.8f;
                Assert.Equal(0.8f, player.Gain, 3);
                player.Gain = 3;
                Assert.Equal(1f, player.Gain);
                player.Gain = -1;
                Assert.Equal(0f, player.Gain);
                player.Volume = 0.5f;
                Assert.Equal(0.5f, player.Volume, 3);
                player.Volume = 0;
                Assert.Equal(0.2f, player.Volume, 3);

                // A 300-byte write is refused whole. Of 8100 bytes only 8000 are taken.
                Assert.Equal(0, player.Write(new byte[300]));
                player.Fed = player.Write(player.Source.Take(8100).ToArray());
                Assert.Equal(8000, player.Fed);
                // 8000 bytes read as 500 ms, i.e. 16 bytes per ms. The expected free space is
                // 16000 minus the 8000 queued minus a further 1600 bytes, which gives 6400.
                Assert.Equal(8000, player.GetQueuedAudioInBytes());
                Assert.Equal(500, player.GetQueuedAudioInMilliseconds());
                Assert.Equal(16000 - 8000 - 1600, player.GetSpaceLeftInBytes());
                // The remaining 16000 source bytes are fed only by notifications. The +1 minimum
                // requires silence after all 24000 bytes.
                player.Start();
                NetTests.WaitFor(() => !player.IsPlaying);
                Assert.True(player.Notifications > 0);
                Assert.Equal(24000, player.Fed);
                AssertPlayed(player.Source, player.Source.Length + 1);

                // The file is deleted so the next AssertPlayed sees only the output of this round.
                File.Delete(m_played);
                // 3200 bytes is 200 ms, so the check below allows up to 160 bytes of the tail to
                // go unplayed.
                byte[] tail = Pattern(3200);
                player.Write(tail);
                player.Start();
                player.StopWhenQueueRunsOut();
                NetTests.WaitFor(() => !player.IsPlaying);
                // It stops once less than 10 ms (160 bytes) is left.
                AssertPlayed(tail, tail.Length - 160);

                // The whole tail is accepted this time. DisposeUponStop makes the player
                // uninitialize itself once playback ends, which shows as IsInitialized turning
                // false; the Dispose in finally then runs on an already disposed player.
                Assert.Equal(tail.Length, player.Write(tail));
                player.Start();
                player.DisposeUponStop();
                NetTests.WaitFor(() => !player.IsInitialized);
            }
            finally
            {
                player.Dispose();
            }
        }

        [Fact]
        public void PlayerDisposedDuringANotificationLetsItFinish()
        {
            // Delay 300 keeps the first notification asleep while Dispose is called. Equal counts
            // afterwards mean Dispose waited for that callback to finish.
            StreamingPlayer player = new StreamingPlayer { Source = Pattern(24000), Delay = 300 };
            player.Initialize(new Control());
            player.Fed = player.Write(player.Source.Take(8000).ToArray());
            player.Start();
            Assert.True(player.Notified.WaitOne(10000));
            player.Dispose();
            Assert.Equal(player.Notifications, player.Finished);
        }

        [Fact]
        public void SimplePlayerPlaysItsClipOnceFromTheStart()
        {
            byte[] clip = Pattern(1600);
            // 8000 Hz, 16-bit mono. AverageBytesPerSecond is left unset, yet OutputFormat reports
            // 16000 (8000 samples times 2 bytes).
            WaveFormat format = new WaveFormat { FormatTag = WaveFormatTag.Pcm, Channels = 1, SamplesPerSecond = 8000, BitsPerSample = 16, BlockAlign = 2 };
            using (SimplePlayer player = new SimplePlayer(new Control(), ref format, clip, clip.Length))
            {
                Assert.Equal(16000, player.OutputFormat.AverageBytesPerSecond);
                player.Play();
                // Each Play runs the clip once from its start. After two calls the file holds
                // exactly two copies, and the 300 ms pauses show that nothing repeats or loops.
                NetTests.WaitFor(() => Played().Length == clip.Length);
                Thread.Sleep(300);
                player.Play();
                NetTests.WaitFor(() => Played().Length == 2 * clip.Length);
                Thread.Sleep(300);
                Assert.Equal(clip.Concat(clip), Played());
                player.Stop();
            }
        }

        [Fact]
        public void RecorderReturnsTheCapturedAudioAndRaisesItsEvents()
        {
            // 16000 bytes is one second of 8000 Hz 16-bit capture input.
            byte[] capture = Pattern(16000);
            File.WriteAllBytes(m_captured, capture);
            Recorder recorder = new Recorder();
            int starts = 0, stops = 0;
            MemoryStream collected = new MemoryStream();
            recorder.OnRecordStart += (s, e) => starts++;
            recorder.OnRecordStop += (s, e) => stops++;
            try
            {
                recorder.Start(false);
                Assert.True(recorder.IsRecording);
                Thread.Sleep(500);
                int available = recorder.GetAudioMillisecondsAvailable();
                // After about 500 ms the available audio lies between 360 and 1000 ms and is a
                // whole multiple of 40 ms (640 bytes at 16 bytes per ms).
                Assert.True(available >= 360 && available <= 1000 && available % 40 == 0, available + " ms");

                // The handler is attached after capture has started, and GetAudio may return null.
                // The stream is locked because the handler runs on another thread. Comparing the
                // first 16000 bytes shows that audio buffered before the handler existed is
                // neither lost nor reordered.
                recorder.OnDataAvailable += (s, e) =>
                {
                    byte[] audio = recorder.GetAudio();
                    if (audio != null) lock (collected) collected.Write(audio, 0, audio.Length);
                };
                NetTests.WaitFor(() => { lock (collected) return collected.Length >= capture.Length; });
                lock (collected) Assert.Equal(capture, collected.ToArray().Take(capture.Length).ToArray());

                // Pause raises a stop and Resume raises a start. That makes starts 2 (Start and
                // Resume) and stops 1, and the Stop in finally brings stops to 2.
                recorder.Pause();
                Assert.False(recorder.IsRecording);
                recorder.Resume();
                Assert.Equal(new[] { 2, 1 }, new[] { starts, stops });
            }
            finally
            {
                recorder.Stop();
                recorder.Dispose();
            }
            Assert.Equal(2, stops);

            // A Stop right after a Start, or a Start over a running session, leaves no worker behind.
            recorder = new Recorder();
            int late = 0;
            // Twenty rounds of double Start then Stop. If no OnDataAvailable fires within the 2.5
            // s that follow, no capture was left running.
            for (int i = 0; i < 20; i++)
            {
                recorder.Start(false);
                recorder.Start(false);
                recorder.Stop();
            }
            recorder.OnDataAvailable += (s, e) => late++;
            Thread.Sleep(2500);
            recorder.Dispose();
            Assert.Equal(0, late);
        }

        [Fact]
        public void RecorderVoiceActivationStartsOnLoudInputAndStopsAfterTheTimeout()
        {
            // For 16-bit input, 4800 bytes of silence is 300 ms, 4000 loud samples are 500 ms, and
            // 48000 bytes are 3 s of trailing silence. The 8-bit file uses 2400, 4000 and 24000
            // bytes for the same durations.
            byte[] silence = new byte[4800], loud = Speech(4000, 16000), tail = new byte[48000];
            // 8-bit PCM is unsigned, with silence at 128.
            byte[] unsigned = loud.Where((b, i) => i % 2 == 1).Select(b => (byte)(b ^ 0x80)).ToArray();
            foreach (var (bits, automatic) in new[] { (16, false), (16, true), (8, false) })
            {
                if (bits == 8)
                    File.WriteAllBytes(m_captured, Enumerable.Repeat((byte)128, 2400).Concat(unsigned).Concat(Enumerable.Repeat((byte)128, 24000)).ToArray());
                else
                    File.WriteAllBytes(m_captured, silence.Concat(loud).Concat(tail).ToArray());
                Recorder recorder = new Recorder();
                if (bits == 8)
                    recorder.InputFormat = new WaveFormat { FormatTag = WaveFormatTag.Pcm, Channels = 1, SamplesPerSecond = 8000, BitsPerSample = 8, BlockAlign = 1, AverageBytesPerSecond = 8000 };
                recorder.IsVoiceActivationEnabled = true;
                recorder.IsVoiceActivationAutomatic = automatic;
                // The automatic threshold replaces the full-scale default, which a manual one keeps.
                if (!automatic) recorder.VoiceActivationThreshold = 0.1;
                // Loud input runs from 300 to 800 ms of the file. That is why a start between 250
                // and 900 ms is accepted, and with the 500 ms timeout why a stop at or after 1200
                // ms is expected.
                recorder.VoiceActivationTimeout = 500;
                int starts = 0, stops = 0, data = 0;
                long started = 0, stopped = 0;
                Stopwatch clock = Stopwatch.StartNew();
                recorder.OnRecordStart += (s, e) => { starts++; started = clock.ElapsedMilliseconds; };
                recorder.OnRecordStop += (s, e) => { stops++; stopped = clock.ElapsedMilliseconds; };
                recorder.OnDataAvailable += (s, e) => { data++; recorder.GetAudio(); };
                recorder.Start(false);
                Thread.Sleep(200);
                // Nothing has started yet, because the first 300 ms of input are silent.
                Assert.Equal(0, starts);
                // The manual cases wait 3400 ms so the stop can be observed. The automatic case
                // waits only 1300 ms and checks only the start and that the adapted threshold fell
                // below 0.5.
                Thread.Sleep(automatic ? 1300 : 3400);
                recorder.Dispose();

                Assert.Equal(1, starts);
                Assert.True(started >= 250 && started <= 900, "started at " + started);
                Assert.True(data > 0);
                if (automatic)
                {
                    Assert.True(recorder.VoiceActivationThreshold < 0.5);
                    continue;
                }
                Assert.Equal(1, stops);
                Assert.True(stopped >= 1200, "stopped at " + stopped);
                Assert.False(recorder.IsRecording);
            }
        }

        [Fact]
        public void RecorderSettingChecksThrowOrIgnore()
        {
            Recorder recorder = new Recorder();
            // Out-of-range threshold, timeout and gain values throw. An out-of-range modifier is
            // instead reset to VoiceActivationModifierDefault without an error.
            Assert.Throws<Exception>(() => recorder.VoiceActivationThreshold = 1.5);
            Assert.Throws<Exception>(() => recorder.VoiceActivationTimeout = 100);
            Assert.Throws<Exception>(() => recorder.GainAdjustment = 11);
            recorder.VoiceActivationModifier = 5;
            Assert.Equal(Recorder.VoiceActivationModifierDefault, recorder.VoiceActivationModifier);
        }

        [Fact]
        public void SpeexEncodesSpeechCompactlyAndDecodesItBack()
        {
            // 8000 samples is one second at 8000 Hz, 16000 bytes.
            byte[] speech = Speech(8000, 12000);
            using (Speex encoder = new Speex(8000, 1, 8, false))
            using (Speex decoder = new Speex(8000, 1, 8, false))
            {
                // 160 samples per frame is 20 ms at 8000 Hz. Encode and Decode throw
                // InvalidCodecState until the matching Initialize call.
                Assert.Equal(160, encoder.FrameSamples);
                Assert.Throws<Codec.InvalidCodecState>(() => encoder.Encode(speech, speech.Length));
                Assert.Throws<Codec.InvalidCodecState>(() => decoder.Decode(speech, 20));
                encoder.InitializeEncoder();
                decoder.InitializeDecoder();
                byte[] encoded = encoder.Encode(speech, speech.Length);
                // The encoded size must be under one eighth of the input, i.e. under 2000 bytes,
                // and decoding must restore all 16000 bytes. The level is compared from byte 4000
                // on, skipping the first 250 ms.
                Assert.True(encoded.Length < speech.Length / 8, encoded.Length + " bytes");
                byte[] decoded = decoder.Decode(encoded, encoded.Length);
                Assert.Equal(speech.Length, decoded.Length);
                double ratio = Rms(decoded, 4000, 16000) / Rms(speech, 4000, 16000);
                Assert.True(ratio > 0.5 && ratio < 2, "level ratio " + ratio);
                // Disposing twice is allowed.
                encoder.Dispose();
            }

            // The base Codec built with 3 as its third argument throws UnsupportedCodecEntity for
            // every operation, including FrameSamples.
            Codec codec = new Codec(8000, 1, 3, false);
            Assert.Throws<Codec.UnsupportedCodecEntity>(() => codec.FrameSamples);
            Assert.Throws<Codec.UnsupportedCodecEntity>(() => codec.Encode(speech, speech.Length));
            Assert.Throws<Codec.UnsupportedCodecEntity>(() => codec.Decode(speech, 20));
            Assert.Throws<Codec.UnsupportedCodecEntity>(() => codec.InitializeDecoder());
        }

        [Fact]
        public void EchoCancellerRemovesThePlayedSignal()
        {
            // 16000 samples is 2 s, 32000 bytes. Each 320-byte frame is 160 samples, matching the
            // canceller's first argument. The same frame is given as playback and then as capture,
            // so the captured input is pure echo.
            byte[] far = Speech(16000, 8000);
            SpeexEchoCanceller canceller = new SpeexEchoCanceller(160, 1024);
            for (int pass = 0; pass < 2; pass++)
            {
                MemoryStream output = new MemoryStream();
                for (int offset = 0; offset < far.Length; offset += 320)
                {
                    byte[] frame = far.Skip(offset).Take(320).ToArray();
                    canceller.EchoPlayback(frame);
                    byte[] cleaned = canceller.EchoCapture(frame);
                    Assert.Equal(320, cleaned.Length);
                    output.Write(cleaned, 0, cleaned.Length);
                }
                // Only the second second (bytes 16000 to 32000) must be below a quarter of the
                // input level, which leaves the first second for the canceller to adapt.
                Assert.True(Rms(output.ToArray(), 16000, 32000) < Rms(far, 16000, 32000) / 4);
                // The second pass runs after re-initializing with 512 instead of 1024 and must
                // meet the same bound. After Dispose, EchoCapture throws.
                canceller.Initialize(160, 512);
            }
            canceller.Dispose();
            Assert.Throws<Exception>(() => canceller.EchoCapture(new byte[320]));
        }

        [Fact]
        public void AmplifierScalesAndClipsSigned16BitAudio()
        {
            // Doubling 30000 clips to 32767 and -30000 to -32768, and 1001 becomes 2002. The odd
            // trailing byte 7 is left untouched.
            byte[] bytes = ToBytes(new short[] { 1000, -1000, 30000, -30000, 1001 }).Concat(new byte[] { 7 }).ToArray();
            AudioAmplifier.AmplifySigned16Bit(bytes, 2f);
            Assert.Equal(ToBytes(new short[] { 2000, -2000, 32767, -32768, 2002 }).Concat(new byte[] { 7 }), bytes);
            short[] samples = { 1001, -1001, 20000 };
            // Halving truncates toward zero: 1001 gives 500 and -1001 gives -500, not -501.
            AudioAmplifier.AmplifySigned16Bit(samples, 0.5f);
            Assert.Equal(new short[] { 500, -500, 10000 }, samples);
        }

        [Fact]
        public void SoundUtilityConvertsBetweenBytesMillisecondsAndSamples()
        {
            // At 8000 Hz and 16 bits, the expected results treat one millisecond as 8 samples and
            // 16 bytes. So 20 ms is 320 bytes or 160 samples, and 16016 bytes is 1001 ms.
            WaveFormat format = new WaveFormat { SamplesPerSecond = 8000, BitsPerSample = 16 };
            Assert.Equal(320, SoundUtility.GetFormatBytesFromMilliseconds(format, 20));
            Assert.Equal(40, SoundUtility.GetFormatMillisecondsFromBytes(format, 640));
            Assert.Equal(1001, SoundUtility.GetFormatMillisecondsFromBytes(format, 16016));
            Assert.Equal(160, SoundUtility.GetFormatSamplesFromMilliseconds(format, 20));
            Assert.Equal(20, SoundUtility.GetFormatMillisecondsFromSamples(format, 160));
            Assert.True(SoundUtility.IsDirectSoundAvailable());
        }
    }
}
