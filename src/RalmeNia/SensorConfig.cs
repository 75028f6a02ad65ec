/*
 * Runs MSTest tests against a live sensor through EvsaTiaLib and EvsaTiaDiagLib calls. Each test
 * connects to TestUtilities.sensorName1 with salConnectSensor2, keeps the handle in the inherited
 * sensorHandle and each call's status in the inherited err, and asserts SAL_ERR_NONE after every
 * call. Attribute tests read a value, change it, read it back and then restore it, so repeated
 * runs start from the same values. The setAlarmThresholds helper writes and verifies the three
 * alarm thresholds, and getSensorTimeSyncFlag walks the sensor list through smsHandle to read time
 * sync alarm bits. Long waits use Thread.Sleep or the inherited waitHandle.
 */
using System;
using System.Threading;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using EvsaTia;


namespace RalmeNia
{
    /// <summary>
    /// [TestClass] lets MSTest discover the class. Deriving from BaseTest supplies err,
    /// sensorHandle, smsHandle and waitHandle, which the tests here read and write, so every test
    /// in this class shares that state.
    /// </summary>
    [TestClass]
    public class SensorConfig : BaseTest
    {
        /// <summary>
        /// Every salConnectSensor2 call in this class passes this as its application name, so all
        /// sessions opened here carry the same name.
        /// </summary>
        private const string applicationName = "SensorConfig.cs";

        /// <summary>
        /// MSTest runs this once, before the first test of the class, and requires it to be static
        /// with a TestContext parameter; the setup work is handed to BaseTest.BaseClassInitialize.
        /// </summary>
        [ClassInitialize()]
        public static void SensorConfigInitialize(TestContext testContext)
        {
            BaseTest.BaseClassInitialize(testContext);
        }

        /// <summary>
        /// Runs once after every test in the class has finished and hands teardown to
        /// BaseTest.BaseClassCleanup.
        /// </summary>
        [ClassCleanup()]
        public static void SensorConfigClassCleanup()
        {
            BaseTest.BaseClassCleanup();
        }

        /// <summary>
        /// Checks fixed capability figures, so it passes only against a sensor that reports exactly
        /// these values. A sensor reporting another FFT size or frequency range fails on an assert
        /// here, not through an error code.
        /// </summary>
        [TestMethod]
        public void sensorCapabilities()
        {
            // tests sensor capabilities
            // to test this feature, a connection must first be established with salConnectSensor or salConnectSensor2
            err = EvsaTiaLib.salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
            // Every later call uses sensorHandle, so the connect must succeed first; the assert
            // ends the test before any call can run on a handle that was never filled.
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            // invoke the salGetSensorCapabilities function
            EvsaTiaLib.SensorCapabilities sensorCapabilities;
            // The structure is filled through the out parameter, and its fields are checked only
            // after the next assert confirms the call succeeded.
            err = EvsaTiaLib.salGetSensorCapabilities(sensorHandle, out sensorCapabilities);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            // 16384 is 2 to the 14th. Assert.AreEqual compares exactly, with no tolerance, and
            // that includes the double frequency limits that follow.
            Assert.AreEqual(16384, sensorCapabilities.fftMaxBlocksize);
            Assert.AreEqual(6e9, sensorCapabilities.maxFrequency);  // 6 GHz
            Assert.AreEqual(20e6, sensorCapabilities.minFrequency); // 20 MHz
            // The field is compared with exactly 1, so any other nonzero value also fails.
            Assert.AreEqual(1, sensorCapabilities.hasDmaHardware);
        }

