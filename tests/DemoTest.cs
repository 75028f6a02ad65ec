/*
 * Exercises the demo helpers with synthetic signals whose expected results can be worked out by
 * hand. Tones are generated as interleaved IQ and pushed through FM and AM demodulation, audio
 * buffering and an FFT, then checked by counting zero crossings or reading single bins. A loopback
 * TCP client drives the server socket callbacks, whose counts are read after polling
 * serverSocketCheck. A temporary capture file is written, read back block by block and deleted.
 * The tests share no state, only the two static signal helpers.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace RalmeNia
{
    /// <summary>
    /// The demo helpers: FM demodulation, audio output, demodulation, FFT magnitude, server socket, capture files.
    /// </summary>
    [TestClass]
    public class DemoTest
    {
        /// <summary>
        /// Interleaved IQ of a carrier frequency modulated by a tone.
        /// </summary>
        private static float[] fmTone(int numSamples, double sampleRate, double tone, double deviation)
        {
            float[] iq = new float[2 * numSamples];
            double phase = 0;
            for (int i = 0; i < numSamples; i++)
            {
                // The phase advances by 2π times the instantaneous frequency over the sample rate,
                // and that frequency is deviation·sin(2π·tone·t), so it swings ±deviation at the
                // tone rate; with deviation 2000 at 64000 each step turns by at most about 0.196
                // rad.
                phase += 2 * Math.PI * deviation * Math.Sin(2 * Math.PI * tone * i / sampleRate) / sampleRate;
                iq[2 * i] = (float)Math.Cos(phase);
                iq[2 * i + 1] = (float)Math.Sin(phase);
            }
            return iq;
        }

        /// <summary>
        /// Counts sign changes in the first count samples, treating zero as positive; a tone of f
        /// at rate fs gives about 2·f/fs crossings per sample, which the expected counts below are
        /// built on.
        /// </summary>
        private static int zeroCrossings(short[] audio, int count)
        {
            int crossings = 0;
            for (int i = 1; i < count; i++)
            {
                if ((audio[i - 1] < 0) != (audio[i] < 0))
                {
                    crossings++;
                }
            }
            return crossings;
        }

        [TestMethod]
        public void fmDemodulatorGivesTheTone()
        {
            short[] block = null;
            // The clone keeps a copy of the delivered block that is independent of the buffer
            // passed to the callback.
            FmDemodulator demodulator = new FmDemodulator(1024, (buffer, numSamples) => block = (short[])buffer.Clone());
            demodulator.Init(64000, 8000);
            float[] iq = fmTone(8192, 64000, 500, 2000);
            // 4096 IQ samples decimated from 64 kHz to 8 kHz give 512 audio samples, half of the
            // 1024-sample block, so no block is delivered yet.
            demodulator.Demodulate(iq, 4096);
            Assert.IsNull(block);
            float[] second = new float[8192];
            // Floats 8192 onward are IQ samples 4096 to 8191, continuing the same phase, and this
            // second call brings the output to 1024 samples and completes the block.
            Array.Copy(iq, 8192, second, 0, 8192);
            demodulator.Demodulate(second, 4096);

            Assert.IsNotNull(block);
            // 500 Hz at 8 kHz: 128 crossings in 1024 samples
            Assert.AreEqual(128, zeroCrossings(block, 1024), 3);

            // 64000 is not a whole multiple of 6000, and the test expects Init to reject that
            // rate.
            Assert.ThrowsException<Exception>(() => demodulator.Init(64000, 6000));
        }

        [TestMethod]
        public void audioOutputCountsMissedBlocksAndPauses()
        {
            int statusCalls = 0;
            AudioStatus last = null;
            AudioOutput audio = new AudioOutput(status => { statusCalls++; last = status; });
            // Each write must be exactly one block of 800 samples; ten writes fill the queue to at
            // least 90 percent.
            audio.Open(8000, 800);   // 10 buffers of 0.1 s
            short[] block = new short[800];
            for (int i = 0; i < 10; i++)
            {
                audio.Write(block, 800);
            }
            Assert.IsTrue(audio.GetUtilization() >= 0.9);
            // The eleventh block finds the queue full, which is expected to count one missed block
            // and report status once.
            audio.Write(block, 800);
            Assert.AreEqual(1, last.MissedBlocks);

            Thread.Sleep(1500);     // the device runs dry
            // After 1.5 s the one second of queued audio has played out, so this write is expected
            // to record a pause and a second status report.
            audio.Write(block, 800);
            Assert.AreEqual(1, last.NumPauses);
            Assert.AreEqual(2, statusCalls);
            // A write shorter than the opened block size is expected to throw.
            Assert.ThrowsException<Exception>(() => audio.Write(new short[100], 100));
            audio.Close();
        }

        [TestMethod]
        public void demodulatesAmAndFmToAudio()
        {
            int numSamples = 4096;
            float[] am = new float[2 * numSamples];
            for (int i = 0; i < numSamples; i++)
            {
                // The envelope 1 + 0.5·sin stays between 0.5 and 1.5 with Q left zero, so the 256
                // crossings expected below mean the output has its constant level removed.
                am[2 * i] = (float)(1 + 0.5 * Math.Sin(2 * Math.PI * 1000 * i / 32000));
            }
            short[] audio = new short[numSamples];
            // The expected counts fit decimation by 4 for a first argument of 2 and by 2 for 1:
            // here 4096 inputs give 1024 outputs.
            Assert.AreEqual(0, EvsaTiaDemoLib.demodInit(2, (int)EvsaTia.EvsaTiaLib.Demodulation.AM));
            EvsaTiaDemoLib.demod(numSamples, am, audio);
            // 1 kHz at 32 kHz / 4: 256 crossings in 1024 samples, and nothing past them
            Assert.AreEqual(256, zeroCrossings(audio, 1024), 3);
            // The array is fresh, so index 1024 still holding zero shows nothing was written past
            // the decimated count.
            Assert.AreEqual(0, audio[1024]);

            Assert.AreEqual(0, EvsaTiaDemoLib.demodInit(1, (int)EvsaTia.EvsaTiaLib.Demodulation.FM));
            EvsaTiaDemoLib.demod(numSamples, fmTone(numSamples, 32000, 1000, 4000), audio);
            // At 32 kHz / 2 the 1 kHz tone gives 2·1000/16000 crossings per sample, so 256 in 2048
            // samples.
            Assert.AreEqual(256, zeroCrossings(audio, 2048), 3);

            // With no demodulation chosen, init is expected to return a negative error.
            Assert.IsTrue(EvsaTiaDemoLib.demodInit(1, (int)EvsaTia.EvsaTiaLib.Demodulation.None) < 0);
        }

        [TestMethod]
        public void fftMagnitudeShowsTheTone()
        {
            float[] iq = new float[128];
            for (int i = 0; i < 64; i++)
            {
                // Exactly five cycles over 64 samples with Q = sin put all energy in
                // positive-frequency bin 5 and none in the other bins.
                iq[2 * i] = (float)Math.Cos(2 * Math.PI * 5 * i / 64);
                iq[2 * i + 1] = (float)Math.Sin(2 * Math.PI * 5 * i / 64);
            }
            float[] magnitude = new float[64];
            EvsaTiaDemoLib.doFFTandMagnitude(iq, 0.5, magnitude, 64);
            // An unscaled 64-point transform of a unit tone peaks at 64; the 0.5 argument halves
            // it to 32.
            Assert.AreEqual(32.0, magnitude[5], 1e-3);
            Assert.AreEqual(0.0, magnitude[4], 1e-3);
        }

        [TestMethod]
        public unsafe void serverSocketSeesClientsAndTheirData()
        {
            // Binding to port 0 gets a free port from the system, and stopping the probe releases
            // it so the server can bind the same number.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            int added = 0, data = 0, dropped = 0;
            // The delegates handed to native code are kept in locals and held by GC.KeepAlive at
            // the end so they are not collected while the server can still call them.
            EvsaTiaDemoLib.ClientAddedCallback addedCallback = () => added++;
            EvsaTiaDemoLib.ClientDataAvailableCallback dataCallback = () => data++;
            EvsaTiaDemoLib.ClientDroppedCallback droppedCallback = () => dropped++;
            Assert.AreEqual(0, EvsaTiaDemoLib.serverSocketOpen("localhost:" + port, addedCallback, dataCallback, droppedCallback));

            TcpClient client = new TcpClient("127.0.0.1", port);
            client.GetStream().Write(new byte[] { 104, 105 }, 0, 2);
            // The pause lets the connection and bytes arrive before serverSocketCheck is polled;
            // the counts are checked only after that poll.
            Thread.Sleep(200);
            EvsaTiaDemoLib.serverSocketCheck();
            Assert.AreEqual(1, added);
            Assert.AreEqual(1, data);

            byte[] buffer = new byte[EvsaTiaDemoLib.ServerBufferMaxLength];
            int numBytes;
            // fixed pins the buffer so the native call can write through the pointer without the
            // array moving.
            fixed (byte* p = buffer)
            {
                Assert.AreEqual(0, EvsaTiaDemoLib.serverSocketGetData(buffer.Length, out numBytes, p));
            }
            Assert.AreEqual("hi", System.Text.Encoding.ASCII.GetString(buffer, 0, numBytes));

            client.Close();
            Thread.Sleep(200);
            EvsaTiaDemoLib.serverSocketCheck();
            Assert.AreEqual(1, dropped);
            GC.KeepAlive(addedCallback);
            GC.KeepAlive(dataCallback);
            GC.KeepAlive(droppedCallback);
        }

        [TestMethod]
        public void captureFileSavesAndPlaysBack()
        {
            string file = Path.GetTempFileName();
            E3238sCapFile writer = new E3238sCapFile();
            // scalar multiplies every stored integer on playback and deltaT is the time per
            // complex sample, as the offsets and values asserted below show.
            writer.scalar = 0.5;
            writer.deltaT = 1e-3;
            writer.centerFreq = 100e6;
            writer.dataType = E3238sCapFile.DataType.Int32;
            writer.complex = true;
            writer.SaveDataStart(file);
            // 4096 interleaved integers make 2048 complex samples, with values running from -2000
            // to 2095.
            int[] data = new int[4096];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = i - 2000;
            }
            writer.SaveData(data);
            writer.SaveDataStop();

            E3238sCapFile reader = new E3238sCapFile(file);
            Assert.AreEqual("B.01.00", reader.version);
            Assert.AreEqual(100e6, reader.centerFreq);
            Assert.AreEqual(2, reader.NumPlaybackBlocks);   // 2048 complex samples, 1024 a block
            float[] samples = new float[2048];
            double timeOffset = 0;
            // The last block starts at complex sample 1024, so its offset is 1024 × 1e-3 = 1.024
            // s.
            reader.GetBlock(E3238sCapFile.PlaybackDirection.End, samples, ref timeOffset);
            Assert.AreEqual(1.024, timeOffset, 1e-9);
            // Its first real part is integer 2048, which is 48 after subtracting 2000 and 24 after
            // scaling by 0.5.
            Assert.AreEqual((2048 - 2000) * 0.5f, samples[0]);
            // Stepping back from the last block reaches the first, which starts at 0 s with (0 -
            // 2000) × 0.5 = -1000.
            reader.GetBlock(E3238sCapFile.PlaybackDirection.Previous, samples, ref timeOffset);
            Assert.AreEqual(0.0, timeOffset);
            Assert.AreEqual(-1000f, samples[0]);
            reader.Rewind();
            // After Rewind, Next yields the first block again.
            reader.GetBlock(E3238sCapFile.PlaybackDirection.Next, samples, ref timeOffset);
            Assert.AreEqual(-1000f, samples[0]);
            File.Delete(file);
        }
    }
}
