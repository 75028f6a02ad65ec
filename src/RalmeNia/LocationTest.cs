/*
 * Tests the SAL location calls against live sensors, and one offline case. The calls covered read
 * a sensor's location, convert it to absolute latitude/longitude, compute the offset between two
 * locations, and write a new location back. Each sensor test connects through the smsHandle
 * inherited from BaseTest and stores results in the inherited err and sensorHandle fields. Every
 * SAL call is followed by an assert that it returned SAL_ERR_NONE. The move tests round-trip: they
 * shift x_offset/y_offset by a random amount, then check that salComputeLocationOffset recovers
 * that shift within a tolerance. locationWGS84 needs no sensor and compares salGetAbsoluteLocation
 * against fixed expected coordinates.
 */
using System;

using Microsoft.VisualStudio.TestTools.UnitTesting;
using System.Diagnostics;                              // For StopWatch
using EvsaTia;
using static EvsaTia.EvsaTiaLib;

namespace RalmeNia
{
    /**
     * \brief This class contains tests for the SAL calls that
     * modify sensor and fiducial location in the aggregator.
     */
    [TestClass]
    public class LocationTest : BaseTest
    {
        /// <summary>
        /// Passed as the application name in every salConnectSensor2 call in this class.
        /// </summary>
        private const string applicationName = "LocationTest.cs";

        /**
         * \brief This function is executed once before executing test methods in the
         * current test class.
         */
        [ClassInitialize()]
        public static void LocationClassInitialize(TestContext testContext)
        {
            // Runs the shared BaseTest setup once for this class, before any test uses smsHandle.
            BaseTest.BaseClassInitialize(testContext);
        }

        /**
         * \brief This function is executed once after executing test methods in the
         * current test class.
         */
        [ClassCleanup()]
        public static void LocationClassCleanup()
        {
            // Runs the shared BaseTest teardown once, after the last test in this class.
            BaseTest.BaseClassCleanup();
        }

        /**
         * \brief check that salComputeLocationOffset works
         */
        [TestMethod()]
        public void locationComputeOffset()
        {
            // Both sensors connect over the same SMS handle, and the second one is kept in
            // sensorHandle2.
            err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            err = salConnectSensor2(out sensorHandle2, smsHandle, TestUtilities.sensorName2, applicationName, 0);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // Each sensor's location is read first and then converted to absolute form, because
            // the conversion takes the sensor location as its input.
            err = salGetSensorLocation(sensorHandle, out Location v1_SensorLocation);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            err = salGetAbsoluteLocation(ref v1_SensorLocation, out Location v1_absoluteLocation);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            err = salGetSensorLocation(sensorHandle2, out Location v2_SensorLocation);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            err = salGetAbsoluteLocation(ref v2_SensorLocation, out Location v2_absoluteLocation);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // Computes the offset of sensor 2 relative to sensor 1. Only the error code is
            // asserted; the values are printed for inspection.
            err = salComputeLocationOffset(ref v1_SensorLocation, ref v2_SensorLocation, out double v2_wrtV1_xOffset, out double v2_wrtV1_yOffset);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            Console.WriteLine(TestUtilities.sensorName1 + " location: " + v1_SensorLocation + " x: " + v1_SensorLocation.x_offset + " y: " + v1_SensorLocation.y_offset + " rot: " + v1_SensorLocation.rotation);
            Console.WriteLine(TestUtilities.sensorName1 + " absolute: " + v1_absoluteLocation + " x: " + v1_absoluteLocation.x_offset + " y: " + v1_absoluteLocation.y_offset + " rot: " + v1_absoluteLocation.rotation);
            Console.WriteLine(TestUtilities.sensorName2 + " location: " + v2_SensorLocation + " x: " + v2_SensorLocation.x_offset + " y: " + v2_SensorLocation.y_offset + " rot: " + v2_SensorLocation.rotation);
            Console.WriteLine(TestUtilities.sensorName2 + " absolute: " + v2_absoluteLocation + " x: " + v2_absoluteLocation.x_offset + " y: " + v2_absoluteLocation.y_offset + " rot: " + v2_absoluteLocation.rotation);
            Console.WriteLine("x_offset: " + v2_wrtV1_xOffset + " y_offset: " + v2_wrtV1_yOffset);
        }