        /// <summary>
        /// Reads the current IEEE 1588 domain, priority1 and priority2, writes a different value
        /// for each, and verifies the values read back. It then writes the originals back and
        /// verifies them again. errorExpected is the expected status for every step, so changing it
        /// changes what all of them expect.
        /// </summary>
        [TestMethod]
        public void sensorIeee1588DomainPrio()
        {
            // tests ieee1588 domain number and priority 1 & 2 values
            // these features require connection with salConnectSensor2() and sensor has IEEE 1588 capability.
            // the rover does NOT have IEEE1588 capability, so this test fails on rover
            EvsaTiaLib.SalError errorExpected = EvsaTiaLib.SalError.SAL_ERR_NONE;

            // connect to sensor session
            err = EvsaTiaLib.salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
            Assert.AreEqual(errorExpected, err);

            // Each original is kept in its own local because the restore steps further down write
            // these exact values back.
            int initialDomain;
            err = EvsaTiaLib.salGetSensorAttribute2(sensorHandle, EvsaTiaLib.SensorAttribute.ATTRIBUTE_IEEE1588_DOMAIN, out initialDomain, 0);
            Assert.AreEqual(errorExpected, err);
            Console.WriteLine("initialDomain " + initialDomain);

            int initialPriority1;
            err = EvsaTiaLib.salGetSensorAttribute2(sensorHandle, EvsaTiaLib.SensorAttribute.ATTRIBUTE_IEEE1588_PRIORITY1, out initialPriority1, 1);
            Assert.AreEqual(errorExpected, err);
            Console.WriteLine("initialPriority1 " + initialPriority1);

            int initialPriority2;
            err = EvsaTiaLib.salGetSensorAttribute2(sensorHandle, EvsaTiaLib.SensorAttribute.ATTRIBUTE_IEEE1588_PRIORITY2, out initialPriority2, 1);
            Assert.AreEqual(errorExpected, err);
            Console.WriteLine("initialPriority2 " + initialPriority2);

            //
            // specify non-default values for 1588 domain/priority1/priority2 then read the settings and verify
            //

            // change priority2 value and apply
            int prio2 = (initialPriority2 > 5) ? (initialPriority2 - 1) : (initialPriority2 + 1);
            // prio2 always differs from the original by one. An original above 5 is decreased and
            // any other value is increased: for example, 128 gives 127 and 0 gives 1. This also
            // keeps a zero starting value from going negative.
            err = EvsaTiaLib.salSetSensorAttribute(sensorHandle, EvsaTiaLib.SensorAttribute.ATTRIBUTE_IEEE1588_PRIORITY2, prio2);
            Assert.AreEqual(errorExpected, err);
            Console.WriteLine("setting priority2 " + prio2);

            // change priority1 value and apply
            int prio1 = (initialPriority1 > 5) ? initialPriority1 - 1 : initialPriority1 + 1;
            // priority1 follows the same rule. An original of 5 is not above 5, so 6 is written.
            err = EvsaTiaLib.salSetSensorAttribute(sensorHandle, EvsaTiaLib.SensorAttribute.ATTRIBUTE_IEEE1588_PRIORITY1, prio1);
            Assert.AreEqual(errorExpected, err);
            Console.WriteLine("setting priority1 " + prio1);

            // change the domain value and apply
            int domain = (initialDomain > 5) ? initialDomain - 1 : initialDomain + 1;
            // The domain follows the same rule, so 0 becomes 1 and 24 becomes 23. All three writes
            // finish before any read back, so the reads confirm that each setting kept its value
            // after the others were applied.
            err = EvsaTiaLib.salSetSensorAttribute(sensorHandle, EvsaTiaLib.SensorAttribute.ATTRIBUTE_IEEE1588_DOMAIN, domain);
            Assert.AreEqual(errorExpected, err);
            Console.WriteLine("setting domain " + domain);

            // The value read back must equal the written value exactly. A sensor that clamps or
            // quietly ignores the change fails at the next asserts.
            int newPriority2;
            err = EvsaTiaLib.salGetSensorAttribute2(sensorHandle, EvsaTiaLib.SensorAttribute.ATTRIBUTE_IEEE1588_PRIORITY2, out newPriority2, 0);
            Assert.AreEqual(errorExpected, err);
            Assert.AreEqual(prio2, newPriority2);

            int newPriority1;
            err = EvsaTiaLib.salGetSensorAttribute2(sensorHandle, EvsaTiaLib.SensorAttribute.ATTRIBUTE_IEEE1588_PRIORITY1, out newPriority1, 1);
            Assert.AreEqual(errorExpected, err);
            Assert.AreEqual(prio1, newPriority1);

            int newDomain;
            err = EvsaTiaLib.salGetSensorAttribute2(sensorHandle, EvsaTiaLib.SensorAttribute.ATTRIBUTE_IEEE1588_DOMAIN, out newDomain, 1);
            Assert.AreEqual(errorExpected, err);
            Assert.AreEqual(domain, newDomain);

            // restore values to original readings so tests can be run repeatedly without sensor calibration
            err = EvsaTiaLib.salSetSensorAttribute(sensorHandle, EvsaTiaLib.SensorAttribute.ATTRIBUTE_IEEE1588_PRIORITY2, initialPriority2);
            // The values captured at the start are written back in the same order as the changes
            // were made, and the reads that follow confirm that each restore took effect.
            Assert.AreEqual(errorExpected, err);
            Console.WriteLine("restore priority2 " + initialPriority2);

            err = EvsaTiaLib.salSetSensorAttribute(sensorHandle, EvsaTiaLib.SensorAttribute.ATTRIBUTE_IEEE1588_PRIORITY1, initialPriority1);
            Assert.AreEqual(errorExpected, err);
            Console.WriteLine("restore priority1 " + initialPriority1);

            err = EvsaTiaLib.salSetSensorAttribute(sensorHandle, EvsaTiaLib.SensorAttribute.ATTRIBUTE_IEEE1588_DOMAIN, initialDomain);
            Assert.AreEqual(errorExpected, err);
            Console.WriteLine("restore domain " + initialDomain);

            // verify
            err = EvsaTiaLib.salGetSensorAttribute2(sensorHandle, EvsaTiaLib.SensorAttribute.ATTRIBUTE_IEEE1588_PRIORITY2, out newPriority2, 0);
            Assert.AreEqual(errorExpected, err);
            Assert.AreEqual(initialPriority2, newPriority2);

            err = EvsaTiaLib.salGetSensorAttribute2(sensorHandle, EvsaTiaLib.SensorAttribute.ATTRIBUTE_IEEE1588_PRIORITY1, out newPriority1, 1);
            Assert.AreEqual(errorExpected, err);
            Assert.AreEqual(initialPriority1, newPriority1);

            err = EvsaTiaLib.salGetSensorAttribute2(sensorHandle, EvsaTiaLib.SensorAttribute.ATTRIBUTE_IEEE1588_DOMAIN, out newDomain, 1);
            Assert.AreEqual(errorExpected, err);
            Assert.AreEqual(initialDomain, newDomain);
        }

