/*
 * Runs synchronized FFT sweeps across a group of four sensors through the EvsaTiaLib API and
 * checks what the segment callback receives. Each test opens the group, builds sweep parameters,
 * frequency segments and sync controls, then initializes the sweep. It starts the sweep on a whole
 * second of sensor 0's clock, about one second ahead, and waits on waitHandle with a timeout of at
 * least 5 s. All five tests share syncFftDataCallback. That callback counts segments and sorts
 * timestamps and missing-data flags into four sensor slots by the low byte of each header's
 * userWorkspace. Once the count reaches numSegmentsExpected it stores that workspace and sets the
 * handle, so each test must set numSegmentsExpected before starting. After the wait, the tests
 * assert the count and the stored workspace, and two of them also check timestamps and missing
 * data.
 */
using System;
using Microsoft.VisualStudio.TestTools.UnitTesting;

using EvsaTia;
using static EvsaTia.EvsaTiaLib;

namespace RalmeNia {
    using static TestUtilities;

    /// <summary>
    /// Every test here runs against one four-sensor group and sends all segment data through
    /// syncFftDataCallback. The callbackCount, userWorkspace and waitHandle values that the
    /// callback updates are read back by the test method after its wait.
    /// </summary>
    [TestClass]
    public class SyncFftTest : BaseTest {

        /// <summary>
        /// Controls the per-segment log line in the callback. It is static, so a value set by one
        /// test stays in force for later tests in the class, and class setup sets it to true.
        /// </summary>
        private static Boolean verbose = true;

        private const string applicationName = "SyncFftTest.cs";

        /// <summary>
        /// Seconds and nanoseconds of the most recent segment header, overwritten on every callback
        /// whichever sensor it came from.
        /// </summary>
        private UInt32 lastSec;
        private UInt32 lastNSec;

        /// <summary>
        /// Held in a field so that the delegate built in each test stays referenced by this object
        /// for as long as the sweep may call it.
        /// </summary>
        private SAL_SEGMENT_CALLBACK dataCallback;

        /// <summary>
        /// Scratch buffer that every callback passes by ref to the FFT retrieval call. It holds
        /// 16,384 + 10 floats, well above the 731 points each segment here requests, and is reused
        /// rather than allocated for each segment.
        /// </summary>
        private float[] fftDataArray = new float[16384 + 10];

        /// <summary>
        /// Per-sensor segment timestamps, one array for each sensor slot 0–3, which the callback
        /// writes at the header's segmentIndex. They have 100 slots unless a test replaces them
        /// with arrays sized numSweeps × numSegments before starting.
        /// </summary>
        private TimeInfo[] timeStampsSensor0 = new TimeInfo[100];
        private TimeInfo[] timeStampsSensor1 = new TimeInfo[100];
        private TimeInfo[] timeStampsSensor2 = new TimeInfo[100];
        private TimeInfo[] timeStampsSensor3 = new TimeInfo[100];

        /// <summary>
        /// Set by the callback when any segment for sensor slot 0–3 arrives flagged as missing
        /// data. The tests that check these flags clear them before starting and assert at the end
        /// that every entry is false.
        /// </summary>
        private bool[] miss = new bool[4] { false, false, false, false };

        /// <summary>
        /// Runs once before any test in the class: it calls the shared base setup, then turns
        /// verbose logging on.
        /// </summary>
        [ClassInitialize()]
        public static void SyncFftClassInitialize(TestContext testContext) {
            BaseClassInitialize(testContext);
            verbose = true;
        }

        /// <summary>
        /// Runs once after all tests in the class finish and only calls the shared base cleanup.
        /// </summary>
        [ClassCleanup()]
        public static void SyncFftClassCleanup() {
            BaseClassCleanup();
        }

        /// <summary>
        /// Number of callbacks after which the callback signals completion. Each test sets it
        /// before starting the sweep; while it is 0 the callback never sets the wait handle.
        /// </summary>
        private UInt32 numSegmentsExpected = 0;

