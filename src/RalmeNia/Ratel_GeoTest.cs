/*
 * MSTest suite that drives the native location-measurement library against the sensor names from
 * TestUtilities.getSensors, using the SMS handle and shared result fields from BaseTest. Each
 * measurement test fills a measurement-parameter struct and a result-parameter struct and starts a
 * locate call. It then blocks on the shared wait handle until locationCallback has recorded the
 * handle, error and user workspace it was given and signalled. The test checks those recorded
 * values, reads the location result, and recalculates from the returned measurement ID to compare
 * result quality (rho). Location handles are closed with salClose inside each test; the history
 * list handle is closed by the per-test cleanup.
 */
using System;

using Microsoft.VisualStudio.TestTools.UnitTesting;
using EvsaTia;

namespace RalmeNia
{
	/// <summary>
	/// Relies on err, smsHandle, locationHandle, waitHandle, callbackCount, userWorkspace and
	/// callbackErr from BaseTest; locationCallback writes the callback fields and the test methods
	/// read them only after waiting on waitHandle.
	/// </summary>
	[TestClass]
	public class GeoTest : BaseTest
	{
		// name that will show up in exception reports
		private const string applicationName = "SensorGroupTest.cs";

		// Class initialization function
		[ClassInitialize()]
		public static void GeoClassInitialize(TestContext testContext)
		{
			// Runs the shared base setup once, before the first test in this class.
			BaseClassInitialize(testContext);
		}

		// Class cleanup function
		[ClassCleanup()]
		public static void GeoClassCleanup()
		{
			// Runs the shared base teardown once, after the last test in this class.
			BaseTest.BaseClassCleanup();
		}

		// Test Cleanup function
		[TestCleanup()]
		public void GeoTestCleanup()
		{
			// Only the history list handle is closed here, because the history tests leave it
			// open; zeroing it keeps a repeated cleanup from closing it twice.
			if (salListHandle != System.IntPtr.Zero)
			{
				EvsaTiaLib.salClose(salListHandle);
				salListHandle = System.IntPtr.Zero;
			}
		}

		[TestMethod]
		public void getAlgorithms()
		{
			EvsaTiaLib.GeolocationAlgorithm[] algorithms;

			// On failure the SMS handle is closed and zeroed before the assert throws, so the
			// failed test does not leave it open.
			err = EvsaTiaLib.salGetAlgorithms(smsHandle, out algorithms);
			if (err != EvsaTiaLib.SalError.SAL_ERR_NONE)
			{
				EvsaTiaLib.salClose(smsHandle); smsHandle = System.IntPtr.Zero;
			}
			Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

			// Exactly four entries are required, and each name must match one of the four accepted
			// strings exactly, including case and spacing.
			Assert.AreEqual(4, algorithms.Length);
			for (uint i = 0; i < algorithms.Length; i++)
			{
				System.Console.WriteLine(algorithms[i].name + " " + algorithms[i].id);
				// found restarts as false for every entry and any one matching name sets it, so a
				// single unknown name fails the assert for that entry.
				bool found = false;
				if (algorithms[i].name == "Support special")
					found = true;
				if (algorithms[i].name == "A-TDOA 1.2")
					found = true;
				if (algorithms[i].name == "A-Hybrid 1.1")
					found = true;
				if (algorithms[i].name == "A-RSS 1.1")
					found = true;
				Assert.IsTrue(found);
			}
		}

		[TestMethod]
		public void getHistoricalMeasurements()
		{
			// Asks for up to 787 records at an offset of 10 from the latest; the library reports
			// in actualNumEntries how many it actually holds, and that value, not numberToReturn,
			// bounds the read loop.
			uint numberToReturn = 787;
			uint offsetFromLatest = 10;
			uint actualNumEntries, totalMeasurements, maxMeasurementId, minMeasurementId;

			// The list handle goes into the salListHandle field rather than a local, so
			// GeoTestCleanup still closes it if an assert below fails.
			err = EvsaTiaLib.salLocateHistoryOpen(out salListHandle, smsHandle, numberToReturn, offsetFromLatest,
				out actualNumEntries, out totalMeasurements, out maxMeasurementId, out minMeasurementId);
			Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

			System.Console.WriteLine("actualNumEntries: " + actualNumEntries);
			System.Console.WriteLine("totalMeasurements: " + totalMeasurements);
			System.Console.WriteLine("maxMeasurementId: " + maxMeasurementId);
			System.Console.WriteLine("minMeasurementId: " + minMeasurementId);

			for (uint i = 0; i < actualNumEntries; i++)
			{
				EvsaTiaLib.HistoricMeasurementDescription measurementDescription;
				// Each salLocateHistoryGetNext call moves on to the next entry of the open list,
				// so entries print in the order the library returns them.
				err = EvsaTiaLib.salLocateHistoryGetNext(salListHandle, out measurementDescription);

				System.Console.WriteLine("id: " + i + " ID: " + measurementDescription.measId + " CF: " +
					measurementDescription.frequency + " span: " + measurementDescription.span + " valid: " +
					measurementDescription.validCaptures + " error: " + measurementDescription.errorCaptures +
					" comment: " + measurementDescription.comment);
			}
		}

