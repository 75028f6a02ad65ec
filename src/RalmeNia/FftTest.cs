/*
 * Runs MSTest tests that connect to a sensor, start FFT sweeps through the statically imported
 * library, and then check what comes back: how many records arrived, the workspace pointer echoed
 * in each header, two flag bits in sweepFlags, peak bins and frequency continuity between
 * segments. Most tests pass a segment callback. The callback counts records, logs timing and the
 * peak bin, and copies the flag bits and workspace into fields. It sets waitHandle when a stop
 * rule fires, while the test method waits on that handle with a timeout and then asserts on the
 * shared fields. Two tests pass no callback and instead pull records with salGetSegmentData, one
 * from a polling loop and one from a 1 ms timer. FftTestInitialize resets the shared counters
 * before each test, and one test interleaves geolocation measurements with a running sweep.
 */
using static EvsaTia.EvsaTiaLib;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using System;
using System.ComponentModel.Design;
using System.Threading;
using System.Timers;

namespace RalmeNia
{
	/// <summary>
	///This is a test class for FftTest and is intended
	///to contain all FftTest Unit Tests
	///</summary>
	[TestClass()]
	public class FftTest : BaseTest
	{
		/// <summary>
		/// Client name passed to every salConnectSensor2 call in this class, identifying this test
		/// program to the sensor.
		/// </summary>
		private const string applicationName = "FftTest.cs";
		/// <summary>
		/// Upper CPU alarm threshold written by cpuThresholdTest; while it is in force, that test
		/// expects bit 17 of the segment flags to read 0.
		/// </summary>
		private const float C_maxCpuAlarmThreshold = 3.0f;
		/// <summary>
		/// Lower CPU alarm threshold; while it is in force, cpuThresholdTest expects bit 17 of the
		/// segment flags to read 1.
		/// </summary>
		private const float C_minCpuAlarmThreshold = 0.0f;

		protected bool firstTime = true;

		/// <summary>
		/// Sensor timestamp of the previous record. Each handler subtracts it from the current
		/// timestamp to get the interval between records, and only then overwrites it, so that
		/// order must be kept.
		/// </summary>
		private TimeInfo lastTime;
		/// <summary>
		/// Running sum of intervals between records. When a stop rule fires it is divided in place
		/// by the record count, so from then on it holds a mean, which
		/// computeFftSegmentTableSizeTest compares with the requested segment duration.
		/// </summary>
		private double sumElapsed;
		/// <summary>
		/// Running sum of each interval minus the previous record's averaging time, turned into a
		/// mean in place at the same moment as sumElapsed.
		/// </summary>
		private double sumOverhead;
		/// <summary>
		/// averageDuration of the previous record. Example: a 0.120 s interval after a record whose
		/// averageDuration was 0.100 s adds 0.020 s of overhead.
		/// </summary>
		private double prevAverageDuration;

		/// <summary>
		/// Record count at which the handlers set waitHandle. A value of 0 turns this rule off, so
		/// only an error header, stopTest or a last block can end a wait early; otherwise the wait
		/// runs to its timeout.
		/// </summary>
		private uint numSweepsExpected;
		/// <summary>
		/// errorNum of the latest header seen by fftDataCallback; fftMeasureNetworkDisconnect polls
		/// it to leave its wait loop once the sensor reports a failure.
		/// </summary>
		private SalError lastFftErr;
		/// <summary>
		/// Bit 17 of the latest handled sweepFlags, as 0 or 1. The value -1 means no record has
		/// been handled since initialize, and it matches neither value the tests assert.
		/// </summary>
		private int cpuThresholdAlarmBit;
		/// <summary>
		/// Bit 7 of the latest handled sweepFlags, with the same 0, 1 or -1 encoding as the CPU
		/// alarm bit.
		/// </summary>
		private int freqOutOfBoundsBit;
		/// <summary>
		/// Set by a test method so that the next handled record releases waitHandle, whatever the
		/// record count.
		/// </summary>
		private bool stopTest;

		/// <summary>
		/// Separate event for geolocation completion, so locationCallback never releases a waiter
		/// that is waiting on sweep data. As an AutoResetEvent, each Set frees one WaitOne and then
		/// resets itself.
		/// </summary>
		protected EventWaitHandle waitHandleGeo = new AutoResetEvent(false);

		//segment vars
		private double expectedFirstFrequency;
		/// <summary>
		/// Start frequency that fftDataComputeCallback expects for the next segment; reset to
		/// expectedFirstFrequency whenever a header has segment index 0.
		/// </summary>
		private double nextStartFrequency;
		/// <summary>
		/// End frequency of the previous segment. A new segment must start exactly one
		/// frequencyStep above it.
		/// </summary>
		private double prevEndFrequency;
		/// <summary>
		/// Latched true once any segment starts somewhere other than expected. The callback never
		/// clears it, so the test clears it before starting the sweep.
		/// </summary>
		private bool startFreqProblemFlag;
		/// <summary>
		/// Latched true once the gap between consecutive segments differs from the header's
		/// frequencyStep; the test also clears it before starting.
		/// </summary>
		private bool freqStepProblemFlag;
		/// <summary>
		/// Holds the delegate given to the sweep on the test object, so it stays reachable after
		/// the starting call returns and for as long as records may arrive.
		/// </summary>
		private SAL_SEGMENT_CALLBACK dataCallback;

		/// <summary>
		/// Timer that drives OnTimedEvent in fftDataBacklog; initialize sets it to null, so only
		/// that test creates one.
		/// </summary>
		private System.Timers.Timer timer;
		/// <summary>
		/// Static link from the static timer handler to the instance running fftDataBacklog; the
		/// handler does nothing while it is null.
		/// </summary>
		private static FftTest fftTestObject;
		/// <summary>
		/// Buffer that salGetSegmentData fills in the polling paths. Its length is passed as the
		/// capacity, so it must be allocated before the first read.
		/// </summary>
		private float[] fftData;
		/// <summary>
		/// SignalTime of the previous timer tick, used to log the interval from tick to tick in
		/// OnTimedEventReal.
		/// </summary>
		private DateTime prevTime;
		/// <summary>
		/// Cleared in the polling paths whenever the backlog falls under 100 messages.
		/// </summary>
		private bool sentFlush;

		// Class Initialize
		[ClassInitialize()]
		public static void FftClassInitialize(TestContext testContext)
		{
			// Establish startup connection to SAL
			BaseClassInitialize(testContext);
		}

		// Class Cleanup
		[ClassCleanup()]
		public static void FftClassCleanup()
		{
			// Cleanup SAL
			BaseClassCleanup();
		}

		/// <summary>
		/// Runs before every test method. It calls the base setup, then empties the timing sums,
		/// turns off the count stop rule, marks both flag bits as unseen, clears stopTest and drops
		/// any timer reference.
		/// </summary>
		[TestInitialize()]
		public void FftTestInitialize()
		{
			BaseTestInitialize();

			sumElapsed = 0;
			sumOverhead = 0;
			prevAverageDuration = 0;

			numSweepsExpected = 0;
			// Setting the flag bits to -1 makes an assertion on them fail if no record was
			// handled, rather than passing on a leftover 0.
			cpuThresholdAlarmBit = -1;
			freqOutOfBoundsBit = -1;
			stopTest = false;

			timer = null;
		}

		/// <summary>
		/// Segment callback used by most sweep tests. For each record it counts the call, scans the
		/// decoded bins for the peak, and measures the interval and overhead since the previous
		/// record. It then logs one line, copies the flag bits and echoed workspace into fields,
		/// and sets waitHandle once the count reaches numSweepsExpected or the header carries an
		/// error.
		/// </summary>
		private int fftDataCallback(ref SegmentData dataHeader, IntPtr data)
		{
			callbackCount++;
			// Sensor timestamp of this record, built from whole seconds plus nanoseconds.
			TimeInfo currentTime = new TimeInfo(dataHeader.timestampSec, dataHeader.timestampNSec);

			// Stays zero for the first record, which has no predecessor to subtract.
			TimeDuration delta = new TimeDuration(0, 0);
			// Stored before any assertion in this method, so a failing header is recorded for the
			// test thread even if a later step throws.
			lastFftErr = dataHeader.errorNum;

			float[] fftData;
			double maxFreq = 0;
			// Starts far below any expected dB value, so the first bin becomes the provisional
			// peak. If decoding fails, the log shows maxFreq 0 and maxMag -999.
			double maxMag = -999.0;
			SalError fftDataErr = salRetrieveFftData(ref dataHeader, data, out fftData);
			if (fftDataErr == SalError.SAL_ERR_NONE)
			{
				// Bin i lies at startFrequency plus i times frequencyStep, tracked by adding the
				// step on each pass. Example: with a start of 20.0 MHz and a 25 kHz step, bin 4
				// sits at 20.1 MHz.
				double sweepFreq = dataHeader.startFrequency;
				for (uint i = 0; i < dataHeader.numPoints; i++)
				{
					// A strict greater-than keeps the lowest-frequency bin when several bins share
					// the peak value.
					if (fftData[i] > maxMag)
					{
						maxFreq = sweepFreq;
						maxMag = fftData[i];
					}
					sweepFreq += dataHeader.frequencyStep;
				}
			}

			// callbackCount already includes this call, so a value of 1 marks the first record.
			if (callbackCount != 1)
			{
				delta = currentTime.subtract(lastTime);
			}

			double elapsed = delta.ToDouble();
			sumElapsed += elapsed;
			double hostTime = dataHeader.timestampNSec / 1e9;

			// Time beyond what the previous record spent averaging. On the first record both
			// values are 0 after initialize, so overhead is 0.
			double overhead = elapsed - prevAverageDuration;
			sumOverhead += overhead;

			lastTime = currentTime;

			// Saved for the next record's overhead, after this record's overhead has already been
			// computed from the older value.
			prevAverageDuration = dataHeader.averageDuration;

			string sensorName;
			// Looks up the sensor name through the handle in the header, only for the log line; a
			// failed lookup fails the test.
			fftDataErr = salGetSensorAttribute2(dataHeader.sensorHandle, SensorAttribute.SENSOR_NAME, out sensorName, 0);
			Assert.AreEqual(fftDataErr, SalError.SAL_ERR_NONE);

			bool stopMeasurment = false;
			// Checked only when a count was set; with numSweepsExpected at 0 this rule never
			// fires.
			if (numSweepsExpected > 0 && callbackCount >= numSweepsExpected)
			{
				stopMeasurment = true;
			}
			// Any nonzero header error ends the wait, which is how a lost sensor is detected in
			// fftMeasureNetworkDisconnect.
			if (lastFftErr != 0)
			{
				stopMeasurment = true;
			}

			Console.WriteLine(callbackCount + " " + sensorName + " " + lastFftErr + " seq: " + dataHeader.sequenceNumber + " index: " + dataHeader.segmentIndex + " freq: " + dataHeader.startFrequency.ToString("f3") + " pts: " + dataHeader.numPoints + " avg: " + dataHeader.numAverages + " dur: " + dataHeader.averageDuration.ToString("f9") +
				" " + currentTime + " delta: " + delta + " overhead: " + overhead.ToString("f6") + " flags: " + dataHeader.sweepFlags+" last: "+dataHeader.IsLastBlock+" maxFreq: " + (maxFreq/1e6).ToString("f3") + " maxMag: " + maxMag.ToString("f3"));

			// Masks one bit and shifts it down to 0 or 1. Example: sweepFlags 0x00020080 gives 1
			// here and 1 for bit 7 on the next line, while 0x00000080 gives 0 here.
			cpuThresholdAlarmBit = (int)(dataHeader.sweepFlags & 0x00020000) >> 17;
			freqOutOfBoundsBit = (int)(dataHeader.sweepFlags & 0x00000080) >> 7;
			// Stored on every record, so the final assertion in each test compares against the
			// most recently echoed pointer.
			userWorkspace = dataHeader.userWorkspace;

			if (stopMeasurment || stopTest)
			{
				waitHandle.Set();
				// Divides in place to turn the sums into means. Example: 10 records whose
				// intervals sum to 0.9 s give 0.09 s, with the first record contributing 0.
				sumElapsed /= callbackCount;
				sumOverhead /= callbackCount;
				Console.WriteLine("meanElapsed: " + sumElapsed.ToString("f6") + " meanOverhead: " + sumOverhead.ToString("f6"));
			}

			return 0;
		}