        /// <summary>
        /// Segment callback shared by all tests. For each segment it records the timestamp and
        /// missing-data state in the sensor's slot, finds the highest FFT bin and optionally logs a
        /// line. On the last block it also queries sweep status. Once callbackCount reaches
        /// numSegmentsExpected it stores the header's userWorkspace and sets waitHandle, which
        /// wakes the waiting test method.
        /// </summary>
        private int syncFftDataCallback(
           ref SegmentData dataHeader, IntPtr data) {
            // Incremented before anything else, so the count includes segments whose FFT retrieval
            // later fails.
            callbackCount++;
            lastSec = dataHeader.timestampSec;
            lastNSec = dataHeader.timestampNSec;

            // Seconds and nanoseconds are kept together here for the sensor-to-sensor and
            // segment-to-segment time differences the tests compute.
            TimeInfo timeStamp = new TimeInfo(dataHeader.timestampSec, dataHeader.timestampNSec);
            Double timeStampDouble = dataHeader.timestampNSec / 1e9;

            int idx = 0;
            //index into timestamp array
            if (IntPtr.Size == 8) {
                // The low byte of the workspace pointer selects the sensor slot. The tests build
                // each sensor's value as a base with a zero low byte plus the sensor index, so
                // 0xabcdefaa00000000 + 2 masks to idx 2. On 32-bit the base is 0x12340000 and
                // ToInt32 is masked the same way.
                idx = (Int32) (dataHeader.userWorkspace.ToInt64() & 0xff);
            } else {
                idx = dataHeader.userWorkspace.ToInt32() & 0xff;
            }

            // Only slots 0 to 3 store a timestamp, at the header's segmentIndex; any other low
            // byte leaves all four arrays unchanged.
            switch (idx) {
                case 0:
                    timeStampsSensor0[dataHeader.segmentIndex] = timeStamp;
                    break;
                case 1:
                    timeStampsSensor1[dataHeader.segmentIndex] = timeStamp;
                    break;
                case 2:
                    timeStampsSensor2[dataHeader.segmentIndex] = timeStamp;
                    break;
                case 3:
                    timeStampsSensor3[dataHeader.segmentIndex] = timeStamp;
                    break;
            }

            // The flag is sticky: once one segment of a sensor is marked missing, later complete
            // segments for that sensor do not clear it.
            if ( dataHeader.IsMissingData ) {
                miss[idx] = true;
            }

            String sensorName;
            SalError err;
            // Looks up the sensor name for the log lines only. Its error code is overwritten by
            // the FFT retrieval below before anything reads it.
            err = EvsaTiaLib.salGetSensorAttribute2(dataHeader.sensorHandle,
                    SensorAttribute.SENSOR_NAME, out sensorName);

            // Seeds for the peak search. maxMag starts at -999 so that the first bin above that
            // value wins. If retrieval fails, both values stay as set here and are logged that
            // way, with maxFreq printed as 0.000.
            double maxFreq = 0;
            double maxMag = -999;
            // Fills the shared fftDataArray from this segment's raw data according to the header.
            // The peak search below runs only when this call reports SAL_ERR_NONE.
            err = EvsaTiaLib.salRetrieveFftDataReuseMemory(ref dataHeader, data, ref fftDataArray);
            if (err == SalError.SAL_ERR_NONE) {
                double freq = dataHeader.startFrequency;
                // Walks numPoints bins while stepping freq from startFrequency by frequencyStep,
                // so bin j sits at startFrequency + j × frequencyStep. For example, with a step of
                // 27,343.75 Hz, a peak in bin 100 of a segment starting at 20 MHz reports about
                // 22.734 MHz. The strict > keeps the lowest-frequency bin when magnitudes tie.
                for ( UInt32 j = 0; j < dataHeader.numPoints; j++) {
                    if (fftDataArray[j] > maxMag) {
                        maxFreq = freq;
                        maxMag = fftDataArray[j];
                    }
                    freq += dataHeader.frequencyStep;
                }
            }

            // Builds a space-separated list of the header's set flags, such as " last missingData
            // ", which is appended to the log line.
            String extra = " ";
            if (dataHeader.IsLastBlock) { extra += "last "; }
            if (dataHeader.IsMissingData) { extra += "missingData "; }
            if (dataHeader.IsSegmentTimeout) { extra += "timeout "; }
            if (dataHeader.IsTimeQuestionable) { extra += "timeQuestionable "; }

            // Start frequency converted from Hz to MHz for printing; for example, 30,000,000 Hz
            // prints as 30.000.
            Double startFreq = dataHeader.startFrequency / 1e6;
            // One line per segment. It shows the callback count zero-padded to four digits (for
            // example 0007), the slot, the sensor name, the FFT error and the workspace in hex. It
            // then gives the header's sequence, segment index, start frequency, point count,
            // average duration, timestamp and flags, plus the peak frequency in MHz and its
            // magnitude.
            if (verbose) {
                Console.WriteLine(
                        callbackCount.ToString("d4") +
                        " " + idx +
                        " " + sensorName +
                        " err: " + err +
                        " " + dataHeader.userWorkspace.ToString("X") +
                        " seq: " + dataHeader.sequenceNumber +
                        " index: " + dataHeader.segmentIndex +
                        " startFreq: " + startFreq.ToString("f3") +
                        " numPts: " + dataHeader.numPoints +
                        " avgDur: " + dataHeader.averageDuration.ToString("f6") +
                        " time: " + timeStamp.ToString() +
                        extra +
                        " maxFreq: " + (maxFreq / 1e6).ToString("f3") +
                        " maxMag: " + maxMag.ToString("f3") +
                        " flags: " + dataHeader.sweepFlags
                        );
            }

            // On a header marked as the last block, queries the sweep status at index 0 and prints
            // the elapsed seconds. This line is printed whatever verbose is set to, and the status
            // call's error is not asserted.
            if (dataHeader.IsLastBlock) {
                SweepStatus status;
                Double elapsedSec ;
                err = EvsaTiaLib.salGetSweepStatus2(dataHeader.measHandle, 0,
                    out status,
                    out elapsedSec);
                Console.WriteLine("last for " + sensorName + " elapsed: " + elapsedSec + " fftStatus: " + status);
            }

            bool callbacksDone = false ;

            // Completion needs a nonzero target. With numSegmentsExpected = 24, the 24th callback
            // and every later one count as done.
            if (numSegmentsExpected > 0) {
                if (callbackCount >= numSegmentsExpected) {
                    callbacksDone = true ;
                }
            }

            // Each completing callback overwrites userWorkspace with its own header value and sets
            // the handle again. The test therefore asserts on whichever value was stored last
            // before it reads it.
            if( callbacksDone ) {
                userWorkspace = dataHeader.userWorkspace ;
                waitHandle.Set() ;
                Console.WriteLine( "callbacks completed" ) ;
            }

            // Returns 0 on every path, so the callback never reports a status back to the sweep.
            return 0;
        }