        /// <summary>
        /// Reads one known double attribute and one known string attribute. It then walks every
        /// entry of the SensorAttributeTypes table and reads each attribute with the out type its
        /// entry names, printing the value.
        /// </summary>
        [TestMethod]
        public void sensorAttribute()
        {
            // get sensor attributes
            Console.WriteLine("Sensor attributes from: " + TestUtilities.sensorName1);
            err = EvsaTiaLib.salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            // There is one variable per value type, and the loop reuses each for every attribute
            // of that type, so only the latest read of each type remains.
            double dValue = 0;
            float fValue = 0;
            int iValue = 0;
            uint uiValue = 0;
            UInt64 ulValue = 0;
            string str = "";

			EvsaTiaLib.SensorAttribute attribute;
			
            attribute = EvsaTiaLib.SensorAttribute.CENTER_FREQ_MAX;
            err = EvsaTiaLib.salGetSensorAttribute2(sensorHandle, attribute, out dValue, 0);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
            // The maximum center frequency must be exactly 6e9, the same figure sensorCapabilities
            // expects for maxFrequency.
            Assert.AreEqual(6e9, dValue);

            attribute = EvsaTiaLib.SensorAttribute.SENSOR_NAME;
            err = EvsaTiaLib.salGetSensorAttribute2(sensorHandle, attribute, out str, 1);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
            // Only an empty name is rejected; any nonempty string passes.
            Assert.AreNotEqual("", str);

            // The index serves both as the position in SensorAttributeTypes and, after the cast
            // below, as the SensorAttribute value. Entry i must therefore describe the attribute
            // whose enum value is i.
            for (int i = 0; i < EvsaTiaLib.SensorAttributeTypes.Length; ++i)
            {
                attribute = (EvsaTiaLib.SensorAttribute)i;
                EvsaTiaLib.SensorAttributeType attributeType = EvsaTiaLib.SensorAttributeTypes[i];
                // The table's type picks which salGetSensorAttribute2 overload runs. For example,
                // an entry of SensorAttribute_uint32 reads into uiValue.
                switch (attributeType)
                {
                case EvsaTiaLib.SensorAttributeType.SensorAttribute_double:
                    err = EvsaTiaLib.salGetSensorAttribute2(sensorHandle, attribute, out dValue, 1);
                    // Every listed attribute must read without error, so a single attribute the
                    // sensor cannot report fails the whole test.
                    Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
                    Console.WriteLine(attribute + " " + dValue);
                    break;
                case EvsaTiaLib.SensorAttributeType.SensorAttribute_float:
                    err = EvsaTiaLib.salGetSensorAttribute2(sensorHandle, attribute, out fValue, 1);
                    Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
                    Console.WriteLine(attribute + " " + fValue);
                    break;
                case EvsaTiaLib.SensorAttributeType.SensorAttribute_int32:
                    err = EvsaTiaLib.salGetSensorAttribute2(sensorHandle, attribute, out iValue, 1);
                    Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
                    Console.WriteLine(attribute + " " + iValue);
                    break;
                case EvsaTiaLib.SensorAttributeType.SensorAttribute_uint32:
                    err = EvsaTiaLib.salGetSensorAttribute2(sensorHandle, attribute, out uiValue, 1);
                    Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
                    Console.WriteLine(attribute + " " + uiValue);
                    break;
                case EvsaTiaLib.SensorAttributeType.SensorAttribute_uint64:
                    err = EvsaTiaLib.salGetSensorAttribute2(sensorHandle, attribute, out ulValue, 1);
                    Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
                    Console.WriteLine(attribute + " " + ulValue);
                    break;
                case EvsaTiaLib.SensorAttributeType.SensorAttribute_String:
                    err = EvsaTiaLib.salGetSensorAttribute2(sensorHandle, attribute, out str, 1);
                    Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
                    Console.WriteLine(attribute + " " + str);
                    break;
                // A type with no case here is skipped, with no read and no print.
                default:
                    break;
                }
            }
        }

        /// <summary>
        /// Writes the variance, offset and CPU thresholds in that order, then reads all three back
        /// and requires exact equality with the requested values. The CPU threshold is a float and
        /// the other two are doubles, and the read variables match those types. Tests use this both
        /// to check writes and to return the thresholds to the known set 1e-14, 1e-07 and 0.75.
        /// </summary>
        private void setAlarmThresholds(double desiredVarianceAlarmThreshold, double desiredOffsetAlarmThreshold, float desiredCpuAlarmThreshold)
        {
            // write each alarm threshold attribute
            // and validate the value read

			EvsaTiaLib.SensorAttribute attribute = EvsaTiaLib.SensorAttribute.ATTRIBUTE_VARIANCE_ALARM_THRESHOLD;
            // All three writes go out before any read, so the reads also confirm that a later
            // write did not alter an earlier threshold.
            err = EvsaTiaLib.salSetSensorAttribute(sensorHandle, attribute, desiredVarianceAlarmThreshold);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            attribute = EvsaTiaLib.SensorAttribute.ATTRIBUTE_OFFSET_ALARM_THRESHOLD;
            err = EvsaTiaLib.salSetSensorAttribute(sensorHandle, attribute, desiredOffsetAlarmThreshold);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            attribute = EvsaTiaLib.SensorAttribute.ATTRIBUTE_CPU_ALARM_THRESHOLD;
            // desiredCpuAlarmThreshold is a float, so this call uses the float overload, and the
            // read back at the end uses a float out variable to match.
            err = EvsaTiaLib.salSetSensorAttribute(sensorHandle, attribute, desiredCpuAlarmThreshold);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            attribute = EvsaTiaLib.SensorAttribute.ATTRIBUTE_VARIANCE_ALARM_THRESHOLD;
            double varianceAlarmThreshold;
            err = EvsaTiaLib.salGetSensorAttribute2(sensorHandle, attribute, out varianceAlarmThreshold, 0);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
            // The compare is exact, so 1e-14 must come back as exactly 1e-14. A sensor that rounds
            // the stored threshold fails here.
            Assert.AreEqual(desiredVarianceAlarmThreshold, varianceAlarmThreshold);

            attribute = EvsaTiaLib.SensorAttribute.ATTRIBUTE_OFFSET_ALARM_THRESHOLD;
            double offsetAlarmThreshold;
            err = EvsaTiaLib.salGetSensorAttribute2(sensorHandle, attribute, out offsetAlarmThreshold, 1);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
            Assert.AreEqual(desiredOffsetAlarmThreshold, offsetAlarmThreshold);

            attribute = EvsaTiaLib.SensorAttribute.ATTRIBUTE_CPU_ALARM_THRESHOLD;
            float cpuAlarmThreshold;
            err = EvsaTiaLib.salGetSensorAttribute2(sensorHandle, attribute, out cpuAlarmThreshold, 1);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
            Assert.AreEqual(desiredCpuAlarmThreshold, cpuAlarmThreshold);

            // This line is printed only after all six asserts pass, so it appears in the log only
            // for a fully verified set.
            Console.WriteLine("varianceAlarmThreshold: " + varianceAlarmThreshold +
                " offsetAlarmThreshold: " + offsetAlarmThreshold + " cpuAlarmThreshold: " + cpuAlarmThreshold);
        }

