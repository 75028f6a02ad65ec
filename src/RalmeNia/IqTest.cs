/*
 * Runs MSTest checks of a sensor access library against a live sensor. Each test connects with
 * salConnectSensor2 and sets up a tuner, stream or time-data request. Blocks then reach a
 * callback, or the test polls for them with salGetTimeData. The library calls the callbacks while
 * the test thread blocks on waitHandle with a timeout. They report back only through shared
 * members (callbackCount, maxMag, the timestamp and byte-count fields, userWorkspace) and by
 * setting waitHandle. IqTestInitialize runs before every test: it requires a zero sensor handle,
 * applies and verifies a default tuner, then closes its connection so each test opens its own. The
 * asserts compare returned workspace pointers, sample magnitudes, block counts, byte totals and
 * trigger timestamps with values derived from the request parameters.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using static EvsaTia.EvsaTiaLib;

namespace RalmeNia
{
    /// <summary>
    /// The shared members err, sensorHandle, smsHandle, measHandle, streamHandle, callbackCount,
    /// maxMag, dataArray, userWorkspace and waitHandle carry state between the test thread and the
    /// callbacks. The fields below add the state that only this class writes and reads.
    /// </summary>
    [TestClass]
    public class IqTest : BaseTest
    {
        /// <summary>
        /// Client name passed as the application argument of every salConnectSensor2 call in this
        /// class.
        /// </summary>
        const string applicationName = "IqTest.cs";

        /// <summary>
        /// Slope reported by the latest block seen in iqTimeDataCallback. The IF-magnitude trigger
        /// tests assert on it after the wait, and the either-slope test uses it to decide whether
        /// to subtract the falling-edge allowance.
        /// </summary>
        protected TriggerSlope triggerSlope;
        /// <summary>
        /// Held as a field by iqDataStream so the delegate handed to salIqOpenDataStream stays
        /// referenced, and so is not garbage collected, while the stream can still call it.
        /// </summary>
        private SAL_IQ_DATA_CALLBACK dataCallback;
        /// <summary>
        /// Tuner center frequency for the three IF-magnitude trigger tests. IqTestInitialize sets
        /// it to 500 MHz before each test.
        /// </summary>
        private double centerFreq;
        /// <summary>
        /// Trigger level passed as ifTrigParms.userTriggerLevel by the same trigger tests.
        /// IqTestInitialize sets it to -50 before each test.
        /// </summary>
        private float userTriggerLevel;
        /// <summary>
        /// Timestamp of the block whose sequence number is 0, recorded by iqTimeDataCallback. The
        /// trigger tests measure its distance from a whole second to check where the triggered
        /// capture began.
        /// </summary>
        TimeInfo firstTS = new TimeInfo();
        /// <summary>
        /// Timestamp of the first block of a long or audio measurement, or of the first polled
        /// block. It is paired with lastMeasTime to get the measured span.
        /// </summary>
        private TimeInfo firstMeasTime;
        /// <summary>
        /// Latest block timestamp whose seconds part is nonzero. iqTimeDataDemodLong uses it to aim
        /// a second, triggered request back into the past.
        /// </summary>
        private TimeInfo curMeasTime;
        /// <summary>
        /// Timestamp of the most recent block, except that a final block carrying an error does not
        /// update it. An aborted last block therefore does not stretch the span computed from
        /// firstMeasTime.
        /// </summary>
        private TimeInfo lastMeasTime;
        /// <summary>
        /// Bytes received since the last pause in iqTimeDataCallbackLong, reset to 0 each time a
        /// pause is taken. iqAudioCallback only adds to it and prints it as totalBytes.
        /// </summary>
        protected uint callbackBytes;
        /// <summary>
        /// Bytes over the whole measurement, from numSamples times the per-type sample size. The
        /// tests compare it with numSamples times their expected bytes per sample.
        /// </summary>
        protected uint callbackBytesTotal;
        /// <summary>
        /// Byte count at which iqTimeDataCallbackLong pauses, but only while callbackBytesPauseMsec
        /// is above 0.
        /// </summary>
        protected uint callbackBytesThreshold;
        /// <summary>
        /// Pause length in milliseconds. Every test here that sets it uses 0, which turns the pause
        /// branch off.
        /// </summary>
        protected uint callbackBytesPauseMsec;
        /// <summary>
        /// Receive buffer for 16-bit audio. iqAudioCallback copies numSamples elements into it, so
        /// one block may hold at most 65536 samples; the audio tests use blocks of 2048 and 4000.
        /// </summary>
        protected short[] shortDataArray = new short[65536];

        // Use ClassInitialize to run code before running the first test in the class
        [ClassInitialize]
        public static void IqClassInitialize(TestContext testContext)
        {
            // Runs once for the class, before the first per-test IqTestInitialize.
            BaseClassInitialize(testContext);
        }

        //// Use ClassCleanup to run code after all tests in a class have run
        [ClassCleanup]
        public static void IqClassCleanup()
        {
            // Runs once after every test in the class has finished.
            BaseClassCleanup();
        }

        // Use TestInitialize to run code before running each test 
        [TestInitialize]
        public void IqTestInitialize()
        {
            // Each test must begin with no sensor handle open. A nonzero value fails here, before
            // any connection is attempted.
            Assert.IsTrue((IntPtr.Zero == sensorHandle));
            // This connection exists only to apply and verify the default tuner state. It is
            // closed again at the end of this method.
            err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            TunerParms tuner = new TunerParms();

            // These values are reset before every test, so the trigger tests see 500 MHz and -50
            // no matter what ran earlier.
            centerFreq = 500e+06;
            userTriggerLevel = -50.0f;

            // Default center frequency to 56 MHz for all tests
            tuner.centerFrequency = 56e+06;
            // 280e+06 / 10 gives a 28 MHz tuner sample rate.
            tuner.sampleRate = 280e+06 / 10;
            tuner.attenuation = 0.0;
            tuner.mixerLevel = 0.0;
            tuner.antenna = AntennaType.Antenna_1;
            tuner.preamp = 0;
            err = salSetTuner(sensorHandle, ref tuner);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // A 2 s pause separates writing the tuner from reading it back.
            Thread.Sleep(2000);
            TunerParms tuner2;
            // Reading into a separate struct makes the comparison below check what the sensor
            // reports, not the values just written.
            err = salGetTuner(sensorHandle, out tuner2);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            Console.WriteLine(" desiredCF: " + tuner.centerFrequency.ToString("f1") + " actualCF: " + tuner2.centerFrequency.ToString("f1"));
            // Every field must match exactly, doubles included. A sensor that rounds the center
            // frequency or sample rate fails here, before any test body runs.
            Assert.AreEqual(tuner.centerFrequency, tuner2.centerFrequency);
            Assert.AreEqual(tuner.sampleRate, tuner2.sampleRate);
            Assert.AreEqual(tuner.attenuation, tuner2.attenuation);
            Assert.AreEqual(tuner.mixerLevel, tuner2.mixerLevel);
            Assert.AreEqual(tuner.antenna, tuner2.antenna);
            Assert.AreEqual(tuner.preamp, tuner2.preamp);

            // Closing and zeroing the handle lets each test's own salConnectSensor2, and the
            // zero-handle asserts in the trigger tests, start from the same state.
            if (sensorHandle != IntPtr.Zero)
            {
                err = salClose(sensorHandle);
                Assert.AreEqual(SalError.SAL_ERR_NONE, err);
                sensorHandle = IntPtr.Zero;
            }
        }
        // Use TestCleanup to run code after each test has run
        [TestCleanup]
        public void IqTestCleanup()
        {
            // Runs after every test, including those that never called waveAudioOpen. Only the two
            // demodulation tests open audio.
            EvsaTiaDemoLib.waveAudioClose();
        }

        /// <summary>
        /// Connects, disconnects, connects again and closes, requiring SAL_ERR_NONE at each step.
        /// This shows that a disconnected sensor can be reconnected with the same name.
        /// </summary>
        [TestMethod()]
        public void iqConnectSensor() {
            // Sets the address the library uses for the connections that follow. Only the returned
            // error code is checked.
            err = salSetSMSAddress(TestUtilities.smsHostname, 0, "");
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            // connect to sensor
            err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // disconnect
            err = salDisconnectSensor(sensorHandle);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            // The handle is cleared after disconnecting so the second connect starts from a zero
            // handle, as the first one did.
            sensorHandle = IntPtr.Zero;

            // Connect again
            err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // close
            if (sensorHandle != IntPtr.Zero)
            {
                // Close ends the second connection, and zeroing sensorHandle leaves it at zero
                // when the test finishes.
                err = salClose(sensorHandle);
                Assert.AreEqual(SalError.SAL_ERR_NONE, err);
                sensorHandle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Checks salValidSensorHandle around a connect/disconnect cycle and requires an exact
        /// server version from the connected sensor.
        /// </summary>
        [TestMethod()]
        public void iqConnectSensor2()
        {
            // validate
            err = salValidSensorHandle(sensorHandle);
            // The handle is still zero from IqTestInitialize and must be rejected. Any error code
            // other than SAL_ERR_NONE passes.
            Assert.AreNotEqual(SalError.SAL_ERR_NONE, err);

            // connect to sensor
            err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);


            // validate
            err = salValidSensorHandle(sensorHandle);
            // After a successful connect the same call must report the handle as valid.
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            UInt32 serverVersion = 0;
            err = salGetServerVersion(sensorHandle, out serverVersion);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            // The expected value puts 1 in the upper 16 bits and 2 in the lower 16 bits, which is
            // 65538. Any other reported value fails the test.
            Assert.AreEqual((UInt32)(1 << 16 | 2), serverVersion);

            // disconnect
            err = salDisconnectSensor(sensorHandle);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // validate
            sensorHandle = IntPtr.Zero;
            // The handle is zeroed before this call, so it checks the zero handle again rather
            // than the handle that was just disconnected.
            err = salValidSensorHandle(sensorHandle);
            Assert.AreNotEqual(SalError.SAL_ERR_NONE, err);

            // Connect again
            err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // close
            if (sensorHandle != IntPtr.Zero)
            {
                err = salClose(sensorHandle);
                Assert.AreEqual(SalError.SAL_ERR_NONE, err);
                sensorHandle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Stream callback. It counts the call, logs the header and copies the block's interleaved
        /// I/Q values into dataArray, raising maxMag to the largest magnitude seen. It then signals
        /// waitHandle on the last block or once more than 100 calls have arrived, and returns 0
        /// every time.
        /// </summary>
        private int iqDataStreamCallback(ref IqDataHeader dataHeader)
        {
            callbackCount++;
            // Only the nanosecond part becomes a fraction of a second; whole seconds are printed
            // separately. For example, 250000000 ns prints as 0.250000000.
            double timestamp = dataHeader.timestampNsec / 1e+09;
            Console.WriteLine("iqDataStreamCallback() callbackCount: " + callbackCount + " seq: " + dataHeader.sequenceNumber + " samples: " + dataHeader.numSamples  + " dataType: " + dataHeader.dataType +
                " time: " + dataHeader.timestampSec + " " + timestamp.ToString("f9") + " lost: " + dataHeader.IsSampleLoss + " last: " + dataHeader.IsLastBlock
                + " state: " + dataHeader.stateEventIndicator);

            if (dataHeader.numSamples > 0)
            {
                Marshal.Copy(dataHeader.pSamples, dataArray, 0, (int)dataHeader.numSamples * 2);
                for (int i = 0; i < dataHeader.numSamples; i++)
                {
                    // scaleToVolts turns raw values into volts, and the magnitude is sqrt(I² +
                    // Q²). For example, I = 0.3 V and Q = 0.4 V give 0.5 V.
                    float iVolts = (float)(dataHeader.scaleToVolts * dataArray[i * 2]);
                    float qVolts = (float)(dataHeader.scaleToVolts * dataArray[i * 2 + 1]);
                    float mag = (float)Math.Sqrt(iVolts * iVolts + qVolts * qVolts);
                    // This method never resets maxMag, so it holds the peak over every block since
                    // a test last cleared it.
                    maxMag = Math.Max(maxMag, mag);
                }
            }

            // The 100-call cap releases the waiting test even if no last block is ever reported.
            // The workspace pointer from the block that triggers the release is the one stored for
            // the assert.
            if (dataHeader.IsLastBlock || callbackCount > 100)
            {
                userWorkspace = dataHeader.userWorkspace;
                // Wakes the test thread blocked in WaitOne. If nothing sets it, the test continues
                // after its timeout and the asserts decide the result.
                waitHandle.Set();
            }
            return 0;
        }

        /// <summary>
        /// Opens a TCP IQ stream on the test-signal input. It checks that callbacks arrive, that
        /// they return the workspace pointer given at open, and that the samples have nonzero
        /// magnitude.
        /// </summary>
        [TestMethod()]
        public void iqDataStream()
        {
            // connect to sensor
            err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // A recognisable nonzero pointer is handed to the library and compared when it comes
            // back in a header. When pointers are 8 bytes the wider value is used, so the upper 32
            // bits are nonzero as well.
            IntPtr userWorkspaceIn = (IntPtr)0x12345678;
            if (IntPtr.Size == 8)
            {
                userWorkspaceIn = (IntPtr)0x123456789ABCDEF;
            }

            // create callback
            dataCallback = new SAL_IQ_DATA_CALLBACK(iqDataStreamCallback);
            // The delegate and workspace are registered when the stream opens. Acquisition
            // parameters are applied by a separate call before start.
            err = salIqOpenDataStream(out streamHandle, sensorHandle, DataProtocol.TCP,
                      dataCallback, userWorkspaceIn);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // set up parameters
            IqParameters param = new IqParameters();
            // 8092 samples at 200 kHz is about 40 ms of data per request.
            param.numSamples = 8092;
            param.sampleRate = 200e+03;
            param.centerFrequency = 56e+06;
            param.attenuation = 0;
            param.preamp = 0;
            // The test-signal input is selected, and the maxMag > 0 check below depends on that
            // input producing a nonzero level.
            param.antenna = AntennaType.TestSignal;
            param.iqMode = IqMode.Stream;
            param.dataType = DataType.COMPLEX_FLOAT32;
            param.maxBufferSeconds = 30.0;
            param.maxBufferAction = MaxBufferAction.StopAcquistion;

            err = salIqSetParameters(streamHandle, ref param);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // Start
            IqArg arg = new IqArg();
            // Start argument with id 123. Nothing later reads it back.
            arg.id = 123;
            err = salIqStart(streamHandle, ref arg);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // wait for data
            int waitSec = 5;
            Console.WriteLine("Waiting: " + waitSec);
            TimeSpan waitTimeout = new TimeSpan(0, 0, waitSec);
            // The return value of WaitOne is ignored. On timeout the test goes on, and the
            // callbackCount, workspace and magnitude asserts decide the result.
            waitHandle.WaitOne(waitTimeout);

            // validate
            Assert.AreNotEqual(0u, callbackCount);
            // Requires that the pointer passed to salIqOpenDataStream came back unchanged in the
            // header of the block that set waitHandle.
            Assert.AreEqual(userWorkspaceIn, userWorkspace);
            Assert.IsTrue(maxMag > 0);
            Console.WriteLine("Max mag: " + maxMag); 

            // close
            err = salIqCloseDataStream(streamHandle);
            // The stream handle is closed and zeroed; the sensor connection opened by this test is
            // left as it is.
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            streamHandle = IntPtr.Zero;
        }

        /// <summary>
        /// Callback for the short and triggered time-data requests. It looks up the sensor name for
        /// logging, records the reported slope, and stores the timestamp of the sequence-0 block in
        /// firstTS. It also accumulates maxMag from interleaved I/Q pairs, then signals waitHandle
        /// on the last block or after more than 100 calls.
        /// </summary>
        private int iqTimeDataCallback(ref TimeData dataHeader, IntPtr data)
        {
            callbackCount++;
            string sensorName;
            // The name is fetched on every call from the handle carried in the header. It is used
            // only in the log line, and its error code is not checked.
            salGetSensorAttribute2(dataHeader.sensorHandle, SensorAttribute.SENSOR_NAME, out sensorName, 1);
            double timestamp = dataHeader.timestampNSeconds / 1e+09;
            // Overwritten on every block, so after the wait it holds the slope of the latest block
            // received.
            triggerSlope = dataHeader.triggerSlope;
            Console.WriteLine("iqTimeDataCallback() callbackCount: " + callbackCount + " " + sensorName + "  seq: " + dataHeader.sequenceNumber + " samples: " + dataHeader.numSamples + " dataType: " + dataHeader.dataType +
                " time: " + dataHeader.timestampSeconds + " " + timestamp.ToString("f9") + " state: " + dataHeader.stateEventIndicator + " last: " + dataHeader.IsLastBlock
                + " error: " + dataHeader.error);

            // Only the block with sequence number 0 sets firstTS. If no such block arrives,
            // firstTS keeps its initial value and the trigger offset checks work on that.
            if (dataHeader.sequenceNumber == 0)
            {
                firstTS.set(dataHeader.timestampSeconds, dataHeader.timestampNSeconds, 1);
            }

            if (dataHeader.numSamples > 0)
            {
                // Same interleaved copy as the stream callback, but the samples come from the
                // separate data pointer rather than from a header field.
                Marshal.Copy(data, dataArray, 0, (int)dataHeader.numSamples * 2);
                for (int i = 0; i < dataHeader.numSamples; i++)
                {
                    float iVolts = (float)(dataHeader.scaleToVolts * dataArray[i * 2]);
                    float qVolts = (float)(dataHeader.scaleToVolts * dataArray[i * 2 + 1]);
                    float mag = (float)Math.Sqrt(iVolts * iVolts + qVolts * qVolts);
                    maxMag = Math.Max(maxMag, mag);
                }
            }

            // Same release rule as the stream callback: the last block, or more than 100 calls.
            if (dataHeader.IsLastBlock || callbackCount > 100)
            {
                userWorkspace = dataHeader.userWorkspace;
                waitHandle.Set();
            }
            return 0;
        }

        /// <summary>
        /// Callback for long captures. It keeps byte totals from the sample count and data type,
        /// can pause to slow delivery, and tracks the first, current and last block timestamps. It
        /// logs only some blocks and signals waitHandle only on the last block. With no call cap,
        /// the waiting test relies on that block or on its own timeout.
        /// </summary>
        private int iqTimeDataCallbackLong(ref TimeData dataHeader, IntPtr data)
        {
            callbackCount++;

            uint bytesPerSample = 0;
            // Bytes per sample by type: Complex32 and COMPLEX_FLOAT32 count 8, Complex16 counts 4,
            // and any other type counts 1. For example, a 16384-sample Complex16 block adds 65536
            // bytes.
            switch (dataHeader.dataType)
            {
                case DataType.Complex32:
                case DataType.COMPLEX_FLOAT32:
                    bytesPerSample = 8;
                    break;
                case DataType.Complex16:
                    bytesPerSample = 4;
                    break;
                default:
                    bytesPerSample = 1;
                    break;
            }
            
            uint thisBytes = dataHeader.numSamples * bytesPerSample;
            callbackBytes += thisBytes;
            // The long tests request Complex16 and compare callbackBytesTotal with numSamples * 4.
            callbackBytesTotal += thisBytes;

            bool sleepFlag = false;
            // With a 2000000-byte threshold and 65536-byte blocks, a pause would fall on the 31st
            // block (31 × 65536 = 2031616), but only if callbackBytesPauseMsec is above 0. The
            // sleep blocks whichever thread invoked the callback, and callbackBytes restarts from
            // 0.
            if (callbackBytes >= callbackBytesThreshold && callbackBytesPauseMsec > 0)
            {
                Thread.Sleep((int)callbackBytesPauseMsec);
                sleepFlag = true;
                callbackBytes = 0;
            }

            // Blocks whose seconds field is 0 leave curMeasTime alone, so it keeps the last block
            // that had nonzero seconds.
            if (dataHeader.timestampSeconds != 0)
            {
                curMeasTime.set(dataHeader.timestampSeconds, dataHeader.timestampNSeconds, 0);
            }
            // firstMeasTime is taken from the very first call, even if its seconds field is 0.
            if (callbackCount == 1)
            {
                firstMeasTime.set(dataHeader.timestampSeconds, dataHeader.timestampNSeconds, 0);
            }
            // A final block counts as the end time only when it carries no error. Every other
            // block moves lastMeasTime forward.
            if (dataHeader.IsLastBlock)
            {
                if (dataHeader.error == SalError.SAL_ERR_NONE)
                {
                    lastMeasTime.set(dataHeader.timestampSeconds, dataHeader.timestampNSeconds, 0);
                }
            }
            else
            {
                lastMeasTime.set(dataHeader.timestampSeconds, dataHeader.timestampNSeconds, 0);
            }

            // Logs the first block, every 1000th block, the last block and any block with an
            // error. A 7802-block run prints about nine lines instead of thousands.
            if (callbackCount == 1 || (callbackCount % 1000) == 0 || dataHeader.IsLastBlock || dataHeader.error != SalError.SAL_ERR_NONE)
            {
                double timestamp = dataHeader.timestampNSeconds / 1e+09;
                Console.WriteLine("iqTimeDataCallbackLong() callbackCount: " + callbackCount + " seq: " + dataHeader.sequenceNumber 
                    + " samples: " + dataHeader.numSamples + " dataType: " + dataHeader.dataType +
                    " cf: " + dataHeader.centerFrequency + " bw: " + dataHeader.sampleRate + " time: " + dataHeader.timestampSeconds + " " + timestamp.ToString("f9") + " state: " + dataHeader.stateEventIndicator + " last: " + dataHeader.IsLastBlock
                    + " error: " + dataHeader.error + " sleepFlag: " + sleepFlag);
            }


            // The workspace pointer is stored before Set, so the woken test thread reads the value
            // from this final block.
            if (dataHeader.IsLastBlock)
            {
                userWorkspace = dataHeader.userWorkspace;
                waitHandle.Set();
                Console.WriteLine("iqTimeDataCallbackLong() done! callbackCount: " + callbackCount);
            }
            return 0;
        }

        /// <summary>
        /// Callback for FM-demodulated requests. It counts bytes like iqTimeDataCallbackLong (with
        /// 2 bytes for REAL_INT16) and tracks the same timestamps. It plays REAL_INT16 blocks
        /// through waveAudioWrite, logs only some blocks, and signals waitHandle only on the last
        /// block.
        /// </summary>
        int iqAudioCallback(ref TimeData dataHeader, IntPtr data)
        {
            callbackCount++;

            uint bytesPerSample = 0;
            // REAL_INT16 counts 2 bytes, so the demodulation test's 80000 audio samples add up to
            // 160000 bytes.
            switch (dataHeader.dataType)
            {
                case DataType.Complex32:
                case DataType.COMPLEX_FLOAT32:
                    bytesPerSample = 8;
                    break;
                case DataType.Complex16:
                    bytesPerSample = 4;
                    break;
                case DataType.REAL_INT16:
                    bytesPerSample = 2;
                    break;
                default:
                    bytesPerSample = 1;
                    break;
            }

            uint thisBytes = dataHeader.numSamples * bytesPerSample;
            callbackBytes += thisBytes;
            callbackBytesTotal += thisBytes;


            // Timestamp tracking is the same as in iqTimeDataCallbackLong. iqTimeDataDemodLong
            // depends on curMeasTime from here to aim its second request.
            if (dataHeader.timestampSeconds != 0)
            {
                curMeasTime.set(dataHeader.timestampSeconds, dataHeader.timestampNSeconds, 0);
            }
            if (callbackCount == 1)
            {
                firstMeasTime.set(dataHeader.timestampSeconds, dataHeader.timestampNSeconds, 0);
            }
            if (dataHeader.IsLastBlock)
            {
                if (dataHeader.error == SalError.SAL_ERR_NONE)
                {
                    lastMeasTime.set(dataHeader.timestampSeconds, dataHeader.timestampNSeconds, 0);
                }
            }
            else
            {
                lastMeasTime.set(dataHeader.timestampSeconds, dataHeader.timestampNSeconds, 0);
            }


            // Only 16-bit real samples are played. numSamples shorts are copied, one per sample,
            // so a block must not exceed shortDataArray's 65536 entries.
            if (dataHeader.dataType == DataType.REAL_INT16 && dataHeader.numSamples > 0)
            {
                Marshal.Copy(data, shortDataArray, 0, (int)dataHeader.numSamples);
                // This local err hides the shared member of the same name. An audio write failure
                // is therefore only logged and never reaches the test's assertions.
                int err = EvsaTiaDemoLib.waveAudioWrite((int)dataHeader.numSamples, shortDataArray);
                if (err != 0)
                {
                    Console.WriteLine("audio write err: " + err + " seq: " + dataHeader.sequenceNumber);
                }

            }


            if (callbackCount == 1 || (callbackCount % 1000) == 0 || dataHeader.IsLastBlock || dataHeader.error != SalError.SAL_ERR_NONE)
            {
                // The timestamp is printed through a TimeInfo, not as the raw seconds and fraction
                // the other callbacks print.
                TimeInfo measTime = new TimeInfo();
                measTime.set(dataHeader.timestampSeconds, dataHeader.timestampNSeconds, 0);
                Console.WriteLine("iqTimeDataCallbackLong() callbackCount: " + callbackCount + " seq: " + dataHeader.sequenceNumber
                    + " samples: " + dataHeader.numSamples + " dataType: " + dataHeader.dataType +
                    " totalBytes: " + callbackBytes
                    + " cf: " + dataHeader.centerFrequency + " bw: " + dataHeader.sampleRate + " time: " + measTime.ToString() + " state: " + dataHeader.stateEventIndicator
                    + " error: " + dataHeader.error);
            }

            // As in the long callback, only the last block releases the waiting test, after
            // storing the workspace pointer it carries.
            if (dataHeader.IsLastBlock)
            {
                userWorkspace = dataHeader.userWorkspace;
                waitHandle.Set();
                Console.WriteLine("iqAudioCallback() done! callbackCount: " + callbackCount);
            }

            return 0;
        }

        /// <summary>
        /// Requests the same 8192-sample Complex32 capture twice with one callback. Each time it
        /// checks that blocks arrive, that the workspace pointer returns and that the magnitude is
        /// nonzero.
        /// </summary>
        [TestMethod()]
        public void iqTimeData()
        {
            // connect to sensor
            err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // get capabilities & tuner & configure 
            SensorCapabilities cap;
            err = salGetSensorCapabilities(sensorHandle, out cap);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            TunerParms tuner;
            err = salGetTuner(sensorHandle, out tuner);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // compute lookback 
            double lookback = (cap.rfFifoBytes * 1024UL / tuner.sampleRate) / 4.0;
            // lookback above is rfFifoBytes * 1024 divided by the tuner sample rate and then by 4,
            // and it is only printed. For example, 512 and 28 MHz give 524288 / 28e6 / 4 ≈ 0.0047.
            Console.WriteLine("Lookback: " + lookback.ToString("f2") + " tuner: " + tuner.sampleRate.ToString("f0")+ " cap: " + cap.rfFifoBytes);


            // create callback
            SAL_TIME_DATA_CALLBACK dataCallback = new SAL_TIME_DATA_CALLBACK(iqTimeDataCallback);

            // setup parameters
            TimeDataParms2 param = new TimeDataParms2();
            // The same recognisable pointer as in the stream test, this time carried in the
            // request parameters.
            IntPtr userWorkspaceIn = (IntPtr)0x12345678;
            if (IntPtr.Size == 8)
            {
                userWorkspaceIn = (IntPtr)0x123456789ABCDEF;
            }
            param.userWorkspace = userWorkspaceIn;
            param.centerFrequency = 56e+06;
            param.sampleRate = 200e+03;
            param.triggerTimeSecs = 0;
            param.triggerTimeNSecs = 0;
            // 8192 samples delivered 4096 at a time make two blocks. The second should carry the
            // last-block flag that sets waitHandle.
            param.numTransferSamples = 4096;
            param.numSamples = 8192;
            param.dataType = DataType.Complex32;
            param.demodulation = Demodulation.None;
            param.audioParms = new AudioParms();
            param.reserved = 0;


            // The callback delegate is a local, and the same delegate and parameters are reused
            // for the second request below.
            err = salRequestTimeData2(out measHandle, sensorHandle, ref param, dataCallback);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // wait for data
            int waitSec = 5;
            Console.WriteLine("Waiting: " + waitSec);
            TimeSpan waitTimeout = new TimeSpan(0, 0, waitSec);
            waitHandle.WaitOne(waitTimeout);

            // validate
            Assert.AreNotEqual(0u, callbackCount);
            Assert.AreEqual(userWorkspaceIn, userWorkspace);
            Console.WriteLine("Max mag: " + maxMag); 
            Assert.IsTrue(maxMag > 0);

            // second
            callbackCount = 0;
            // Both counters are cleared so the second set of asserts reflects only blocks from the
            // second request.
            maxMag = 0;
            // The second request uses the same parameters and callback as the first.
            err = salRequestTimeData2(out measHandle, sensorHandle, ref param, dataCallback);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // wait for data
            waitSec = 5;
            Console.WriteLine("Waiting: " + waitSec);
            waitTimeout = new TimeSpan(0, 0, waitSec);
            // The same 5 s bound applies; again the asserts, not WaitOne's result, decide the
            // outcome.
            waitHandle.WaitOne(waitTimeout);

            // validate
            Assert.AreNotEqual(0u, callbackCount);
            Assert.AreEqual(userWorkspaceIn, userWorkspace);
            Console.WriteLine("Max mag: " + maxMag); 
            Assert.IsTrue(maxMag > 0);

            // close
            err = salClose(measHandle);
            // measHandle holds the handle returned by the second request when it is closed here.
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            measHandle = IntPtr.Zero;
        }

        /// <summary>
        /// Does the same double request as iqTimeData through salRequestTimeData3 with flow-control
        /// settings. It then closes the sensor handle before the measurement handle and expects the
        /// later close to report SAL_ERR_INVALID_HANDLE.
        /// </summary>
        [TestMethod()]
        public void iqTimeDataBadCloseOrder()
        {
            // connect to sensor
            err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // get capabilities & tuner & configure 
            SensorCapabilities cap;
            err = salGetSensorCapabilities(sensorHandle, out cap);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            TunerParms tuner;
            err = salGetTuner(sensorHandle, out tuner);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // compute lookback 
            double lookback = (cap.rfFifoBytes * 1024UL / tuner.sampleRate) / 4.0;
            Console.WriteLine("Lookback: " + lookback.ToString("f2") + " tuner: " + tuner.sampleRate.ToString("f0") + " cap: " + cap.rfFifoBytes);


            // create callback
            SAL_TIME_DATA_CALLBACK dataCallback = new SAL_TIME_DATA_CALLBACK(iqTimeDataCallback);

            // setup parameters
            TimeDataParms3 param = new TimeDataParms3();
            IntPtr userWorkspaceIn = (IntPtr)0x12345678;
            if (IntPtr.Size == 8)
            {
                userWorkspaceIn = (IntPtr)0x123456789ABCDEF;
            }
            param.userWorkspace = userWorkspaceIn;
            param.centerFrequency = 56e+06;
            param.sampleRate = 200e+03;
            param.triggerTimeSecs = 0;
            param.triggerTimeNSecs = 0;
            param.numTransferSamples = 4096;
            param.numSamples = 8192;
            param.dataType = DataType.Complex32;
            param.demodulation = Demodulation.None;
            param.audioParms = new AudioParms();
            param.reserved = 0;
            // The two flowControl fields are what TimeDataParms3 adds to this setup compared with
            // the TimeDataParms2 requests elsewhere.
            param.flowControl.pacingPolicy = 1;
            param.flowControl.maxBacklogMessages = 50;

            // Same callback as iqTimeData, so each request ends on its last block or after more
            // than 100 calls.
            err = salRequestTimeData3(out measHandle, sensorHandle, ref param, dataCallback);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // wait for data
            int waitSec = 5;
            Console.WriteLine("Waiting: " + waitSec);
            TimeSpan waitTimeout = new TimeSpan(0, 0, waitSec);
            waitHandle.WaitOne(waitTimeout);

            // validate
            Assert.AreNotEqual(0u, callbackCount);
            Assert.AreEqual(userWorkspaceIn, userWorkspace);
            Console.WriteLine("Max mag: " + maxMag);
            Assert.IsTrue(maxMag > 0);

            // second
            callbackCount = 0;
            maxMag = 0;
            err = salRequestTimeData3(out measHandle, sensorHandle, ref param, dataCallback);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // wait for data
            waitSec = 5;
            Console.WriteLine("Waiting: " + waitSec);
            waitTimeout = new TimeSpan(0, 0, waitSec);
            waitHandle.WaitOne(waitTimeout);

            // validate
            Assert.AreNotEqual(0u, callbackCount);
            Assert.AreEqual(userWorkspaceIn, userWorkspace);
            Console.WriteLine("Max mag: " + maxMag);
            Assert.IsTrue(maxMag > 0);

            // close
            err = salClose(sensorHandle);
            // The sensor is closed first, while a measurement handle obtained from it is still
            // open.
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            sensorHandle = IntPtr.Zero;

            // Closing the sensor must have invalidated the measurement handle opened on it, so
            // this close must fail with SAL_ERR_INVALID_HANDLE rather than succeed.
            err = salClose(measHandle);
            Assert.AreEqual(SalError.SAL_ERR_INVALID_HANDLE, err);
            measHandle = IntPtr.Zero;
        }

        /// <summary>
        /// Requests 127826000 Complex16 samples at 20 MHz (about 6.4 s of capture) through
        /// iqTimeDataCallbackLong. It checks that every block and byte arrives and prints the
        /// measured and elapsed transfer rates.
        /// </summary>
        [TestMethod()]
        public void iqTimeDataLong()
        {
            // connect to sensor
            err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // The tuner is set to a 280e+06 sample rate, wider than the 20e+06 the request asks
            // for.
            double centerFrequency = 156e+06;
            TunerParms tuner = new TunerParms();
            tuner.centerFrequency = centerFrequency;
            tuner.sampleRate = 280e+06;
            tuner.attenuation = 0.0;
            tuner.mixerLevel = 0.0;
            tuner.antenna = AntennaType.Antenna_1;
            tuner.preamp = 0;
            err = salSetTuner(sensorHandle, ref tuner);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);


            // create callback
            SAL_TIME_DATA_CALLBACK dataCallback = new SAL_TIME_DATA_CALLBACK(iqTimeDataCallbackLong);

            // setup parameters
            TimeDataParms2 param = new TimeDataParms2();
            IntPtr userWorkspaceIn = (IntPtr)0x12345678;
            if (IntPtr.Size == 8)
            {
                userWorkspaceIn = (IntPtr)0x123456789ABCDEF;
            }
            param.userWorkspace = userWorkspaceIn;
            param.centerFrequency = centerFrequency; 
            param.sampleRate = 20e+06;
            param.triggerTimeSecs = 0;
            param.triggerTimeNSecs = 0;
            // 16384 samples per block gives ceil(127826000 / 16384) = 7802 blocks, the last
            // holding 14416 samples.
            param.numTransferSamples = 16 * 1024;
            param.numSamples = 127826000;
            param.dataType = DataType.Complex16;
            param.demodulation = Demodulation.None;
            param.audioParms = new AudioParms();
            param.reserved = 0;


            // The byte counters start from zero for this measurement, and a zero pause length
            // turns the pause off.
            callbackBytes = 0;
            callbackBytesTotal = 0;
            callbackBytesThreshold = 2000000;
            callbackBytesPauseMsec = 0;

            // setup rate test
            TimeInfo startTime;
            Console.WriteLine("IqCut CF: " + param.centerFrequency + " SR: " + param.sampleRate + " numSamples: " + param.numSamples);
            // Sensor time before the request starts the elapsed-time measurement that is compared
            // with endTime later.
            err = salGetSensorTime(sensorHandle, out startTime);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // request
            err = salRequestTimeData2(out measHandle, sensorHandle, ref param, dataCallback);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // wait for data
            TimeDuration expectedTime = new TimeDuration(param.numSamples * 4 / 10.5e+06);
            // expectedTime divides the byte count by 10.5e+06: 127826000 * 4 / 10.5e6 ≈ 48.7 s.
            // minMeasTime is the capture length, 127826000 / 20e6 ≈ 6.39 s. expectedTime is raised
            // to minMeasTime only when it is smaller.
            TimeDuration minMeasTime = new TimeDuration(param.numSamples / param.sampleRate);
            if (expectedTime.ToDouble() < minMeasTime.ToDouble())
            {
                expectedTime = minMeasTime;
            }
            // The wait is expectedTime plus 10 s, truncated: (int)58.7 = 58 s here.
            int waitSec = (int)(expectedTime.ToDouble() + 10);
            Console.WriteLine("Waiting: " + waitSec);
            TimeSpan waitTimeout = new TimeSpan(0, 0, waitSec);
            waitHandle.WaitOne(waitTimeout);

            // validate
            Assert.AreNotEqual(0u, callbackCount);
            // The workspace pointer is stored only by the last block, so this also shows that the
            // last block arrived within the wait.
            Assert.AreEqual(userWorkspaceIn, userWorkspace);


            TimeInfo endTime;
            err = salGetSensorTime(sensorHandle, out endTime);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // Span from the first block to the last accepted block. measTimeErr and the MBytes/sec
            // figures are printed only and never asserted.
            TimeDuration actualmeasTime = lastMeasTime.subtract(firstMeasTime);
            double measTimeErr = actualmeasTime.ToDouble() - minMeasTime.ToDouble();
            double measTimeRateMBytes = param.numSamples * 4 / actualmeasTime.ToDouble() / 1e+06;
            Console.WriteLine("Meas time actual: " + actualmeasTime.ToString() + " expected: " + minMeasTime.ToString() + " err: " + measTimeErr
                             + " measRate: " + measTimeRateMBytes + " MBytes/sec");
            // Elapsed sensor time across request, wait and validation, set against expectedTime.
            TimeDuration actualETime = endTime.subtract(startTime);
            measTimeErr = actualETime.ToDouble() - expectedTime.ToDouble();
            double measRateMBytes = param.numSamples * 4 / actualETime.ToDouble() / 1e+06;
            Console.WriteLine("Elapsed time actual: " + actualETime.ToString() + " expected: " + expectedTime.ToString() + " err: " + measTimeErr
                             + " TX rate: " + measRateMBytes + " MBytes/sec");

            // close
            err = salClose(measHandle);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            measHandle = IntPtr.Zero;

            // The expected block count is numSamples / numTransferSamples rounded up, which is
            // 7802 here.
            double exCallbackPts = Math.Ceiling(((double)(param.numSamples)) / param.numTransferSamples);
            uint expectedCallbacks = (uint)exCallbackPts;
            Console.WriteLine("Expected callbacks: " + expectedCallbacks + " actual: " + callbackCount);
            if (expectedCallbacks != callbackCount)
            {
                // Printed only when the count is off. callbackCount is nonzero at this point
                // because of the earlier assert, so callbackCount - 1 does not wrap.
                double overflowTime = ((callbackCount - 1) * param.numTransferSamples * 4) / param.sampleRate;
                Console.WriteLine("overflowTime: " + overflowTime);
            }
            // Any lost or extra block fails here.
            Assert.AreEqual(expectedCallbacks, callbackCount);

            // 127826000 * 4 = 511304000 fits in a uint. The total must match it exactly, so a
            // short block fails even when the block count is right.
            uint expectedTotalBytes = (uint)(param.numSamples * 4);
            Assert.AreEqual(expectedTotalBytes, callbackBytesTotal);
        }

        /// <summary>
        /// Runs the same 7802-block capture as iqTimeDataLong with a null callback. The test pulls
        /// blocks itself with salGetTimeData, counting them in callbackCount and summing their
        /// bytes, then applies the same count and byte checks.
        /// </summary>
        [TestMethod()]
        public void iqTimeDataLongPoll()
        {
            // connect to sensor
            err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            double centerFrequency = 156e+06;
            TunerParms tuner = new TunerParms();
            tuner.centerFrequency = centerFrequency;
            tuner.sampleRate = 280e+06;
            tuner.attenuation = 0.0;
            tuner.mixerLevel = 0.0;
            tuner.antenna = AntennaType.Antenna_1;
            tuner.preamp = 0;
            err = salSetTuner(sensorHandle, ref tuner);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);


            // create callback
            SAL_TIME_DATA_CALLBACK dataCallback = null;

            // setup parameters
            TimeDataParms2 param = new TimeDataParms2();
            IntPtr userWorkspaceIn = (IntPtr)0x12345678;
            if (IntPtr.Size == 8)
            {
                userWorkspaceIn = (IntPtr)0x123456789ABCDEF;
            }
            param.userWorkspace = userWorkspaceIn;
            param.centerFrequency = centerFrequency; 
            param.sampleRate = 20e+06;
            param.triggerTimeSecs = 0;
            param.triggerTimeNSecs = 0;
            param.numTransferSamples = 16 * 1024;
            param.numSamples = 127826000;
            param.dataType = DataType.Complex16;
            param.demodulation = Demodulation.None;
            param.audioParms = new AudioParms();
            param.reserved = 0;


            callbackBytes = 0;
            callbackBytesTotal = 0;
            callbackBytesThreshold = 2000000;
            callbackBytesPauseMsec = 0;

            // setup rate test
            TimeInfo startTime;
            Console.WriteLine("IqCut CF: " + param.centerFrequency + " SR: " + param.sampleRate + " numSamples: " + param.numSamples);
            err = salGetSensorTime(sensorHandle, out startTime);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // request
            err = salRequestTimeData2(out measHandle, sensorHandle, ref param, dataCallback);
            // With no delegate, data stays queued for salGetTimeData instead of being pushed to a
            // callback.
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // wait for data
            TimeDuration expectedTime = new TimeDuration(param.numSamples * 4 / 10.5e+06);
            TimeDuration minMeasTime = new TimeDuration(param.numSamples / param.sampleRate);
            if (expectedTime.ToDouble() < minMeasTime.ToDouble())
            {
                expectedTime = minMeasTime;
            }


            // callbackCount is reused as the count of polled blocks.
            callbackCount = 0;
            // The loop targets the expected block count, 7802, and maxTries bounds how many empty
            // polls in a row are tolerated.
            int eTransferPts = (int)Math.Ceiling(((double)(param.numSamples)) / param.numTransferSamples);
            int maxTries = 250;
            int numTries = 0;
            while (callbackCount < eTransferPts && numTries < maxTries)
            {
                TimeData timeData;
                // dataArray.Length * 4 is passed as the size of the receive buffer in bytes.
                err = salGetTimeData(measHandle, out timeData, dataArray, (uint)(dataArray.Length * 4));
                if (err == SalError.SAL_ERR_NONE)
                {
                    callbackCount++;
                    // Bytes come from the header's BytesPerSample, not from a local switch on the
                    // data type.
                    callbackBytesTotal += (timeData.numSamples * timeData.BytesPerSample);
                    // A received block resets the empty-poll count, so the loop gives up only
                    // after 250 empty polls in a row, roughly 2.5 s of 10 ms sleeps.
                    numTries = 0;
                    if (callbackCount == 1)
                    {
                        firstMeasTime.set(timeData.timestampSeconds, timeData.timestampNSeconds, 0);
                    }
                    // Unlike the callback version, every block updates lastMeasTime, including a
                    // last block that carries an error.
                    lastMeasTime.set(timeData.timestampSeconds, timeData.timestampNSeconds, 0);
                    if (callbackCount == 1 || (callbackCount % 1000) == 0 || timeData.IsLastBlock || timeData.error != SalError.SAL_ERR_NONE)
                    {
                        double timestamp = timeData.timestampNSeconds / 1e+09;
                        Console.WriteLine("iqTimeDataCallbackLong() callbackCount: " + callbackCount + " seq: " + timeData.sequenceNumber
                            + " samples: " + timeData.numSamples + " dataType: " + timeData.dataType +
                            " cf: " + timeData.centerFrequency + " bw: " + timeData.sampleRate + " time: " + timeData.timestampSeconds + " " + timestamp.ToString("f9") + " state: " + timeData.stateEventIndicator + " last: " + timeData.IsLastBlock
                            + " error: " + timeData.error);
                    }

                    if (timeData.IsLastBlock)
                    {
                        userWorkspaceIn = timeData.userWorkspace;
                        Console.WriteLine("iqTimeDataCallbackLong() done! callbackCount: " + callbackCount);
                    }

                }
                else if (err == SalError.SAL_ERR_NO_DATA_AVAILABLE)
                {
                    // No block is ready yet: sleep 10 ms and count the empty poll.
                    Thread.Sleep(10);
                    numTries++;
                }
                else
                {
                    // Any other status is printed together with the running totals and the last
                    // header's error and state.
                    Console.WriteLine("Error in salGetTimeData: " + err + " callbackCount: " + callbackCount + " callbackBytesTotal: " + callbackBytesTotal +
                        " dataHeader.error: " + timeData.error + " state: " + timeData.stateEventIndicator);

                    // Five more polls are made only to print their results. The assert then checks
                    // the last of them, so the test fails unless the fifth retry succeeds.
                    for (int i = 0; i < 5; i++)
                    {
                        err = salGetTimeData(measHandle, out timeData, dataArray, (uint)(dataArray.Length * 4));
                        Console.WriteLine("Debug i: " + i + " err: " + err + " dataHeader.error: " + timeData.error + " state: " + timeData.stateEventIndicator);
                    }
                    Assert.AreEqual(SalError.SAL_ERR_NONE, err);
                }
            }

            // validate
            Assert.AreNotEqual(0u, callbackCount);

            TimeInfo endTime;
            err = salGetSensorTime(sensorHandle, out endTime);
            // endTime is read after polling ends, so the elapsed span covers the whole pull loop.
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            TimeDuration actualmeasTime = lastMeasTime.subtract(firstMeasTime);
            double measTimeErr = actualmeasTime.ToDouble() - minMeasTime.ToDouble();
            double measTimeRateMBytes = param.numSamples * 4 / actualmeasTime.ToDouble() / 1e+06;
            Console.WriteLine("Meas time actual: " + actualmeasTime.ToString() + " expected: " + minMeasTime.ToString() + " err: " + measTimeErr
                             + " measRate: " + measTimeRateMBytes + " MBytes/sec");
            TimeDuration actualETime = endTime.subtract(startTime);
            measTimeErr = actualETime.ToDouble() - expectedTime.ToDouble();
            double measRateMBytes = param.numSamples * 4 / actualETime.ToDouble() / 1e+06;
            Console.WriteLine("Elapsed time actual: " + actualETime.ToString() + " expected: " + expectedTime.ToString() + " err: " + measTimeErr
                             + " TX rate: " + measRateMBytes + " MBytes/sec");

            // close
            err = salClose(measHandle);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            measHandle = IntPtr.Zero;

            double exCallbackPts = Math.Ceiling(((double)(param.numSamples)) / param.numTransferSamples);
            uint expectedCallbacks = (uint)exCallbackPts;
            Console.WriteLine("Expected callbacks: " + expectedCallbacks + " actual: " + callbackCount);
            if (expectedCallbacks != callbackCount)
            {
                double overflowTime = ((callbackCount - 1) * param.numTransferSamples * 4) / param.sampleRate;
                Console.WriteLine("overflowTime: " + overflowTime);
            }
            // The same 7802-block and 511304000-byte checks as the callback version.
            Assert.AreEqual(expectedCallbacks, callbackCount);

            uint eTotalBytes = (uint)(param.numSamples * 4);
            Assert.AreEqual(eTotalBytes, callbackBytesTotal);
        }


        /// <summary>
        /// Long capture at 3.5 MHz through iqTimeDataCallbackLong, sized to 120 s of samples. It
        /// applies the same block-count and byte-total checks as iqTimeDataLong.
        /// </summary>
        [TestMethod()]
        public void iqTimeDataLongSlow()
        {
            // connect to sensor
            err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            double centerFrequency = 156e+06;
            TunerParms tuner = new TunerParms();
            tuner.centerFrequency = centerFrequency;
            tuner.sampleRate = 280e+06;
            tuner.attenuation = 0.0;
            tuner.mixerLevel = 0.0;
            tuner.antenna = AntennaType.Antenna_1;
            tuner.preamp = 0;
            err = salSetTuner(sensorHandle, ref tuner);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);


            // create callback
            SAL_TIME_DATA_CALLBACK dataCallback = new SAL_TIME_DATA_CALLBACK(iqTimeDataCallbackLong);

            // setup parameters
            TimeDataParms2 param = new TimeDataParms2();
            IntPtr userWorkspaceIn = (IntPtr)0x12345678;
            if (IntPtr.Size == 8)
            {
                userWorkspaceIn = (IntPtr)0x123456789ABCDEF;
            }
            param.userWorkspace = userWorkspaceIn;
            param.centerFrequency = centerFrequency;
            param.sampleRate = 3.5e+06;
            param.triggerTimeSecs = 0;
            param.triggerTimeNSecs = 0;
            param.numTransferSamples = 16 * 1024;
            // 120 * 3.5e6 = 420000000 samples, giving ceil(420000000 / 16384) = 25635 blocks and
            // 1680000000 bytes, which is still within uint range.
            param.numSamples = (ulong)(120 * param.sampleRate);
            param.dataType = DataType.Complex16;
            param.demodulation = Demodulation.None;
            param.audioParms = new AudioParms();
            param.reserved = 0;


            callbackBytes = 0;
            callbackBytesTotal = 0;
            callbackBytesThreshold = 2000000;
            callbackBytesPauseMsec = 0;

            // setup rate test
            TimeInfo startTime;
            Console.WriteLine("IqCut CF: " + param.centerFrequency + " SR: " + param.sampleRate + " numSamples: " + param.numSamples);
            err = salGetSensorTime(sensorHandle, out startTime);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // request
            err = salRequestTimeData2(out measHandle, sensorHandle, ref param, dataCallback);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // wait for data
            TimeDuration expectedTime = new TimeDuration(param.numSamples * 4 / 10.5e+06);
            // Here expectedTime is 420000000 * 4 / 10.5e6 = 160 s and minMeasTime is 120 s. The
            // 160 s stands, so the wait below is (int)(160 + 10) = 170 s.
            TimeDuration minMeasTime = new TimeDuration(param.numSamples / param.sampleRate);
            if (expectedTime.ToDouble() < minMeasTime.ToDouble())
            {
                expectedTime = minMeasTime;
            }
            int waitSec = (int)(expectedTime.ToDouble() + 10);
            Console.WriteLine("Waiting: " + waitSec);
            TimeSpan waitTimeout = new TimeSpan(0, 0, waitSec);
            waitHandle.WaitOne(waitTimeout);

            // validate
            Assert.AreNotEqual(0u, callbackCount);
            Assert.AreEqual(userWorkspaceIn, userWorkspace);


            TimeInfo endTime;
            err = salGetSensorTime(sensorHandle, out endTime);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            TimeDuration actualmeasTime = lastMeasTime.subtract(firstMeasTime);
            double measTimeErr = actualmeasTime.ToDouble() - minMeasTime.ToDouble();
            double measTimeRateMBytes = param.numSamples * 4 / actualmeasTime.ToDouble() / 1e+06;
            Console.WriteLine("Meas time actual: " + actualmeasTime.ToString() + " expected: " + minMeasTime.ToString() + " err: " + measTimeErr
                             + " measRate: " + measTimeRateMBytes + " MBytes/sec");
            TimeDuration actualETime = endTime.subtract(startTime);
            measTimeErr = actualETime.ToDouble() - expectedTime.ToDouble();
            double measRateMBytes = param.numSamples * 4 / actualETime.ToDouble() / 1e+06;
            Console.WriteLine("Elapsed time actual: " + actualETime.ToString() + " expected: " + expectedTime.ToString() + " err: " + measTimeErr
                             + " TX rate: " + measRateMBytes + " MBytes/sec");

            // close
            err = salClose(measHandle);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            measHandle = IntPtr.Zero;

            double exCallbackPts = Math.Ceiling(((double)(param.numSamples)) / param.numTransferSamples);
            uint expectedCallbacks = (uint)exCallbackPts;
            Console.WriteLine("Expected callbacks: " + expectedCallbacks + " actual: " + callbackCount);
            if (expectedCallbacks != callbackCount)
            {
                double overflowTime = ((callbackCount - 1) * param.numTransferSamples * 4) / param.sampleRate;
                Console.WriteLine("overflowTime: " + overflowTime);
            }
            // 25635 blocks are required, the last holding 420000000 - 25634 * 16384 = 12544
            // samples.
            Assert.AreEqual(expectedCallbacks, callbackCount);

            uint expectedTotalBytes = (uint)(param.numSamples * 4);
            Assert.AreEqual(expectedTotalBytes, callbackBytesTotal);
        }


        /// <summary>
        /// Requests 5 s of FM-demodulated 16-bit audio at 16 kHz and plays it through the wave
        /// audio output via iqAudioCallback. It checks the block count and byte total against the
        /// audio sample count.
        /// </summary>
        [TestMethod()]
        public void iqTimeDataDemod()
        {
            // connect to sensor
            err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            double centerFrequency = 100e+06;
            TunerParms tuner = new TunerParms();
            tuner.centerFrequency = centerFrequency;
            tuner.sampleRate = 28e+06;
            tuner.attenuation = 0.0;
            tuner.mixerLevel = 0.0;
            tuner.antenna = AntennaType.Antenna_1;
            tuner.preamp = 0;
            err = salSetTuner(sensorHandle, ref tuner);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);


            // create callback
            SAL_TIME_DATA_CALLBACK dataCallback = new SAL_TIME_DATA_CALLBACK(iqAudioCallback);

            // setup parameters
            TimeDataParms2 param = new TimeDataParms2();
            IntPtr userWorkspaceIn = (IntPtr)0x12345678;
            if (IntPtr.Size == 8)
            {
                userWorkspaceIn = (IntPtr)0x123456789ABCDEF;
            }
            // Local settings for the request: cf, audio rate, input sample rate, bytes per audio
            // sample, block size and duration. numSamples counts audio samples, 16000 * 5 = 80000.
            double cf = 97.69e+06;
            double  audio = 16000.0;
            double sr = 200e+03;
            ulong bps = 2;
            // 2048 samples per block gives ceil(80000 / 2048) = 40 blocks, the last holding 128
            // samples.
            uint numTransferSamples = 2*1024;
            double seconds = 5;
            param.userWorkspace = userWorkspaceIn;
            param.centerFrequency = cf; 
            param.sampleRate = sr; 
            param.triggerTimeSecs = 0;
            param.triggerTimeNSecs = 0;
            param.numTransferSamples = numTransferSamples; 
            param.numSamples = (ulong)(audio * seconds); 
            param.dataType = DataType.REAL_INT16;
            param.demodulation = Demodulation.FM;
            param.audioParms = new AudioParms();
            param.audioParms.sampleRate = audio;
            param.audioParms.squelchLevel = 0;
            param.audioParms.squelchState = (int)SquelchState.Forced;
            param.reserved = 0;


            callbackBytes = 0;
            callbackBytesTotal = 0;
            callbackBytesThreshold = 2000000;
            callbackBytesPauseMsec = 0;

            // setup rate test
            TimeInfo startTime;
            Console.WriteLine("IqCut CF: " + param.centerFrequency + " SR: " + param.sampleRate + " numSamples: " + param.numSamples);
            err = salGetSensorTime(sensorHandle, out startTime);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // open audio
            int ret = EvsaTiaDemoLib.waveAudioOpen(audio, (int)numTransferSamples, 7);
            // Audio output is opened with the audio rate and block size before the request is
            // made, and IqTestCleanup closes it after the test.
            Assert.AreEqual(0, ret);

            // request
            err = salRequestTimeData2(out measHandle, sensorHandle, ref param, dataCallback);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // wait for data
            TimeDuration expectedTime = new TimeDuration(param.numSamples * bps / 10.5e+06);
            // Timing uses the audio rate: 80000 / 16000 = 5 s exceeds 80000 * 2 / 10.5e6 ≈ 0.015
            // s. expectedTime therefore becomes 5 s and the wait 15 s.
            TimeDuration minMeasTime = new TimeDuration(param.numSamples / param.audioParms.sampleRate);
            if (expectedTime.ToDouble() < minMeasTime.ToDouble())
            {
                expectedTime = minMeasTime;
            }
            int waitSec = (int)(expectedTime.ToDouble() + 10);
            Console.WriteLine("Waiting: " + waitSec);
            TimeSpan waitTimeout = new TimeSpan(0, 0, waitSec);
            waitHandle.WaitOne(waitTimeout);

            // validate
            Assert.AreNotEqual(0u, callbackCount);
            // The workspace pointer is stored only on the last block, so this also shows that the
            // 40th block arrived in time.
            Assert.AreEqual(userWorkspaceIn, userWorkspace);


            TimeInfo endTime;
            err = salGetSensorTime(sensorHandle, out endTime);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // The span comes from the first and last block timestamps recorded by iqAudioCallback.
            TimeDuration actualmeasTime = lastMeasTime.subtract(firstMeasTime);
            double measTimeErr = actualmeasTime.ToDouble() - minMeasTime.ToDouble();
            double measTimeRateMBytes = param.numSamples * bps / actualmeasTime.ToDouble() / 1e+06;
            Console.WriteLine("Meas time actual: " + actualmeasTime.ToString() + " expected: " + minMeasTime.ToString() + " err: " + measTimeErr
                             + " measRate: " + measTimeRateMBytes + " MBytes/sec");
            TimeDuration actualETime = endTime.subtract(startTime);
            measTimeErr = actualETime.ToDouble() - expectedTime.ToDouble();
            double measRateMBytes = param.numSamples * bps / actualETime.ToDouble() / 1e+06;
            Console.WriteLine("Elapsed time actual: " + actualETime.ToString() + " expected: " + expectedTime.ToString() + " err: " + measTimeErr
                             + " TX rate: " + measRateMBytes + " MBytes/sec");

            // close
            err = salClose(measHandle);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            measHandle = IntPtr.Zero;

            double exCallbackPts = Math.Ceiling(((double)(param.numSamples)) / param.numTransferSamples);
            uint expectedCallbacks = (uint)exCallbackPts;
            Console.WriteLine("Expected callbacks: " + expectedCallbacks + " actual: " + callbackCount);
            if (expectedCallbacks != callbackCount)
            {
                double overflowTime = ((callbackCount - 1) * param.numTransferSamples * bps) / param.sampleRate;
                Console.WriteLine("overflowTime: " + overflowTime);
            }
            // 40 blocks are required.
            Assert.AreEqual(expectedCallbacks, callbackCount);

            // 80000 * 2 = 160000 bytes must arrive in total.
            uint expectedTotalBytes = (uint)(param.numSamples * bps);
            Assert.AreEqual(expectedTotalBytes, callbackBytesTotal);
        }


        /// <summary>
        /// Runs an FM audio request with a sample count of 0 for a fixed 20 s and then closes it.
        /// It next issues a Complex32 request triggered 18 s before the latest audio timestamp and
        /// checks that this request delivers blocks.
        /// </summary>
        [TestMethod()]
        public void iqTimeDataDemodLong()
        {
            // connect to sensor
            err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            double centerFrequency = 97.69e+06;
            double audio = 8000;
            // 8000 * 1.708984375 = 13671.875, used as the request sample rate.
            double audiosr = audio * 1.708984375;
            // 4000 samples per block stays within shortDataArray's 65536 entries.
            uint maxAudioSamples = 4000;
            double indefinitley = 0;
            double cf = centerFrequency;
            TunerParms tuner = new TunerParms();
            tuner.centerFrequency = cf;
            // 28e+06 / 2^10 = 27343.75.
            tuner.sampleRate = 28e+06/Math.Pow(2,10);
            tuner.attenuation = 0.0;
            tuner.mixerLevel = 0.0;
            tuner.antenna = AntennaType.Antenna_1;
            tuner.preamp = 0;
            err = salSetTuner(sensorHandle, ref tuner);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);


            // create callback
            SAL_TIME_DATA_CALLBACK dataCallback = new SAL_TIME_DATA_CALLBACK(iqAudioCallback);

            // setup parameters
            TimeDataParms2 param = new TimeDataParms2();
            IntPtr userWorkspaceIn = (IntPtr)0x12345678;
            if (IntPtr.Size == 8)
            {
                userWorkspaceIn = (IntPtr)0x123456789ABCDEF;
            }
            param.userWorkspace = userWorkspaceIn;
            param.centerFrequency = cf;
            param.sampleRate = audiosr;
            param.triggerTimeSecs = 0;
            param.triggerTimeNSecs = 0;
            param.numTransferSamples = maxAudioSamples;
            // audio * indefinitley is 8000 * 0 = 0 samples. This phase does not wait for a
            // completed count but is ended by closing the handle after the wait.
            param.numSamples = (ulong)(audio * indefinitley);
            param.dataType = DataType.REAL_INT16;
            param.demodulation = Demodulation.FM;
            param.audioParms = new AudioParms();
            param.audioParms.sampleRate = audio;
            param.audioParms.squelchLevel = 0;
            param.audioParms.squelchState = (int)SquelchState.Forced;
            param.reserved = 0;


            callbackBytes = 0;
            callbackBytesTotal = 0;
            callbackBytesThreshold = 2000000;
            callbackBytesPauseMsec = 0;

            // setup rate test
            TimeInfo startTime;
            Console.WriteLine("IqCut CF: " + param.centerFrequency + " SR: " + param.sampleRate + " numSamples: " + param.numSamples);
            err = salGetSensorTime(sensorHandle, out startTime);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // open audio
            int ret = EvsaTiaDemoLib.waveAudioOpen(audio, (int)param.numTransferSamples, 7);
            Assert.AreEqual(0, ret);

            // request
            err = salRequestTimeData2(out measHandle, sensorHandle, ref param, dataCallback);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // wait for data
            int waitSec = 20;
            Console.WriteLine("Waiting: " + waitSec);
            TimeSpan waitTimeout = new TimeSpan(0, 0, waitSec);
            // WaitOne returns early only if a last block arrives; otherwise it waits the full 20
            // s.
            waitHandle.WaitOne(waitTimeout);

            // curMeasTime now holds the latest block timestamp with nonzero seconds seen by
            // iqAudioCallback.
            Console.WriteLine("After waiting. Last meas: " + curMeasTime.ToString());
            Console.WriteLine("calling salClose() on audio handle");
            
            // close
            err = salClose(measHandle);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            measHandle = IntPtr.Zero;

            // The second request reuses param with 16384 Complex32 samples and no demodulation.
            // Its sample rate and audio fields stay as set above.
            param.numSamples = 16384;
            param.demodulation = Demodulation.None;
            param.dataType = DataType.Complex32;
            // The trigger time is 18 s before the last audio block, with the same nanoseconds. For
            // example, a last block at 1000 s and 250000000 ns gives 982 s and 250000000 ns.
            param.triggerTimeSecs = (curMeasTime.timestampSeconds - 18);
            param.triggerTimeNSecs = curMeasTime.timestampNSeconds + 0;

            // Counters are reset so the asserts below count only the second request. maxMag is not
            // reset and is not asserted in this phase.
            callbackCount = 0;
            callbackBytes = 0;
            callbackBytesTotal = 0;
            callbackBytesThreshold = 2000000;
            callbackBytesPauseMsec = 0;



            dataCallback = new SAL_TIME_DATA_CALLBACK(iqTimeDataCallback);
            // A fresh unsignaled event replaces waitHandle, so a signal left over from the audio
            // phase cannot end the next wait early.
            waitHandle = new AutoResetEvent(false);

            // Blocks now go to iqTimeDataCallback, which stops the wait on the last block or after
            // more than 100 calls.
            err = salRequestTimeData2(out measHandle, sensorHandle, ref param, dataCallback);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            waitSec = 5;
            Console.WriteLine("Waiting: " + waitSec);
            waitTimeout = new TimeSpan(0, 0, waitSec);
            waitHandle.WaitOne(waitTimeout);

            // validate
            Assert.AreNotEqual(0u, callbackCount);
            // param.userWorkspace was not changed between the two requests, so the same pointer
            // must come back.
            Assert.AreEqual(userWorkspaceIn, userWorkspace);

            Console.WriteLine("done");
        }


        /// <summary>
        /// Makes two 8192-sample requests with a null callback and reads the blocks with
        /// salGetTimeData. It checks that every block of the second request is read, that no
        /// callback ran, that the workspace pointer comes back and that the magnitude is nonzero.
        /// </summary>
        [TestMethod()]
        public void iqTimeDataNoCallback()
        {
            // connect to sensor
            err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);


            // create callback
            SAL_TIME_DATA_CALLBACK dataCallback = null;

            // setup parameters
            TimeDataParms2 param = new TimeDataParms2();
            IntPtr userWorkspaceIn = (IntPtr)0x12345678;
            if (IntPtr.Size == 8)
            {
                userWorkspaceIn = (IntPtr)0x123456789ABCDEF;
            }
            param.userWorkspace = userWorkspaceIn;
            param.centerFrequency = 56e+06;
            param.sampleRate = 200e+03;
            param.triggerTimeSecs = 0;
            param.triggerTimeNSecs = 0;
            param.numTransferSamples = 4096;
            param.numSamples = 8192;
            param.dataType = DataType.Complex32;
            param.demodulation = Demodulation.None;
            param.audioParms = new AudioParms();
            param.reserved = 0;


            // first request
            err = salRequestTimeData2(out measHandle, sensorHandle, ref param, dataCallback);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // wait for data
            TimeData timeData = new TimeData();
            int chunk = 0;
            // Two blocks are expected: ceil(8192 / 4096) = 2.
            int waitChunk = (int)Math.Ceiling(((double)(param.numSamples)) / param.numTransferSamples);
            // Up to 25 empty polls in a row, 500 ms apart (about 12.5 s without data), are allowed
            // before the loop gives up.
            int maxTries = 25;
            int numTries = 0;
            while (chunk < waitChunk && numTries < maxTries)
            {
                err = salGetTimeData(measHandle, out timeData, dataArray, (uint)(dataArray.Length * 4));
                if (err == SalError.SAL_ERR_NONE)
                {
                    chunk++;
                    // A block resets the empty-poll count, so the 12.5 s limit applies to each gap
                    // between blocks.
                    numTries = 0;

                    // compute the magnitude
                    for (int i = 0; i < timeData.numSamples; i++)
                    {
                        float iVolts = (float)(timeData.scaleToVolts * dataArray[i * 2]);
                        float qVolts = (float)(timeData.scaleToVolts * dataArray[i * 2 + 1]);
                        float mag = (float)Math.Sqrt(iVolts * iVolts + qVolts * qVolts);
                        maxMag = Math.Max(maxMag, mag);
                    }
                }
                else if (err == SalError.SAL_ERR_NO_DATA_AVAILABLE)
                {
                    Thread.Sleep(500);
                    numTries++;
                }
                else
                {
                    // Any other status fails the test at once.
                    Assert.AreEqual(SalError.SAL_ERR_NONE, err);
                }
            }

            // next request
            err = salRequestTimeData2(out measHandle, sensorHandle, ref param, dataCallback);
            // The first loop's result is not asserted; its blocks only add to maxMag.
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // wait for data
            timeData = new TimeData();
            chunk = 0;
            // The counters are recomputed the same way for the second request.
            waitChunk = (int)Math.Ceiling(((double)(param.numSamples)) / param.numTransferSamples);
            maxTries = 25;
            numTries = 0;
            while (chunk < waitChunk && numTries < maxTries)
            {
                err = salGetTimeData(measHandle, out timeData, dataArray, (uint)(dataArray.Length * 4));
                if (err == SalError.SAL_ERR_NONE)
                {
                    chunk++;
                    numTries = 0;

                    // compute the magnitude
                    for (int i = 0; i < timeData.numSamples; i++)
                    {
                        float iVolts = (float)(timeData.scaleToVolts * dataArray[i * 2]);
                        float qVolts = (float)(timeData.scaleToVolts * dataArray[i * 2 + 1]);
                        float mag = (float)Math.Sqrt(iVolts * iVolts + qVolts * qVolts);
                        maxMag = Math.Max(maxMag, mag);
                    }
                }
                else if (err == SalError.SAL_ERR_NO_DATA_AVAILABLE)
                {
                    Thread.Sleep(500);
                    numTries++;
                }
                else
                {
                    Assert.AreEqual(SalError.SAL_ERR_NONE, err);
                }
            }

            // validate
            Assert.AreEqual(waitChunk, chunk);
            // Only the second loop's chunk count is compared above. callbackCount must stay 0
            // because no delegate was given.
            Assert.AreEqual(0u, callbackCount);
            // The workspace check reads the last header received and is skipped when no block
            // arrived. The chunk assert above already fails in that case.
            if (chunk > 0)
            {
                Assert.AreEqual(userWorkspaceIn, timeData.userWorkspace);
            }
            Assert.IsTrue(maxMag > 0);
            Console.WriteLine("Max mag: " + maxMag); 

            // close
            err = salClose(measHandle);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            measHandle = IntPtr.Zero;
        }


        /// <summary>
        /// Requests an 8192-sample capture with ifTrigParms set for a RISING trigger at
        /// userTriggerLevel and a -2 ms holdoff. It then checks that the first block's timestamp
        /// lies 2 ms before a whole second within 5 samples, and that the reported slope is RISING.
        /// </summary>
        [TestMethod()]
        public void iqTimeDataIfMagTriggerPosSlope()
        {
            // This test checks the zero-handle precondition itself as well.
            Assert.IsTrue((IntPtr.Zero == sensorHandle));
            err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            TunerParms tuner = new TunerParms();

            // Uses the 500 MHz set by IqTestInitialize.
            tuner.centerFrequency = centerFreq;
            tuner.sampleRate = 280e+06;
            tuner.attenuation = 0.0;
            tuner.mixerLevel = 0.0;
            tuner.antenna = AntennaType.Antenna_1;
            tuner.preamp = 0;
            err = salSetTuner(sensorHandle, ref tuner);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            Thread.Sleep(2000);   // provide 2 seconds for the tuner settings to be applied

            // create callback
            SAL_TIME_DATA_CALLBACK dataCallback = new SAL_TIME_DATA_CALLBACK(iqTimeDataCallback);

            // setup parameters
            TimeDataParms2 param = new TimeDataParms2();
            IntPtr userWorkspaceIn = (IntPtr)0x12345678;
            if (IntPtr.Size == 8)
            {
                userWorkspaceIn = (IntPtr)0x123456789ABCDEF;
            }
            param.userWorkspace = userWorkspaceIn;
            param.centerFrequency = tuner.centerFrequency;
            param.sampleRate = 200e+03;
            param.triggerTimeSecs = 0;
            param.triggerTimeNSecs = 0;
            param.numTransferSamples = 4096;
            param.numSamples = 8192;
            param.dataType = DataType.Complex32;
            param.demodulation = Demodulation.None;
            param.audioParms = new AudioParms();
            param.reserved = 0;
            param.ifTrigParms.ifMagTriggerEnabled = 1;
            param.ifTrigParms.useLearnEnv = 0;
            param.ifTrigParms.triggerSlope = (int)TriggerSlope.RISING;
            param.ifTrigParms.userTriggerLevel = userTriggerLevel;
            param.ifTrigParms.ifSearchTimeout = 5.0;    // Maximum allowed wait time to receive data
            param.ifTrigParms.triggerHoldoff = -0.002;  // Holdoff (positive = data delayed and holdoff negative means data early.

            err = salRequestTimeData2(out measHandle, sensorHandle, ref param, dataCallback);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // wait for data
            int waitSec = (int)param.ifTrigParms.ifSearchTimeout + 2;
            Console.WriteLine("Waiting: " + waitSec);
            TimeSpan waitTimeout = new TimeSpan(0, 0, waitSec);
            // The wait is ifSearchTimeout plus 2 s, (int)5.0 + 2 = 7 s.
            waitHandle.WaitOne(waitTimeout);

            // validate
            Assert.AreNotEqual(0u, callbackCount);
            Assert.AreEqual(userWorkspaceIn, userWorkspace);
            Console.WriteLine("Max mag: " + maxMag); 
            Assert.IsTrue(maxMag > 0);

            // close
            err = salClose(measHandle);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            measHandle = IntPtr.Zero;

            // Validate first callback timestamp
            double maxmeasTimoffsetallowed = 5.0 / param.sampleRate;
            // The tolerance above is 5 / 200e3 = 25 µs.
            double deltaFromPps;
            // A nanosecond part above 0.9 s is treated as lying just before the next whole second.
            // 998000000 ns gives 0.998 - 1 = -0.002, while 1000000 ns gives 0.001.
            if (firstTS.timestampNSeconds > 9.0e+08)
            {
                deltaFromPps = firstTS.timestampNSeconds / 1e+09 - 1;
            }
            else
            {
                deltaFromPps = firstTS.timestampNSeconds / 1e+09;
            }
            // Removing the -2 ms holdoff: -0.002 - (-0.002) = 0 passes, while 0.001 + 0.002 =
            // 0.003 fails the 25 µs bound.
            double delta = deltaFromPps - param.ifTrigParms.triggerHoldoff;
            Console.WriteLine("firstTS: " + firstTS + " deltaFromPps: " + deltaFromPps.ToString("f9")
                                + " maximumAllowedValue: " + maxmeasTimoffsetallowed.ToString("f9")
                                + " testValue: " + delta.ToString("f9"));
            Assert.IsTrue(maxmeasTimoffsetallowed > Math.Abs(delta));
            // triggerSlope is the slope reported by the latest block delivered.
            Assert.AreEqual(TriggerSlope.RISING, triggerSlope);
        }


        /// <summary>
        /// Same as the rising test but with a FALLING trigger, a 15 s wait, a 50 µs tolerance and a
        /// 0.5 ms allowance subtracted for finding the falling edge.
        /// </summary>
        [TestMethod()]
        public void iqTimeDataIfMagTriggerNegSlope()
        {
            Assert.IsTrue((IntPtr.Zero == sensorHandle));
            err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // tuner configure 
            TunerParms tuner = new TunerParms();
            // The same 500 MHz tuning as the rising test.
            tuner.centerFrequency = centerFreq;
            tuner.sampleRate = 280e+06;
            tuner.attenuation = 0.0;
            tuner.mixerLevel = 0.0;
            tuner.antenna = AntennaType.Antenna_1;
            tuner.preamp = 0;
            err = salSetTuner(sensorHandle, ref tuner);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            Thread.Sleep(2000);   // provide 2 seconds for the tuner settings to be applied

            // create callback
            SAL_TIME_DATA_CALLBACK dataCallback = new SAL_TIME_DATA_CALLBACK(iqTimeDataCallback);

            // setup parameters
            TimeDataParms2 param = new TimeDataParms2();
            IntPtr userWorkspaceIn = (IntPtr)0x12345678;
            if (IntPtr.Size == 8)
            {
                userWorkspaceIn = (IntPtr)0x123456789ABCDEF;
            }
            param.userWorkspace = userWorkspaceIn;
            param.centerFrequency = tuner.centerFrequency;
            param.sampleRate = 200e+03;
            param.triggerTimeSecs = 0;
            param.triggerTimeNSecs = 0;
            param.numTransferSamples = 4096;
            param.numSamples = 8192;
            param.dataType = DataType.Complex32;
            param.demodulation = Demodulation.None;
            param.audioParms = new AudioParms();
            param.reserved = 0;
            param.ifTrigParms.ifMagTriggerEnabled = 1;
            param.ifTrigParms.useLearnEnv = 0;
            param.ifTrigParms.triggerSlope = (int)TriggerSlope.FALLING;
            param.ifTrigParms.userTriggerLevel = userTriggerLevel;
            param.ifTrigParms.ifSearchTimeout = 5.0;    // Maximum allowed wait time to receive data
            param.ifTrigParms.triggerHoldoff = -0.002;  // Holdoff (positive = data delayed and holdoff negative means data early.

            // Request
            err = salRequestTimeData2(out measHandle, sensorHandle, ref param, dataCallback);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // wait for data
            int waitSec = 15;   // Two data captures are 8192 samples @ 200kHz = 0.04096s (add some RX/TX overhead 
                                // to give a 15 second wait in case data not received on first capture (it will take time for
                                // data to be received on the first capture after tuner frequency search.
            Console.WriteLine("Waiting: " + waitSec);
            TimeSpan waitTimeout = new TimeSpan(0, 0, waitSec);
            waitHandle.WaitOne(waitTimeout);

            // validate
            Assert.AreNotEqual(0u, callbackCount);
            Assert.AreEqual(userWorkspaceIn, userWorkspace);
            Console.WriteLine("Max mag: " + maxMag); 
            Assert.IsTrue(maxMag > 0);

            // close
            err = salClose(measHandle);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            measHandle = IntPtr.Zero;

            // Validate first callback timestamp
            double maxmeasTimoffsetallowed = 10.0 / param.sampleRate;
            // The tolerance here is 10 / 200e3 = 50 µs, twice that of the rising test.
            double deltaFromPps;
            if (firstTS.timestampNSeconds > 9.0e+08)
            {
                deltaFromPps = firstTS.timestampNSeconds / 1e+09 - 1;
            }
            else
            {
                deltaFromPps = firstTS.timestampNSeconds / 1e+09;
            }

            // Example: 998500000 ns gives -0.0015, and -0.0015 + 0.002 - 0.0005 = 0, inside the 50
            // µs bound.
            double falling_trigEdgeDuration = 0.5e-3; // Assumes 10 samples for the falling edge to be found
                                                   // i.e. 10 / 20e+03 = 0.5ms
            double delta = deltaFromPps - param.ifTrigParms.triggerHoldoff - falling_trigEdgeDuration;

            Console.WriteLine("firstTS: " + firstTS + " deltaFromPps: " + deltaFromPps.ToString("f9")
                                + " maximumAllowedValue: " + maxmeasTimoffsetallowed.ToString("f9")
                                + " testValue: " + delta.ToString("f9"));
            Assert.IsTrue(maxmeasTimoffsetallowed > Math.Abs(delta));
            Assert.AreEqual(TriggerSlope.FALLING, triggerSlope);
        }


        /// <summary>
        /// Triggers on either slope. It applies the falling-edge allowance only when the block
        /// reports FALLING, and requires the reported slope to be RISING or FALLING rather than
        /// EITHER.
        /// </summary>
        [TestMethod()]
        public void iqTimeDataIfMagTriggerEitherSlope()
        {
            Assert.IsTrue((IntPtr.Zero == sensorHandle));
            err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // tuner configure 
            TunerParms tuner = new TunerParms();
            tuner.centerFrequency = centerFreq;
            tuner.sampleRate = 280e+06;
            tuner.attenuation = 0.0;
            tuner.mixerLevel = 0.0;
            tuner.antenna = AntennaType.Antenna_1;
            tuner.preamp = 0;
            err = salSetTuner(sensorHandle, ref tuner);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            Thread.Sleep(2000);   // provide 2 seconds for the tuner settings to be applied

            // create callback
            SAL_TIME_DATA_CALLBACK dataCallback = new SAL_TIME_DATA_CALLBACK(iqTimeDataCallback);

            // setup parameters
            TimeDataParms2 param = new TimeDataParms2();
            IntPtr userWorkspaceIn = (IntPtr)0x12345678;
            if (IntPtr.Size == 8)
            {
                userWorkspaceIn = (IntPtr)0x123456789ABCDEF;
            }
            param.userWorkspace = userWorkspaceIn;
            param.centerFrequency = tuner.centerFrequency;
            param.sampleRate = 200e+03;
            param.triggerTimeSecs = 0;
            param.triggerTimeNSecs = 0;
            param.numTransferSamples = 4096;
            param.numSamples = 8192;
            param.dataType = DataType.Complex32;
            param.demodulation = Demodulation.None;
            param.audioParms = new AudioParms();
            param.reserved = 0;
            param.ifTrigParms.ifMagTriggerEnabled = 1;
            param.ifTrigParms.useLearnEnv = 0;
            param.ifTrigParms.triggerSlope = (int)TriggerSlope.EITHER;
            param.ifTrigParms.userTriggerLevel = userTriggerLevel;
            param.ifTrigParms.ifSearchTimeout = 5.0;    // Maximum allowed wait time to receive data
            param.ifTrigParms.triggerHoldoff = -0.002;  // Holdoff (positive = data delayed and holdoff negative means data early.

            // Request
            err = salRequestTimeData2(out measHandle, sensorHandle, ref param, dataCallback);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // wait for data
            int waitSec = 15;   // Two data captures are 8192 samples @ 200kHz = 0.04096s (add some RX/TX overhead 
                                // to give a 15 second wait in case data not received on first capture (it will take time for
                                // data to be received on the first capture after tuner frequency search.
            Console.WriteLine("Waiting: " + waitSec);
            TimeSpan waitTimeout = new TimeSpan(0, 0, waitSec);
            waitHandle.WaitOne(waitTimeout);

            // validate
            Assert.AreNotEqual(0u, callbackCount);
            Assert.AreEqual(userWorkspaceIn, userWorkspace);
            Console.WriteLine("Max mag: " + maxMag);
            Assert.IsTrue(maxMag > 0);

            // close
            err = salClose(measHandle);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            measHandle = IntPtr.Zero;

            // Validate first callback timestamp
            double maxmeasTimoffsetallowed = 5.0 / param.sampleRate;
            // 25 µs tolerance, as in the rising test, even when the falling allowance is applied.
            double deltaFromPps;
            if (firstTS.timestampNSeconds > 9.0e+08)
            {
                deltaFromPps = firstTS.timestampNSeconds / 1e+09 - 1;
            }
            else
            {
                deltaFromPps = firstTS.timestampNSeconds / 1e+09;
            }

            double falling_trigEdgeDuration = 0.5e-3; // Assumes 10 samples for the falling edge to be found
                                                   // i.e. 10 / 20e+03 = 0.5ms
            double delta = deltaFromPps - param.ifTrigParms.triggerHoldoff;
            // A RISING report gets the rising test's check, while FALLING subtracts 0.5 ms as the
            // falling test does.
            if (triggerSlope == TriggerSlope.FALLING)
            {
                delta -= falling_trigEdgeDuration;
            }
            Console.WriteLine( triggerSlope + " firstTS: " + firstTS + " deltaFromPps: " + deltaFromPps.ToString("f9")
                                + " maximumAllowedValue: " + maxmeasTimoffsetallowed.ToString("f9")
                                + " testValue: " + delta.ToString("f9"));
            Assert.IsTrue(maxmeasTimoffsetallowed > Math.Abs(delta));
            // The request asked for EITHER, but each block must name the single slope that fired.
            Assert.IsTrue((TriggerSlope.RISING == triggerSlope) || (TriggerSlope.FALLING == triggerSlope));
        }


        /// <summary>
        /// Tunes to 780 MHz and requests a rising-trigger capture at level -100 with
        /// ifSearchTimeout 0. It checks that the FFT resource is locked exclusively while the
        /// measurement is open and released after salClose, then that a callback arrived.
        /// </summary>
        [TestMethod()]
        public void iqTimeDataSearchForeverTest()
        {
            // Tests the ifSearchTimeout * this is the success path, where the data is presented to the callback with an ifTrigger slope of rising.
            Assert.IsTrue((IntPtr.Zero == sensorHandle));
            err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // tuner configure 
            TunerParms tuner = new TunerParms();
            tuner.centerFrequency = 780e+06;    // Usually the rfs server does not have signal here so the search will fail.
            tuner.sampleRate = 280e+06;
            tuner.attenuation = 0.0;
            tuner.mixerLevel = 0.0;
            tuner.antenna = AntennaType.Antenna_1;
            tuner.preamp = 0;
            err = salSetTuner(sensorHandle, ref tuner);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            Thread.Sleep(2000);   // provide 2 seconds for the tuner settings to be applied

            // create callback
            SAL_TIME_DATA_CALLBACK dataCallback = new SAL_TIME_DATA_CALLBACK(iqTimeDataCallback);

            // setup parameters
            TimeDataParms2 param = new TimeDataParms2();
            IntPtr userWorkspaceIn = (IntPtr)0x12345678;
            if (IntPtr.Size == 8)
            {
                userWorkspaceIn = (IntPtr)0x123456789ABCDEF;
            }
            param.userWorkspace = userWorkspaceIn;
            param.centerFrequency = tuner.centerFrequency;
            param.sampleRate = 200e+03;
            param.triggerTimeSecs = 0;
            param.triggerTimeNSecs = 0;
            param.numTransferSamples = 4096;
            param.numSamples = 8192;
            param.dataType = DataType.Complex32;
            param.demodulation = Demodulation.None;
            param.audioParms = new AudioParms();
            param.reserved = 0;
            param.ifTrigParms.ifMagTriggerEnabled = 1;
            param.ifTrigParms.useLearnEnv = 0;
            param.ifTrigParms.triggerSlope = (int)TriggerSlope.RISING;
            // Level -100 instead of the -50 used by the other trigger tests.
            param.ifTrigParms.userTriggerLevel = -100.0f;
            param.ifTrigParms.ifSearchTimeout = 0.0;    // 0 * means search forever * the success path.
            param.ifTrigParms.triggerHoldoff = -0.002;      // Holdoff (positive = data delayed and holdoff negative means data early.

            // Request
            err = salRequestTimeData2(out measHandle, sensorHandle, ref param, dataCallback);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // wait for data
            int waitSec = 30;   // Two data captures are 8192 samples @ 200kHz = 0.04096s (add some RX/TX overhead 
                                // to give a 15 second wait in case data not received on first capture (it will take time for
                                // data to be received on the first capture after tuner frequency search.
            Console.WriteLine("Waiting: " + waitSec);
            TimeSpan waitTimeout = new TimeSpan(0, 0, waitSec);
            // The wait lasts up to 30 s. The lock is queried afterwards whether or not a block
            // arrived.
            waitHandle.WaitOne(waitTimeout);

            // validate
            LockInfo fftResLock;
            err = salQueryResource(sensorHandle, Resource.Fft, out fftResLock); // Ensure the resource is locked.
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            Assert.AreEqual(Lock.salLock_exclusive, fftResLock.type);           // The fft resource should be exclusively locked at this time.

            // close
            err = salClose(measHandle);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            measHandle = IntPtr.Zero;

            // The second query runs after the measurement handle is closed but while the sensor
            // connection is still open.
            err = salQueryResource(sensorHandle, Resource.Fft, out fftResLock);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            Assert.AreEqual(Lock.salLock_none, fftResLock.type);                // Subsequent to salClose() the resource should be unlocked.

            // Validate callback counts
            Assert.AreNotEqual(0u, callbackCount);   // Successful callback
            // The callback checks come after the lock checks, so a missing callback is reported
            // only once both lock assertions have passed.
            Assert.AreEqual(userWorkspaceIn, userWorkspace);
        }

        /// <summary>
        /// Tunes to 790 MHz and rounds the sensor time down to a multiple of 5 seconds. It then
        /// calls salRefineFftTimestamp for 10000 samples at 794 MHz and prints the refined time and
        /// edge details; only the error code is asserted.
        /// </summary>
        [TestMethod()]
        public void iqTestRefineFftTimestamp()
        {
            // connect to sensor
            err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // set tuner
            double vhfTv = 790e+06;
            TunerParms tuner = new TunerParms();
            tuner.centerFrequency = vhfTv;
            tuner.sampleRate = 14e+06;
            tuner.attenuation = 0.0;
            tuner.mixerLevel = 0.0;
            tuner.antenna = AntennaType.Antenna_1;
            tuner.preamp = 0;
            err = salSetTuner(sensorHandle, ref tuner);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // wait for tuner to settle
            Thread.Sleep(5 * 1000);

            // get time
            TimeInfo time;
            // Sensor time is read after the 5 s settling sleep.
            err = salGetSensorTime(sensorHandle, out time);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // set time to nearest 5 second
            uint mod = time.timestampSeconds % 5;
            // Rounds seconds down to a multiple of 5: 1003 gives mod 3 and five = 1000.
            uint five = time.timestampSeconds - mod;
            // The nanosecond offset is 0, so the requested time is exactly five seconds with no
            // fraction.
            uint noffset = 0;
            Console.WriteLine("Modulo time: " + time + " " + five);
            time.timestampSeconds = five;

            // wait a little to ensure the tv signal is present
            if (mod > 2)
            {
                // Sleeps mod - 2 seconds when mod is 3 or 4 (1 s for 3, 2 s for 4). For mod 0 to 2
                // there is no sleep.
                System.Threading.Thread.Sleep(((int)mod - 2) * 1000);
            }

            // call function
            salFftTimestampParam param = new salFftTimestampParam();
            param.timestampSec = five;
            param.timestampNSec = noffset;
            param.numSamples = 10000;
            param.edgeSelect = 0x0; // 0x40 rising edge
            param.centerFrequency = 794e+06;
            param.sampleRate = 0.7e+06;
            param.triggerLevel = -60.0;     // -100 to 0 dbM
            param.lowSignalTime = 1e-3;     // seconds
            param.retrySpan = 2.0;          // seconds
            salFftTimestampResult result;
            // Only the return code is asserted. edgeDetected, peak, firstPoint and lastPoint are
            // just printed.
            err = salRefineFftTimestamp(sensorHandle, ref param, out result);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // The refined time replaces the rounded one in time, only for the log line below.
            time.timestampSeconds = result.timestampSec;
            time.timestampNSeconds = result.timestampNSec;

            Console.WriteLine("salRefineFftTimestamp " + time + " edge: " + result.edgeDetected + " peak: " + result.peak + " first: " + result.firstPoint + " last: " + result.lastPoint);
        }
    }
}