        /// <summary>
        /// Two sweeps of three adjacent 20 MHz segments on four sensors, with every segment
        /// synchronized. The test checks that all 24 segments arrive and that none is missing data.
        /// It also checks that the four sensors' timestamps for each segment slot lie within 100 ns
        /// of one another.
        /// </summary>
        [TestMethod]
        public void syncFft() {

            // Opens the group and adds the four sensors. The order of these calls is the order the
            // name and handle checks below expect.
            err = EvsaTiaLib.salOpenSensorGroup2(out sensorGroupHandle, smsHandle);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            err = EvsaTiaLib.salSensorGroupAddSensor(sensorGroupHandle, sensorName1);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            err = EvsaTiaLib.salSensorGroupAddSensor(sensorGroupHandle, sensorName2);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            err = EvsaTiaLib.salSensorGroupAddSensor(sensorGroupHandle, sensorName3);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            err = EvsaTiaLib.salSensorGroupAddSensor(sensorGroupHandle, sensorName4);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // Confirms the group holds exactly four sensors, which the per-sensor workspace array,
            // the four timestamp arrays and the four miss flags all assume.
            UInt32 numSensors = 0;
            err = EvsaTiaLib.salSensorGroupGetNumber(sensorGroupHandle,
                    out numSensors);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            Assert.AreEqual(4u, numSensors);

            //set up the data callback prior to calling salMeasInit()
            dataCallback =
                new SAL_SEGMENT_CALLBACK(syncFftDataCallback);

            //set up the array of sweep parameters
            SweepParms sweepParms = new SweepParms();
            // A single workspace value stored in the sweep parameters, separate from the
            // per-sensor array built below. The final assertion compares the stored workspace only
            // against that per-sensor array.
            if (IntPtr.Size == 8) {
                sweepParms.userWorkspace = new IntPtr(0x123456789abcdef);
            } else {
                sweepParms.userWorkspace = new IntPtr(0x12345678);
            }

            //If the user workspace is common for all of the sensors
            //then there is no need to set up the extra memory,
            //just pass it in for each sensors sweep.  this case is
            //demonstrated below for the 4th array
            IntPtr[] userWorkspaceArray = new IntPtr[numSensors];
            // One workspace value per sensor: a base with a zero low byte plus the sensor index.
            // Entry i therefore has low byte i, and the callback maps it back to slot i; entry 3,
            // for example, ends in 0x03.
            for (UInt32 i = 0; i < numSensors; i++) {

                if (IntPtr.Size == 8) {
                    // unchecked lets this constant, which exceeds long.MaxValue and so is typed as
                    // ulong, be reinterpreted as a negative long instead of failing to compile.
                    userWorkspaceArray[i] = new IntPtr(i + unchecked((long)0xabcdefaa00000000));
                } else {
                    userWorkspaceArray[i] = new IntPtr(i + 0x12340000);
                }
            }

            sweepParms.numSweeps = 2;
            sweepParms.numSegments = 3;
            // 2 sweeps × 3 segments × 4 sensors gives 24, one callback for each segment of each
            // sensor.
            numSegmentsExpected = sweepParms.numSweeps * sweepParms.numSegments * numSensors;
            sweepParms.window = WindowType.Window_hann;
            sweepParms.dataType = DataType.Complex32;
            // 1 synchronizes every segment here; the first-segment-only test uses 2 instead.
            sweepParms.syncSweepEnable = 1;
            sweepParms.monitorMode = MonitorMode.MonitorMode_off;

            // Width of each segment in Hz, used to space the centre frequencies.
            Double segBw = 20e6;

            FrequencySegment[] segArray =
                new FrequencySegment[sweepParms.numSegments];
            // Every segment uses the same FFT size, averaging, sample rate and data settings; only
            // the centre frequency changes with i.
            for (UInt32 i = 0; i < sweepParms.numSegments; i++) {
                segArray[i].antenna = AntennaType.Auto;
                segArray[i].preamp = 0;
                segArray[i].numFftPoints = 1024;
                segArray[i].averageType = AverageType.Average_peak;
                segArray[i].numAverages = 100;
                // Keeps 1024 / 1.4 ≈ 731.4 bins, truncated to 731, out of each 1024-point FFT.
                segArray[i].numPoints = (UInt32)(segArray[i].numFftPoints / 1.4);
                // Centres the kept bins: (1024 − 731) / 2 trims about 146 bins from each edge.
                segArray[i].firstPoint = (segArray[i].numFftPoints - segArray[i].numPoints) / 2;
                segArray[i].attenuation = 0;
                // Segment i is centred at 20 MHz + 10 MHz + i × 20 MHz, giving 30, 50 and 70 MHz.
                // The three 20 MHz segments therefore meet edge to edge and span 20–80 MHz.
                segArray[i].centerFrequency = 20e6 + segBw / 2.0 + i * segBw;
                segArray[i].sampleRate = 28e6;
                segArray[i].mixerLevel = 0;
                segArray[i].overlapType = OverlapType.OverlapType_on;
                segArray[i].dataType = FftDataType.FftData_db;
                segArray[i].noTunerChange = 0;
                segArray[i].noDataTransfer = 0;
            }

            //set up the sync sweep controls
            SyncSweepControl syncControl = new SyncSweepControl();

            // Sync timing controls in seconds. minSegmentDurationClamp also feeds the wait-time
            // calculation below.
            syncControl.minSegmentDurationClamp = 0.001;
            syncControl.minSweepDurationClamp = 0.5;
            syncControl.segmentPadTime = 0;
            syncControl.sweepStartDelay = 0.5;

            // Initializes the synchronized sweep for the whole group with the callback and the
            // per-sensor workspaces. The parameter structs are passed by ref, so the call can
            // write back into them.
            err = EvsaTiaLib.salSyncSweepInit(out measHandle, smsHandle,
                sensorGroupHandle,
                ref sweepParms, ref segArray, ref syncControl,
                dataCallback, userWorkspaceArray);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // Reads the sensor count and names back from the measurement to confirm it kept all
            // four sensors in the order they were added. Only the first two names are compared.
            UInt32 numSweepSensors;
            err = EvsaTiaLib.salSyncSweepGetNumSensors(
                measHandle, out numSweepSensors);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            Assert.AreEqual(numSensors, numSweepSensors);

            String[] sensorNames = new String[numSensors];
            err = EvsaTiaLib.salSyncSweepGetSensorNames(
                measHandle, sensorNames);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            Assert.AreEqual(numSensors, (UInt32)sensorNames.Length);
            //sensors were added in order
            Assert.AreEqual(sensorName1, sensorNames[0]);
            Assert.AreEqual(sensorName2, sensorNames[1]);

            // Handles come back in the same order, and each is resolved to its name so that handle
            // index and name agree. Handle 0 also supplies the clock for the start time below.
            IntPtr[] sensorHandles = new IntPtr[numSensors];
            err = EvsaTiaLib.salSyncSweepGetSensorHandles(
                measHandle, sensorHandles);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            Assert.AreEqual(numSensors, (UInt32)sensorHandles.Length);

            String currentSensorName;
            for (UInt32 i = 0; i < sensorHandles.Length; i++) {
                err = EvsaTiaLib.salGetSensorAttribute2(
                    sensorHandles[i], SensorAttribute.SENSOR_NAME, out currentSensorName);
                Assert.AreEqual(SalError.SAL_ERR_NONE, err);
                switch (i) {
                    case 0:
                        Assert.AreEqual(sensorName1, currentSensorName);
                        break;
                    case 1:
                        Assert.AreEqual(sensorName2, currentSensorName);
                        break;
                }
            }

            // Resizes the four timestamp arrays to numSweeps × numSegments = 6 and clears the miss
            // flags just before starting, so the state the callback writes starts fresh for this
            // sweep.
            timeStampsSensor0 = new TimeInfo[sweepParms.numSweeps * sweepParms.numSegments];
            timeStampsSensor1 = new TimeInfo[sweepParms.numSweeps * sweepParms.numSegments];
            timeStampsSensor2 = new TimeInfo[sweepParms.numSweeps * sweepParms.numSegments];
            timeStampsSensor3 = new TimeInfo[sweepParms.numSweeps * sweepParms.numSegments];
            for (UInt32 i = 0; i < 4; i++) {
                miss[i] = false ;
            }

            //start the sweeps
            TimeInfo startTime ;
            // The start time comes from sensor 0's clock: add 1.5 s, then zero the nanoseconds so
            // that every sensor starts on a whole second. If Add carries into seconds, 1000.7 s
            // becomes 1002.2 s and then 1002.0 s, 1.3 s ahead; 1000.2 s becomes 1001.0 s, 0.8 s
            // ahead.
            err = EvsaTiaLib.salGetSensorTime( sensorHandles[0], out startTime ) ;
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            TimeDuration duration = new TimeDuration( 1.5 ) ;
            startTime.Add( duration ) ;
            startTime.timestampNSeconds = 0 ;

            // The truncated time is passed as the absolute start, so delayNsec is 0 here.
            UInt32 delaySec = startTime.timestampSeconds ;
            UInt32 delayNsec = startTime.timestampNSeconds ;

            // Starts the sweep at that absolute sensor time; from this point the callback may run
            // until the test ends.
            err = EvsaTiaLib.salSyncSweepStart(measHandle,
                    delaySec, delayNsec);

            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // Wait time is ceil(0.001 × 2 × 3 × 1.1) = ceil(0.0066) = 1 s, which the floor below
            // raises to 5 s.
            int sleepSec = (int) Math.Ceiling( syncControl.minSegmentDurationClamp * sweepParms.numSweeps * sweepParms.numSegments * 1.1 ) ;

            // Floors the wait at 5 s. All five tests here compute less than that, so each one
            // waits 5 s.
            if( sleepSec < 5 ) {
                sleepSec = 5 ;
            }

            Console.WriteLine( "Waiting: " + sleepSec );

            TimeSpan timeout = new TimeSpan( 0, 0, sleepSec ) ;

            // Blocks until the callback sets the handle or the timeout passes. The return value is
            // ignored, so a timeout is caught by the count assertion that follows.
            waitHandle.WaitOne( timeout ) ;

            Console.WriteLine("numSegmentsExpected: " + numSegmentsExpected + " callbackCount: " + callbackCount);
            // The ≥ comparison accepts callbacks beyond the expected count.
            Assert.IsTrue(numSegmentsExpected <= callbackCount);
            // The workspace stored by the completing callback must be one of the four per-sensor
            // values built above.
            CollectionAssert.Contains(userWorkspaceArray, userWorkspace);

            //verify timestamps are reasonable  OK for max duration between
            //timestamps to be up to a 100 nsec
            for (UInt32 i = 0; i < sweepParms.numSweeps * sweepParms.numSegments; i++) {
                // For segment slot i, this and the five blocks below compare all six sensor pairs
                // (1−0, 2−0, 3−0, 2−1, 3−1, 3−2) and keep the largest absolute difference, in
                // seconds, in absDiff.
                TimeDuration diff = timeStampsSensor1[i].subtract(timeStampsSensor0[i]);
                double absDiff = Math.Abs( diff.ToDouble() ) ;

                diff = timeStampsSensor2[i].subtract(timeStampsSensor0[i]);
                double absDiff2 = Math.Abs(diff.ToDouble());
                if( absDiff2 > absDiff ) {
                    absDiff = absDiff2 ;
                }

                diff = timeStampsSensor3[i].subtract(timeStampsSensor0[i]);
                absDiff2 = Math.Abs(diff.ToDouble());
                if( absDiff2 > absDiff ) {
                    absDiff = absDiff2 ;
                }

                diff = timeStampsSensor2[i].subtract(timeStampsSensor1[i]);
                absDiff2 = Math.Abs(diff.ToDouble());
                if( absDiff2 > absDiff ) {
                    absDiff = absDiff2 ;
                }

                diff = timeStampsSensor3[i].subtract(timeStampsSensor1[i]);
                absDiff2 = Math.Abs(diff.ToDouble());
                if( absDiff2 > absDiff ) {
                    absDiff = absDiff2 ;
                }

                diff = timeStampsSensor3[i].subtract(timeStampsSensor2[i]);
                absDiff2 = Math.Abs(diff.ToDouble());
                if( absDiff2 > absDiff ) {
                    absDiff = absDiff2 ;
                }

                // Fails when the widest spread among the four sensors for this slot exceeds 0.1e-6
                // s. For example, pairs 40 ns apart pass, but a single pair 120 ns apart fails.
                Assert.IsTrue( absDiff <= 0.1e-6 ) ;
            }


            // Prints every flagged sensor slot before asserting, so the log lists all of them even
            // though the first failing assertion ends the test.
            for (UInt32 i = 0; i < 4; i++) {
                if ( miss[i] ) {
                    Console.WriteLine( "Missing data from sensor idx: " + i ) ;
                }
            }

            for (UInt32 i = 0; i < 4; i++) {
                Assert.IsFalse(miss[i]);
            }
        }