        /// <summary>
        /// Sets the baseline thresholds and checks that the time sync alarm bits are clear. It then
        /// lowers the variance threshold to a quarter of the measured variance to force an alarm,
        /// restores the baseline, and repeats the same steps with the offset threshold. The five
        /// waits of up to 62 seconds each can add up to about 310 seconds.
        /// </summary>
        [TestMethod]
        public void cpuVarianceAlarmThresholdTest()
        {
            // The out reads below fill this before it is used; the -1 start value is overwritten.
            // Later it is reused to hold the offset reading.
            double variance = -1;
            int periodInSeconds = 62;
            // TimeSpan(0, 0, 62) is 62 seconds. Each WaitOne returns earlier only if the inherited
            // waitHandle is signaled.
            TimeSpan requestedTimePeriod = new TimeSpan (0, 0, periodInSeconds);

			err = EvsaTiaLib.salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            Int16 timeSyncFlagBit = 0x0c; // catchall not set

            // This read comes before any threshold is set, and its result is not checked; only
            // reads made after a wait are asserted.
            getSensorTimeSyncFlag(TestUtilities.sensorName1, smsHandle, out timeSyncFlagBit);

            // These are the baseline thresholds. With them in place, the flags read after the wait
            // must be 0.
            setAlarmThresholds(1e-14, 1e-07, 0.75f);

            waitHandle.WaitOne(requestedTimePeriod);
            getSensorTimeSyncFlag(TestUtilities.sensorName1, smsHandle, out timeSyncFlagBit);
            // Expects all alarm bits clear after one full wait with the baseline thresholds in
            // place.
            Assert.AreEqual(0, (int)timeSyncFlagBit);

            // read back value and divide by a 4x for reporting alarm test
			
            err = EvsaTiaLib.salGetSensorAttribute2(sensorHandle, EvsaTiaLib.SensorAttribute.ATTRIBUTE_SENSOR_VARIANCE, out variance, 0);
            // The sensor's current variance becomes the base for a threshold that the sensor's own
            // reading will exceed.
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            // Dividing by 4 puts the threshold below the measured value. A variance of 8e-15, for
            // example, gives a threshold of 2e-15, which the sensor should report as an alarm
            // after the wait.
            err = EvsaTiaLib.salSetSensorAttribute(sensorHandle, EvsaTiaLib.SensorAttribute.ATTRIBUTE_VARIANCE_ALARM_THRESHOLD, variance / 4);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            waitHandle.WaitOne(requestedTimePeriod);
            getSensorTimeSyncFlag(TestUtilities.sensorName1, smsHandle, out timeSyncFlagBit);
            // Any nonzero flag value passes, so this does not check which alarm bit was raised.
            Assert.IsTrue(timeSyncFlagBit > 0);

            // Resetting all three thresholds to the baseline should clear the alarm raised above
            // before the offset case begins.
            setAlarmThresholds(1e-14, 1e-07, 0.75f);

            waitHandle.WaitOne(requestedTimePeriod);
            getSensorTimeSyncFlag(TestUtilities.sensorName1, smsHandle, out timeSyncFlagBit);
            Assert.IsTrue(timeSyncFlagBit == 0);

            // repeat test above with offset alarm type

            err = EvsaTiaLib.salGetSensorAttribute2(sensorHandle, EvsaTiaLib.SensorAttribute.ATTRIBUTE_SENSOR_OFFSET, out variance, 0);
            // The offset reading goes into the same variance local; from here on that local holds
            // the offset, not the variance.
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            // This is a quarter of the measured offset, so 4e-8 gives 1e-8. Setting it below the
            // reading should raise the offset alarm.
            err = EvsaTiaLib.salSetSensorAttribute(sensorHandle, EvsaTiaLib.SensorAttribute.ATTRIBUTE_OFFSET_ALARM_THRESHOLD, variance / 4);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            waitHandle.WaitOne(requestedTimePeriod);
            getSensorTimeSyncFlag(TestUtilities.sensorName1, smsHandle, out timeSyncFlagBit);
            Assert.IsTrue(timeSyncFlagBit > 0);

            setAlarmThresholds(1e-14, 1e-07, 0.75f);

            waitHandle.WaitOne(requestedTimePeriod);
            getSensorTimeSyncFlag(TestUtilities.sensorName1, smsHandle, out timeSyncFlagBit);
            // The test ends with the baseline thresholds in place and the flags back at 0.
            Assert.IsTrue(timeSyncFlagBit == 0);
        }