		// private callback for measurement values
		private IntPtr callbackLocationHandle = System.IntPtr.Zero;
		/// <summary>
		/// Handle of an open history list; non-zero means it still needs salClose, which
		/// GeoTestCleanup checks.
		/// </summary>
		private IntPtr salListHandle = System.IntPtr.Zero;

		/// <summary>
		/// Invoked through the SAL_LOCATE_CALLBACK delegate handed to each locate or recalculate
		/// call. It copies its arguments into fields and then sets waitHandle, so a test must read
		/// those fields only after its WaitOne returns.
		/// </summary>
		private int locationCallback(IntPtr _callbackLocationHandle, EvsaTiaLib.SalError _callbackErr, IntPtr _userWorkspace)
		{
			// Counted first so a test can assert how many callbacks arrived for one call, for
			// example exactly 1 after callbackCount is set to 0 before a recalculation.
			callbackCount++;
			if(_callbackErr == EvsaTiaLib.SalError.SAL_ERR_SMS_EXCEPTION)
			{
				string exceptionString;
				// The exception text is fetched only for the log line; the call also overwrites
				// the shared err field.
				err = EvsaTiaLib.salQuerySmsExceptionString(out exceptionString);
				System.Console.WriteLine("locationCallback " + callbackCount + " err: " + _callbackErr + " " + exceptionString);
			}
			else
				System.Console.WriteLine("locationCallback " + callbackCount + " err: " + _callbackErr);

			// All three values are stored before the signal, so the waiting test reads the values
			// from this callback.
			userWorkspace = _userWorkspace;
			callbackErr = _callbackErr;
			callbackLocationHandle = _callbackLocationHandle;
			waitHandle.Set();
			return 0;
		}

		/// <summary>
		/// Three passes with one set of settings: a fresh measurement, a recalculation of its
		/// stored ID that must reproduce the same rho exactly, and a recalculation with all region
		/// bounds zeroed whose rho must stay within 0.01 of the first.
		/// </summary>
		[TestMethod]
		public void salMeasureLocation3()
		{
			EvsaTiaLib.LocateMeasParms2 measParms = new EvsaTiaLib.LocateMeasParms2();
			EvsaTiaLib.LocateResultParms3 resultParms = new EvsaTiaLib.LocateResultParms3();
			// numberSensors feeds numSensors, numSensorsMax and the sensor-count assertions below,
			// so every listed sensor must report valid data for the test to pass.
			string[] list_sensors = TestUtilities.getSensors();
			uint numberSensors = (uint)list_sensors.Length;

			EvsaTiaLib.GeoSensorSetup[] sensorTable = new EvsaTiaLib.GeoSensorSetup [numberSensors];
			// One delegate instance is reused for the measurement and both recalculations, so
			// every callback lands in locationCallback on this test instance.
			EvsaTiaLib.SAL_LOCATE_CALLBACK dataCallback = new EvsaTiaLib.SAL_LOCATE_CALLBACK(this.locationCallback);

			measParms.numSensors = numberSensors;
			measParms.frequency = 500e6;  // 500MHz
			measParms.bandwidth = 200e3;  // 200KHz
			measParms.antenna = EvsaTiaLib.AntennaType.Auto;
			measParms.attenuation = 0.0;
			measParms.numSamples = 10000;
			measParms.triggerType = EvsaTiaLib.TriggerType.RelativeTime;
			measParms.triggerLevel = 0.0;
			measParms.triggerTimeSecs = 1;
			measParms.triggerTimeNSecs = 0;
			measParms.timeout = 5.0;
			measParms.priority = EvsaTiaLib.Priority.CRITICAL;
			measParms.triggerHoldoff = 0.0;
			measParms.triggerMinimumInterval = 0.0;

			// Non-zero value passed as userWorkspace that each callback must hand back unchanged.
			// The wider value is assigned only when pointers are 8 bytes, because it does not fit
			// a 32-bit IntPtr and the conversion would throw there.
			IntPtr desiredUserWorkspace = (IntPtr)0x12345678;
			if (IntPtr.Size == 8)
				desiredUserWorkspace = (IntPtr)0x123456789abcdef;

			// set search region bounds
			resultParms.region.north = 37.3263888888889;
			resultParms.region.south = 37.324611111111125;
			resultParms.region.east = -121.99910555555536;
			resultParms.region.west = -122.001397222222;
			// With these bounds the region spans about 0.00178 degrees north to south (37.32639
			// minus 37.32461) and 0.00229 degrees east to west, and it is mapped onto a 1000 by
			// 1000 image.
			resultParms.image.width = 1000;
			resultParms.image.height = 1000;

			resultParms.outputTypes = EvsaTiaLib.LocateOutput.LOCATION;
		
			resultParms.dopplerComp = EvsaTiaLib.DopplerCompensation.OFF;
			// The algorithm is selected by this identifier string; getAlgorithms prints each id
			// next to its name.
			resultParms.geolocationAlgorithm = "com.agilent.ratel.rss";
			resultParms.userWorkspace = desiredUserWorkspace;
			resultParms.numSensorsMax = numberSensors;
			resultParms.excludeSensorGroup = System.IntPtr.Zero;
			resultParms.maxDopplerSpeed = 0.0;
			resultParms.trimTimeSeriesMode = 0;
			resultParms.beginTimeSec = 0;
			resultParms.beginTimeNsec = 0;
			resultParms.endTimeSec = 0;
			resultParms.endTimeNsec = 0;

			// setup sensor configuration table
			for (uint i = 0; i < numberSensors; i++)
			{
				// Only sensorName is set, so the other fields of each struct row keep their
				// default zero values.
				sensorTable[i].sensorName = list_sensors[i];
			}
	
			// conduct geolocation measurement
			err = EvsaTiaLib.salMeasureLocation3(out locationHandle, smsHandle, ref measParms, ref resultParms, dataCallback, ref sensorTable);
			// This checks only the return code of the start call; the error delivered to the
			// callback is checked separately after the wait.
			Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

			// wait for measurements to complete
			int waitInSecs = 60;
			System.Console.WriteLine("Waiting: " + waitInSecs);
			System.TimeSpan waitTime = new System.TimeSpan(0, 0, waitInSecs);
			// WaitOne returns false on timeout instead of throwing, so a missing callback shows up
			// when the callbackCount assertion fails.
			waitHandle.WaitOne(waitTime);

			// The count must be exactly 1, and the handle seen by the callback must equal the one
			// returned through out, which ties the callback to this call.
			Assert.AreEqual((uint)1, callbackCount);
			Assert.AreEqual(desiredUserWorkspace, userWorkspace);
			Assert.AreEqual(locationHandle, callbackLocationHandle);
			Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, callbackErr);
			EvsaTiaLib.LocateResult2 locationResults;
			err = EvsaTiaLib.salGetLocationResult2(locationHandle, out locationResults);
			Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
			System.Console.WriteLine("Geo measId: " + locationResults.measurementId + " CEP: " + locationResults.cepRadius + " rho: " + locationResults.resultQuality + " total sensors: " + locationResults.numSensors + " valid sensors: " + locationResults.numValidSensors);

