using System;

using Microsoft.VisualStudio.TestTools.UnitTesting;
using System.Diagnostics;                              // For StopWatch
using EvsaTia;
using static EvsaTia.EvsaTiaLib;
using System.Threading;

namespace RalmeNia
{
    /**
     * \brief This class contains miscellaneous tests
     */
    [TestClass]
    public class MiscTest : BaseTest
    {
        /// <summary>
        /// Passed as the application name on every sensor connection this class opens.
        /// </summary>
        private const string applicationName = "MiscTest.cs";

        /**
         * \brief This function is executed once before executing test methods in the
         * current test class.
         */
        [ClassInitialize()]
        public static void MiscClassInitialize(TestContext testContext)
        {
            BaseTest.BaseClassInitialize(testContext);
        }

        /**
         * \brief This function is executed once after executing test methods in the
         * current test class.
         */
        [ClassCleanup()]
        public static void MiscClassCleanup()
        {
            BaseTest.BaseClassCleanup();
        }

        /**
         * \brief This function tests salSetService calls
         */
        [TestMethod()]
        public void miscSetService()
        {
            err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // Three services are set in turn on the one connection, and each switch must succeed.
            // The connection is left set to IQ.
            err = salSetService(sensorHandle, Service.None);
            Assert.AreEqual<SalError>(SalError.SAL_ERR_NONE, err);

            err = salSetService(sensorHandle, Service.Diagnostics);
            Assert.AreEqual<SalError>(SalError.SAL_ERR_NONE, err);

            err = salSetService(sensorHandle, Service.IQ);
            Assert.AreEqual<SalError>(SalError.SAL_ERR_NONE, err);
        }

        /**
         * \brief This function tests sleeping for several seconds.
         */
        [TestMethod()]
        public void sleepTest()
        {
            err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

           // For 32 bit code, there appears to be multiple executions of this test, with the second
            // time executing without aggregator connection error after a few second delay.
            // Give the aggregator and time to process the previous connections, from previous test methods.
            int sec = 5;
            Console.WriteLine("Sleeping for " + sec + " seconds");
            System.Threading.Thread.Sleep(sec * 1000);
            Console.WriteLine("Done");
        }

        /**
         * \brief check that we can perform a GetSensorTime operation by connection through an
         * alias.
         */
        [TestMethod()]
        public void aliasConnectionTest()
        {
            // Connecting by alias uses the same call as connecting by name; only the string passed
            // differs.
            string sensorAlias = TestUtilities.sensorName1;
            err = salConnectSensor2(out sensorHandle, smsHandle, sensorAlias, applicationName, 0);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            err = salGetSensorTime(sensorHandle, out TimeInfo sensorTime);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // Subtracts 37 seconds from the TAI seconds and converts the result to 100 ns ticks
            // since 1970. The cast to long happens before the multiply by 10^7, which would
            // overflow 32 bits. For example, 1000000037 s gives 1000000000 * 10^7 ticks.
            long epochStart = (long)(sensorTime.timestampSeconds - 37u) * 10000000;
            // Integer division turns nanoseconds into 100 ns ticks and drops the last two digits,
            // so 123456789 ns adds 1234567 ticks.
            epochStart += sensorTime.timestampNSeconds / 100;
            // The ticks at 1970-01-01 are added below to turn the epoch-relative count into an
            // absolute DateTime.
            DateTime epoch = new DateTime(1970, 1, 1, new System.Globalization.GregorianCalendar());
            DateTime dateTime = new DateTime(epochStart + epoch.Ticks, DateTimeKind.Utc);

            Console.WriteLine("TAI: " + sensorTime.timestampSeconds + "." + String.Format("{0:000000000}", sensorTime.timestampNSeconds));
            Console.WriteLine("tics: 0x" + epochStart.ToString("X"));
            // Recovers the nanoseconds within the second from the ticks, so the result is always a
            // multiple of 100.
            long nsec = ((dateTime.Ticks % 10000000) * 100);
            Console.WriteLine("dateTime: " + dateTime.ToString("u") + " nsec: " + nsec);
            Console.WriteLine("localtime: " + dateTime.ToLocalTime());

            // Close the SAL connection
            err = salClose(sensorHandle);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            // Cleared after the close so the field no longer refers to a closed connection.
            sensorHandle = IntPtr.Zero;
        }

        /**
         * \brief check that we can repeatedly connect through an SMS to a sensor.
         */
        [TestMethod()]
        public void manyConnectionsTest()
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();
            long prevElapsedMs = 0;

            // The out parameter of salOpenSms in the loop overwrites smsHandle. The shared handle
            // is therefore closed first, rather than being lost while still open.
            if (smsHandle != IntPtr.Zero)
            {
                err = salClose(smsHandle);
                Assert.AreEqual(SalError.SAL_ERR_NONE, err);
                smsHandle = IntPtr.Zero;
            }

            // Repeatedly make a SAL connection and close it again.
            for (int i = 0; i < 5; i++)
            {
                // Check the current elapsed time before the connection is made and how much time
                // has elapsed since the previous connection was made.
                long elapsedMs = sw.ElapsedMilliseconds;
                // On the first pass prevElapsedMs is 0, so the delta equals the elapsed time.
                long deltaMs = elapsedMs - prevElapsedMs;
                prevElapsedMs = elapsedMs;
                Console.WriteLine("Opening connection " + i + " to " + TestUtilities.sensorName1
                  + " elapsed: " + elapsedMs + " delta: " + deltaMs);

                // Make the SAL connection from the client through the SMS to the sensor
                err = salOpenSms(out smsHandle, TestUtilities.smsHostname, 0, "");
                Assert.AreEqual(SalError.SAL_ERR_NONE, err);
                // Each pass opens a fresh SMS connection and a sensor connection through it, then
                // closes them sensor first.
                err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
                Assert.AreEqual(SalError.SAL_ERR_NONE, err);

                err = salClose(sensorHandle);
                Assert.AreEqual(SalError.SAL_ERR_NONE, err);
                sensorHandle = IntPtr.Zero;
                err = salClose(smsHandle);
                Assert.AreEqual(SalError.SAL_ERR_NONE, err);
                smsHandle = IntPtr.Zero;
            }