        /**
         * \brief grab single fix and display it WRT SV and WGS84.
         * This code demonstrates getting the Location from the sensor
         * and then converting it to absolute WGS84 coordinates.
         */
        [TestMethod()]
        public void locationMoveRectangle()
        {
            err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            err = salGetSensorLocation(sensorHandle, out Location sensorLocation);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            err = salGetAbsoluteLocation(ref sensorLocation, out Location absoluteLocation);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            Random rand = new Random();
            // rand.Next() returns values in [0, int.MaxValue), so subtracting maxInt (about
            // 1073741823.5) centres them near zero.
            double maxInt = (double)int.MaxValue / 2;  // half of 0x80000000
            // Scales the centred value to roughly ±50. For example, 0 maps to -50, and
            // int.MaxValue - 1 maps to just under +50.
            double intToDeg = 50.0 / maxInt;
            // Test 10 random locations.
            for (int trialNo = 0; trialNo < 10; trialNo++)
            {
                double xRandom = rand.Next();
                double yRandom = rand.Next();
                double eastOffset = (xRandom - maxInt) * intToDeg;
                double northOffset = (yRandom - maxInt) * intToDeg;

                // Starts from the sensor's own location and shifts only its x and y offsets, so
                // the expected offset from the original is exactly eastOffset/northOffset.
                Location newSensorLocation = sensorLocation;
                newSensorLocation.x_offset += eastOffset;
                newSensorLocation.y_offset += northOffset;

                // confirm that absolute location doesn't crash
                err = salGetAbsoluteLocation(ref newSensorLocation, out Location absoluteNewLocation);
                Assert.AreEqual(SalError.SAL_ERR_NONE, err);

                // The offset runs from the original location to the moved one, so for a correct
                // conversion x_offset ≈ eastOffset and y_offset ≈ northOffset.
                err = salComputeLocationOffset(ref sensorLocation, ref newSensorLocation, out double x_offset, out double y_offset);
                Assert.AreEqual(SalError.SAL_ERR_NONE, err);

                Console.WriteLine();
                Console.WriteLine("idx: " + trialNo + " xRandom: " + xRandom + " yRandom: " + yRandom);
                Console.WriteLine("idx: " + trialNo + " eastOffset: " + eastOffset + " northOffset: " + northOffset);
                Console.WriteLine(TestUtilities.sensorName1 + " location: " + sensorLocation + " x: " + sensorLocation.x_offset + " y: " + sensorLocation.y_offset + " rot: " + sensorLocation.rotation);
                Console.WriteLine(TestUtilities.sensorName1 + " absolute: " + absoluteLocation + " x: " + absoluteLocation.x_offset + " y: " + absoluteLocation.y_offset + " rot: " + absoluteLocation.rotation);
                Console.WriteLine("East location: " + newSensorLocation + " x: " + newSensorLocation.x_offset + " y: " + newSensorLocation.y_offset + " rot: " + newSensorLocation.rotation);
                Console.WriteLine("East absolute: " + absoluteNewLocation + " x: " + absoluteNewLocation.x_offset + " y: " + absoluteNewLocation.y_offset + " rot: " + absoluteNewLocation.rotation);
                Console.WriteLine("x_offset: " + x_offset + " y_offset: " + y_offset);

                // A residual is the computed offset minus the requested shift. For example, a
                // requested east shift of 12.0 read back as 12.1 gives x_err 0.1, which passes.
                double x_err = x_offset - eastOffset;
                double y_err = y_offset - northOffset;
                Console.WriteLine("x_err: " + x_err + " y_err: " + y_err);
                // Each axis must come back within 0.3 of the requested shift, so the test fails if
                // either axis drifts by 0.3 or more.
                Assert.IsTrue(Math.Abs(x_err) < .3);
                Assert.IsTrue(Math.Abs(y_err) < .3);
            }
        }

