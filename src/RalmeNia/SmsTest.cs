/*
 * Runs tests against an SMS through the EvsaTia library: reading and changing its address, listing
 * discovered and attached sensors, formatting timestamps, and attaching, detaching and directly
 * connecting to a sensor. Lists are walked by opening them to get a count and then calling the
 * matching get-next function that many times, checking each SalError along the way. smsSetAddress,
 * smsAddRemoveSensor and smsOpenWithoutSms record the state they find and restore it at the end.
 * The add and remove tests key on the hostname5 and sensorName5 pair from TestUtilities.
 */
using System;
using System.Linq;

using Microsoft.VisualStudio.TestTools.UnitTesting;
using EvsaTia;
using static EvsaTia.EvsaTiaLib;

namespace RalmeNia
{
    /// <summary>
    /// Summary description for SmsTest
    /// </summary>
    [TestClass]
    public class SmsTest : BaseTest
    {
        /// <summary>
        /// Passed to salConnectSensor2 as the application name.
        /// </summary>
        private const string applicationName = "SmsTest.cs";

        #region Additional test attributes
        //
        // You can use the following additional attributes as you write your tests:
        //
        // Use ClassInitialize to run code before running the first test in the class
        [ClassInitialize()]
        public static void SmsClassInitialize(TestContext testContext) { BaseClassInitialize(testContext); }

        // Use ClassCleanup to run code after all tests in a class have run
        [ClassCleanup()]
        public static void SmsClassCleanup() { BaseClassCleanup(); }
        #endregion

        #region Test Checks
        [TestMethod]
        public void smsSetAddress()
        {
            string hostnameOriginal;
            UInt16 portOrignal;
            string directoryOriginal;
            // The original host, port and directory are saved so they can be restored. Port and
            // directory are passed back unchanged, so only the hostname differs.
            err = salGetSMSAddress(out hostnameOriginal, out portOrignal, out directoryOriginal);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            string hostNameDesired="sms-host.example";
            err = salSetSMSAddress(hostNameDesired, portOrignal, directoryOriginal);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            string hostnameDesired;
            // The read-back also writes into portOrignal and directoryOriginal, so the restore
            // call below passes on whatever the SMS now reports for them.
            err = salGetSMSAddress(out hostnameDesired, out portOrignal, out directoryOriginal);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            Assert.AreEqual(hostNameDesired, hostnameDesired);

            // Restoring the original hostname leaves the SMS address as it was found, so other
            // tests that read it see the same value.
            err = salSetSMSAddress(hostnameOriginal, portOrignal, directoryOriginal);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // check we set it
            err = salGetSMSAddress(out hostnameDesired, out portOrignal, out directoryOriginal);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            Assert.AreEqual(hostnameOriginal, hostnameDesired);

            Console.WriteLine("hostnameOriginal: " + hostnameOriginal + " hostnameDesired: " + hostNameDesired + " port: " + portOrignal + " directory: " + directoryOriginal);
    
		}
	

        [TestMethod]
        public void smsGetAddress()
        { 
            string hostname;
            UInt16 port;
            string directory;
            // Only checks that the call succeeds. The values are printed, not compared.
            err = salGetSMSAddress(out hostname, out port, out directory);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            Console.WriteLine("hostname: " + hostname + " port: " + port + " directory: " + directory);
    
		}

        [TestMethod]
        public void smsDiscoveredSensors()
        {
            uint count = 0;
            // salDiscoverSensors reports in count how many sensors it found, and the test requires
            // at least one.
            err = salDiscoverSensors(out discoveryHandle,smsHandle,out count);
            
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            Assert.AreNotEqual((uint)0, count);
            Console.WriteLine("Discovered Sensors from " + TestUtilities.smsHostname);

            // Each salGetNextDiscoveredSensor call returns the next entry from discoveryHandle, so
            // the loop runs exactly count times and does not read past the reported number.
            for (uint sensorIndex = 0; sensorIndex < count; sensorIndex++)
            {

                SensorInfo info = new SensorInfo();

                err = salGetNextDiscoveredSensor(discoveryHandle, out info);
                Assert.AreEqual(SalError.SAL_ERR_NONE, err);

                // Every discovered entry must carry a non-empty hostname and IP address.
                Assert.AreNotEqual("",info.hostName);
                Assert.AreNotEqual("",info.ipAddress);
                
                Console.WriteLine(info.hostName + " " + info.ipAddress);

            }

          }