        /// <summary>
        /// Opens a new sensor list through smsHandle and steps through it until an entry's name
        /// equals sensorName, then returns that entry's timeSyncAlarms. The list handle is closed
        /// after the match is found.
        /// </summary>
        private void getSensorTimeSyncFlag(string sensorName, IntPtr smsHandle, out Int16 flagBit)
        {
            // get sensor list containing time sync alarm readings
            IntPtr sensorListHandle;
            UInt32 numSensors;
            err = EvsaTiaLib.salOpenSensorList2(out sensorListHandle, smsHandle, out numSensors);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            EvsaTiaLib.SensorStatus sensorStatus;

            // find responding sensor
            do
            {
                // Any status other than SAL_ERR_NONE fails the assert and ends the search, so the
                // loop cannot continue past a failed read.
                err = EvsaTiaLib.salGetNextSensor(sensorListHandle, out sensorStatus);
                Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
            } while (!String.Equals(sensorStatus.name, sensorName));
            // String.Equals on two strings compares ordinally, so the name must match in case and
            // in every character. The flag comes from the matching entry only.
            flagBit = sensorStatus.timeSyncAlarms;
            EvsaTiaLib.salCloseSensorList(sensorListHandle);
        }

        /// <summary>
        /// Writes the baseline thresholds through setAlarmThresholds and leaves them in place, so
        /// later tests against the same sensor see these values.
        /// </summary>
        [TestMethod]
        public void sensorDefaultAlarmThresholds()
        {
            // connect to sensor
            err = EvsaTiaLib.salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            // default values, regular
            setAlarmThresholds(1e-14, 1e-07, 0.75f);
        }

        /// <summary>
        /// Writes much lower variance and offset thresholds and a CPU threshold of 0.15 through the
        /// same helper, and these stay on the sensor after the test ends. For example, the variance
        /// threshold becomes 1e-20 instead of the baseline 1e-14.
        /// </summary>
        [TestMethod]
        public void sensorSensativeAlarmThresholds()
        {
            // second test with sensitive mode off
            // sensor sensitive mode invalidates alarm thresholds and previously caused an error with CPU alarm

            // connect to sensor
            err = EvsaTiaLib.salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            setAlarmThresholds(1e-20, 1e-11, 0.15f);
        }

        /// <summary>
        /// Only reads and prints the three thresholds, asserting just that each read succeeds. It
        /// therefore reports whatever an earlier test or the sensor's own setting left in place.
        /// </summary>
        [TestMethod]
        public void sensorReportAlarmThresholds()
        {
            // connect to sensor
            err = EvsaTiaLib.salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            EvsaTiaLib.SensorAttribute attribute;

            // variance threshold
            double varianceAlarmThreshold;
            attribute = EvsaTiaLib.SensorAttribute.ATTRIBUTE_VARIANCE_ALARM_THRESHOLD;
            err = EvsaTiaLib.salGetSensorAttribute2(sensorHandle, attribute, out varianceAlarmThreshold, 0);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            // offset threshold
            double offsetAlarmThreshold;
            attribute = EvsaTiaLib.SensorAttribute.ATTRIBUTE_OFFSET_ALARM_THRESHOLD;
            err = EvsaTiaLib.salGetSensorAttribute2(sensorHandle, attribute, out offsetAlarmThreshold, 1);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            // cpu threshold
            float cpuAlarmThreshold;
            attribute = EvsaTiaLib.SensorAttribute.ATTRIBUTE_CPU_ALARM_THRESHOLD;
            err = EvsaTiaLib.salGetSensorAttribute2(sensorHandle, attribute, out cpuAlarmThreshold, 1);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            Console.WriteLine("sensor:" + TestUtilities.sensorName1 + " varianceAlarmThreshold: " + varianceAlarmThreshold + " offsetAlarmThreshold: " + offsetAlarmThreshold + " cpuAlarmThreshold: " + cpuAlarmThreshold);
        }