        /**
         * \brief grab single fix and display it WRT SV and WGS84.
         * This code demonstrates getting the Location from the sensor
         * and then converting it to absolute WGS84 coordinates.
         */
        [TestMethod()]
        public void locationMovePosition()
        {
            // Unlike locationMoveRectangle, this test writes the moved location to the sensor and
            // then reads it back.
            err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            err = salGetSensorLocation(sensorHandle, out Location sensorLocation);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            Console.WriteLine(TestUtilities.sensorName1 + " Original lat: " + sensorLocation.latitude + " long: " + sensorLocation.longitude + " alt: " + sensorLocation.elevation
               + " xOffset: " + sensorLocation.x_offset + " yOffset: " + sensorLocation.y_offset + " zOffset: " + sensorLocation.z_offset
               + " rot: " + sensorLocation.rotation);

            err = salGetAbsoluteLocation(ref sensorLocation, out Location absoluteLocation);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            Random rand = new Random();
            double maxInt = (double)int.MaxValue / 2;  // half of 0x80000000
            double intToDeg = 50.0 / maxInt;
            // The random value in xRandom drives northOffset, which is added to x_offset. The
            // value in yRandom drives eastOffset, which is added to y_offset.
            int xRandom = rand.Next();
            int yRandom = rand.Next();
            double northOffset = (xRandom - maxInt) * intToDeg;
            double eastOffset = (yRandom - maxInt) * intToDeg;

            Location newSensorLocation = sensorLocation;
            newSensorLocation.x_offset += northOffset;
            newSensorLocation.y_offset += eastOffset;

            // The moved location is converted to absolute form before it is written to the sensor.
            err = salGetAbsoluteLocation(ref newSensorLocation, out Location absoluteNewLocation);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            err = salSetSensorLocation(sensorHandle, ref absoluteNewLocation);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // Reads back what the sensor stored, so the later checks test the set/get round trip
            // and not just the local arithmetic.
            err = salGetSensorLocation(sensorHandle, out Location newLocation);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // Restores the original location before the tolerance asserts. A failing offset check
            // therefore still leaves the sensor where it started.
            err = salSetSensorLocation(sensorHandle, ref sensorLocation);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            // Measures how far the read-back location lies from the original, in the same offset
            // terms as the random shift.
            err = salComputeLocationOffset(ref sensorLocation, ref newLocation, out double x_offset, out double y_offset);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            Console.WriteLine(TestUtilities.sensorName1 + " New lat: " + newLocation.latitude + " long: " + newLocation.longitude + " alt: " + newLocation.elevation
              + " xOffset: " + newLocation.x_offset + " yOffset: " + newLocation.y_offset + " zOffset: " + newLocation.z_offset
              + " rot: " + newLocation.rotation);

            Console.WriteLine("movement in X direction: " + northOffset + " " + x_offset);
            Console.WriteLine("movement in Y direction: " + eastOffset + " " + y_offset);

            // The tolerance here is 0.2 per axis, tighter than the 0.3 used in
            // locationMoveRectangle.
            Assert.IsTrue(Math.Abs(northOffset - x_offset) < .2);
            Assert.IsTrue(Math.Abs(eastOffset - y_offset) < .2);
            // The read-back location must equal the absolute location that was set, compared with
            // Assert.AreEqual.
            Assert.AreEqual(absoluteNewLocation, newLocation);
        }

        /**
         * \brief check that salGetAbsoluteLocation works
         */
        [TestMethod()]
        public void locationWGS84()
        {
            // allow more error in lat than long. Accept .0002 deg. long, corresponds
            // to < 25 meters error.
            double expectedLatErr = .00001;
            // A case fails when an absolute error reaches or exceeds these bounds. The latitude
            // bound is twenty times smaller than the longitude bound.
            double expectedLonErr = .0002;
            double origLat = 37.326295;
            double origLon = -122.001273;
            double elevation = 0;

            // estimate of real long/lats for 4 corners of building 42 in main campus.
            // Real meters are computed in file building42SvMercator.lc.
            double[] y_offsets = { -10296, -10296, 8180, 8180 };
            // The four offset arrays and the two expected-coordinate arrays are parallel and
            // indexed by i. The loop runs to y_offsets.Length, so the other arrays need at least
            // that many entries.
            double[] x_offsets = { 18715, -26508, -26450, 17822 };
            double[] svLats = { 37.23353, 37.233526, 37.4, 37.4 };
            double[] svLongs = { -121.790373, -122.3, -122.3, -121.8 };

            // Failures are collected in these flags instead of asserted inside the loop. Every
            // case is therefore printed before the test fails.
            bool latSuccess = true, lonSuccess = true;
            for (int i = 0; i < y_offsets.Length; i++)
            {
                // Only latitude, longitude, the x/y offsets and elevation are set; the other
                // fields keep their default values.
                Location initialLocation = new Location();
                initialLocation.latitude = origLat;
                initialLocation.longitude = origLon;
                initialLocation.x_offset = x_offsets[i];
                initialLocation.y_offset = y_offsets[i];
                initialLocation.elevation = elevation;

                // No sensor is involved; the conversion works purely on the Location values passed
                // in.
                err = salGetAbsoluteLocation(ref initialLocation, out Location centerLocation);
                Assert.AreEqual(SalError.SAL_ERR_NONE, err);

                // The error is expected minus computed. For example, case 0 expects latitude
                // 37.23353, so a computed 37.233535 gives a latErr of -0.000005, which is within
                // 0.00001.
                double latErr = svLats[i] - centerLocation.latitude;
                double lonErr = svLongs[i] - centerLocation.longitude;
                Console.WriteLine("[" + i + "] Absolute location: " + centerLocation.latitude + " " + centerLocation.longitude);
                Console.WriteLine("    Expected location: " + svLats[i] + " " + svLongs[i]);
                Console.WriteLine("    err: " + latErr + " " + lonErr);
                // Math.Abs means the sign of the error does not matter; only its size is compared
                // to the bound.
                if (Math.Abs(latErr) >= expectedLatErr)
                {
                    Console.WriteLine("    lat failure!");
                    latSuccess = false;
                }
                if (Math.Abs(lonErr) >= expectedLonErr)
                {
                    Console.WriteLine("    lon failure!");
                    lonSuccess = false;
                }
            }
            // Both asserts run only after all four cases have been printed.
            Assert.IsTrue(latSuccess);
            Assert.IsTrue(lonSuccess);
        }
    }
}