        [TestMethod]
        public void smsListAttachedSensors()
        {
            uint count;
            // Opening the list yields its length in count, and at least one sensor must be
            // attached.
            err = salOpenSensorList2(out sensorListHandle, smsHandle, out count);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            Assert.AreNotEqual((uint)0, count);

            Console.WriteLine("Sensors attached to " + TestUtilities.smsHostname);
            for (uint sensorIndex = 0; sensorIndex < count; sensorIndex++)
            {

                SensorStatus status;

                err = salGetNextSensor(sensorListHandle, out status);
                Assert.AreEqual(SalError.SAL_ERR_NONE, err);

                TimeSpan ts;
                // GetTimeString formats lastHeardFrom with a zero nanosecond part and also returns
                // a TimeSpan through ts. TotalMilliseconds/1000 prints it in seconds, so 12500 ms
                // prints as 12.5.
                string timeString = TestUtilities.GetTimeString(status.lastHeardFrom, 0, out ts);
                Console.WriteLine("idx: " + sensorIndex + " sensor: " + status.hostName + " last: " + timeString + " ("+ts.TotalMilliseconds/1000 + ") " + status.location + " " + status.location.x_offset + " " + status.location.y_offset);
                // Each attached sensor must have a ts under 65 seconds, so a span of 65 seconds or
                // more fails the test.
                Assert.IsTrue(ts.TotalSeconds < 65);

            }

    
		}

        [TestMethod]
        public void smsTimeStringMilliseconds()
        {
            TimeSpan ts;
            // GetTimeString takes seconds and nanoseconds. 0 seconds is the 1970-01-01 00:00:00
            // epoch, and 5000000 ns is 5 ms, which appears as the .005 fraction.
            Assert.AreEqual("1970-01-01 00:00:00.005", TestUtilities.GetTimeString(0, 5000000, out ts));
        }

        [TestMethod]
        public void smsAddSensor5()
        {
            uint count;
            bool foundTest5 = false;
            int attempts = 0;
            // Each pass reopens and closes the list so the check sees the state after the previous
            // removal. The loop keeps removing sensorName5 while it is listed, up to five
            // removals, so the add below starts from an SMS that does not list it.
            do
            {
                foundTest5 = false;
                err = salOpenSensorList2(out sensorListHandle, smsHandle, out count);
                Assert.AreEqual(SalError.SAL_ERR_NONE, err);

                for (uint sensorIndex = 0; sensorIndex < count; sensorIndex++)
                {

                    SensorStatus status = new SensorStatus() ;

                    err = salGetNextSensor(sensorListHandle, out status);
                    Assert.AreEqual(SalError.SAL_ERR_NONE, err);

                    // A match needs both hostname5 and sensorName5, and the scan stops at the
                    // first match.
                    if (status.hostName == TestUtilities.hostname5 && status.name == TestUtilities.sensorName5)
                    {
                        foundTest5 = true;
                        break;
                    }
                }

                err = salClose(sensorListHandle);
                Assert.AreEqual(SalError.SAL_ERR_NONE, err);
                // Zeroing the field after closing means sensorListHandle never holds a handle that
                // has already been closed.
                sensorListHandle = IntPtr.Zero;


                if (foundTest5 == true)
                {
                    Console.WriteLine("Sensor " + TestUtilities.sensorName5 + " already attached to SMS " + TestUtilities.smsHostname);
                    err = salRemoveSensor(smsHandle, TestUtilities.sensorName5);
                    Assert.AreEqual(SalError.SAL_ERR_NONE, err);
                    attempts++;
                }
            } while ((foundTest5 == true) && (attempts < 5));


            // foundTest5 is still true here only if the sensor was listed on each of five passes.
            // That branch's assertion then fails the test rather than adding the sensor again.
            if (foundTest5 == false)
            {
                Console.WriteLine("Need to add sensor " + TestUtilities.sensorName5 + " to SMS " + TestUtilities.smsHostname);
                err = salAddSensor(smsHandle, TestUtilities.hostname5, TestUtilities.sensorName5);
                Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            }
            else
            {
                Console.WriteLine("Sensor " + TestUtilities.sensorName5 + " already attached to SMS " + TestUtilities.smsHostname);
                Assert.AreEqual(foundTest5, false);
            }


            // The list is reopened after the add and must now contain the hostname5 and
            // sensorName5 pair.
            err = salOpenSensorList2(out sensorListHandle, smsHandle, out count);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            Assert.AreNotEqual((uint)0, count);
            foundTest5 = false;

            for (uint sensorIndex = 0; sensorIndex < count; sensorIndex++)
            {

                SensorStatus status;

                err = salGetNextSensor(sensorListHandle, out status);
                Assert.AreEqual(SalError.SAL_ERR_NONE, err);

                if (status.hostName == TestUtilities.hostname5 && status.name == TestUtilities.sensorName5)
                {
                    foundTest5 = true;
                    break;
                }
            }

            Assert.IsTrue(foundTest5);
   
		}        