		/// <summary>
		/// Variant of fftDataCallback that also logs decode failures, prints the nanosecond part of
		/// the timestamp, and queries the sweep backlog after every record to print the
		/// flow-control limits and current queue figures. It ignores header errors, so it releases
		/// waitHandle only on the count rule or stopTest, and it copies the workspace pointer only
		/// at that point.
		/// </summary>
		private int fftDataCallbackBacklog(ref SegmentData dataHeader, IntPtr data)
		{
			callbackCount++;
			TimeInfo currentTime = new TimeInfo(dataHeader.timestampSec, dataHeader.timestampNSec);

			TimeDuration delta = new TimeDuration(0, 0);

			float[] fftData;
			double maxFreq = 0;
			double maxMag = -999.0;
			SalError fftDataErr = salRetrieveFftData(ref dataHeader, data, out fftData);
			if (fftDataErr == SalError.SAL_ERR_NONE)
			{
				double sweepFreq = dataHeader.startFrequency;
				for (uint i = 0; i < dataHeader.numPoints; i++)
				{
					if (fftData[i] > maxMag)
					{
						maxFreq = sweepFreq;
						maxMag = fftData[i];
					}
					sweepFreq += dataHeader.frequencyStep;
				}
			}
			else
			{
				// Logged instead of asserted, so a record that fails to decode still counts and
				// still takes part in the timing sums.
				Console.WriteLine(callbackCount + " Error in salRetrieveFftData()! err = " + fftDataErr);
			}

			if (callbackCount != 1)
			{
				delta = currentTime.subtract(lastTime);
			}

			double elapsed = delta.ToDouble();
			sumElapsed += elapsed;
			double hostTime = dataHeader.timestampNSec / 1e9;

			double overhead = elapsed - prevAverageDuration;
			sumOverhead += overhead;

			lastTime = currentTime;

			prevAverageDuration = dataHeader.averageDuration;

			string sensorName;
			fftDataErr = salGetSensorAttribute2(dataHeader.sensorHandle, SensorAttribute.SENSOR_NAME, out sensorName, 0);
			Assert.AreEqual(fftDataErr, SalError.SAL_ERR_NONE);

			bool stopMeasurment = false;
			if (numSweepsExpected > 0 && callbackCount >= numSweepsExpected)
			{
				stopMeasurment = true;
			}

			Console.WriteLine(callbackCount + " " + sensorName + " " + fftDataErr + " seq: " + dataHeader.sequenceNumber + " index: " + dataHeader.segmentIndex + " freq: " + dataHeader.startFrequency.ToString("f3") + " pts: " + dataHeader.numPoints + " avg: " + dataHeader.numAverages + " dur: " + dataHeader.averageDuration.ToString("f9") +
				" " + dataHeader.timestampSec + " " + hostTime.ToString("f9") + " delta: " + delta + " overhead: " + overhead.ToString("f6") + " flags: " + dataHeader.sweepFlags + " last: " + dataHeader.IsLastBlock + " maxFreq: " + (maxFreq / 1e6).ToString("f3") + " maxMag: " + maxMag.ToString("f3"));

			salBacklogStatus backlogStatus = new salBacklogStatus();
			// Asks for the backlog of the measurement named in this header, not the test's
			// measHandle field.
			fftDataErr = salGetSweepBacklogStatus(dataHeader.measHandle, out backlogStatus);
			if (fftDataErr == SalError.SAL_ERR_NONE)
			{
				Console.WriteLine("maxBacklogSeconds:  " + backlogStatus.flowControlStatus.maxBacklogSeconds +
					"\nmaxBytesPerSec:     " + backlogStatus.flowControlStatus.maxBytesPerSec +
					"\nmaxBacklogBytes:    " + backlogStatus.flowControlStatus.maxBacklogBytes +
					"\nmaxBacklogMessages: " + backlogStatus.flowControlStatus.maxBacklogMessages +
					"\n\nbacklogBytes:       " + backlogStatus.backlogBytes +
					"\ndiscardBytes:       " + backlogStatus.discardBytes +
					"\nbacklogMessages     " + backlogStatus.backlogMessages +
					"\ndiscardMessages:    " + backlogStatus.discardMessages +
					"\nrxBytesPerSec:      " + backlogStatus.rxBytesPerSec +
					"\ntxBytesPerSec:      " + backlogStatus.txBytesPerSec +
					"\nbacklogSeconds:     " + backlogStatus.backlogSeconds);
			}
			else
			{
				Console.WriteLine("Error in salGetSweepBacklogStatus()! err = " + fftDataErr);
			}

			cpuThresholdAlarmBit = (int)(dataHeader.sweepFlags & 0x00020000) >> 17;
			freqOutOfBoundsBit = (int)(dataHeader.sweepFlags & 0x00000080) >> 7;

			if (stopMeasurment || stopTest)
			{
				userWorkspace = dataHeader.userWorkspace;
				waitHandle.Set();
				sumElapsed /= callbackCount;
				sumOverhead /= callbackCount;
				Console.WriteLine("meanElapsed: " + sumElapsed.ToString("f6") + " meanOverhead: " + sumOverhead.ToString("f6"));
			}

			return 0;
		}

		/// <summary>
		/// Light callback for long runs such as cpuThresholdTest. It keeps no timing and logs only
		/// every twentieth record. It releases waitHandle on a record flagged IsLastBlock or when
		/// stopTest is set, not on a count, so the same running sweep can satisfy several
		/// successive waits.
		/// </summary>
		private int fftDataCallbackLite(ref SegmentData dataHeader, IntPtr data)
		{
			callbackCount++;

			float[] fftData;
			double maxFreq = 0;
			double maxMag = -999.0;
			SalError fftDataErr = salRetrieveFftData(ref dataHeader, data, out fftData);
			if (fftDataErr == SalError.SAL_ERR_NONE)
			{
				double sweepFreq = dataHeader.startFrequency;
				for (uint i = 0; i < dataHeader.numPoints; i++)
				{
					if (fftData[i] > maxMag)
					{
						maxFreq = sweepFreq;
						maxMag = fftData[i];
					}

					sweepFreq += dataHeader.frequencyStep;
				}
			}

			string sensorName;
			fftDataErr = salGetSensorAttribute2(dataHeader.sensorHandle, SensorAttribute.SENSOR_NAME, out sensorName, 0);
			// After the name check, logging happens only when the count is a multiple of 20, that
			// is at records 20, 40, 60 and so on.
			Assert.AreEqual(fftDataErr, SalError.SAL_ERR_NONE); if ((callbackCount % 20) == 0)
			{
				Console.WriteLine(callbackCount + " " + sensorName + " " + fftDataErr + " seq: " + dataHeader.sequenceNumber + " pts: " + dataHeader.numPoints + " avg: " + dataHeader.numAverages +
					" flags: " + dataHeader.sweepFlags + " last: " + dataHeader.IsLastBlock + " " + DateTime.Now + " maxFreq: " + (maxFreq / 1e6).ToString("f3") + " maxMag: " + maxMag.ToString("f3"));
			}

			// Updated on every record, so after each wait the test thread reads the alarm bit of
			// the latest record.
			cpuThresholdAlarmBit = (int)(dataHeader.sweepFlags & 0x00020000) >> 17;
			freqOutOfBoundsBit = (int)(dataHeader.sweepFlags & 0x00000080) >> 7;

			// The workspace pointer is copied only when the wait is released, just before the Set.
			if (dataHeader.IsLastBlock || stopTest)
			{
				userWorkspace = dataHeader.userWorkspace;
				waitHandle.Set();
			}

			return 0;
		}

		/// <summary>
		///A test for salStartSweep
		///</summary>
		[TestMethod()]
		public void fftMeasure()
		{
			// Connects to the first configured sensor through smsHandle, which the class setup
			// opened. err and sensorHandle are inherited fields.
			err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1,applicationName);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);

			// fftDataCallback will count records, record flag bits and echo the workspace.
			dataCallback = new SAL_SEGMENT_CALLBACK(fftDataCallback);

			SweepParms parms = new SweepParms();

			// Marker pointer sized to the process: a 32-bit value when IntPtr is 4 bytes and a
			// 64-bit one otherwise, because constructing an IntPtr from a value above 32 bits
			// throws in a 32-bit process. Each test later compares the echoed value with it.
			IntPtr userWorkspace;
			if (IntPtr.Size == 4)
			{
				userWorkspace = new IntPtr(0x12345678);
			}
			else
			{
				userWorkspace = new IntPtr(0x123456789abcdef);
			}

			parms.numSweeps = 0;
			parms.numSegments = 10;
			parms.window = WindowType.Window_hann;
			parms.userWorkspace = userWorkspace;
			parms.dataType = DataType.Complex32;
			parms.syncSweepEnable = 0;
			parms.monitorMode = MonitorMode.MonitorMode_off;

			double startFrequency = 20.0e6;
			double deltaFrequency = 20.0e6;
			// One entry per segment. Centres step by 20 MHz from 20 MHz, giving 20, 40 and so on
			// up to 200 MHz for 10 segments.
			FrequencySegment[] segs = new FrequencySegment[parms.numSegments];
			for (int i = 0; i < parms.numSegments; i++)
			{
				segs[i].antenna = AntennaType.Auto;
				segs[i].preamp = 0;
				segs[i].numFftPoints = 1024;
				segs[i].averageType = AverageType.Average_peak;
				segs[i].numAverages = 250;
				// Keeps the middle part of the FFT: 1024 / 1.4 is 731.4, truncated to 731 bins.
				segs[i].numPoints = (uint)(segs[i].numFftPoints / 1.4);
				// Starts the kept bins half of the leftover in from the edge, with 1024 − 731 =
				// 293 bins left over, so the kept block is centred in the FFT.
				segs[i].firstPoint = (segs[i].numFftPoints - segs[i].numPoints) / 2;
				segs[i].attenuation = 0;
				segs[i].centerFrequency = startFrequency + i * deltaFrequency;
				segs[i].sampleRate = 28e6;
				segs[i].mixerLevel = 0.0;
				segs[i].overlapType = OverlapType.OverlapType_on;
				segs[i].dataType = FftDataType.FftData_db;
				segs[i].noTunerChange = 0;
				segs[i].duration = 0.1; // 100 ms
			}