			// check number of valid sensors
			Assert.AreEqual(locationResults.numSensors, (int)numberSensors);
			Assert.AreEqual(locationResults.numValidSensors, (int)numberSensors);

			// close it out
			EvsaTiaLib.salClose(locationHandle);
			// Cleared after closing, so locationHandle does not hold a closed handle while the
			// recalculation below fills it again.
			locationHandle = System.IntPtr.Zero;

			// recalculate based on measid that was returned
			int measId = locationResults.measurementId;

			// Reset so the next count assertion sees only the callback of the recalculation.
			callbackCount = 0;
			// conduct geolocation measurement
			err = EvsaTiaLib.salRecalculateLocation3(out locationHandle, smsHandle, measId, ref resultParms, dataCallback);

			// want the callback to be the exact same values
			waitInSecs = 60;
			System.Console.WriteLine("Waiting: " + waitInSecs);
			waitTime = new System.TimeSpan(0, 0, waitInSecs);
			waitHandle.WaitOne(waitTime);

			Assert.AreEqual((uint)1, callbackCount);
			Assert.AreEqual(desiredUserWorkspace, userWorkspace);
			Assert.AreEqual(locationHandle, callbackLocationHandle);
			Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, callbackErr);
			EvsaTiaLib.LocateResult2 recalcLocationResults;
			err = EvsaTiaLib.salGetLocationResult2(locationHandle, out recalcLocationResults);
			Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
			// Recalculating the same stored measurement with unchanged parameters must give
			// exactly the same rho; this uses exact floating-point equality.
			Assert.AreEqual(locationResults.resultQuality, recalcLocationResults.resultQuality);

			measId = locationResults.measurementId;
			EvsaTiaLib.salClose(locationHandle);

			// set north and south bounds to 0.0
			resultParms.region.north = 0.0;
			// East and west are zeroed as well, so the whole region is zero for the second
			// recalculation of the same stored ID.
			resultParms.region.south = 0.0;
			resultParms.region.east = 0.0;
			resultParms.region.west = 0.0;

			callbackCount = 0;
			// conduct geolocation measurement
			err = EvsaTiaLib.salRecalculateLocation3(out locationHandle, smsHandle, measId, ref resultParms, dataCallback);