        [TestMethod]
        public void smsAddRemoveSensor()
        {
            uint count;
            err = salOpenSensorList2(out sensorListHandle, smsHandle, out count);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // foundTest5 records whether the sensor was attached before the test. removedTest5
            // first marks that the sensor must be removed, and is later reused to mean it was
            // found after the add.
            bool foundTest5 = false ;
            bool removedTest5 = false;

            for (uint sensorIndex = 0; sensorIndex < count; sensorIndex++)
            {

                SensorStatus status;

                err = salGetNextSensor(sensorListHandle, out status);
                Assert.AreEqual(SalError.SAL_ERR_NONE, err);

                if (status.hostName == TestUtilities.hostname5 && status.name == TestUtilities.sensorName5)
                {
                    removedTest5 = true;
                    foundTest5 = true;
                    break;
                }
            }

            err = salClose(sensorListHandle);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            sensorListHandle = IntPtr.Zero;

            // Removing an existing entry first means the add below runs against an SMS that does
            // not list sensorName5.
            if (removedTest5) 
	        {
                err = salRemoveSensor(smsHandle, TestUtilities.sensorName5);
                Assert.AreEqual(SalError.SAL_ERR_NONE, err);
	        }


            err = salAddSensor(smsHandle,TestUtilities.hostname5, TestUtilities.sensorName5);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            err = salOpenSensorList2(out sensorListHandle, smsHandle, out count);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            Assert.AreNotEqual((uint)0, count);
            removedTest5 = false;

            for (uint sensorIndex = 0; sensorIndex < count; sensorIndex++)
            {

                SensorStatus status;

                err = salGetNextSensor(sensorListHandle, out status);
                Assert.AreEqual(SalError.SAL_ERR_NONE, err);

                if (status.hostName == TestUtilities.hostname5 && status.name == TestUtilities.sensorName5)
                {
                    removedTest5 = true;
                    break;
                }
            }

            // The added sensor must appear in a freshly opened list.
            Assert.IsTrue(removedTest5);


            // The sensor is removed again only when it was absent at the start, so the SMS ends as
            // it began. A pre-existing entry stays attached, and a newly added one is taken away.
            if (foundTest5 == false)
            {
                err = salRemoveSensor(smsHandle, TestUtilities.sensorName5);
                Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            }

        }

        [TestMethod]
        public void smsOpenWithoutSms()
        {


            uint count;
            err = salOpenSensorList2(out sensorListHandle, smsHandle, out count);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // Both flags are set on a match. removedTest5 is kept to the end to decide whether the
            // sensor is re-added.
            bool foundTest5 = false;
            bool removedTest5 = false;

            for (uint sensorIndex = 0; sensorIndex < count; sensorIndex++)
            {

                SensorStatus status;

                err = salGetNextSensor(sensorListHandle, out status);
                Assert.AreEqual(SalError.SAL_ERR_NONE, err);

                if (status.hostName == TestUtilities.hostname5 && status.name == TestUtilities.sensorName5)
                {
                    foundTest5 = true;
                    removedTest5 = true;
                    break;
                }
            }

            err = salClose(sensorListHandle);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            sensorListHandle = IntPtr.Zero;

            // Detaches sensorName5 so the SMS list no longer holds it before the direct
            // connection.
            if (foundTest5 == true)
            {
                err = salRemoveSensor(smsHandle, TestUtilities.sensorName5);
                Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            }
            


            err = salOpenSensorList2(out sensorListHandle, smsHandle, out count);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);


            foundTest5 = false;

            for (uint sensorIndex = 0; sensorIndex < count; sensorIndex++)
            {

                SensorStatus status;

                err = salGetNextSensor(sensorListHandle, out status);
                Assert.AreEqual(SalError.SAL_ERR_NONE, err);

                if (status.hostName == TestUtilities.hostname5 && status.name == TestUtilities.sensorName5)
                {
                    foundTest5 = true;
                    break;
                }
            }

            err = salClose(sensorListHandle);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            sensorListHandle = IntPtr.Zero;

            // The second scan must not find the pair, which confirms the removal took effect.
            Assert.IsFalse(foundTest5);


            string testSensor = "sensor-a.example";
            testSensor = "sensor-b.example";

            // IntPtr.Zero is passed where the other tests pass smsHandle, so this connection is
            // opened without the SMS handle. applicationName is passed as the application name.
            err = salConnectSensor2(out sensorHandle, IntPtr.Zero, testSensor, applicationName, 0);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

        
            TimeInfo time;
            // Reading the sensor time shows the connection works. The seconds and nanoseconds are
            // only printed.
            err = salGetSensorTime(sensorHandle, out time);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            Console.WriteLine("Sensor " + TestUtilities.sensorName5 + " " + time.timestampSeconds + " " + time.timestampNSeconds);


            err = salClose(sensorHandle);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            // The connection is closed and the field zeroed before the sensor is re-added, so no
            // open sensor handle is left behind.
            sensorHandle = IntPtr.Zero;


            // Only a sensor this test detached is attached again, which leaves the SMS as it was
            // found.
            if (removedTest5 == true)
            {
                err = salAddSensor(smsHandle, TestUtilities.hostname5, TestUtilities.sensorName5);
                Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            } 

        }
        #endregion

	}
}