        /// <summary>
        /// Reads the three thresholds, then writes the variance and offset ten times larger and the
        /// CPU threshold ten times smaller. It checks each read back exactly, then writes the
        /// originals back and checks them too.
        /// </summary>
        [TestMethod]
        public void sensorAlarmThresholds()
        {
            // first test with sensitive mode on
            // this reads sensor alarm threshold values, then writes new values (10x) and reads them back
            // then sets the values back to original

            // connect to sensor
            err = EvsaTiaLib.salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            EvsaTiaLib.SensorAttribute attribute;

            // variance threshold
            double originalVarianceAlarmThreshold;
            attribute = EvsaTiaLib.SensorAttribute.ATTRIBUTE_VARIANCE_ALARM_THRESHOLD;
            // The original values read here feed both the derived new values and the restore at
            // the end of the test.
            err = EvsaTiaLib.salGetSensorAttribute2(sensorHandle, attribute, out originalVarianceAlarmThreshold, 0);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            // offset threshold
            double originalOffsetAlarmThreshold;
            attribute = EvsaTiaLib.SensorAttribute.ATTRIBUTE_OFFSET_ALARM_THRESHOLD;
            err = EvsaTiaLib.salGetSensorAttribute2(sensorHandle, attribute, out originalOffsetAlarmThreshold, 1);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            // cpu threshold
            float originalCpuAlarmThreshold;
            attribute = EvsaTiaLib.SensorAttribute.ATTRIBUTE_CPU_ALARM_THRESHOLD;
            err = EvsaTiaLib.salGetSensorAttribute2(sensorHandle, attribute, out originalCpuAlarmThreshold, 1);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            Console.WriteLine("originalVarianceAlarmThreshold: " + originalVarianceAlarmThreshold + " originalOffsetAlarmThreshold: " +
                originalOffsetAlarmThreshold + " originalCpuAlarmThreshold: " + originalCpuAlarmThreshold);

            // write new values
            double newVarianceAlarmThreshold = originalVarianceAlarmThreshold * 10.0;
            attribute = EvsaTiaLib.SensorAttribute.ATTRIBUTE_VARIANCE_ALARM_THRESHOLD;
            // The new variance threshold is the original times 10, so 1e-14 becomes 1e-13.
            err = EvsaTiaLib.salSetSensorAttribute(sensorHandle, attribute, newVarianceAlarmThreshold);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            double newOffsetAlarmThreshold = originalOffsetAlarmThreshold * 10.0;
            attribute = EvsaTiaLib.SensorAttribute.ATTRIBUTE_OFFSET_ALARM_THRESHOLD;
            err = EvsaTiaLib.salSetSensorAttribute(sensorHandle, attribute, newOffsetAlarmThreshold);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            // The CPU threshold moves the other way: the original divided by 10, so 0.75f becomes
            // about 0.075f.
            float newCpuAlarmThreshold = originalCpuAlarmThreshold / 10.0f;
            attribute = EvsaTiaLib.SensorAttribute.ATTRIBUTE_CPU_ALARM_THRESHOLD;
            err = EvsaTiaLib.salSetSensorAttribute(sensorHandle, attribute, newCpuAlarmThreshold);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            // read back the values and compare
            attribute = EvsaTiaLib.SensorAttribute.ATTRIBUTE_VARIANCE_ALARM_THRESHOLD;
            double newReadBackVarianceAlarmThreshold;
            err = EvsaTiaLib.salGetSensorAttribute2(sensorHandle, attribute, out newReadBackVarianceAlarmThreshold, 0);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
            // Exact equality after the multiply by 10 requires the sensor to store the double
            // unchanged; no tolerance is allowed.
            Assert.AreEqual(newVarianceAlarmThreshold, newReadBackVarianceAlarmThreshold);

            attribute = EvsaTiaLib.SensorAttribute.ATTRIBUTE_OFFSET_ALARM_THRESHOLD;
            double newReadBackOffsetAlarmThreshold;
            err = EvsaTiaLib.salGetSensorAttribute2(sensorHandle, attribute, out newReadBackOffsetAlarmThreshold, 1);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
            Assert.AreEqual(newOffsetAlarmThreshold, newReadBackOffsetAlarmThreshold);

            attribute = EvsaTiaLib.SensorAttribute.ATTRIBUTE_CPU_ALARM_THRESHOLD;
            float newReadBackCpuAlarmThreshold;
            err = EvsaTiaLib.salGetSensorAttribute2(sensorHandle, attribute, out newReadBackCpuAlarmThreshold, 1);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
            // Compared as floats, matching the float overload used for the write.
            Assert.AreEqual(newCpuAlarmThreshold, newReadBackCpuAlarmThreshold);

            Console.WriteLine("newVarianceAlarmThreshold: " + newReadBackVarianceAlarmThreshold +
                " newOffsetAlarmThreshold: " + newReadBackOffsetAlarmThreshold +
                " newCpuAlarmThreshold: " + newReadBackCpuAlarmThreshold);

            // restore the original values for inter-test consistency
            attribute = EvsaTiaLib.SensorAttribute.ATTRIBUTE_VARIANCE_ALARM_THRESHOLD;
            // The restore writes the values read at the start, not the baseline constants used
            // elsewhere, so whatever was on the sensor before this test is put back.
            err = EvsaTiaLib.salSetSensorAttribute(sensorHandle, attribute, originalVarianceAlarmThreshold);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            attribute = EvsaTiaLib.SensorAttribute.ATTRIBUTE_OFFSET_ALARM_THRESHOLD;
            err = EvsaTiaLib.salSetSensorAttribute(sensorHandle, attribute, originalOffsetAlarmThreshold);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            attribute = EvsaTiaLib.SensorAttribute.ATTRIBUTE_CPU_ALARM_THRESHOLD;
            err = EvsaTiaLib.salSetSensorAttribute(sensorHandle, attribute, originalCpuAlarmThreshold);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            attribute = EvsaTiaLib.SensorAttribute.ATTRIBUTE_VARIANCE_ALARM_THRESHOLD;
            err = EvsaTiaLib.salGetSensorAttribute2(sensorHandle, attribute, out newReadBackVarianceAlarmThreshold, 0);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
            Assert.AreEqual(originalVarianceAlarmThreshold, newReadBackVarianceAlarmThreshold);

            attribute = EvsaTiaLib.SensorAttribute.ATTRIBUTE_OFFSET_ALARM_THRESHOLD;
            err = EvsaTiaLib.salGetSensorAttribute2(sensorHandle, attribute, out newReadBackOffsetAlarmThreshold, 1);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
            Assert.AreEqual(originalOffsetAlarmThreshold, newReadBackOffsetAlarmThreshold);

            attribute = EvsaTiaLib.SensorAttribute.ATTRIBUTE_CPU_ALARM_THRESHOLD;
            err = EvsaTiaLib.salGetSensorAttribute2(sensorHandle, attribute, out newReadBackCpuAlarmThreshold, 1);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
            Assert.AreEqual(originalCpuAlarmThreshold, newReadBackCpuAlarmThreshold);

            Console.WriteLine("finalVarianceAlarmThreshold: " + newReadBackVarianceAlarmThreshold +
                " finalOffsetAlarmThreshold: " + newReadBackOffsetAlarmThreshold +
                " finalCpuAlarmThreshold: " + newReadBackCpuAlarmThreshold);
        }