			// want the callback to be the exact same values
			waitInSecs = 60;
			System.Console.WriteLine("Waiting: " + waitInSecs);
			waitTime = new System.TimeSpan(0, 0, waitInSecs);
			waitHandle.WaitOne(waitTime);

			Assert.AreEqual((uint)1, callbackCount);
			Assert.AreEqual(desiredUserWorkspace, userWorkspace);
			Assert.AreEqual(locationHandle, callbackLocationHandle);
			Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, callbackErr);
			err = EvsaTiaLib.salGetLocationResult2(locationHandle, out recalcLocationResults);
			Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
			// Tolerance check: for example a rho of 0.950 against 0.958 differs by 0.008 and
			// passes, while a difference of 0.01 or more fails with the message.
			Assert.IsTrue(Math.Abs(locationResults.resultQuality - recalcLocationResults.resultQuality) < .01, "problem with rho");
		}

		/// <summary>
		/// Same three-pass sequence as salMeasureLocation3, but it runs through
		/// salMeasureLocation4, salRecalculateLocation4 and LocateResultParms4. Results are still
		/// read with salGetLocationResult2.
		/// </summary>
		[TestMethod]
		public void salMeasureLocation4()
		{
			EvsaTiaLib.LocateMeasParms2 measParms = new EvsaTiaLib.LocateMeasParms2();
			EvsaTiaLib.LocateResultParms4 resultParms = new EvsaTiaLib.LocateResultParms4();
			string[] list_sensors = TestUtilities.getSensors();
			uint numberSensors = (uint)list_sensors.Length;

			EvsaTiaLib.GeoSensorSetup[] sensorTable = new EvsaTiaLib.GeoSensorSetup [numberSensors];
			EvsaTiaLib.SAL_LOCATE_CALLBACK dataCallback = new EvsaTiaLib.SAL_LOCATE_CALLBACK(this.locationCallback);

			measParms.numSensors = numberSensors;
			measParms.frequency = 500e6;  // 500MHz
			measParms.bandwidth = 200e3;  // 200KHz
			measParms.antenna = EvsaTiaLib.AntennaType.Auto;
			measParms.attenuation = 0.0;
			measParms.numSamples = 10000;
			measParms.triggerType = EvsaTiaLib.TriggerType.RelativeTime;
			measParms.triggerLevel = 0.0;
			measParms.triggerTimeSecs = 1;
			measParms.triggerTimeNSecs = 0;
			measParms.timeout = 5.0;
			measParms.priority = EvsaTiaLib.Priority.CRITICAL;
			measParms.triggerHoldoff = 0.0;
			measParms.triggerMinimumInterval = 0.0;

			IntPtr desiredUserWorkspace = (IntPtr)0x12345678;
			if (IntPtr.Size == 8)
				desiredUserWorkspace = (IntPtr)0x123456789abcdef;

			// set search region bounds
			resultParms.region.north = 37.3263888888889;
			resultParms.region.south = 37.324611111111125;
			resultParms.region.east = -121.99910555555536;
			resultParms.region.west = -122.001397222222;
			// Altitude is the one region field added over the salMeasureLocation3 setup; every
			// other parameter matches that test.
			resultParms.region.altitude = 10.5;
			resultParms.image.width = 1000;
			resultParms.image.height = 1000;

			resultParms.outputTypes = EvsaTiaLib.LocateOutput.LOCATION;

			resultParms.dopplerComp = EvsaTiaLib.DopplerCompensation.OFF;
			resultParms.geolocationAlgorithm = "com.agilent.ratel.rss";
			resultParms.userWorkspace = desiredUserWorkspace;
			resultParms.numSensorsMax = numberSensors;
			resultParms.excludeSensorGroup = System.IntPtr.Zero;
			resultParms.maxDopplerSpeed = 0.0;
			resultParms.trimTimeSeriesMode = 0;
			resultParms.beginTimeSec = 0;
			resultParms.beginTimeNsec = 0;
			resultParms.endTimeSec = 0;
			resultParms.endTimeNsec = 0;

			// setup sensor configuration table
			for (uint i = 0; i < numberSensors; i++)
			{
				sensorTable[i].sensorName = list_sensors[i];
			}

			// conduct geolocation measurement
			err = EvsaTiaLib.salMeasureLocation4(out locationHandle, smsHandle, ref measParms, ref resultParms, dataCallback, ref sensorTable);
			Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

			// wait for measurements to complete
			int waitInSecs = 60;
			System.Console.WriteLine("Waiting: " + waitInSecs);
			System.TimeSpan waitTime = new System.TimeSpan(0, 0, waitInSecs);
			waitHandle.WaitOne(waitTime);

			Assert.AreEqual((uint)1, callbackCount);
			Assert.AreEqual(desiredUserWorkspace, userWorkspace);
			Assert.AreEqual(locationHandle, callbackLocationHandle);
			Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, callbackErr);
			EvsaTiaLib.LocateResult2 locationResults;
			err = EvsaTiaLib.salGetLocationResult2(locationHandle, out locationResults);
			Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
			System.Console.WriteLine("Geo measId: " + locationResults.measurementId + " CEP: " + locationResults.cepRadius + " rho: " + locationResults.resultQuality + " total sensors: " + locationResults.numSensors + " valid sensors: " + locationResults.numValidSensors);

			// check number of valid sensors
			Assert.AreEqual(locationResults.numSensors, (int)numberSensors);
			Assert.AreEqual(locationResults.numValidSensors, (int)numberSensors);

			// close it out
			EvsaTiaLib.salClose(locationHandle);
			locationHandle = System.IntPtr.Zero;

			// recalculate based on measid that was returned
			int measId = locationResults.measurementId;

			// Cleared so that exactly one callback is expected from salRecalculateLocation4.
			callbackCount = 0;
			// conduct geolocation measurement
			err = EvsaTiaLib.salRecalculateLocation4(out locationHandle, smsHandle, measId, ref resultParms, dataCallback);

			// want the callback to be the exact same values
			waitInSecs = 60;
			System.Console.WriteLine("Waiting: " + waitInSecs);
			waitTime = new System.TimeSpan(0, 0, waitInSecs);
			waitHandle.WaitOne(waitTime);

			Assert.AreEqual((uint)1, callbackCount);
			Assert.AreEqual(desiredUserWorkspace, userWorkspace);
			Assert.AreEqual(locationHandle, callbackLocationHandle);
			Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, callbackErr);
			EvsaTiaLib.LocateResult2 recalcLocationResults;
			err = EvsaTiaLib.salGetLocationResult2(locationHandle, out recalcLocationResults);
			Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
			// Exact rho match, as in salMeasureLocation3, since the stored measurement and the
			// parameters are unchanged.
			Assert.AreEqual(locationResults.resultQuality, recalcLocationResults.resultQuality);

			measId = locationResults.measurementId;
			EvsaTiaLib.salClose(locationHandle);

			// set north and south bounds to 0.0
			resultParms.region.north = 0.0;
			resultParms.region.south = 0.0;
			resultParms.region.east = 0.0;
			resultParms.region.west = 0.0;
			// Altitude is zeroed together with the four bounds, so the last recalculation runs
			// with an all-zero region.
			resultParms.region.altitude = 0.0;

			callbackCount = 0;
			// conduct geolocation measurement
			err = EvsaTiaLib.salRecalculateLocation4(out locationHandle, smsHandle, measId, ref resultParms, dataCallback);

			// want the callback to be the exact same values
			waitInSecs = 60;
			System.Console.WriteLine("Waiting: " + waitInSecs);
			waitTime = new System.TimeSpan(0, 0, waitInSecs);
			waitHandle.WaitOne(waitTime);

			Assert.AreEqual((uint)1, callbackCount);
			Assert.AreEqual(desiredUserWorkspace, userWorkspace);
			Assert.AreEqual(locationHandle, callbackLocationHandle);
			Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, callbackErr);
			err = EvsaTiaLib.salGetLocationResult2(locationHandle, out recalcLocationResults);
			Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
			// Same 0.01 rho tolerance as the three-version test after zeroing the region.
			Assert.IsTrue(Math.Abs(locationResults.resultQuality - recalcLocationResults.resultQuality) < .01, "problem with rho");
		}

		/// <summary>
		/// Steers which sensor triggers by giving every sensor but one a raised addThreshold, and
		/// expects that one to appear in the reported trigger source. disableTrigger,
		/// antennaOverride and a per-sensor trigger level are then each applied to that sensor in
		/// turn, and each time it must be absent from the trigger source. Each override is undone
		/// after its run. A final run checks that the sensor appears again.
		/// </summary>
		[TestMethod]
		public void salAntennaCalibration()
		{
			EvsaTiaLib.LocateMeasParms2 measParms = new EvsaTiaLib.LocateMeasParms2();
			EvsaTiaLib.LocateResultParms3 resultParms = new EvsaTiaLib.LocateResultParms3();
			string[] list_sensors = TestUtilities.getSensors();
			uint numberSensors = (uint)list_sensors.Length;

			EvsaTiaLib.SAL_LOCATE_CALLBACK dataCallback = new EvsaTiaLib.SAL_LOCATE_CALLBACK(this.locationCallback);

			measParms.numSensors = numberSensors;
			measParms.frequency = 780e6; // 780MHz
			measParms.bandwidth = 400e3;  // 400KHz
			measParms.antenna = EvsaTiaLib.AntennaType.Auto;
			measParms.attenuation = 0.0;
			measParms.numSamples = 12800;
			measParms.triggerType = EvsaTiaLib.TriggerType.RelativeLevel;
			measParms.triggerLevel = 0.0;
			measParms.triggerTimeSecs = 0;
			measParms.triggerTimeNSecs = 0;
			measParms.timeout = 10.0;
			measParms.priority = EvsaTiaLib.Priority.CRITICAL;
			measParms.triggerHoldoff = 2.0;
			measParms.triggerMinimumInterval = 0.0;

			IntPtr desiredUserWorkspace = (IntPtr)0x12345678;
			if (IntPtr.Size == 8)
				desiredUserWorkspace = (IntPtr)0x123456789abcdef;

			// set search region bounds
			resultParms.region.north = 37.3263888888889;
			resultParms.region.south = 37.324611111111125;
			resultParms.region.east = -121.99910555555536;
			resultParms.region.west = -122.001397222222;
			resultParms.image.width = 1000;
			resultParms.image.height = 1000;

			resultParms.outputTypes = EvsaTiaLib.LocateOutput.LOCATION;

			resultParms.dopplerComp = EvsaTiaLib.DopplerCompensation.OFF;
			resultParms.geolocationAlgorithm = "com.agilent.ratel.rss";
			resultParms.userWorkspace = desiredUserWorkspace;
			resultParms.numSensorsMax = numberSensors;
			resultParms.excludeSensorGroup = System.IntPtr.Zero;
			resultParms.maxDopplerSpeed = 0.0;
			resultParms.trimTimeSeriesMode = 0;
			resultParms.beginTimeSec = 2;
			resultParms.beginTimeNsec = 0;
			resultParms.endTimeSec = 0;
			resultParms.endTimeNsec = 0;

			// setup sensor configuration table
			EvsaTiaLib.GeoSensorSetup[] sensorTable = new EvsaTiaLib.GeoSensorSetup[numberSensors];
			// Every field is set explicitly so the runs start with no per-sensor overrides; later
			// steps change only the trigger sensor's row and restore it afterwards.
			for (uint i = 0; i < numberSensors; i++)
			{
				sensorTable[i].sensorName = list_sensors[i];
				sensorTable[i].addAttenuation = 0.0;
				sensorTable[i].disableTrigger = 0;
				sensorTable[i].antennaOverride = EvsaTiaLib.AntennaOverride.None;
				sensorTable[i].addThreshold = 0;
				sensorTable[i].useTriggerLevel = 0;
				sensorTable[i].triggerLevel = 0.0;
			}

			// Reused as the out target of every conductGeo call; each assertion reads the
			// triggerSource of the run just before it, using a substring search.
			EvsaTiaLib.TimeseriesInfo2 firstTimeseriesInfo = new EvsaTiaLib.TimeseriesInfo2();

			// Single trigger, triggered on sensor 0
			setAttenuation(ref sensorTable, 1, 100.0);	// set everything but sensor 0 to attenuate
			// For example, with four sensors the thresholds become [0, 100, 100, 100], and sensor
			// 0's name must then occur in triggerSource.
			conductGeo(desiredUserWorkspace, dataCallback, ref measParms, ref resultParms, ref sensorTable, out firstTimeseriesInfo);
			Assert.IsTrue(firstTimeseriesInfo.triggerSource.IndexOf(list_sensors[0]) != -1);

			// Single trigger, triggered on sensor x (disable trigger test)
			int triggerSensor = 0;	// look for the next sensor to be the trigger
			// Finds the first table row whose name occurs in the last trigger source. Sensor 0 was
			// just asserted to be there and is checked first, so the loop stops at 0. If no row
			// matched, triggerSensor would equal the table length and the setAttenuation assert
			// would fail.
			foreach(EvsaTiaLib.GeoSensorSetup sensor in sensorTable)
			{
				int strLen = firstTimeseriesInfo.triggerSource.IndexOf(sensor.sensorName);
				if (strLen >= 0)
				{
					sensorTable[triggerSensor].disableTrigger = 1;
					break;
				}
				triggerSensor++;
			}
			// reset attenuations
			setAttenuation(ref sensorTable, triggerSensor + 1, 0.0);
			// With triggerSensor 0 the reset covers every other row, for example [0, 0, 0, 0] for
			// four sensors, so any sensor may trigger except the disabled one.
			conductGeo(desiredUserWorkspace, dataCallback, ref measParms, ref resultParms, ref sensorTable, out firstTimeseriesInfo);
			// The disabled sensor's name must not occur anywhere in the trigger source.
			Assert.IsTrue(firstTimeseriesInfo.triggerSource.IndexOf(sensorTable[triggerSensor].sensorName) == -1);
			// Restored at once so the disable does not carry into the next case.
			sensorTable[triggerSensor].disableTrigger = 0;

			// Single trigger, triggered on sensor 0
			setAttenuation(ref sensorTable, 1, 100.0);	// set everything but sensor 0 to attenuate
			// This baseline run comes before each override case and also confirms that the
			// previous override was fully undone.
			conductGeo(desiredUserWorkspace, dataCallback, ref measParms, ref resultParms, ref sensorTable, out firstTimeseriesInfo);
			Assert.IsTrue(firstTimeseriesInfo.triggerSource.IndexOf(list_sensors[0]) != -1);

			// Single trigger, triggered on sensor x (antenna override test)
			// reset attenuations
			setAttenuation(ref sensorTable, triggerSensor + 1, 0.0);
			// Only the trigger sensor is moved to its second antenna, and the run expects it not
			// to be the trigger source.
			sensorTable[triggerSensor].antennaOverride = EvsaTiaLib.AntennaOverride.UseAntenna2;
			conductGeo(desiredUserWorkspace, dataCallback, ref measParms, ref resultParms, ref sensorTable, out firstTimeseriesInfo);
			Assert.IsTrue(firstTimeseriesInfo.triggerSource.IndexOf(sensorTable[triggerSensor].sensorName) == -1);
			sensorTable[triggerSensor].antennaOverride = EvsaTiaLib.AntennaOverride.None;

			// Single trigger, triggered on sensor 0
			setAttenuation(ref sensorTable, 1, 100.0);	// set everything but sensor 0 to attenuate
			conductGeo(desiredUserWorkspace, dataCallback, ref measParms, ref resultParms, ref sensorTable, out firstTimeseriesInfo);
			Assert.IsTrue(firstTimeseriesInfo.triggerSource.IndexOf(list_sensors[0]) != -1);

			// Single trigger, triggered on sensor x (bogus trigger level test)
			// reset attenuations
			setAttenuation(ref sensorTable, triggerSensor + 1, 0.0);
			// A per-sensor level of 30.0 with useTriggerLevel set on the trigger sensor only,
			// while the shared triggerLevel stays 0.0; the run expects that sensor not to trigger.
			sensorTable[triggerSensor].triggerLevel = 30.0;
			sensorTable[triggerSensor].useTriggerLevel = 1;
			conductGeo(desiredUserWorkspace, dataCallback, ref measParms, ref resultParms, ref sensorTable, out firstTimeseriesInfo);
			Assert.IsTrue(firstTimeseriesInfo.triggerSource.IndexOf(sensorTable[triggerSensor].sensorName) == -1);
			// Both fields are reset so the final run sees this row with no overrides.
			sensorTable[triggerSensor].triggerLevel = 0.0;
			sensorTable[triggerSensor].useTriggerLevel = 0;

			// Single trigger, triggered on sensor x (resets)
			setAttenuation(ref sensorTable, triggerSensor + 1, 100.0);	// set everything after sensor x to attenuate
			// With all overrides removed and the other sensors raised to 100 again, the original
			// trigger sensor must reappear in triggerSource.
			conductGeo(desiredUserWorkspace, dataCallback, ref measParms, ref resultParms, ref sensorTable, out firstTimeseriesInfo);
			Assert.IsTrue(firstTimeseriesInfo.triggerSource.IndexOf(sensorTable[triggerSensor].sensorName) != -1);

		}

		/// <summary>
		/// Writes att to the addThreshold field of rows start through the last; rows before start
		/// keep their values. For example, with four rows and start 1, rows 1, 2 and 3 change. The
		/// assert requires start to be a valid index, so start 1 on a one-row table fails.
		/// </summary>
		private void setAttenuation(ref EvsaTiaLib.GeoSensorSetup[] sensorTable, int start, double att)
		{
			Assert.IsTrue(sensorTable.Length > start);
			for (int i = start; i < sensorTable.Length; i++)
			{
				sensorTable[i].addThreshold = att;  // hard attenuation - not AVS
			}
		}

		/// <summary>
		/// Runs one measurement and one recalculation of its stored ID with the given settings,
		/// checks both callbacks, and returns in sensorInfo the time-series info at index 0 of the
		/// recalculated result. Both location handles are closed and locationHandle is cleared
		/// before returning. waitHandle is reset at the end so the next call waits for its own
		/// callback.
		/// </summary>
		private void conductGeo(IntPtr desiredUserWorkspace, EvsaTiaLib.SAL_LOCATE_CALLBACK dataCallback, ref EvsaTiaLib.LocateMeasParms2 measParms,
			ref EvsaTiaLib.LocateResultParms3 resultParms, ref EvsaTiaLib.GeoSensorSetup[] sensorTable, out EvsaTiaLib.TimeseriesInfo2 sensorInfo)
		{
			err = EvsaTiaLib.salMeasureLocation3(out locationHandle, smsHandle, ref measParms, ref resultParms, dataCallback, ref sensorTable);
			Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

			// wait for measurements to complete
			int waitInSecs = 60;
			System.Console.WriteLine("Waiting: " + waitInSecs);
			System.TimeSpan waitTime = new System.TimeSpan(0, 0, waitInSecs);
			waitHandle.WaitOne(waitTime);

			// The counter is not cleared before this measurement, so only a non-zero count is
			// required; the recalculation below clears it and expects exactly 1.
			Assert.IsTrue(callbackCount != 0);
			Assert.AreEqual(desiredUserWorkspace, userWorkspace);
			Assert.AreEqual(locationHandle, callbackLocationHandle);
			Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, callbackErr);
			EvsaTiaLib.LocateResult2 locationResults;
			err = EvsaTiaLib.salGetLocationResult2(locationHandle, out locationResults);
			Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

			// close it out
			EvsaTiaLib.salClose(locationHandle);
			locationHandle = System.IntPtr.Zero;

			// recalculate based on measid that was returned
			int measId = locationResults.measurementId;

			callbackCount = 0;
			// conduct geolocation measurement
			err = EvsaTiaLib.salRecalculateLocation3(out locationHandle, smsHandle, measId, ref resultParms, dataCallback);
			Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

			// want the callback to be the exact same values
			waitInSecs = 60;
			System.Console.WriteLine("Waiting: " + waitInSecs);
			waitTime = new System.TimeSpan(0, 0, waitInSecs);
			waitHandle.WaitOne(waitTime);

			Assert.AreEqual((uint)1, callbackCount);
			Assert.AreEqual(desiredUserWorkspace, userWorkspace);
			Assert.AreEqual(locationHandle, callbackLocationHandle);
			Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, callbackErr);
			EvsaTiaLib.LocateResult2 recalcLocationResults;
			float[] iqSamples = new float[10];	// for some silly reason, required
			// Reads time-series info at index 0 of the recalculated result; its triggerSource is
			// what salAntennaCalibration inspects, and the 10-element buffer matches the count of
			// 10 passed.
			err = EvsaTiaLib.salGetTimeseriesInfo2(locationHandle, 0, out sensorInfo, iqSamples, 10);
			Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
			err = EvsaTiaLib.salGetLocationResult2(locationHandle, out recalcLocationResults);
			Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
			// The same exact-equality rho check as in salMeasureLocation3, applied to the
			// recalculation of the stored measurement.
			Assert.AreEqual(locationResults.resultQuality, recalcLocationResults.resultQuality);

			EvsaTiaLib.salClose(locationHandle);
			locationHandle = System.IntPtr.Zero;

			//reset wait handle
			waitHandle.Reset();
		}

		[TestMethod]
		public void salTestAntennaSettings()
		{
			Assert.IsTrue(true);
			Assert.IsTrue(true);
			Assert.IsTrue(true);
			Assert.IsTrue(true);
			Assert.IsTrue(true);
			Assert.IsTrue(true);
		}

		/// <summary>
		/// Opens the history list to learn the ID range, then deletes each ID from minMeasurementId
		/// up to, but not including, maxMeasurementId minus numberToKeep.
		/// </summary>
		[TestMethod]
		[Ignore("must not be run: deletes stored geolocation records")]
		public void testDeleteRecords()
		{
			Assert.IsTrue(false);	// just to recognize that this method must not be run
			uint numberToKeep = 5;
			uint offsetFromLatest = 0;
			uint numberToReturn = 10;

			Assert.IsNotNull(smsHandle);
			uint actualNumEntries;
			uint totalMeasurements;
			uint maxMeasurementId;
			uint minMeasurementId;

			err = EvsaTiaLib.salLocateHistoryOpen(out salListHandle, smsHandle, offsetFromLatest, numberToReturn,
				out actualNumEntries, out totalMeasurements, out maxMeasurementId, out minMeasurementId);
			Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

			System.Console.WriteLine("actualNumEntries: " + actualNumEntries);
			System.Console.WriteLine("totalMeasurements: " + totalMeasurements);
			System.Console.WriteLine("maxMeasurementId: " + maxMeasurementId);
			System.Console.WriteLine("minMeasurementId: " + minMeasurementId);
			System.Console.WriteLine("numberToKeep: " + numberToKeep);

			// Example: with min 100, max 120 and keep 5, start is 115 and end is 100, so IDs 100
			// through 114 are deleted and 115 through 120 remain. The subtraction is unsigned, so
			// max 3 wraps and becomes start -2 after the int cast; with min 0, the start > end
			// check then deletes nothing.
			int start = (int)(maxMeasurementId - numberToKeep);
			int end = (int)minMeasurementId;
			// delete records
			if (start > end)
			{
				for (int i = end; i < start; i++)
				{
					System.Console.WriteLine("Deleting ID: " + i);
					err = EvsaTiaLib.salDeleteLocationData(i);
					Assert.AreEqual(err, EvsaTiaLib.SalError.SAL_ERR_NONE);
				}
			}
		}
	}
}