        //verify that segments fired from asynchronous in synchronous mode
        //are delayed to start "in sync" with the first measurements in the
        //next sweep.
        [TestMethod]
        public void syncFftFirstSegmentOnly() {
            // One sweep of 11 segments with 700 averages, synchronized only on the first segment.
            // After confirming all 44 callbacks arrive, it measures each sensor's time from its
            // first to its last segment and takes the largest. It then logs how far that exceeds a
            // computed acquisition time and asserts no missing data. Logging is switched on again
            // here because verbose is static.
            verbose = true;
            err = EvsaTiaLib.salOpenSensorGroup2(out sensorGroupHandle, smsHandle);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            err = EvsaTiaLib.salSensorGroupAddSensor(sensorGroupHandle, sensorName1);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            err = EvsaTiaLib.salSensorGroupAddSensor(sensorGroupHandle, sensorName2);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            err = EvsaTiaLib.salSensorGroupAddSensor(sensorGroupHandle, sensorName3);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            err = EvsaTiaLib.salSensorGroupAddSensor(sensorGroupHandle, sensorName4);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            UInt32 numSensors = 0;
            err = EvsaTiaLib.salSensorGroupGetNumber(sensorGroupHandle,
                    out numSensors);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            Assert.AreEqual(4u, numSensors);

            //set up the data callback prior to calling salMeasInit()
            dataCallback =
                new SAL_SEGMENT_CALLBACK(syncFftDataCallback);

            //set up the array of sweep parameters
            SweepParms sweepParms = new SweepParms();
            if (IntPtr.Size == 8) {
                sweepParms.userWorkspace = new IntPtr(0x123456789abcdef);
            } else {
                sweepParms.userWorkspace = new IntPtr(0x12345678);
            }

            //If the user workspace is common for all of the sensors
            //then there is no need to set up the extra memory,
            //just pass it in for each sensors sweep.  this case is
            //demonstrated below for the 4th array
            IntPtr[] userWorkspaceArray = new IntPtr[numSensors];
            for (UInt32 i = 0; i < numSensors; i++) {

                if (IntPtr.Size == 8) {
                    userWorkspaceArray[i] = new IntPtr(i + unchecked((long)0xabcdefaa00000000));
                } else {
                    userWorkspaceArray[i] = new IntPtr(i + 0x12340000);
                }
            }

            sweepParms.numSweeps = 1;
            sweepParms.numSegments = 11;
            // 1 sweep × 11 segments × 4 sensors gives 44 callbacks expected.
            numSegmentsExpected = sweepParms.numSweeps * sweepParms.numSegments * numSensors;
            sweepParms.window = WindowType.Window_hann;
            sweepParms.dataType = DataType.Complex32;
            sweepParms.syncSweepEnable = 2; // first segment only
            sweepParms.monitorMode = MonitorMode.MonitorMode_off;

            Double segBw = 20e6;

            FrequencySegment[] segArray =
                new FrequencySegment[sweepParms.numSegments];
            for (UInt32 i = 0; i < sweepParms.numSegments; i++) {
                segArray[i].antenna = AntennaType.Auto;
                segArray[i].preamp = 0;
                segArray[i].numFftPoints = 1024;
                segArray[i].averageType = AverageType.Average_peak;
                // 700 averages instead of the first test's 100; measDuration below grows with this
                // value.
                segArray[i].numAverages = 700;
                segArray[i].numPoints = (UInt32)(segArray[i].numFftPoints / 1.4);
                segArray[i].firstPoint = (segArray[i].numFftPoints - segArray[i].numPoints) / 2;
                segArray[i].attenuation = 0;
                // The same centre formula as the first test, giving 30, 50, …, 230 MHz for i =
                // 0…10.
                segArray[i].centerFrequency = 20e6 + segBw / 2.0 + i * segBw;
                segArray[i].sampleRate = 28e6;
                segArray[i].mixerLevel = 0;
                segArray[i].overlapType = OverlapType.OverlapType_on;
                segArray[i].dataType = FftDataType.FftData_db;
                segArray[i].noTunerChange = 0;
                segArray[i].noDataTransfer = 0;
            }

            //set up the sync sweep controls
            SyncSweepControl syncControl = new SyncSweepControl();

            syncControl.minSegmentDurationClamp = 0.1;
            syncControl.minSweepDurationClamp = 0.5;
            syncControl.segmentPadTime = 0;
            syncControl.sweepStartDelay = 0.5;

            err = EvsaTiaLib.salSyncSweepInit(out measHandle, smsHandle,
                sensorGroupHandle,
                ref sweepParms, ref segArray, ref syncControl,
                dataCallback, userWorkspaceArray);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            UInt32 numSweepSensors;
            err = EvsaTiaLib.salSyncSweepGetNumSensors(
                measHandle, out numSweepSensors);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            Assert.AreEqual(numSensors, numSweepSensors);

            String[] sensorNames = new String[numSensors];
            err = EvsaTiaLib.salSyncSweepGetSensorNames(
                measHandle, sensorNames);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            Assert.AreEqual(numSensors, (UInt32)sensorNames.Length);
            //sensors were added in order
            Assert.AreEqual(sensorName1, sensorNames[0]);
            Assert.AreEqual(sensorName2, sensorNames[1]);

            IntPtr[] sensorHandles = new IntPtr[numSensors];
            err = EvsaTiaLib.salSyncSweepGetSensorHandles(
                measHandle, sensorHandles);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            Assert.AreEqual(numSensors, (UInt32)sensorHandles.Length);

            String currentSensorName;
            for (UInt32 i = 0; i < sensorHandles.Length; i++) {
                err = EvsaTiaLib.salGetSensorAttribute2(
                    sensorHandles[i], SensorAttribute.SENSOR_NAME, out currentSensorName);
                Assert.AreEqual(SalError.SAL_ERR_NONE, err);
                switch (i) {
                    case 0:
                        Assert.AreEqual(sensorName1, currentSensorName);
                        break;
                    case 1:
                        Assert.AreEqual(sensorName2, currentSensorName);
                        break;
                }
            }

            // Eleven timestamp slots per sensor, one for each segment of the single sweep.
            timeStampsSensor0 = new TimeInfo[sweepParms.numSweeps * sweepParms.numSegments];
            timeStampsSensor1 = new TimeInfo[sweepParms.numSweeps * sweepParms.numSegments];
            timeStampsSensor2 = new TimeInfo[sweepParms.numSweeps * sweepParms.numSegments];
            timeStampsSensor3 = new TimeInfo[sweepParms.numSweeps * sweepParms.numSegments];
            for (UInt32 i = 0; i < 4; i++) {
                miss[i] = false ;
            }

            //start the sweeps
            TimeInfo startTime ;
            err = EvsaTiaLib.salGetSensorTime( sensorHandles[0], out startTime ) ;
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            TimeDuration duration = new TimeDuration( 1.5 ) ;
            startTime.Add( duration ) ;
            startTime.timestampNSeconds = 0 ;

            UInt32 delaySec = startTime.timestampSeconds ;
            UInt32 delayNsec = startTime.timestampNSeconds ;

            err = EvsaTiaLib.salSyncSweepStart(measHandle,
                    delaySec, delayNsec);

            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // ceil(0.1 × 1 × 11 × 1.1) = ceil(1.21) = 2 s, which the 5 s floor then overrides.
            int sleepSec = (int) Math.Ceiling( syncControl.minSegmentDurationClamp * sweepParms.numSweeps * sweepParms.numSegments * 1.1 ) ;

            if( sleepSec < 5 ) {
                sleepSec = 5 ;
            }

            Console.WriteLine( "Waiting: " + sleepSec );

            TimeSpan timeout = new TimeSpan( 0, 0, sleepSec ) ;

            waitHandle.WaitOne( timeout ) ;

            Console.WriteLine("numSegmentsExpected: " + numSegmentsExpected + " callbackCount: " + callbackCount);
            Assert.IsTrue(numSegmentsExpected <= callbackCount);
            CollectionAssert.Contains(userWorkspaceArray, userWorkspace);

            //verify timestamps are reasonable  OK for max duration between
            //timestamps to be up to a 100 nsec
            TimeDuration diff;
            double absDiff, absDiff2;
            // lastIndex = 1 × 11 − 1 = 10, the final segment slot.
            UInt32 lastIndex = sweepParms.numSweeps * sweepParms.numSegments - 1 ;

            // Span for sensor slot 0 from its first to its last segment timestamp. It seeds both
            // the per-sensor value and the running maximum absDiff2.
            diff = timeStampsSensor0[lastIndex].subtract(timeStampsSensor0[0]);
            absDiff = Math.Abs( diff.ToDouble() ) ;
            absDiff2 = Math.Abs(diff.ToDouble());

            Console.WriteLine( "diff " + sensorName1 + " " + absDiff + " " + timeStampsSensor0[0] ) ;

            // Each remaining sensor computes its own span, prints it with its first timestamp, and
            // raises absDiff2 when larger. absDiff2 ends as the largest first-to-last span over
            // the four sensors.
            diff = timeStampsSensor1[lastIndex].subtract(timeStampsSensor1[0]);
            absDiff = Math.Abs( diff.ToDouble() ) ;
            if( absDiff > absDiff2 ) {
                absDiff2 = absDiff ;
            }
            Console.WriteLine( "diff " + sensorName2 + " " + absDiff + " " + timeStampsSensor1[0] ) ;

            diff = timeStampsSensor2[lastIndex].subtract(timeStampsSensor2[0]);
            absDiff = Math.Abs( diff.ToDouble() ) ;
            if( absDiff > absDiff2 ) {
                absDiff2 = absDiff ;
            }
            Console.WriteLine( "diff " + sensorName3 + " " + absDiff + " " + timeStampsSensor2[0] ) ;

            diff = timeStampsSensor3[lastIndex].subtract(timeStampsSensor3[0]);
            absDiff = Math.Abs( diff.ToDouble() ) ;
            if( absDiff > absDiff2 ) {
                absDiff2 = absDiff ;
            }
            Console.WriteLine( "diff " + sensorName4 + " " + absDiff + " " + timeStampsSensor3[0] ) ;

            Console.WriteLine( "maxDiff " + absDiff2 ) ;

            // Expected acquisition time: 1024 / 28e6 ≈ 36.57 µs per FFT, × (700 + 1) ≈ 25.64 ms, /
            // 2 ≈ 12.82 ms, × 11 segments ≈ 0.141 s.
            double measDuration = segArray[0].numFftPoints / segArray[0].sampleRate *
                (segArray[0].numAverages + 1) / 2 * sweepParms.numSegments ;

            // The part of the largest span that measDuration does not account for. For example, a
            // 0.30 s span gives about 0.159 s of overhead and 0.0145 s per segment. These figures
            // are printed only, never asserted.
            double overhead = absDiff2 - measDuration ;

            double overheadPerSegment = overhead / sweepParms.numSegments ;

            Console.WriteLine( "measDelay          "+measDuration ) ;

            Console.WriteLine( "overhead           " + overhead ) ;
            Console.WriteLine( "overheadPerSegment " + overheadPerSegment ) ;

            // As in the fully synchronized test, only missing data fails the test here; the timing
            // figures above are for the log.
            for (UInt32 i = 0; i < 4; i++) {
                if ( miss[i] ) {
                    Console.WriteLine( "Missing data from sensor idx: " + i ) ;
                }
            }

            for (UInt32 i = 0; i < 4; i++) {
                Assert.IsFalse(miss[i]);
            }
        }