        /// <summary>
        /// Connects, confirms the handle is valid and asks the sensor to reboot. After 10 seconds
        /// it calls salGetSensorTime on the handle opened before the reboot and expects that call
        /// to fail while the sensor is down.
        /// </summary>
        [TestMethod]
        public void sensorNetworkCrashTest()
        {
            // connect to sensor
            err = EvsaTiaLib.salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            err = EvsaTiaLib.salValidSensorHandle(sensorHandle);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            // The reboot request goes through smsHandle and the sensor name rather than through
            // sensorHandle, which stays the handle opened before the reboot.
            err = EvsaTiaLib.salRebootSensor(smsHandle, TestUtilities.sensorName1);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            Thread.Sleep(10000); // wait 10 seconds

            EvsaTiaLib.TimeInfo timeInfo;
            err = EvsaTiaLib.salGetSensorTime(sensorHandle, out timeInfo);
            // salGetErrorString turns the status into English text for the log, while err itself
            // is kept for the assert below.
            string m = EvsaTiaLib.salGetErrorString(err, EvsaTiaLib.Localization.English);
            Console.WriteLine("After reboot, err: " + m + " (" + err + ")");

            Console.WriteLine("Waiting 2 minutes for sensor to reboot before verifying error");
            // The two-minute wait comes before the assert and gives the sensor time to come back
            // up for any test that runs after this one. err still holds the status from
            // salGetSensorTime.
            Thread.Sleep(120000); // wait 2 minutes
            Console.WriteLine("Done sleeping");
            Assert.AreNotEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err); // not using hard coded SAL_ERR_SENSOR_NOT_RESPONDING because this may change in future

            return;
        }

        /// <summary>
        /// The Ignore attribute makes MSTest skip this test. Its body switches the time sync mode
        /// to GPS and verifies it, then restores the earlier mode, waiting 30 seconds after each
        /// change.
        /// </summary>
        [TestMethod]
        [Ignore("GPS mode test disabled by its author")]
        public void sensorGpsMode()
        {
            Console.WriteLine("GPS mode test disabled");
            Assert.IsTrue(false);
            // switch sensor to GPS mode and verify then switch back
            // wait between set time sync mode commands to allow sensor to reboot
            int sleepVal = 30000;

            // open sensor
            err = EvsaTiaLib.salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            // read original value
            int val;
            // The mode is read as an int and cast to TimeSync, so the sensor's int values must
            // line up with that enum.
            EvsaTiaLib.SensorAttribute attribute = EvsaTiaLib.SensorAttribute.ATTRIBUTE_TIME_SYNC_MODE;
            EvsaTiaLib.TimeSync timeSync = EvsaTiaLib.TimeSync.TimeSync_gps; // for GPS sensors
            err = EvsaTiaLib.salGetSensorAttribute2(sensorHandle, attribute, out val, 0);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            EvsaTiaLib.TimeSync timeSyncOrig = (EvsaTiaLib.TimeSync)val;

            // if the sensor is running in GPS mode, then set it to IEEE1588 mode first so that it will reboot
            if (timeSync == timeSyncOrig)
            {
                // This runs only when the sensor already reports GPS. Moving it to 1588 first
                // makes the later switch to GPS a real change, which the assert after this block
                // requires.
                val = (int)EvsaTiaLib.TimeSync.TimeSync_ieee1588; // 1588 mode for APG sensors
                err = EvsaTiaLib.salSetSensorAttribute(sensorHandle, attribute, val);
                Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

                // Waits 30 seconds before reading the mode back. The value read here replaces
                // timeSyncOrig, so in this case the final restore writes 1588, not GPS.
                Thread.Sleep(sleepVal);
                err = EvsaTiaLib.salGetSensorAttribute2(sensorHandle, attribute, out val, 0);
                Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
                timeSyncOrig = (EvsaTiaLib.TimeSync)val;
            }

            Console.WriteLine(TestUtilities.sensorName1 + " timeSyncOrig: " + timeSyncOrig);
            // Checks the precondition that the sensor is not already in GPS mode before the
            // switch.
            Assert.AreNotEqual(timeSync, timeSyncOrig);

            // set sensor value
            val = (int)timeSync;
            err = EvsaTiaLib.salSetSensorAttribute(sensorHandle, attribute, val);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            Thread.Sleep(sleepVal);
            err = EvsaTiaLib.salGetSensorAttribute2(sensorHandle, attribute, out val, 0);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
            EvsaTiaLib.TimeSync timeSyncNew = (EvsaTiaLib.TimeSync)val;
            // After the wait, the mode must read back as GPS.
            Assert.AreEqual(timeSync, timeSyncNew);

            // restore sensor back to its original state, not really necessary since restart the driver but sanity
            val = (int)timeSyncOrig;
            err = EvsaTiaLib.salSetSensorAttribute(sensorHandle, attribute, val);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            Thread.Sleep(sleepVal);
            err = EvsaTiaLib.salGetSensorAttribute2(sensorHandle, attribute, out val, 0);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
            EvsaTiaLib.TimeSync timeSyncOrigAgain = (EvsaTiaLib.TimeSync)val;
            // Confirms that the mode written back is the one recorded before the switch.
            Assert.AreEqual(timeSyncOrig, timeSyncOrigAgain);
        }