            // Leave the class's shared SMS handle open for the tests that follow
            err = salOpenSms(out smsHandle, TestUtilities.smsHostname, 0, "");
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
        }

        /**
         * \brief check that we can get the version string
         */
        [TestMethod()]
        public void testSalVersion()
        {
            // Only checks that the call returns; the string itself is not asserted.
            string version = salGetVersionString();
            Console.WriteLine("SAL version: " + version);
        }

        /**
         * \brief check that we can subtract two UTC times.
         */
        [TestMethod()]
        public void testTimeSubtract()
        {
            TimeInfo utc1 = new TimeInfo();
            TimeInfo time1 = new TimeInfo();
            TimeInfo utc2 = new TimeInfo();
            TimeInfo utc2Orig = new TimeInfo();
            TimeDuration duration = new TimeDuration();

            // test zero
            utc1.timestampSeconds = 123456789;
            utc1.timestampNSeconds = 0;
            time1 = utc1;  // keep a separate copy for compare afterwards
            utc2 = utc1;
            utc2Orig = utc2;
            // Every subtract call below is followed by checks that neither operand was changed.
            duration = utc1.subtract(utc2);
            Assert.AreEqual(duration.ToDouble(), 0);
            // check that we didn't modify our non-output operands
            Assert.AreEqual(utc1, time1);
            Assert.AreEqual(utc2, utc2Orig);

            // test zero with the operands swapped
            duration = utc2.subtract(utc1);
            Assert.AreEqual(duration.ToDouble(), 0);
            // check that we didn't modify our non-output operands
            Assert.AreEqual(utc1, time1);
            Assert.AreEqual(utc2, utc2Orig);

            // test differing by one usec
            utc2.timestampNSeconds = 1000;
            utc2Orig = utc2;
            duration = utc1.subtract(utc2);
            // Exact equality is required: a 1000 ns difference must convert to precisely the
            // double -1e-6.
            Assert.AreEqual(duration.ToDouble(), -1e-6);
            // check that we didn't modify our non-output operands
            Assert.AreEqual(utc1, time1);
            Assert.AreEqual(utc2, utc2Orig);

            duration = utc2.subtract(utc1);
            Assert.AreEqual(duration.ToDouble(), 1e-6);
            // check that we didn't modify our non-output operands
            Assert.AreEqual(utc1, time1);
            Assert.AreEqual(utc2, utc2Orig);

            Random rand = new Random();

            // check random differences within 1 second.
            int iters = 100;
            for (int idx = 0; idx < iters; idx++)
            {
                // random nsec
                uint nsec = (uint)rand.Next(0, 1000000000);
                // round double to 1 nsec resolution
                double difference = nsec * 1e-9;

                utc2.timestampNSeconds = nsec;
                utc2Orig = utc2;

                duration = utc1.subtract(utc2);
                // Allows 1 ns of error from the conversion to double.
                Assert.AreEqual(duration.ToDouble(), -difference, 1e-9);
                // check that we didn't modify our non-output operands
                Assert.AreEqual(utc1, time1);
                Assert.AreEqual(utc2, utc2Orig);

                duration = utc2.subtract(utc1);
                Assert.AreEqual(duration.ToDouble(), difference, 1e-9);
                // check that we didn't modify our non-output operands
                Assert.AreEqual(utc1, time1);
                Assert.AreEqual(utc2, utc2Orig);
            }

            // check random differences across seconds.
            rand = new Random();
            for (int idx = 0; idx < iters; idx++)
            {
                // Produces values up to about 10^6 + 1 seconds, each with a random fraction.
                double utc2Val = rand.NextDouble() * 1e+6 + rand.NextDouble();
                utc2.timestampSeconds = (uint)Math.Floor(utc2Val);
                // The cast truncates the fraction to whole nanoseconds, so the stored time can be
                // up to 1 ns below utc2Val. The 1e-9 delta in the asserts allows for this.
                utc2.timestampNSeconds = (uint)((utc2Val - Math.Floor(utc2Val))*1e9);
                utc2Orig = utc2;

                double utc1Val = rand.NextDouble() * 1e+6 + rand.NextDouble();
                utc1.timestampSeconds = (uint)Math.Floor(utc1Val);
                utc1.timestampNSeconds = (uint)((utc1Val - Math.Floor(utc1Val)) * 1e9);
                // Refreshed because utc1 changes on every pass.
                time1 = utc1;  // keep a separate copy for compare afterwards

                duration = utc1.subtract(utc2);
                double difference = utc1Val - utc2Val;
                Assert.AreEqual(duration.ToDouble(), difference, 1e-9);
                // check that we didn't modify our non-output operands
                Assert.AreEqual(utc1, time1);
                Assert.AreEqual(utc2, utc2Orig);

                duration = utc2.subtract(utc1);
                difference = utc2Val - utc1Val;
                Assert.AreEqual(duration.ToDouble(), difference, 1e-9);
                // check that we didn't modify our non-output operands
                Assert.AreEqual(utc1, time1);
                Assert.AreEqual(utc2, utc2Orig);
            }
        }
    }
}