        //test support for using the TG as a tuner.
        [TestMethod]
        public void syncFftNoTuner () {

            // Two sweeps of 16 segments in which only segment 0 has noTunerChange = 0. The test
            // expects 128 callbacks within the wait and checks only the count and the stored
            // workspace.
            err = EvsaTiaLib.salOpenSensorGroup2(out sensorGroupHandle, smsHandle);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            err = EvsaTiaLib.salSensorGroupAddSensor(sensorGroupHandle, sensorName1);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            err = EvsaTiaLib.salSensorGroupAddSensor(sensorGroupHandle, sensorName2);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            err = EvsaTiaLib.salSensorGroupAddSensor(sensorGroupHandle, sensorName3);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            err = EvsaTiaLib.salSensorGroupAddSensor(sensorGroupHandle, sensorName4);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            UInt32 numSensors = 0;
            err = EvsaTiaLib.salSensorGroupGetNumber(sensorGroupHandle,
                    out numSensors);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            Assert.AreEqual(4u, numSensors);

            //set up the data callback prior to calling salMeasInit()
            dataCallback =
                new SAL_SEGMENT_CALLBACK(syncFftDataCallback);

            //set up the array of sweep parameters
            SweepParms sweepParms = new SweepParms();
            if (IntPtr.Size == 8) {
                sweepParms.userWorkspace = new IntPtr(0x123456789abcdef);
            } else {
                sweepParms.userWorkspace = new IntPtr(0x12345678);
            }

            //If the user workspace is common for all of the sensors
            //then there is no need to set up the extra memory,
            //just pass it in for each sensors sweep.  this case is
            //demonstrated below for the 4th array
            IntPtr[] userWorkspaceArray = new IntPtr[numSensors];
            for (UInt32 i = 0; i < numSensors; i++) {

                if (IntPtr.Size == 8) {
                    userWorkspaceArray[i] = new IntPtr(i + unchecked((long)0xabcdefaa00000000));
                } else {
                    userWorkspaceArray[i] = new IntPtr(i + 0x12340000);
                }
            }

            sweepParms.numSweeps = 2;
            sweepParms.numSegments = 16;
            // 2 × 16 × 4 gives 128 callbacks expected.
            numSegmentsExpected = sweepParms.numSweeps * sweepParms.numSegments * numSensors;
            sweepParms.window = WindowType.Window_hann;
            sweepParms.dataType = DataType.Complex32;
            sweepParms.syncSweepEnable = 1;
            sweepParms.monitorMode = MonitorMode.MonitorMode_off;

            Double segBw = 20e6;

            FrequencySegment[] segArray =
                new FrequencySegment[sweepParms.numSegments];
            for (UInt32 i = 0; i < sweepParms.numSegments; i++) {
                segArray[i].antenna = AntennaType.Auto;
                segArray[i].preamp = 0;
                segArray[i].numFftPoints = 1024;
                segArray[i].averageType = AverageType.Average_peak;
                segArray[i].numAverages = 700;
                segArray[i].numPoints = (UInt32)(segArray[i].numFftPoints / 1.4);
                segArray[i].firstPoint = (segArray[i].numFftPoints - segArray[i].numPoints) / 2;
                segArray[i].attenuation = 0;
                // Without the half-width offset used in the first two tests, centres run 20, 40,
                // …, 320 MHz for i = 0…15.
                segArray[i].centerFrequency = 20e6 + i * segBw ;
                segArray[i].sampleRate = 28e6;
                segArray[i].mixerLevel = 0;
                segArray[i].overlapType = OverlapType.OverlapType_on;
                segArray[i].dataType = FftDataType.FftData_db;
                // Segment 0 gets noTunerChange = 0; segments 1 to 15 get 1.
                if (i == 0) {
                    segArray[i].noTunerChange = 0;
                } else {
                    segArray[i].noTunerChange = 1;
                }
                segArray[i].noDataTransfer = 0;
            }

            //set up the sync sweep controls
            SyncSweepControl syncControl = new SyncSweepControl();

            // set these as low as can be clamped so unit can run faster
            syncControl.minSegmentDurationClamp = 0.025;
            // Sweep clamp of 50 ms, twice the 25 ms segment clamp set just above.
            syncControl.minSweepDurationClamp = 0.050;
            syncControl.segmentPadTime = 0;
            syncControl.sweepStartDelay = 0.5;

            err = EvsaTiaLib.salSyncSweepInit(out measHandle, smsHandle,
                sensorGroupHandle,
                ref sweepParms, ref segArray, ref syncControl,
                dataCallback, userWorkspaceArray);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            UInt32 numSweepSensors;
            err = EvsaTiaLib.salSyncSweepGetNumSensors(
                measHandle, out numSweepSensors);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            Assert.AreEqual(numSensors, numSweepSensors);

            String[] sensorNames = new String[numSensors];
            err = EvsaTiaLib.salSyncSweepGetSensorNames(
                measHandle, sensorNames);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            Assert.AreEqual(numSensors, (UInt32)sensorNames.Length);
            //sensors were added in order
            Assert.AreEqual(sensorName1, sensorNames[0]);
            Assert.AreEqual(sensorName2, sensorNames[1]);

            IntPtr[] sensorHandles = new IntPtr[numSensors];
            err = EvsaTiaLib.salSyncSweepGetSensorHandles(
                measHandle, sensorHandles);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            Assert.AreEqual(numSensors, (UInt32)sensorHandles.Length);

            String currentSensorName;
            for (UInt32 i = 0; i < sensorHandles.Length; i++) {
                err = EvsaTiaLib.salGetSensorAttribute2(
                    sensorHandles[i], SensorAttribute.SENSOR_NAME, out currentSensorName);
                Assert.AreEqual(SalError.SAL_ERR_NONE, err);
                switch (i) {
                    case 0:
                        Assert.AreEqual(sensorName1, currentSensorName);
                        break;
                    case 1:
                        Assert.AreEqual(sensorName2, currentSensorName);
                        break;
                }
            }

            //start the sweeps
            TimeInfo startTime ;
            // This test neither resizes the timestamp arrays nor clears the miss flags; the
            // callback writes into the arrays as they stand, at each header's segmentIndex.
            err = EvsaTiaLib.salGetSensorTime( sensorHandles[0], out startTime ) ;
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            TimeDuration duration = new TimeDuration( 1.5 ) ;
            startTime.Add( duration ) ;
            startTime.timestampNSeconds = 0 ;

            UInt32 delaySec = startTime.timestampSeconds ;
            UInt32 delayNsec = startTime.timestampNSeconds ;

            err = EvsaTiaLib.salSyncSweepStart(measHandle,
                    delaySec, delayNsec);

            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // ceil(0.025 × 2 × 16 × 1.1) = ceil(0.88) = 1 s, so the 5 s floor sets the wait.
            int sleepSec = (int) Math.Ceiling( syncControl.minSegmentDurationClamp * sweepParms.numSweeps * sweepParms.numSegments * 1.1 ) ;

            if( sleepSec < 5 ) {
                sleepSec = 5 ;
            }

            Console.WriteLine( "Waiting: " + sleepSec );

            TimeSpan timeout = new TimeSpan( 0, 0, sleepSec ) ;

            waitHandle.WaitOne( timeout ) ;

            Console.WriteLine("numSegmentsExpected: " + numSegmentsExpected + " callbackCount: " + callbackCount);
            // The test ends after these two checks. Missing data shows only as "missingData" in
            // the verbose log line and is not asserted.
            Assert.IsTrue(numSegmentsExpected <= callbackCount);
            CollectionAssert.Contains(userWorkspaceArray, userWorkspace);
        }