			// Starts the sweep. Records may arrive on the callback from here on, which is why the
			// counters were reset in initialize rather than after this call.
			err = salStartSweep(out measHandle, sensorHandle, ref parms, ref segs, dataCallback);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);

			// numSweepsExpected stays 0 in this test, so the callback releases waitHandle only on
			// an error header and the wait normally runs its full 5 s.
			int waitTime = 5;
			Console.WriteLine("Waiting: " + waitTime);
			TimeSpan t = new TimeSpan(0, 0, waitTime);
			// The return value is ignored; the assertions judge what arrived either way.
			waitHandle.WaitOne(t);

			// check wait handle timedout
			Assert.IsTrue(parms.numSegments <= callbackCount);
			// Passes only if at least one record arrived and echoed the same marker into
			// this.userWorkspace.
			Assert.AreEqual(parms.userWorkspace, this.userWorkspace);
		}

		/// <summary>
		///A test for salStartSweep
		///</summary>
		[TestMethod()]
		public void fftSingleSegmentMeasure()
		{
			err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1,applicationName);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);

			dataCallback = new SAL_SEGMENT_CALLBACK(fftDataCallback);

			SweepParms parms = new SweepParms();

			IntPtr userWorkspace;
			if (IntPtr.Size == 4)
			{
				userWorkspace = new IntPtr(0x12345678);
			}
			else
			{
				userWorkspace = new IntPtr(0x123456789abcdef);
			}

			parms.numSweeps = 0;
			parms.numSegments = 1;
			parms.window = WindowType.Window_hann;
			parms.userWorkspace = userWorkspace;
			parms.dataType = DataType.Complex32;
			parms.syncSweepEnable = 0;
			parms.monitorMode = MonitorMode.MonitorMode_off;

			double startFrequency = 20.0e6;
			double deltaFrequency = 20.0e6;
			FrequencySegment[] segs = new FrequencySegment[parms.numSegments];
			for (int i = 0; i < parms.numSegments; i++)
			{
				segs[i].antenna = AntennaType.Auto;
				segs[i].preamp = 0;
				// A single large segment: a 16384-point FFT at a 7 MHz sample rate with 16
				// averages, keeping 16384 / 1.4 truncated to 11702 bins, centred with 4682 bins
				// left over.
				segs[i].numFftPoints = 16384;
				segs[i].averageType = AverageType.Average_peak;
				segs[i].numAverages = 16;
				segs[i].numPoints = (uint)(segs[i].numFftPoints / 1.4);
				segs[i].firstPoint = (segs[i].numFftPoints - segs[i].numPoints) / 2;
				segs[i].attenuation = 0;
				segs[i].centerFrequency = startFrequency + i * deltaFrequency;
				segs[i].sampleRate = 7e6;
				segs[i].mixerLevel = 0.0;
				segs[i].overlapType = OverlapType.OverlapType_on;
				segs[i].dataType = FftDataType.FftData_db;
				segs[i].noTunerChange = 0;
				segs[i].duration = 0.1; // 100 ms
			}

			// Flow-control settings for salStartSweep2. Only pacingPolicy is set; every other
			// field keeps its struct default.
			salFlowControl flowControl = new salFlowControl();
			flowControl.pacingPolicy = 0;

			err = salStartSweep2(out measHandle, sensorHandle, ref parms, ref segs, ref flowControl, dataCallback);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);

			// A one-second window. The next assertion requires at least one record to have arrived
			// within it.
			int waitTime = 1;
			Console.WriteLine("Waiting: " + waitTime);
			TimeSpan t = new TimeSpan(0, 0, waitTime);
			waitHandle.WaitOne(t);

			// check wait handle timedout
			Assert.IsTrue(parms.numSegments <= callbackCount);
			Assert.AreEqual(parms.userWorkspace, this.userWorkspace);
		}

		/// <summary>
		///A test for salStartSweep
		///</summary>
		[TestMethod()]
		[Ignore("needs a person to pull the sensor's network cable, and closes the shared SMS handle")]
		public void fftMeasureNetworkDisconnect()
		{
			err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1,applicationName);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);

			dataCallback = new SAL_SEGMENT_CALLBACK(fftDataCallback);

			SweepParms parms = new SweepParms();

			IntPtr userWorkspace;
			if (IntPtr.Size == 4)
			{
				userWorkspace = new IntPtr(0x12345678);
			}
			else
			{
				userWorkspace = new IntPtr(0x123456789abcdef);
			}

			parms.numSweeps = 0;
			parms.numSegments = 10;
			parms.window = WindowType.Window_hann;
			parms.userWorkspace = userWorkspace;
			parms.dataType = DataType.Complex32;
			parms.syncSweepEnable = 0;
			parms.monitorMode = MonitorMode.MonitorMode_off;

			double startFrequency = 20.0e6;
			double deltaFrequency = 20.0e6;
			FrequencySegment[] segs = new FrequencySegment[parms.numSegments];
			for (int i = 0; i < parms.numSegments; i++)
			{
				segs[i].antenna = AntennaType.Auto;
				segs[i].preamp = 0;
				segs[i].numFftPoints = 1024;
				segs[i].averageType = AverageType.Average_peak;
				segs[i].numAverages = 250;
				segs[i].numPoints = (uint)(segs[i].numFftPoints / 1.4);
				segs[i].firstPoint = (segs[i].numFftPoints - segs[i].numPoints) / 2;
				segs[i].attenuation = 0;
				segs[i].centerFrequency = startFrequency + i * deltaFrequency;
				segs[i].sampleRate = 28e6;
				segs[i].mixerLevel = 0.0;
				segs[i].overlapType = OverlapType.OverlapType_on;
				segs[i].dataType = FftDataType.FftData_db;
				segs[i].noTunerChange = 0;
				segs[i].duration = 0.1; // 100 ms
			}

			// Uses the same ten-segment plan as fftMeasure.
			err = salStartSweep(out measHandle, sensorHandle, ref parms, ref segs, dataCallback);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);

			// this test checks the old way of handling sensor disconnect, looks for SAL_ERR_SENSOR_NOT_CONNECT in callback

			int loopCount = 500;
			// Waits in one-second steps until fftDataCallback records a nonzero header error or
			// 500 steps have passed. Because only an error sets waitHandle here, each step
			// normally times out.
			do
			{
				int waitTime = 1;
				Console.WriteLine("Waiting: " + waitTime);
				TimeSpan t = new TimeSpan(0, 0, waitTime);
				waitHandle.WaitOne(t);
				loopCount--;
			}
			while (loopCount > 0 && lastFftErr == SalError.SAL_ERR_NONE);
			// loopCount shows how many of the 500 steps were left when the loop ended.
			Console.WriteLine("Stopping. lastFftErr: " + lastFftErr + " waitLoop: " + loopCount);
			Console.WriteLine("Closing measHandle");
			// Closes the measurement, then the sensor, then the SMS connection, zeroing each field
			// right after its close.
			salClose(measHandle);
			measHandle = IntPtr.Zero;
			Console.WriteLine("Closing sensorHandle");
			salClose(sensorHandle);
			sensorHandle = IntPtr.Zero;
			Console.WriteLine("Closing smsHandle");
			salClose(smsHandle);
			smsHandle = IntPtr.Zero;
			Console.WriteLine("Done!");

			// check wait handle timedout
			Assert.IsTrue(parms.numSegments <= callbackCount);
			Assert.AreEqual(parms.userWorkspace, this.userWorkspace);
		}

		/// <summary>
		///A test for Measurement Walking
		///</summary>
		[TestMethod()]
		public void fftMeasureNoCallback()
		{
			err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1,applicationName);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);

			// No delegate is passed, so this test reads records itself with salGetSegmentData
			// instead of receiving them.
			dataCallback = null;
			// Room for 16384 values, well above the 731 bins each segment of this plan keeps.
			fftData = new float[16384];

			SweepParms parms = new SweepParms();

			IntPtr userWorkspace;
			if (IntPtr.Size == 4)
			{
				userWorkspace = new IntPtr(0x12345678);
			}
			else
			{
				userWorkspace = new IntPtr(0x123456789abcdef);
			}

			// 5 sweeps of 10 segments, so the loop below waits for 50 good records.
			parms.numSweeps = 5;
			parms.numSegments = 10;
			parms.window = WindowType.Window_hann;
			parms.userWorkspace = userWorkspace;
			parms.dataType = DataType.Complex32;
			parms.syncSweepEnable = 0;
			parms.monitorMode = MonitorMode.MonitorMode_off;

			double startFrequency = 20.0e6;
			double deltaFrequency = 20.0e6;
			FrequencySegment[] segs = new FrequencySegment[parms.numSegments];
			for (int i = 0; i < parms.numSegments; i++)
			{
				segs[i].antenna = AntennaType.Auto;
				segs[i].preamp = 0;
				segs[i].numFftPoints = 1024;
				segs[i].averageType = AverageType.Average_peak;
				segs[i].numAverages = 250;
				segs[i].numPoints = (uint)(segs[i].numFftPoints / 1.4);
				segs[i].firstPoint = (segs[i].numFftPoints - segs[i].numPoints) / 2;
				segs[i].attenuation = 0;
				segs[i].centerFrequency = startFrequency + i * deltaFrequency;
				segs[i].sampleRate = 28e6;
				segs[i].mixerLevel = 0.0;
				segs[i].overlapType = OverlapType.OverlapType_on;
				segs[i].dataType = FftDataType.FftData_db;
				segs[i].noTunerChange = 0;
				segs[i].duration = 0.1; // 100 ms
			}

			err = salStartSweep(out measHandle, sensorHandle, ref parms, ref segs, dataCallback);

			Assert.AreEqual(SalError.SAL_ERR_NONE, err);

			SegmentData dataRecord;

			// Counts records read without error; it plays the part callbackCount plays in the
			// callbacks, while loopCount counts every attempt.
			int noGoodCount = 0;
			int loopCount = 0;
			// Polls until 50 good records have been read, the sensor reports
			// SAL_ERR_SENSOR_NOT_CONNECTED, or 1000 attempts have been made. Each failed attempt
			// sleeps 50 ms, so polling that finds nothing gives up after about 50 s plus call
			// time.
			do
			{
				loopCount++;
				// On success, the header lands in dataRecord and the bins land in fftData, up to
				// the buffer length.
				err = salGetSegmentData(measHandle, out dataRecord, fftData, (uint)fftData.Length);

				TimeInfo currentTime = new TimeInfo(dataRecord.timestampSec, dataRecord.timestampNSec);

				TimeDuration delta = new TimeDuration(0, 0);

				// retrieve fft results
				double maxFreq = 0;
				double maxMag = -999.0;

				if (err != SalError.SAL_ERR_NONE)
				{
					// Pausing before the next attempt keeps the loop from spinning while no data
					// is queued.
					System.Threading.Thread.Sleep(50);
					if (err == SalError.SAL_ERR_SENSOR_NOT_CONNECTED)
					{
						Console.WriteLine("SAL_ERR_SENSOR_NOT_CONNECTED error! callbackCount: " + noGoodCount + " loopCount: " + loopCount);
					}
					else if (err == SalError.SAL_ERR_NO_DATA_AVAILABLE)
					{
						// "No data" is the normal state between segments, so it is logged only on
						// every hundredth attempt.
						if ((loopCount % 100) == 0)
						{
							Console.WriteLine("timeout callbackCount: " + noGoodCount + " loopCount: " + loopCount);
						}
					}
                    else
                    {
						Console.WriteLine("Error in salGetSegmentData()! err = " + err + " callbackCount: " + noGoodCount);
					}
				}
				else
				{
					noGoodCount++;
					double sweepFreq = dataRecord.startFrequency;
					for (uint i = 0; i < dataRecord.numPoints; i++)
					{
						if (fftData[i] > maxMag)
						{
							maxFreq = sweepFreq;
							maxMag = fftData[i];
						}
					    sweepFreq += dataRecord.frequencyStep;
					}

					// The first good record has no predecessor, so its delta stays zero.
					if (noGoodCount != 1)
					{
						delta = currentTime.subtract(lastTime);
					}

					double elapsed = delta.ToDouble();
					sumElapsed += elapsed;
					double hostTime = dataRecord.timestampNSec / 1e9;

					double overhead = elapsed - prevAverageDuration;
					sumOverhead += overhead;

					lastTime = currentTime;

					prevAverageDuration = dataRecord.averageDuration;

					string sensorName;
					// A failed name lookup is logged and replaced with "unknown" rather than
					// failing the test inside the loop.
					err = salGetSensorAttribute2(dataRecord.sensorHandle, SensorAttribute.SENSOR_NAME, out sensorName, 0);
					if (err != SalError.SAL_ERR_NONE)
					{
						Console.WriteLine("Error in salGetSensorAttribute2()! err: " + err + " dataHeader.sensorHandle: " + dataRecord.sensorHandle + " sensorHandle: " + sensorHandle);
						sensorName = "unknown";
					}

					bool stopMeasurment = false;
					if (numSweepsExpected > 0 && noGoodCount >= numSweepsExpected)
					{
						stopMeasurment = true;
					}
			
					Console.WriteLine(noGoodCount + " " + sensorName + " " + err + " seq: " + dataRecord.sequenceNumber + " index: " + dataRecord.segmentIndex + " freq: " + dataRecord.startFrequency.ToString("f3") + " pts: " + dataRecord.numPoints + " avg: " + dataRecord.numAverages + " dur: " + dataRecord.averageDuration.ToString("f6") + " " + dataRecord.timestampSec + " " + hostTime.ToString("f9") + " delta: " + delta + " overhead: " + overhead.ToString("f6") + " flags: " + dataRecord.sweepFlags+" last: "+dataRecord.IsLastBlock+" maxFreq: "+(maxFreq/1e6).ToString("f3") + " maxMag: "+ maxMag.ToString("f3")+ " "+noGoodCount);

					salBacklogStatus backlogStatus = new salBacklogStatus();
					err = salGetSweepBacklogStatus(dataRecord.measHandle, out backlogStatus);
					if (err == SalError.SAL_ERR_NONE)
					{
						// Flow-control limits do not change during the sweep, so they are printed
						// only with the first good record.
						if (noGoodCount == 1)
						{
							Console.WriteLine("maxBacklogSeconds:  " + backlogStatus.flowControlStatus.maxBacklogSeconds +
								" maxBytesPerSec:     " + backlogStatus.flowControlStatus.maxBytesPerSec +
								" maxBacklogBytes:    " + backlogStatus.flowControlStatus.maxBacklogBytes +
								" maxBacklogMessages: " + backlogStatus.flowControlStatus.maxBacklogMessages);
						}

						Console.WriteLine("backlogMessages     " + backlogStatus.backlogMessages +
							" discardMessages:    " + backlogStatus.discardMessages +
							" backlogBytes:       " + backlogStatus.backlogBytes +
							" discardBytes:       " + backlogStatus.discardBytes +
							" rxBytesPerSec:      " + backlogStatus.rxBytesPerSec +
							" txBytesPerSec:      " + backlogStatus.txBytesPerSec +
							" backlogSeconds:     " + backlogStatus.backlogSeconds);
						// Clears sentFlush once fewer than 100 messages are backlogged.
						if (backlogStatus.backlogMessages < 100 && sentFlush)
						{
							sentFlush = false;
						}
					}
					else
					{
						Console.WriteLine("Error in salGetSweepBacklogStatus()! err = " + err);
					}

					cpuThresholdAlarmBit = (int)(dataRecord.sweepFlags & 0x00020000) >> 17;
					freqOutOfBoundsBit = (int)(dataRecord.sweepFlags & 0x00000080) >> 7;

					if (stopMeasurment || stopTest)
					{
						// Stores the echoed pointer in this method's local userWorkspace, which
						// hides the field of the same name.
						userWorkspace = dataRecord.userWorkspace;
						waitHandle.Set();
						sumElapsed /= noGoodCount;
						sumOverhead /= noGoodCount;
						Console.WriteLine("meanElapsed: " + sumElapsed.ToString("f6") + " meanOverhead: " + sumOverhead.ToString("f6"));
					}
				}
			}
			while (noGoodCount < parms.numSweeps * parms.numSegments && err != SalError.SAL_ERR_SENSOR_NOT_CONNECTED && loopCount < 1000);
			// check wait handle timedout
			Assert.IsTrue((parms.numSweeps * parms.numSegments) <= noGoodCount);
			Assert.AreEqual(parms.userWorkspace, userWorkspace);
		}

		/// <summary>
		///A test for salStartSweep
		///</summary>
		[TestMethod()]
		public void fftMeasureFast()
		{
			err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1,applicationName);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);

			dataCallback = new SAL_SEGMENT_CALLBACK(fftDataCallback);

			SweepParms parms = new SweepParms();

			IntPtr userWorkspace;
			if (IntPtr.Size == 4)
			{
				userWorkspace = new IntPtr(0x12345678);
			}
			else
			{
				userWorkspace = new IntPtr(0x123456789abcdef);
			}

			parms.numSweeps = 1;
			parms.numSegments = 10;
			parms.window = WindowType.Window_hann;
			parms.userWorkspace = userWorkspace;
			parms.dataType = DataType.Complex32;
			parms.syncSweepEnable = 0;
			parms.monitorMode = MonitorMode.MonitorMode_off;

			double startFrequency = 20.0e6;
			double deltaFrequency = 20.0e6;
			FrequencySegment[] segs = new FrequencySegment[parms.numSegments];
			for (int i = 0; i < parms.numSegments; i++)
			{
				segs[i].antenna = AntennaType.Auto;
				segs[i].preamp = 0;
				// Tiny 8-point FFT: 8 / 1.4 is 5.7, truncated to 5 kept bins with 3 left over. No
				// duration is set, so that field keeps its default.
				segs[i].numFftPoints = 8;
				segs[i].averageType = AverageType.Average_peak;
				segs[i].numAverages = 250;
				segs[i].numPoints = (uint)(segs[i].numFftPoints / 1.4);
				segs[i].firstPoint = (segs[i].numFftPoints - segs[i].numPoints) / 2;
				segs[i].attenuation = 0;
				segs[i].centerFrequency = startFrequency + i * deltaFrequency;
				segs[i].sampleRate = 28e6;
				segs[i].mixerLevel = 0.0;
				segs[i].overlapType = OverlapType.OverlapType_on;
				segs[i].dataType = FftDataType.FftData_db;
				segs[i].noTunerChange = 0;
			}

			err = salStartSweep(out measHandle, sensorHandle, ref parms, ref segs, dataCallback);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);

			int waitTime = 5;
			Console.WriteLine("Waiting: " + waitTime);
			TimeSpan t = new TimeSpan(0, 0, waitTime);
			waitHandle.WaitOne(t);

			// check wait handle timedout
			Assert.IsTrue(parms.numSegments <= callbackCount);
			Assert.AreEqual(parms.userWorkspace, this.userWorkspace);
		}

		/// <summary>
		/// Static handler attached to the timer's Elapsed event. It forwards each tick to the
		/// instance stored in fftTestObject and drops ticks while that is null.
		/// </summary>
		private static void OnTimedEvent(Object source, ElapsedEventArgs e)
		{
			if (fftTestObject!=null)
			{
				fftTestObject.OnTimedEventReal(source, e);
			}
		}


		/// <summary>
		/// Handles one timer tick by reading at most one record with salGetSegmentData. The timer
		/// is disabled on entry and re-enabled at the end, so a slow read does not let further
		/// Elapsed events run this body at the same time on other thread-pool threads.
		/// callbackCount counts ticks, including ticks whose read fails.
		/// </summary>
		private void OnTimedEventReal(Object source, ElapsedEventArgs e)
		{
			timer.Enabled = false;

			callbackCount++;
			if (callbackCount == 1)
			{
				// The first tick uses its own time as the previous time, so the first logged tick
				// interval is zero.
				prevTime = e.SignalTime;
			}

			// Host time between this tick and the previous one, printed at the end of the record's
			// log line.
			TimeSpan timestampElapsed = e.SignalTime.Subtract(prevTime);
			SegmentData dataRecord;
			// Returns an error when nothing is queued yet; that case is logged in the else branch
			// with the tick time.
			SalError err = salGetSegmentData(measHandle, out dataRecord, fftData, (uint)fftData.Length);

			TimeInfo currentTime = new TimeInfo(dataRecord.timestampSec, dataRecord.timestampNSec);

			TimeDuration delta = new TimeDuration(0, 0);

			// retrieve fft results
			double maxFreq = 0;
			double maxMag = -999.0;

			if (err == SalError.SAL_ERR_NONE)
			{
				double sweepFreq = dataRecord.startFrequency;
				for (uint i = 0; i < dataRecord.numPoints; i++)
				{
					if (fftData[i] > maxMag)
					{
						maxFreq = sweepFreq;
						maxMag = fftData[i];
					}
					sweepFreq += dataRecord.frequencyStep;
				}

				// Tied to the tick count, not to the count of good reads, so if the first tick
				// fails, the first good record is measured against a lastTime that was never set.
				if (callbackCount != 1)
				{
					delta = currentTime.subtract(lastTime);
				}

				double elapsed = delta.ToDouble();
				sumElapsed += elapsed;
				double hostTime = dataRecord.timestampNSec / 1e9;

				double overhead = elapsed - prevAverageDuration;
				sumOverhead += overhead;

				lastTime = currentTime;

				prevAverageDuration = dataRecord.averageDuration;

				string sensorName;
				err = salGetSensorAttribute2(dataRecord.sensorHandle, SensorAttribute.SENSOR_NAME, out sensorName, 0);
				if (err != SalError.SAL_ERR_NONE)
				{
					Console.WriteLine("Error in salGetSensorAttribute2()! err: " + err + " dataHeader.sensorHandle: " + dataRecord.sensorHandle + " sensorHandle: " + sensorHandle);
					sensorName = "unknown";
				}

				bool stopMeasurment = false;
				if (numSweepsExpected > 0 && callbackCount >= numSweepsExpected)
				{
					stopMeasurment = true;
				}

				Console.WriteLine(callbackCount + " " + sensorName + " " + err + " seq: " + dataRecord.sequenceNumber + " index: " + dataRecord.segmentIndex + " freq: " + dataRecord.startFrequency.ToString("f3") + " pts: " + dataRecord.numPoints + " avg: " + dataRecord.numAverages + " dur: " + dataRecord.averageDuration.ToString("f6") +
					" " + dataRecord.timestampSec + " " + hostTime.ToString("f9") + " delta: " + delta + " overhead: " + overhead.ToString("f6") + " flags: " + dataRecord.sweepFlags + " last: " + dataRecord.IsLastBlock + " maxFreq: " + (maxFreq/1e6).ToString("f3") + " maxMag: "+ maxMag.ToString("f3")+ " "+timestampElapsed);

				salBacklogStatus backlogStatus = new salBacklogStatus();
				err = salGetSweepBacklogStatus(dataRecord.measHandle, out backlogStatus);
				if (err == SalError.SAL_ERR_NONE)
				{
					if (callbackCount==1)
					{
						Console.WriteLine("maxBacklogSeconds:  " + backlogStatus.flowControlStatus.maxBacklogSeconds +
							" maxBytesPerSec:     " + backlogStatus.flowControlStatus.maxBytesPerSec +
							" maxBacklogBytes:    " + backlogStatus.flowControlStatus.maxBacklogBytes +
							" maxBacklogMessages: " + backlogStatus.flowControlStatus.maxBacklogMessages);
					}

					Console.WriteLine("backlogMessages     " + backlogStatus.backlogMessages +
						" discardMessages:    " + backlogStatus.discardMessages +
						" backlogBytes:       " + backlogStatus.backlogBytes +
						" discardBytes:       " + backlogStatus.discardBytes +
						" rxBytesPerSec:      " + backlogStatus.rxBytesPerSec +
						" txBytesPerSec:      " + backlogStatus.txBytesPerSec +
						" backlogSeconds:     " + backlogStatus.backlogSeconds);
					if (backlogStatus.backlogMessages < 100 && sentFlush)
					{
						sentFlush = false;
					}
				}
				else
				{
					Console.WriteLine("Error in salGetSweepBacklogStatus()! err = " + err);
				}

				cpuThresholdAlarmBit = (int)(dataRecord.sweepFlags & 0x00020000) >> 17;
				freqOutOfBoundsBit = (int)(dataRecord.sweepFlags & 0x00000080) >> 7;
				// Copied on every good read, so fftDataBacklog's final check sees the latest
				// echoed pointer.
				userWorkspace = dataRecord.userWorkspace;

				if (stopMeasurment || stopTest)
				{
					waitHandle.Set();
					sumElapsed /= callbackCount;
					sumOverhead /= callbackCount;
					Console.WriteLine("meanElapsed: " + sumElapsed.ToString("f6") + " meanOverhead: " + sumOverhead.ToString("f6"));
				}
			}
			else
			{
				Console.WriteLine(callbackCount + " Error in salGetSegmentData()! err = " + err+ " "+e.SignalTime+" "+e.SignalTime.Millisecond+ " elapsed: "+timestampElapsed);
			}

			// Updated after both branches, so failed ticks also advance the tick interval.
			prevTime = e.SignalTime;

			// Re-arms the timer for the next 1 ms tick now that this tick's work is done.
			timer.Enabled = true;
		}

		/// <summary>
		///A test for Measurement Walking
		///</summary>
		[TestMethod()]
		public void fftDataBacklog()
		{
			// Created here because initialize sets the field to null; the static handler is
			// attached before any tick can fire.
			timer = new System.Timers.Timer();
			timer.Elapsed += new ElapsedEventHandler(OnTimedEvent);

			err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1,applicationName);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);

			dataCallback = null;

			SweepParms parms = new SweepParms();

			IntPtr userWorkspace;
			if (IntPtr.Size == 4)
			{
				userWorkspace = new IntPtr(0x12345678);
			}
			else
			{
				userWorkspace = new IntPtr(0x123456789abcdef);
			}

			// 260 sweeps of a single 2048-point segment, keeping 2048 / 1.4 truncated to 1462
			// bins, with 586 left over.
			parms.numSweeps = 260;
			parms.numSegments = 1;
			parms.window = WindowType.Window_hann;
			parms.userWorkspace = userWorkspace;
			parms.dataType = DataType.Complex32;
			parms.syncSweepEnable = 0;
			parms.monitorMode = MonitorMode.MonitorMode_off;

			double startFrequency = 20.0e6;
			double deltaFrequency = 20.0e6;
			FrequencySegment[] segs = new FrequencySegment[parms.numSegments];
			for (int i = 0; i < parms.numSegments; i++)
			{
				segs[i].antenna = AntennaType.Auto;
				segs[i].preamp = 0;
				segs[i].numFftPoints = 2048;
				segs[i].averageType = AverageType.Average_peak;
				segs[i].numAverages = 64;
				segs[i].numPoints = (uint)(segs[i].numFftPoints / 1.4);
				segs[i].firstPoint = (segs[i].numFftPoints - segs[i].numPoints) / 2;
				segs[i].attenuation = 0;
				segs[i].centerFrequency = startFrequency + i * deltaFrequency;
				segs[i].sampleRate = 28e6;
				segs[i].mixerLevel = 0.0;
				segs[i].overlapType = OverlapType.OverlapType_on;
				segs[i].dataType = FftDataType.FftData_db;
				segs[i].noTunerChange = 0;
			}

			salFlowControl flowControl = new salFlowControl();
			// Sets only the backlog limit in seconds; the other flow-control fields keep their
			// defaults.
			flowControl.maxBacklogSeconds = 2;
			err = salStartSweep2(out measHandle, sensorHandle, ref parms, ref segs, ref flowControl, dataCallback);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);

			// Set after the sweep starts and before the timer is enabled, together with the buffer
			// and the flush flag, because the first tick uses all three.
			fftTestObject = this;
			fftData = new float[16384];
			sentFlush = false;
			// A 1 ms interval. With numSweepsExpected at 0 and stopTest false, nothing sets
			// waitHandle here, so the wait below runs its full 10 s while ticks drain the backlog.
			timer.Interval = 1;
			timer.Enabled = true;
			int waitTime = 10;
			Console.WriteLine("Waiting: " + waitTime + " sensorHandle: " + sensorHandle+" measHandle: "+measHandle);
			TimeSpan t = new TimeSpan(0, 0, waitTime);
			waitHandle.WaitOne(t);
			// Stops and disposes the timer before the assertions; a tick already running may still
			// finish after this.
			timer.Enabled = false;
			timer.Dispose();
			// check wait handle timedout
			Assert.IsTrue(parms.numSegments <= callbackCount);
			// Uses the pointer stored by the last good timer read.
			Assert.AreEqual(parms.userWorkspace, this.userWorkspace);
		}

		/// <summary>
		///A test for Measurement Walking
		///</summary>
		[TestMethod()]
		public void fftData500MHz()
		{
			// Uses the second configured sensor instead of the first.
			err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName2,applicationName);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);

			dataCallback = new SAL_SEGMENT_CALLBACK(fftDataCallback);

			SweepParms parms = new SweepParms();

			IntPtr userWorkspace;
			if (IntPtr.Size == 4)
			{
				userWorkspace = new IntPtr(0x12345678);
			}
			else
			{
				userWorkspace = new IntPtr(0x123456789abcdef);
			}

			parms.numSweeps = 1;
			parms.numSegments = 1;
			parms.window = WindowType.Window_hann;
			parms.userWorkspace = userWorkspace;
			parms.dataType = DataType.Complex32;
			// Enables a synchronized start. The start time is filled in below from the sensor's
			// own clock.
			parms.syncSweepEnable = 1;
			parms.monitorMode = MonitorMode.MonitorMode_off;

			double startFrequency = 500.0e6;
			double deltaFrequency = 20.0e6;
			FrequencySegment[] segs = new FrequencySegment[parms.numSegments];
			for (int i = 0; i < parms.numSegments; i++)
			{
				segs[i].antenna = AntennaType.Auto;
				segs[i].preamp = 0;
				segs[i].numFftPoints = 16384;
				segs[i].averageType = AverageType.Average_peak;
				segs[i].numAverages = 250;
				// Only 50 bins are kept, taken from the middle of a 16384-point FFT: firstPoint is
				// (16384 − 50) / 2 = 8167.
				segs[i].numPoints = 50;
				segs[i].firstPoint = (segs[i].numFftPoints - segs[i].numPoints) / 2;
				segs[i].attenuation = 0;
				segs[i].centerFrequency = startFrequency + i * deltaFrequency;
				segs[i].sampleRate = 28e6;
				segs[i].mixerLevel = 0.0;
				segs[i].overlapType = OverlapType.OverlapType_on;
				segs[i].dataType = FftDataType.FftData_db;
				segs[i].noTunerChange = 0;
			}

			TimeInfo currentTime;
			// Reads the sensor clock so the start time is given in the sensor's time base.
			err =salGetSensorTime(sensorHandle, out currentTime);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);
			TimeDuration delay = new TimeDuration(1.5);
			// Adds the 1.5 s delay, then the next line zeroes the nanoseconds so the start falls
			// on a whole second. Example: 1002 s plus 200000000 ns becomes exactly 1002 s.
			currentTime.Add(delay);
			currentTime.timestampNSeconds = 0;
			parms.syncSweepSec = currentTime.timestampSeconds;
			parms.syncSweepNSec = currentTime.timestampNSeconds;


			// The synchronized start time from syncSweepSec and syncSweepNSec travels in parms.
			err = salStartSweep(out measHandle, sensorHandle, ref parms, ref segs, dataCallback);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);

			int waitTime = 5;
			Console.WriteLine("Waiting: " + waitTime);
			TimeSpan t = new TimeSpan(0, 0, waitTime);
			waitHandle.WaitOne(t);

			// check wait handle timedout
			Assert.IsTrue(parms.numSegments <= callbackCount);
			Assert.AreEqual(parms.userWorkspace, this.userWorkspace);
		}

		/// <summary>
		///A test for Measurement Walking
		///</summary>
		[TestMethod()]
		public void fftDataNoTuner()
		{
			err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1,applicationName);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);

			dataCallback = new SAL_SEGMENT_CALLBACK(fftDataCallback);

			SweepParms parms = new SweepParms();

			IntPtr userWorkspace;
			if (IntPtr.Size == 4)
			{
				userWorkspace = new IntPtr(0x12345678);
			}
			else
			{
				userWorkspace = new IntPtr(0x123456789abcdef);
			}

			parms.numSweeps = 1;
			parms.numSegments = 16;
			parms.window = WindowType.Window_hann;
			parms.userWorkspace = userWorkspace;
			parms.dataType = DataType.Complex32;
			parms.syncSweepEnable = 0;
			parms.monitorMode = MonitorMode.MonitorMode_off;

			double deltaFrequency = 20.0e6;
			FrequencySegment[] segs = new FrequencySegment[parms.numSegments];
			for (int i = 0; i < parms.numSegments; i++)
			{
				segs[i].antenna = AntennaType.Auto;
				segs[i].preamp = 0;
				segs[i].numFftPoints = 1024;
				segs[i].averageType = AverageType.Average_peak;
				segs[i].numAverages = 250;
				segs[i].numPoints = (uint)(segs[i].numFftPoints / 1.4);
				segs[i].firstPoint = (segs[i].numFftPoints - segs[i].numPoints) / 2;
				segs[i].attenuation = 0;
				segs[i].centerFrequency = 20.0e6+i * deltaFrequency;
				segs[i].sampleRate = 28e6;
				segs[i].mixerLevel = 0.0;
				segs[i].overlapType = OverlapType.OverlapType_on;
				segs[i].dataType = FftDataType.FftData_db;
				// Only the first segment tunes; every later segment sets noTunerChange to 1, while
				// the centres still step by 20 MHz from 20 MHz to 320 MHz.
				segs[i].noTunerChange = i==0 ? 0 : 1;
			}

			err = salStartSweep(out measHandle, sensorHandle, ref parms, ref segs, dataCallback);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);

			int waitTime = 5;
			Console.WriteLine("Waiting: " + waitTime);
			TimeSpan t = new TimeSpan(0, 0, waitTime);
			// The check after this wait requires exactly 16 records, so both too few and too many
			// within the 5 s window fail the test.
			waitHandle.WaitOne(t);

			// check
			Assert.AreEqual(parms.numSegments, callbackCount);
			Assert.AreEqual(parms.userWorkspace, this.userWorkspace);
		}

		/// <summary>
		///A test for Measurement Walking
		///</summary>
		[TestMethod()]
		public void fftDataAverage()
		{
			err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1,applicationName);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);

			dataCallback = new SAL_SEGMENT_CALLBACK(fftDataCallback);

			SweepParms parms = new SweepParms();

			IntPtr userWorkspace;
			if (IntPtr.Size == 4)
			{
				userWorkspace = new IntPtr(0x12345678);
			}
			else
			{
				userWorkspace = new IntPtr(0x123456789abcdef);
			}

			parms.numSweeps = 1;
			parms.numSegments = 12;
			parms.window = WindowType.Window_hann;
			parms.userWorkspace = userWorkspace;
			parms.dataType = DataType.Complex32;
			parms.syncSweepEnable = 0;
			parms.monitorMode = MonitorMode.MonitorMode_off;

			double deltaFrequency = 20.0e6;
			FrequencySegment[] segs = new FrequencySegment[parms.numSegments];
			for (int i = 0; i < parms.numSegments; i++)
			{
				segs[i].antenna = AntennaType.Auto;
				segs[i].preamp = 0;
				segs[i].numFftPoints = 1024;
				segs[i].averageType = AverageType.Average_peak;
				// Averages double per segment: 1, 2, 4 and so on up to 2048 for segments 0 to 11.
				segs[i].numAverages = (uint)Math.Pow(2.0, i);
				segs[i].numPoints = (uint)(segs[i].numFftPoints / 1.4);
				segs[i].firstPoint = (segs[i].numFftPoints - segs[i].numPoints) / 2;
				segs[i].attenuation = 0;
				segs[i].centerFrequency = 20.0e6 + i * deltaFrequency;
				segs[i].sampleRate = 28e6;
				segs[i].mixerLevel = 0.0;
				segs[i].overlapType = OverlapType.OverlapType_on;
				segs[i].dataType = FftDataType.FftData_db;
				segs[i].noTunerChange = 0;
			}

			err = salStartSweep(out measHandle, sensorHandle, ref parms, ref segs, dataCallback);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);

			int waitTime = 5;
			Console.WriteLine("Waiting: " + waitTime);
			TimeSpan t = new TimeSpan(0, 0, waitTime);
			waitHandle.WaitOne(t);

			// check
			Assert.AreEqual(parms.numSegments, callbackCount);
			// Reads bit 7 of the last handled record only, not of every record.
			Assert.IsTrue(freqOutOfBoundsBit == 0);
			Assert.AreEqual(parms.userWorkspace, this.userWorkspace);
		}

		/// <summary>
		///A test for Measurement Walking
		///</summary>
		[TestMethod()]
		public void fftDataAverageNoTuner()
		{
			err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1,applicationName);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);

			dataCallback = new SAL_SEGMENT_CALLBACK(fftDataCallback);

			SweepParms parms = new SweepParms();

			IntPtr userWorkspace;
			if (IntPtr.Size == 4)
			{
				userWorkspace = new IntPtr(0x12345678);
			}
			else
			{
				userWorkspace = new IntPtr(0x123456789abcdef);
			}

			parms.numSweeps = 1;
			parms.numSegments = 12;
			parms.window = WindowType.Window_hann;
			parms.userWorkspace = userWorkspace;
			parms.dataType = DataType.Complex32;
			parms.syncSweepEnable = 0;
			parms.monitorMode = MonitorMode.MonitorMode_off;

			double deltaFrequency = 20.0e6;
			FrequencySegment[] segs = new FrequencySegment[parms.numSegments];
			for (int i = 0; i < parms.numSegments; i++)
			{
				segs[i].antenna = AntennaType.Auto;
				segs[i].preamp = 0;
				segs[i].numFftPoints = 1024;
				segs[i].averageType = AverageType.Average_peak;
				// Same doubling of averages as fftDataAverage.
				segs[i].numAverages = (uint)Math.Pow(2.0, i);
				segs[i].numPoints = (uint)(segs[i].numFftPoints / 1.4);
				segs[i].firstPoint = (segs[i].numFftPoints - segs[i].numPoints) / 2;
				segs[i].attenuation = 0;
				segs[i].centerFrequency = 20.0e6 + i * deltaFrequency;
				segs[i].sampleRate = 28e6;
				segs[i].mixerLevel = 0.0;
				segs[i].overlapType = OverlapType.OverlapType_on;
				segs[i].dataType = FftDataType.FftData_db;
				// Combined with the line above, all 12 segments after the first reuse the first
				// segment's tuning.
				segs[i].noTunerChange = i==0 ? 0 : 1;
			}

			err = salStartSweep(out measHandle, sensorHandle, ref parms, ref segs, dataCallback);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);

			int waitTime = 5;
			Console.WriteLine("Waiting: " + waitTime);
			TimeSpan t = new TimeSpan(0, 0, waitTime);
			waitHandle.WaitOne(t);

			// check
			Assert.AreEqual(parms.numSegments, callbackCount);
			Assert.AreEqual(parms.userWorkspace, this.userWorkspace);
		}

		/// <summary>
		///A test for userWorkspace
		///</summary>
		[TestMethod()]
		public void fftDataTrain()
		{
			err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);

			dataCallback = new SAL_SEGMENT_CALLBACK(fftDataCallback);

			// Set the tuner parameters
			TunerParms tunerParms = new TunerParms();
			// Sets the tuner directly before the sweep; its centre and sample rate also drive the
			// segment plan below.
			tunerParms.centerFrequency = 500.0e6;
			tunerParms.sampleRate = 28e6;
			tunerParms.attenuation = 0.0;
			tunerParms.mixerLevel = 0;
			tunerParms.antenna = AntennaType.Auto;
			tunerParms.preamp = 0;

			err = salSetTuner(sensorHandle, ref tunerParms);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);

			SweepParms parms = new SweepParms();

			IntPtr userWorkspace;
			if (IntPtr.Size == 4)
			{
				userWorkspace = new IntPtr(0x12345678);
			}
			else
			{
				userWorkspace = new IntPtr(0x123456789abcdef);
			}

			parms.numSweeps = 2;
			parms.numSegments = 4;
			// 2 sweeps × 4 segments = 8 records. fftDataCallback releases waitHandle at the eighth
			// record, so this wait can end before 5 s.
			numSweepsExpected = parms.numSweeps * parms.numSegments;
			parms.window = WindowType.Window_hann;
			parms.userWorkspace = userWorkspace;
			parms.dataType = DataType.Complex32;
			parms.syncSweepEnable = 0;
			parms.monitorMode = MonitorMode.MonitorMode_off;

			double deltaFrequency = 20.0e6;
			FrequencySegment[] segs = new FrequencySegment[parms.numSegments];
			for (int i = 0; i < parms.numSegments; i++)
			{
				segs[i].antenna = AntennaType.Auto;
				segs[i].preamp = 0;
				segs[i].numFftPoints = 1024;
				segs[i].averageType = AverageType.Average_peak;
				segs[i].numAverages = 5;
				segs[i].numPoints = (uint)(segs[i].numFftPoints / 1.4);
				segs[i].firstPoint = (segs[i].numFftPoints - segs[i].numPoints) / 2;
				segs[i].attenuation = 0;
				// Centres sit at the tuner centre plus (i − 2) × 20 MHz, that is 460, 480, 500 and
				// 520 MHz.
				segs[i].centerFrequency = tunerParms.centerFrequency + (i - parms.numSegments / 2) * deltaFrequency;
				Console.WriteLine("idx: "+i+" cf: "+segs[i].centerFrequency);
				// Splits the 28 MHz rate four ways, giving 7 MHz per segment.
				segs[i].sampleRate = tunerParms.sampleRate / parms.numSegments;
				segs[i].mixerLevel = 0.0;
				// Unlike the other plans here, overlap is turned off.
				segs[i].overlapType = OverlapType.OverlapType_off;
				segs[i].dataType = FftDataType.FftData_db;
				segs[i].noTunerChange = 0;
			}


			err = salStartSweep(out measHandle, sensorHandle, ref parms, ref segs, dataCallback);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);

			int waitTime = 5;
			Console.WriteLine("Waiting: " + waitTime);
			TimeSpan t = new TimeSpan(0, 0, waitTime);
			waitHandle.WaitOne(t);

			// check wait handle timedout
			Console.WriteLine("numSweepsExpected: " + numSweepsExpected + " callbackCount: " + callbackCount);
			// Holds when the count rule fired, since the callback released the wait only once at
			// least 8 records had arrived.
			Assert.IsTrue(numSweepsExpected <= callbackCount);
			Assert.IsTrue(freqOutOfBoundsBit == 0);
			Assert.AreEqual(parms.userWorkspace, this.userWorkspace);
		}

		/// <summary>
		///A test for Measurement Walking
		///</summary>
		[TestMethod()]
		public void frequencyOutOfBoundsTest()
		{
			err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1,applicationName);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);

			dataCallback = new SAL_SEGMENT_CALLBACK(fftDataCallback);

			SweepParms parms = new SweepParms();

			IntPtr userWorkspace;
			if (IntPtr.Size == 4)
			{
				userWorkspace = new IntPtr(0x12345678);
			}
			else
			{
				userWorkspace = new IntPtr(0x123456789abcdef);
			}

			parms.numSweeps = 1;
			parms.numSegments = 10;
			parms.window = WindowType.Window_hann;
			parms.userWorkspace = userWorkspace;
			parms.dataType = DataType.Complex32;
			parms.syncSweepEnable = 0;
			parms.monitorMode = MonitorMode.MonitorMode_off;

			// Centres 800 MHz apart, from 800 MHz up to 800 + 9 × 800 = 8000 MHz.
			double startFrequency = 800.0e6;
			double deltaFrequency = 800.0e6;
			FrequencySegment[] segs = new FrequencySegment[parms.numSegments];
			for (int i = 0; i < parms.numSegments; i++)
			{
				segs[i].antenna = AntennaType.Auto;
				segs[i].preamp = 0;
				segs[i].numFftPoints = 1024;
				segs[i].averageType = AverageType.Average_peak;
				segs[i].numAverages = 250;
				segs[i].numPoints = (uint)(segs[i].numFftPoints / 1.4);
				segs[i].firstPoint = (segs[i].numFftPoints - segs[i].numPoints) / 2;
				segs[i].attenuation = 0;
				segs[i].centerFrequency = startFrequency + i * deltaFrequency;
				segs[i].sampleRate = 28e6;
				segs[i].mixerLevel = 0.0;
				segs[i].overlapType = OverlapType.OverlapType_on;
				segs[i].dataType = FftDataType.FftData_db;
				segs[i].noTunerChange = 0;
			}

			err = salStartSweep(out measHandle, sensorHandle, ref parms, ref segs, dataCallback);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);

			int waitTime = 5;
			Console.WriteLine("Waiting: " + waitTime);
			TimeSpan t = new TimeSpan(0, 0, waitTime);
			waitHandle.WaitOne(t);

			// check wait handle timedout
			Assert.IsTrue(parms.numSegments <= callbackCount);
			// Requires bit 7 to be set in the last handled record.
			Assert.IsTrue(freqOutOfBoundsBit == 1);
			Assert.AreEqual(parms.userWorkspace, this.userWorkspace);
		}

		/// <summary>
		///A test for cpu threshold alarm
		///</summary>
		[TestMethod()]
		public void cpuThresholdTest()
		{
			// Tolerance for comparing the float thresholds read back after each write.
			float epsilon = .001f;

			float cpuThreshold = -1.0f;

			err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1,applicationName);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);

			// Uses the light callback, because a 10000-segment sweep would otherwise log and time
			// every record.
			dataCallback = new SAL_SEGMENT_CALLBACK(fftDataCallbackLite);

			// Writes the lower limit and reads it back, then does the same for the upper limit, so
			// the sweep starts with the upper threshold in force.
			err = salSetSensorAttribute(sensorHandle, SensorAttribute.ATTRIBUTE_CPU_ALARM_THRESHOLD, C_minCpuAlarmThreshold);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);
			err = salGetSensorAttribute2(sensorHandle, SensorAttribute.ATTRIBUTE_CPU_ALARM_THRESHOLD, out cpuThreshold, 0);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);
			Assert.IsTrue(Math.Abs(cpuThreshold - C_minCpuAlarmThreshold) < epsilon);

			err = salSetSensorAttribute(sensorHandle, SensorAttribute.ATTRIBUTE_CPU_ALARM_THRESHOLD, C_maxCpuAlarmThreshold);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);
			err = salGetSensorAttribute2(sensorHandle, SensorAttribute.ATTRIBUTE_CPU_ALARM_THRESHOLD, out cpuThreshold, 0);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);
			Assert.IsTrue(Math.Abs(cpuThreshold - C_maxCpuAlarmThreshold) < epsilon);

			SweepParms parms = new SweepParms();

			IntPtr userWorkspace;
			if (IntPtr.Size == 4)
			{
				userWorkspace = new IntPtr(0x12345678);
			}
			else
			{
				userWorkspace = new IntPtr(0x123456789abcdef);
			}

			parms.numSweeps = 0;
			// 10000 segments. numSweepsExpected is set to match, but the light callback ignores
			// that count.
			parms.numSegments = 10000;
			parms.window = WindowType.Window_hann;
			parms.userWorkspace = userWorkspace;
			parms.dataType = DataType.Complex32;
			parms.syncSweepEnable = 0;
			parms.monitorMode = MonitorMode.MonitorMode_off;
			numSweepsExpected = parms.numSegments;

			double deltaFrequency = 500e3;
			FrequencySegment[] segs = new FrequencySegment[parms.numSegments];
			for (int i = 0; i < parms.numSegments; i++)
			{
				segs[i].antenna = AntennaType.Auto;
				segs[i].preamp = 0;
				segs[i].numFftPoints = 1024;
				segs[i].averageType = AverageType.Average_peak;
				segs[i].numAverages = 50;
				segs[i].numPoints = (uint)(segs[i].numFftPoints / 1.4);
				segs[i].firstPoint = (segs[i].numFftPoints - segs[i].numPoints) / 2;
				segs[i].attenuation = 0;
				// Centres step 500 kHz from 20 MHz, so the last segment sits at 20 + 9999 × 0.5 =
				// 5019.5 MHz.
				segs[i].centerFrequency = 20e6 + i * deltaFrequency;
				segs[i].sampleRate = 28e6;
				segs[i].mixerLevel = 0.0;
				segs[i].overlapType = OverlapType.OverlapType_on;
				segs[i].dataType = FftDataType.FftData_db;
				segs[i].noTunerChange = 0;
			}

			err = salStartSweep(out measHandle, sensorHandle, ref parms, ref segs, dataCallback);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);

			int waitTime = 60;
			Console.WriteLine("Waiting: " + waitTime);
			TimeSpan t = new TimeSpan(0, 0, waitTime);
			// Up to 60 s. The light callback releases waitHandle on a last-block record.
			waitHandle.WaitOne(t);

			// With the upper threshold in force, the latest record must have bit 17 clear.
			Assert.IsTrue(cpuThresholdAlarmBit == 0);

			// do it again, but this time set the threshold to 0%, so that it will alarm on every block
			err = salSetSensorAttribute(sensorHandle, SensorAttribute.ATTRIBUTE_CPU_ALARM_THRESHOLD, C_minCpuAlarmThreshold);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);
			err = salGetSensorAttribute2(sensorHandle, SensorAttribute.ATTRIBUTE_CPU_ALARM_THRESHOLD, out cpuThreshold, 0);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);
			Assert.IsTrue(Math.Abs(cpuThreshold - C_minCpuAlarmThreshold) < epsilon);
			// Waits for the next release after lowering the threshold; the record that released it
			// must then carry bit 17 set.
			waitHandle.WaitOne(t);

			Assert.IsTrue(cpuThresholdAlarmBit == 1);

			// reset it to the max value
			err = salSetSensorAttribute(sensorHandle, SensorAttribute.ATTRIBUTE_CPU_ALARM_THRESHOLD, C_maxCpuAlarmThreshold);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);
			err = salGetSensorAttribute2(sensorHandle, SensorAttribute.ATTRIBUTE_CPU_ALARM_THRESHOLD, out cpuThreshold, 0);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);
			Assert.IsTrue(Math.Abs(cpuThreshold - C_maxCpuAlarmThreshold) < epsilon);

			// Waits again after restoring the upper threshold; the alarm bit must drop back to 0.
			waitHandle.WaitOne(t);

			Assert.IsTrue(cpuThresholdAlarmBit == 0);

			// Makes the next handled record release waitHandle, then waits once more before the
			// test ends.
			stopTest = true;
			waitHandle.WaitOne(t);
		}

		/// <summary>
		/// Callback for computeFftSegmentTableSizeTest. Besides peak and timing, it checks
		/// continuity: each segment must begin exactly where the previous one ended plus one step,
		/// and segment 0 must begin at expectedFirstFrequency. A violation latches a problem flag
		/// and is marked with "*" in the log.
		/// </summary>
		private int fftDataComputeCallback(ref SegmentData dataHeader, IntPtr data)
		{
			callbackCount++;
			TimeInfo currentTime = new TimeInfo(dataHeader.timestampSec, dataHeader.timestampNSec);

			TimeDuration delta = new TimeDuration(0, 0);

			float[] fftData;
			double maxFreq = 0;
			double maxMag = -999.0;
			SalError fftDataErr = salRetrieveFftData(ref dataHeader, data, out fftData);
			if (fftDataErr == SalError.SAL_ERR_NONE)
			{
				double sweepFreq = dataHeader.startFrequency;
				for (uint i = 0; i < dataHeader.numPoints; i++)
				{
					if (fftData[i] > maxMag)
					{
						maxFreq = sweepFreq;
						maxMag = fftData[i];
					}
					sweepFreq += dataHeader.frequencyStep;
				}
			}

			if (callbackCount != 1)
			{
				delta = currentTime.subtract(lastTime);
			}

			double elapsed = delta.ToDouble();
			sumElapsed += elapsed;
			double hostTime = dataHeader.timestampNSec / 1e9;

			double overhead = elapsed - prevAverageDuration;
			sumOverhead += overhead;
			// Frequency of the last bin: start + (numPoints − 1) × step. Example: a 20 MHz start,
			// 4 bins and a 1 kHz step give 20.003 MHz.
			double endFreq = dataHeader.startFrequency + (dataHeader.numPoints - 1) * dataHeader.frequencyStep;

			// At the first segment of a sweep the expected start goes back to the requested start.
			// prevEndFrequency is set one step below this start, so the step check passes for the
			// segment itself.
			if (dataHeader.segmentIndex == 0)
			{
				nextStartFrequency = expectedFirstFrequency;
				prevEndFrequency = dataHeader.startFrequency - dataHeader.frequencyStep;
			}

			string startChar = " ";
			// Exact double comparison, so any rounding difference between segments counts as a
			// problem.
			if (nextStartFrequency != dataHeader.startFrequency)
			{
				startChar = "*";
				startFreqProblemFlag = true;
			}
			string stepChar = " ";
			if (dataHeader.startFrequency - prevEndFrequency!= dataHeader.frequencyStep)
			{
				stepChar = "*";
				freqStepProblemFlag = true;
			}

			Console.WriteLine("FFT " + currentTime + " " + delta + " " + callbackCount.ToString("d3") + " " + dataHeader.sweepIndex.ToString("d3") + " " + dataHeader.segmentIndex.ToString("d3") + " " + (dataHeader.startFrequency / 1e6).ToString("f6") + " to " + (endFreq / 1e6).ToString("f6") +
				" MHz " + startChar + " " + dataHeader.numPoints + " " + (dataHeader.frequencyStep / 1000).ToString("f3") + " kHz" + stepChar + " maxFreq: " + (maxFreq / 1e6).ToString("f3") + " maxMag: " + maxMag.ToString("f3"));

			Console.WriteLine(" flags" + dataHeader.sweepFlags + "  last: " + dataHeader.lastSegment + " err: "+dataHeader.errorNum);

			// Updated after the checks and the log line, ready for the next segment.
			prevEndFrequency = endFreq;
			// In the example, the next segment must start at 20 + 4 × 0.001 = 20.004 MHz.
			nextStartFrequency = dataHeader.startFrequency + dataHeader.numPoints * dataHeader.frequencyStep;
			lastTime = currentTime;

			bool stopMeasurment = false;
			if (numSweepsExpected > 0 && callbackCount >= numSweepsExpected)
			{
				stopMeasurment = true;
			}

			cpuThresholdAlarmBit = (int)(dataHeader.sweepFlags & 0x00020000) >> 17;
			freqOutOfBoundsBit = (int)(dataHeader.sweepFlags & 0x00000080) >> 7;

			if (stopMeasurment || stopTest)
			{
				userWorkspace = dataHeader.userWorkspace;
				// Divides by callbackCount − 1 because the first record adds zero elapsed time.
				// Example: 20 records give 19 real intervals. The division happens before Set, so
				// the waiting test reads the finished mean.
				sumElapsed /= (callbackCount - 1);
				sumOverhead /= (callbackCount - 1);
				waitHandle.Set();
				Console.WriteLine("meanElapsed: " + sumElapsed.ToString("f6") + " meanOverhead: " + sumOverhead.ToString("f6"));
			}

			return 0;
		}

		/// <summary>
		/// Tests that salComputeFftSegmentTableSize() compute segments as expected from requested startFreq, stopFreq, and RBW
		/// </summary>
		[TestMethod()]
		public void computeFftSegmentTableSizeTest()
		{
			// Asks for coverage from 20 MHz to 100 MHz with a resolution bandwidth of 1350 Hz.
			SweepComputationParms computationParms = new SweepComputationParms();
			computationParms.startFrequency = 20e6;
			computationParms.stopFrequency = 100e6;
			computationParms.rbw = 1350;

			// Initialize the segment chain parameters
			SweepParms parms = new SweepParms();
			IntPtr userWorkspace;
			if (IntPtr.Size == 4)
			{
				userWorkspace = new IntPtr(0x12345678);
			}
			else
			{
				userWorkspace = new IntPtr(0x123456789abcdef);
			}

			parms.numSweeps = 2;
			parms.window = WindowType.Window_hann;
			parms.userWorkspace = userWorkspace;
			parms.dataType = DataType.Complex32;
			parms.syncSweepEnable = 1;
			parms.monitorMode = MonitorMode.MonitorMode_off;
			// syncSweepEnable was just set to 1, so sweepInterval is always set to 0 here.
			if (parms.syncSweepEnable != 0)
			{
				parms.sweepInterval = 0;
			}

			// Compute the sweep size
			SweepComputationResults computeResults;
			// Computes the segment layout. The next assertions require the computed segment count
			// to equal parms.numSegments and the achieved RBW to be no wider than requested.
			err = salComputeFftSegmentTableSize(ref computationParms, ref parms, out computeResults);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);

			// Check against requested
			Assert.IsTrue(computeResults.numSegments == parms.numSegments);
			Assert.IsTrue(computeResults.actualRbw <= computationParms.rbw);

			// Compute the mathematical expectation
			double lowerBinsFirstSeg = Math.Floor(computeResults.numBinsReturned / 2 + 1.0);
			double upperBinsLastSeg = Math.Floor(computeResults.numBinsReturned / 2 - 1.0);
			// First bin centre = first segment centre − 51 bins. Example: a 30 MHz centre with 1
			// kHz bins gives 29.949 MHz, and the bin's lower edge at 29.9485 MHz must not exceed
			// the 20 MHz start.
			double cfFirstBin = computeResults.centerFrequencyFirstSegment - lowerBinsFirstSeg * computeResults.fftBinSize;
			double lowFreqFirstBin = cfFirstBin - computeResults.fftBinSize / 2;
			double cfLastBin = computeResults.centerFrequencyLastSegment + upperBinsLastSeg * computeResults.fftBinSize;
			double hiFreqLastBin = cfLastBin + computeResults.fftBinSize / 2;
			Console.WriteLine("binStepsLower: " + lowerBinsFirstSeg + " cfFirstBin: " + cfFirstBin + " lowFreqFirstBin: " + lowFreqFirstBin);
			Console.WriteLine("binStepsUpper: " + upperBinsLastSeg + " cfLastBin: " + cfLastBin + " hiFreqLastBin: " + hiFreqLastBin);

			// Make sure the bins within the limits
			Assert.IsTrue(lowFreqFirstBin <= computationParms.startFrequency);
			Assert.IsTrue(computationParms.stopFrequency <= hiFreqLastBin);

			// Template passed to salInitializeFftSegmentTable. Its 0.040 s duration is what the
			// final assertion compares the measured mean interval against.
			FrequencySegment segmentDefaults = new FrequencySegment();

			segmentDefaults.antenna = AntennaType.Antenna_1;
			segmentDefaults.preamp = 0;
			segmentDefaults.averageType = AverageType.Average_rms;
			segmentDefaults.numAverages = 10;
			segmentDefaults.repeatAverage = 0;
			segmentDefaults.attenuation = 0.0;
			segmentDefaults.duration = .040;

			segmentDefaults.mixerLevel = 0;
			segmentDefaults.overlapType = OverlapType.OverlapType_on;
			segmentDefaults.dataType = FftDataType.FftData_db;
			segmentDefaults.noTunerChange = 0;
			segmentDefaults.noDataTransfer = 0;

			// Initialize the segment table
			FrequencySegment[] segments = new FrequencySegment[computeResults.numSegments];
			// Writes a new array into segments through the out parameter, replacing the array
			// allocated on the line above.
			err = salInitializeFftSegmentTable(ref computationParms, ref parms, ref segmentDefaults, out segments, out computeResults);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);

			// Check array size
			Assert.AreEqual(segments.Length, (int)parms.numSegments);
			Assert.AreEqual(segments[0].numPoints, computeResults.numBinsReturned);
			Assert.AreEqual(segments[segments.Length - 1].numPoints, computeResults.numBinsReturnedLastSegment);

			// Check against mathematical expectation
			lowerBinsFirstSeg = Math.Floor(computeResults.numBinsReturned / 2 + 1.0);
			upperBinsLastSeg = Math.Floor(computeResults.numBinsReturned / 2 - 1.0);
			cfFirstBin = computeResults.centerFrequencyFirstSegment - lowerBinsFirstSeg * computeResults.fftBinSize;
			lowFreqFirstBin = cfFirstBin - computeResults.fftBinSize / 2;
			cfLastBin = computeResults.centerFrequencyLastSegment + upperBinsLastSeg * computeResults.fftBinSize;
			hiFreqLastBin = cfLastBin + computeResults.fftBinSize / 2;

			// Make sure the bins within the limits
			Assert.IsTrue(lowFreqFirstBin < segments[0].centerFrequency);
			Assert.IsTrue(segments[segments.Length - 1].centerFrequency < hiFreqLastBin);

			// Check segment array for consistency
			double prevCf = segments[0].centerFrequency;
			// Every segment but the last must keep numBinsReturned bins; the last keeps
			// numBinsReturnedLastSegment. Centre frequencies must strictly increase.
			for (int i = 0; i < segments.Length; i++)
			{
				// Check num points
				if (i != segments.Length-1)
				{
				Assert.IsTrue(segments[i].numPoints == computeResults.numBinsReturned);
				}
				else
				{
					Assert.IsTrue(segments[i].numPoints == computeResults.numBinsReturnedLastSegment);
				}

				// Check center frequency sequence and step
				if (i != 0)
				{
					Assert.IsTrue(segments[i].centerFrequency > prevCf);
				}
				prevCf = segments[i].centerFrequency;
			}


			// Check network behavior as if using a sweep list configuration
			expectedFirstFrequency = computationParms.startFrequency;
			startFreqProblemFlag = false;
			freqStepProblemFlag = false;
			// Two sweeps over the full table, so the callback stops at 2 × the number of segments.
			numSweepsExpected = parms.numSweeps * (uint)segments.Length;

			err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1,applicationName);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);

			// Synchronized start at a whole second at least 1.5 s ahead on the sensor clock, as in
			// fftData500MHz.
			TimeInfo currentTime;
			err = salGetSensorTime(sensorHandle, out currentTime);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);
			TimeDuration delay = new TimeDuration(1.5);
			currentTime.Add(delay);
			currentTime.timestampNSeconds = 0;
			parms.syncSweepSec = currentTime.timestampSeconds;
			parms.syncSweepNSec = currentTime.timestampNSeconds;


            dataCallback = new SAL_SEGMENT_CALLBACK(fftDataComputeCallback);
			err = salStartSweep(out measHandle, sensorHandle, ref parms, ref segments, dataCallback);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);
			int waitTime = 10;
			Console.WriteLine("Waiting: " + waitTime);
			TimeSpan t = new TimeSpan(0, 0, waitTime);
			// Up to 10 s. The compute callback releases the wait as soon as the expected count is
			// reached, and the check after it requires exactly that count.
			waitHandle.WaitOne(t);

			// Check wait handle timedout
			Assert.AreEqual(numSweepsExpected, callbackCount);
			Assert.AreEqual(parms.userWorkspace, this.userWorkspace);
			// Both flags are latched over every record of both sweeps. After them, sumElapsed
			// already holds the mean interval and must lie within 1 µs of the requested 0.040 s.
			Assert.IsFalse(startFreqProblemFlag);
			Assert.IsFalse(freqStepProblemFlag);

			// Make sure the mean segment time matches the requested duration
			Assert.IsTrue(Math.Abs(sumElapsed - segmentDefaults.duration) < 0.000001);
		}

		/// <summary>
		///A test for salStartSweep
		///</summary>
		[TestMethod()]
		public void fftMeasurePause()
		{
			err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);

			dataCallback = new SAL_SEGMENT_CALLBACK(fftDataCallback);

			SweepParms parms = new SweepParms();

			IntPtr userWorkspace;
			if (IntPtr.Size == 4)
			{
				userWorkspace = new IntPtr(0x12345678);
			}
			else
			{
				userWorkspace = new IntPtr(0x123456789abcdef);
			}

			parms.numSweeps = 0;
			parms.numSegments = 10;
			parms.window = WindowType.Window_hann;
			parms.userWorkspace = userWorkspace;
			parms.dataType = DataType.Complex32;
			parms.syncSweepEnable = 0;
			parms.monitorMode = MonitorMode.MonitorMode_off;

			double startFrequency = 20.0e6;
			double deltaFrequency = 20.0e6;
			FrequencySegment[] segs = new FrequencySegment[parms.numSegments];
			for (int i = 0; i < parms.numSegments; i++)
			{
				segs[i].antenna = AntennaType.Auto;
				segs[i].preamp = 0;
				segs[i].numFftPoints = 1024;
				// Averaging is off for this plan, although numAverages is still filled in.
				segs[i].averageType = AverageType.Average_off;
				segs[i].numAverages = 250;
				segs[i].numPoints = (uint)(segs[i].numFftPoints / 1.4);
				segs[i].firstPoint = (segs[i].numFftPoints - segs[i].numPoints) / 2;
				segs[i].attenuation = 0;
				segs[i].centerFrequency = startFrequency + i * deltaFrequency;
				segs[i].sampleRate = 28e6;
				segs[i].mixerLevel = 0.0;
				segs[i].overlapType = OverlapType.OverlapType_on;
				segs[i].dataType = FftDataType.FftData_db;
				segs[i].noTunerChange = 0;
			}

			// Caps the stream at 100000 bytes per second with pacing policy 1 while geolocation
			// runs in between.
			salFlowControl flowControl = new salFlowControl();
			flowControl.maxBytesPerSec = 100000;
			flowControl.pacingPolicy = 1;
			err = salStartSweep2(out measHandle, sensorHandle, ref parms, ref segs, ref flowControl, dataCallback);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);

			// 250 rounds of a wait of up to 1 s on waitHandle, which is released here only by an
			// error header, followed by a full geolocation measurement that can block for up to 60
			// s.
			for (int i = 0; i < 250; i++)
			{
				int waitTime = 1;
				Console.WriteLine("Waiting: " + waitTime);
				TimeSpan t = new TimeSpan(0, 0, waitTime);
				waitHandle.WaitOne(t);
				salMeasureLocation4();
			}

			int waitTime1 = 1;
			Console.WriteLine("Waiting: " + waitTime1);
			TimeSpan t1 = new TimeSpan(0, 0, waitTime1);
			waitHandle.WaitOne(t1);

			// check wait handle timedout
			Assert.IsTrue(parms.numSegments <= callbackCount);
			Assert.AreEqual(parms.userWorkspace, this.userWorkspace);
		}


		/// <summary>
		/// Completion callback for geolocation. It logs the error, adding the SMS exception text
		/// for that error, stores the echoed workspace and the error in inherited fields, and
		/// releases waitHandleGeo. It writes the same userWorkspace field as the sweep callbacks,
		/// and salMeasureLocation4 passes the same marker, so fftMeasurePause's final comparison
		/// still matches.
		/// </summary>
		private int locationCallback(IntPtr _callbackLocationHandle, SalError _callbackErr, IntPtr _userWorkspace)
		{
			if (_callbackErr == SalError.SAL_ERR_SMS_EXCEPTION)
			{
				string smsString;
				err = salQuerySmsExceptionString(out smsString);
				Console.WriteLine("locationCallback " + callbackCount + " err: " + _callbackErr + " " + smsString);
			}
			else
			{
				Console.WriteLine("locationCallback " + callbackCount + " err: " + _callbackErr);
			}

			userWorkspace = _userWorkspace;
			callbackErr = _callbackErr;
			waitHandleGeo.Set();
			return 0;
		}

		/// <summary>
		/// Runs one blocking geolocation measurement across every configured sensor. It starts the
		/// measurement, waits up to 60 s for locationCallback, then reads the result, requires
		/// every sensor to be valid, and closes the location handle.
		/// </summary>
		private void salMeasureLocation4()
		{
			LocateMeasParms2 parms = new LocateMeasParms2();
			LocateResultParms4 locateResultParms = new LocateResultParms4();

			// One GeoSensorSetup per configured sensor name. The same count fills numSensors and
			// numSensorsMax.
			string[] sensors = TestUtilities.getSensors();
			UInt32 numSensors = (UInt32) sensors.Length;
			GeoSensorSetup[] geoSensorSetup = new GeoSensorSetup[numSensors];

			SAL_LOCATE_CALLBACK callback = new SAL_LOCATE_CALLBACK(locationCallback);

			parms.numSensors = numSensors;
			parms.frequency = 500.0e6;
			parms.bandwidth = 200000.0;
			parms.antenna = AntennaType.Auto;
			parms.attenuation = 0;
			parms.numSamples = 10000;
			// Triggers at a relative time of 1 s, with a 5 s timeout and critical priority.
			parms.triggerType = TriggerType.RelativeTime;
			parms.triggerLevel = 0.0;
			parms.triggerTimeSecs = 1;
			parms.triggerTimeNSecs = 0;
			parms.timeout = 5.0;
			parms.priority = Priority.CRITICAL;
			parms.triggerHoldoff = 0.0;
			parms.triggerMinimumInterval = 0.0;

			IntPtr userWorkspace;
			if (IntPtr.Size == 4)
			{
				userWorkspace = new IntPtr(0x12345678);
			}
			else
			{
				userWorkspace = new IntPtr(0x123456789abcdef);
			}

			// Fixes the search region bounds and altitude, plus a 1000 × 1000 image size for the
			// result.
			locateResultParms.region.north =  37.326388888888900;
			locateResultParms.region.south =  37.324611111111125;
			locateResultParms.region.east  = -121.999105555555360;
			locateResultParms.region.west  = -122.001397222222000;
			locateResultParms.region.altitude = 10.5;
			locateResultParms.image.width = 1000;
			locateResultParms.image.height = 1000;
			// Requests only the location output, with Doppler compensation off and no time-series
			// trimming.
			locateResultParms.outputTypes = LocateOutput.LOCATION;
			locateResultParms.dopplerComp = DopplerCompensation.OFF;
			locateResultParms.geolocationAlgorithm = "com.agilent.ratel.rss";
			locateResultParms.userWorkspace = userWorkspace;
			locateResultParms.numSensorsMax = numSensors;
			locateResultParms.excludeSensorGroup = IntPtr.Zero;
			locateResultParms.maxDopplerSpeed = 0;
			locateResultParms.trimTimeSeriesMode = 0;
			locateResultParms.beginTimeSec = 0;
			locateResultParms.beginTimeNsec = 0;
			locateResultParms.endTimeSec = 0;
			locateResultParms.endTimeNsec = 0;

			for (uint i = 0; i < numSensors; i++)
			{
				geoSensorSetup[i].sensorName = sensors[i];
			}

			// Fully qualified because this private method has the same name; an unqualified call
			// would find this parameterless method first and never reach the statically imported
			// library function.
			err = EvsaTia.EvsaTiaLib.salMeasureLocation4(out locationHandle, smsHandle, ref parms, ref locateResultParms, callback, ref geoSensorSetup);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);

			int waitTime = 60;
			Console.WriteLine("Waiting salMeasureLocation4() " + waitTime);
			TimeSpan t = new TimeSpan(0, 0, waitTime);
			// The result is read after this wait even if it timed out, so a late or missing
			// completion shows up as a failing assertion below.
			waitHandleGeo.WaitOne(t);

			LocateResult2 locateResult2;

			err = salGetLocationResult2(locationHandle, out locateResult2);
			Assert.AreEqual(SalError.SAL_ERR_NONE, err);
			Console.WriteLine("Geo measId: " + locateResult2.measurementId + " CEP: " + locateResult2.cepRadius + " rho: " + locateResult2.resultQuality + " total sensors: " + locateResult2.numSensors + " valid sensors: " + locateResult2.numValidSensors);
			// Requires every participating sensor to have produced a valid contribution.
			Assert.AreEqual(locateResult2.numValidSensors, locateResult2.numSensors);
			// Closes the location handle and zeroes the field.
			salClose(locationHandle);
			locationHandle = IntPtr.Zero;
		}
	}
}