        /// <summary>
        /// MSTest skips this test because of Ignore. The body reads the time sync mode and the IEEE
        /// 1588 state and checks that they agree: TimeSync_ieee1588 allows master or slave,
        /// TimeSync_gps_1588gm allows master or passive, and any other mode expects the state -1.
        /// </summary>
        [TestMethod]
        [Ignore("IEEE1588 mode test disabled by its author")]
        public void sensorIeee1588Mode()
        {
            // demonstrates how to determine state of GPS in 1588 mode when set via attribute

            Console.WriteLine("IEEE1588 mode test disabled");
            Assert.IsTrue(false);

            // connect to sensor
            err = EvsaTiaLib.salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            int value;
            err = EvsaTiaLib.salGetSensorAttribute2(sensorHandle, EvsaTiaLib.SensorAttribute.ATTRIBUTE_TIME_SYNC_MODE, out value, 0);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
            EvsaTiaLib.TimeSync timeSync = (EvsaTiaLib.TimeSync)value;

            // TimeSync_ieee1588 mode
            err = EvsaTiaLib.salGetSensorAttribute2(sensorHandle, EvsaTiaLib.SensorAttribute.ATTRIBUTE_IEEE1588_STATE, out value, 1);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
            // The state is read as an int and cast. An int with no named member, such as the -1 in
            // the default case, still casts without error.
            EvsaTiaLib.salIeee1588State ieee1588State = (EvsaTiaLib.salIeee1588State)value;

            Console.WriteLine("timeSync: " + timeSync + " ieee1588State: " + ieee1588State);

            switch (timeSync)
            {
            case EvsaTiaLib.TimeSync.TimeSync_ieee1588: // internal GPS sensor in 1588 mode
                Assert.IsTrue((ieee1588State == EvsaTiaLib.salIeee1588State.PTP_MASTER) || (ieee1588State == EvsaTiaLib.salIeee1588State.PTP_SLAVE));
                break;
            case EvsaTiaLib.TimeSync.TimeSync_gps_1588gm: // external GPS sensor which is a 1588GM, maps to TimeSync_ieee1588_gm within flight interface
                Assert.IsTrue((ieee1588State == EvsaTiaLib.salIeee1588State.PTP_MASTER) || (ieee1588State == EvsaTiaLib.salIeee1588State.PTP_PASSIVE));
                break;
            default:
                Assert.IsTrue(ieee1588State == (EvsaTiaLib.salIeee1588State)(-1));
                break;
            }
        }

        /// <summary>
        /// Matches the SAL_EVENT_CALLBACK delegate signature. The body is empty, so any event
        /// delivered to it is ignored.
        /// </summary>
        private void sensorEventCallback(ref EvsaTiaLib.SensorEvent eventInfo, IntPtr workspace)
        {
        }

        /// <summary>
        /// Registers sensorEventCallback with a recognizable workspace pointer and asserts only
        /// that registration succeeds; the test does not wait for any event.
        /// </summary>
        [TestMethod]
        public void sensorEventHandler()
        {
            // The delegate is created before connecting and handed to salRegisterEventHandler at
            // the end of the test.
            EvsaTiaLib.SAL_EVENT_CALLBACK eventCallBack = new EvsaTiaLib.SAL_EVENT_CALLBACK(sensorEventCallback);

            // connect to sensor
            err = EvsaTiaLib.salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            IntPtr workspace;
            // IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one, and the workspace value
            // is chosen to fit that width.
            if (IntPtr.Size == 8)
            {
                UInt64 testCase64 = 0x12345678ABCDE;
                // 0x12345678ABCDE needs more than 32 bits, so it is used only in the branch where
                // IntPtr holds 64 bits; Int64 is the type the IntPtr constructor accepts here.
                workspace = new IntPtr((Int64)testCase64);
            }
            else
            {
                UInt32 testCase32 = 0x12345678;
                // 0x12345678 is below Int32.MaxValue, so the cast to Int32 keeps the value
                // positive and unchanged.
                workspace = new IntPtr((Int32)testCase32);
            }

            // register workspace to be passed as arbitrary parameter
            err = EvsaTiaLib.salRegisterEventHandler(sensorHandle, eventCallBack, workspace);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
        }

        /// <summary>
        /// Uses EvsaTiaDiagLib diagnostic commands to put the sensor in GPS time sync mode, sends
        /// GPS_RESET_FACTORY_STATIC with 600 as its argument, and then returns the sensor to 1588
        /// mode. It checks only that each command is accepted.
        /// </summary>
        [TestMethod]
        public void testGpsStaticMode()
        {
            err = EvsaTiaLib.salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            EvsaTiaDiagLib.SensorCmd sensorCmd = EvsaTiaDiagLib.SensorCmd.TIME_SYNC_MODE_SET;
            EvsaTiaDiagLib.salTIME_SYNC_MODE timeSyncMode = EvsaTiaDiagLib.salTIME_SYNC_MODE.salTIME_SYNC_MODE_GPS;
            // The enum is cast to int because every salDiagSendCommand call here passes an int
            // argument.
            err = EvsaTiaDiagLib.salDiagSendCommand(sensorHandle, sensorCmd, (int)timeSyncMode);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            // Waits five seconds between the mode change and the next command, and sends that
            // command without checking the mode first.
            Thread.Sleep(5000); // wait to restart

            sensorCmd = EvsaTiaDiagLib.SensorCmd.GPS_RESET_FACTORY_STATIC;
            int resetAgeSecs = 600;
            // resetAgeSecs is passed as the command's int argument: 600 seconds.
            err = EvsaTiaDiagLib.salDiagSendCommand(sensorHandle, sensorCmd, resetAgeSecs);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            sensorCmd = EvsaTiaDiagLib.SensorCmd.TIME_SYNC_MODE_SET;
            timeSyncMode = EvsaTiaDiagLib.salTIME_SYNC_MODE.salTIME_SYNC_MODE_1588;
            // Switching back to 1588 mode ends the test in that mode, whatever mode the sensor was
            // in before the test started.
            err = EvsaTiaDiagLib.salDiagSendCommand(sensorHandle, sensorCmd, (int)timeSyncMode);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            Thread.Sleep(5000); // wait to restart

            return;
        }
    }
}