        //test support for not using the TG as digitizer
        [TestMethod]
        public void syncFftNoData () {

            // Four sweeps of three segments, where segment 0 carries a different noDataTransfer
            // value from the other two. The completion target counts sweeps × sensors rather than
            // segments.
            err = EvsaTiaLib.salOpenSensorGroup2(out sensorGroupHandle, smsHandle);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            err = EvsaTiaLib.salSensorGroupAddSensor(sensorGroupHandle, sensorName1);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            err = EvsaTiaLib.salSensorGroupAddSensor(sensorGroupHandle, sensorName2);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            err = EvsaTiaLib.salSensorGroupAddSensor(sensorGroupHandle, sensorName3);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            err = EvsaTiaLib.salSensorGroupAddSensor(sensorGroupHandle, sensorName4);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            UInt32 numSensors = 0;
            err = EvsaTiaLib.salSensorGroupGetNumber(sensorGroupHandle,
                    out numSensors);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            Assert.AreEqual(4u, numSensors);

            //set up the data callback prior to calling salMeasInit()
            dataCallback =
                new SAL_SEGMENT_CALLBACK(syncFftDataCallback);

            //set up the array of sweep parameters
            SweepParms sweepParms = new SweepParms();
            if (IntPtr.Size == 8) {
                sweepParms.userWorkspace = new IntPtr(0x123456789abcdef);
            } else {
                sweepParms.userWorkspace = new IntPtr(0x12345678);
            }

            //If the user workspace is common for all of the sensors
            //then there is no need to set up the extra memory,
            //just pass it in for each sensors sweep.  this case is
            //demonstrated below for the 4th array
            IntPtr[] userWorkspaceArray = new IntPtr[numSensors];
            for (UInt32 i = 0; i < numSensors; i++) {

                if (IntPtr.Size == 8) {
                    userWorkspaceArray[i] = new IntPtr(i + unchecked((long)0xabcdefaa00000000));
                } else {
                    userWorkspaceArray[i] = new IntPtr(i + 0x12340000);
                }
            }

            sweepParms.numSweeps = 4;
            sweepParms.numSegments = 3;
            // 4 sweeps × 4 sensors = 16. numSegments is left out of the product, so the callback
            // signals after 16 callbacks rather than the 48 a per-segment count would need.
            numSegmentsExpected = sweepParms.numSweeps * numSensors;
            sweepParms.window = WindowType.Window_hann;
            sweepParms.dataType = DataType.Complex32;
            sweepParms.syncSweepEnable = 1;
            sweepParms.monitorMode = MonitorMode.MonitorMode_off;

            Double segBw = 20e6;

            FrequencySegment[] segArray =
                new FrequencySegment[sweepParms.numSegments];
            for (UInt32 i = 0; i < sweepParms.numSegments; i++) {
                segArray[i].antenna = AntennaType.Auto;
                segArray[i].preamp = 0;
                segArray[i].numFftPoints = 1024;
                segArray[i].averageType = AverageType.Average_peak;
                segArray[i].numAverages = 700;
                segArray[i].numPoints = (UInt32)(segArray[i].numFftPoints / 1.4);
                segArray[i].firstPoint = (segArray[i].numFftPoints - segArray[i].numPoints) / 2;
                segArray[i].attenuation = 0;
                // Centres at 20, 40 and 60 MHz for i = 0, 1 and 2.
                segArray[i].centerFrequency = 20e6 + i * segBw ;
                segArray[i].sampleRate = 28e6;
                segArray[i].mixerLevel = 0;
                segArray[i].overlapType = OverlapType.OverlapType_on;
                segArray[i].dataType = FftDataType.FftData_db;
                segArray[i].noTunerChange = 0;
                // Segment 0 gets 0x1u << 14 = 16384; segments 1 and 2 get 0x1u << 4 = 16.
                if (i == 0) {
                    segArray[i].noDataTransfer = 0x1u << 14;
                } else {
                    segArray[i].noDataTransfer = 0x1u << 4;
                }
            }

            //set up the sync sweep controls
            SyncSweepControl syncControl = new SyncSweepControl();

            syncControl.minSegmentDurationClamp = 0.02;
            // The sweep clamp is derived from the segment clamp: 0.02 × 3 = 0.06 s.
            syncControl.minSweepDurationClamp = syncControl.minSegmentDurationClamp * sweepParms.numSegments;
            syncControl.segmentPadTime = 0;
            syncControl.sweepStartDelay = 0.5;

            err = EvsaTiaLib.salSyncSweepInit(out measHandle, smsHandle,
                sensorGroupHandle,
                ref sweepParms, ref segArray, ref syncControl,
                dataCallback, userWorkspaceArray);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            UInt32 numSweepSensors;
            err = EvsaTiaLib.salSyncSweepGetNumSensors(
                measHandle, out numSweepSensors);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            Assert.AreEqual(numSensors, numSweepSensors);

            String[] sensorNames = new String[numSensors];
            err = EvsaTiaLib.salSyncSweepGetSensorNames(
                measHandle, sensorNames);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            Assert.AreEqual(numSensors, (UInt32)sensorNames.Length);
            //sensors were added in order
            Assert.AreEqual(sensorName1, sensorNames[0]);
            Assert.AreEqual(sensorName2, sensorNames[1]);

            IntPtr[] sensorHandles = new IntPtr[numSensors];
            err = EvsaTiaLib.salSyncSweepGetSensorHandles(
                measHandle, sensorHandles);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            Assert.AreEqual(numSensors, (UInt32)sensorHandles.Length);

            String currentSensorName;
            for (UInt32 i = 0; i < sensorHandles.Length; i++) {
                err = EvsaTiaLib.salGetSensorAttribute2(
                    sensorHandles[i], SensorAttribute.SENSOR_NAME, out currentSensorName);
                Assert.AreEqual(SalError.SAL_ERR_NONE, err);
                switch (i) {
                    case 0:
                        Assert.AreEqual(sensorName1, currentSensorName);
                        break;
                    case 1:
                        Assert.AreEqual(sensorName2, currentSensorName);
                        break;
                }
            }

            //start the sweeps
            TimeInfo startTime ;
            err = EvsaTiaLib.salGetSensorTime( sensorHandles[0], out startTime ) ;
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            TimeDuration duration = new TimeDuration( 1.5 ) ;
            startTime.Add( duration ) ;
            startTime.timestampNSeconds = 0 ;

            UInt32 delaySec = startTime.timestampSeconds ;
            UInt32 delayNsec = startTime.timestampNSeconds ;

            err = EvsaTiaLib.salSyncSweepStart(measHandle,
                    delaySec, delayNsec);

            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // ceil(0.02 × 4 × 3 × 1.1) = ceil(0.264) = 1 s, raised to the 5 s floor.
            int sleepSec = (int) Math.Ceiling( syncControl.minSegmentDurationClamp * sweepParms.numSweeps * sweepParms.numSegments * 1.1 ) ;

            if( sleepSec < 5 ) {
                sleepSec = 5 ;
            }

            Console.WriteLine( "Waiting: " + sleepSec );

            TimeSpan timeout = new TimeSpan( 0, 0, sleepSec ) ;

            waitHandle.WaitOne( timeout ) ;

            Console.WriteLine("numSegmentsExpected: " + numSegmentsExpected + " callbackCount: " + callbackCount);
            // Passes once at least 16 callbacks have arrived and the stored workspace is one of
            // the four. As in the tuner test, timestamps and missing data are not checked.
            Assert.IsTrue(numSegmentsExpected <= callbackCount);
            CollectionAssert.Contains(userWorkspaceArray, userWorkspace);
        }

        //test support for sync sweep with unequal segment times
        [TestMethod]
        public void syncFftNonSync() {

            // One sweep of 15 segments in which segment 0 has noDataTransfer = 0 and segments 1 to
            // 14 have 1 << 12. The test expects 60 callbacks and checks only the count and the
            // stored workspace.
            err = EvsaTiaLib.salOpenSensorGroup2(out sensorGroupHandle, smsHandle);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            err = EvsaTiaLib.salSensorGroupAddSensor(sensorGroupHandle, sensorName1);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            err = EvsaTiaLib.salSensorGroupAddSensor(sensorGroupHandle, sensorName2);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            err = EvsaTiaLib.salSensorGroupAddSensor(sensorGroupHandle, sensorName3);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            err = EvsaTiaLib.salSensorGroupAddSensor(sensorGroupHandle, sensorName4);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            UInt32 numSensors = 0;
            err = EvsaTiaLib.salSensorGroupGetNumber(sensorGroupHandle,
                    out numSensors);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            Assert.AreEqual(4u, numSensors);

            //set up the data callback prior to calling salMeasInit()
            dataCallback =
                new SAL_SEGMENT_CALLBACK(syncFftDataCallback);

            //set up the array of sweep parameters
            SweepParms sweepParms = new SweepParms();
            if (IntPtr.Size == 8) {
                sweepParms.userWorkspace = new IntPtr(0x123456789abcdef);
            } else {
                sweepParms.userWorkspace = new IntPtr(0x12345678);
            }

            //If the user workspace is common for all of the sensors
            //then there is no need to set up the extra memory,
            //just pass it in for each sensors sweep.  this case is
            //demonstrated below for the 4th array
            IntPtr[] userWorkspaceArray = new IntPtr[numSensors];
            for (UInt32 i = 0; i < numSensors; i++) {

                if (IntPtr.Size == 8) {
                    userWorkspaceArray[i] = new IntPtr(i + unchecked((long)0xabcdefaa00000000));
                } else {
                    userWorkspaceArray[i] = new IntPtr(i + 0x12340000);
                }
            }

            sweepParms.numSweeps = 1;
            sweepParms.numSegments = 15;
            // Unlike the noDataTransfer test, this count includes numSegments: 1 × 15 × 4 = 60.
            numSegmentsExpected = sweepParms.numSweeps * sweepParms.numSegments * numSensors;
            sweepParms.window = WindowType.Window_hann;
            sweepParms.dataType = DataType.Complex32;
            sweepParms.syncSweepEnable = 1;
            sweepParms.monitorMode = MonitorMode.MonitorMode_off;

            Double segBw = 20e6;

            FrequencySegment[] segArray =
                new FrequencySegment[sweepParms.numSegments];
            for (UInt32 i = 0; i < sweepParms.numSegments; i++) {
                segArray[i].antenna = AntennaType.Auto;
                segArray[i].preamp = 0;
                segArray[i].numFftPoints = 1024;
                segArray[i].averageType = AverageType.Average_peak;
                segArray[i].numAverages = 700;
                segArray[i].numPoints = (UInt32)(segArray[i].numFftPoints / 1.4);
                segArray[i].firstPoint = (segArray[i].numFftPoints - segArray[i].numPoints) / 2;
                segArray[i].attenuation = 0;
                // Centres from 20 MHz up to 300 MHz in 20 MHz steps for i = 0…14.
                segArray[i].centerFrequency = 20e6 + i * segBw ;
                segArray[i].sampleRate = 28e6;
                segArray[i].mixerLevel = 0;
                segArray[i].overlapType = OverlapType.OverlapType_on;
                segArray[i].dataType = FftDataType.FftData_db;
                segArray[i].noTunerChange = 0;
                // Only segment 0 keeps 0; segments 1 to 14 get 1 << 12 = 4096.
                if ( i == 0 ) {
                    segArray[i].noDataTransfer = 0;
                } else {
                    segArray[i].noDataTransfer = 1 << 12;
                }
            }

            //set up the sync sweep controls
            SyncSweepControl syncControl = new SyncSweepControl();

            syncControl.minSegmentDurationClamp = 0.025;
            syncControl.minSweepDurationClamp = 0.050;
            syncControl.segmentPadTime = 0;
            syncControl.sweepStartDelay = 0.5;

            err = EvsaTiaLib.salSyncSweepInit(out measHandle, smsHandle,
                sensorGroupHandle,
                ref sweepParms, ref segArray, ref syncControl,
                dataCallback, userWorkspaceArray);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            UInt32 numSweepSensors;
            err = EvsaTiaLib.salSyncSweepGetNumSensors(
                measHandle, out numSweepSensors);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            Assert.AreEqual(numSensors, numSweepSensors);

            String[] sensorNames = new String[numSensors];
            err = EvsaTiaLib.salSyncSweepGetSensorNames(
                measHandle, sensorNames);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            Assert.AreEqual(numSensors, (UInt32)sensorNames.Length);
            //sensors were added in order
            Assert.AreEqual(sensorName1, sensorNames[0]);
            Assert.AreEqual(sensorName2, sensorNames[1]);

            IntPtr[] sensorHandles = new IntPtr[numSensors];
            err = EvsaTiaLib.salSyncSweepGetSensorHandles(
                measHandle, sensorHandles);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            Assert.AreEqual(numSensors, (UInt32)sensorHandles.Length);

            String currentSensorName;
            for (UInt32 i = 0; i < sensorHandles.Length; i++) {
                err = EvsaTiaLib.salGetSensorAttribute2(
                    sensorHandles[i], SensorAttribute.SENSOR_NAME, out currentSensorName);
                Assert.AreEqual(SalError.SAL_ERR_NONE, err);
                switch (i) {
                    case 0:
                        Assert.AreEqual(sensorName1, currentSensorName);
                        break;
                    case 1:
                        Assert.AreEqual(sensorName2, currentSensorName);
                        break;
                }
            }

            //start the sweeps
            TimeInfo startTime ;
            err = EvsaTiaLib.salGetSensorTime( sensorHandles[0], out startTime ) ;
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            TimeDuration duration = new TimeDuration( 1.5 ) ;
            startTime.Add( duration ) ;
            startTime.timestampNSeconds = 0 ;

            UInt32 delaySec = startTime.timestampSeconds ;
            UInt32 delayNsec = startTime.timestampNSeconds ;

            err = EvsaTiaLib.salSyncSweepStart(measHandle,
                    delaySec, delayNsec);

            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // ceil(0.025 × 1 × 15 × 1.1) = ceil(0.4125) = 1 s, raised to the 5 s floor.
            int sleepSec = (int) Math.Ceiling( syncControl.minSegmentDurationClamp * sweepParms.numSweeps * sweepParms.numSegments * 1.1 ) ;

            if( sleepSec < 5 ) {
                sleepSec = 5 ;
            }

            Console.WriteLine( "Waiting: " + sleepSec );

            TimeSpan timeout = new TimeSpan( 0, 0, sleepSec ) ;

            waitHandle.WaitOne( timeout ) ;

            Console.WriteLine("numSegmentsExpected: " + numSegmentsExpected + " callbackCount: " + callbackCount);
            // Success needs only the count and the stored workspace; this test does not compare
            // the sweep's timestamps.
            Assert.IsTrue(numSegmentsExpected <= callbackCount);
            CollectionAssert.Contains(userWorkspaceArray, userWorkspace);
        }
    }
}
