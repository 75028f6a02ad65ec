/*
 * Exercises a sensor group opened on the SMS handle. A new group must report zero members, and
 * each salSensorGroupAddSensor call must raise the count by one. salSensorGroupGetName must then
 * return the names by index, in the order they were added. Every library call returns a SalError,
 * and each one is checked against SAL_ERR_NONE before the next step runs.
 */
using Microsoft.VisualStudio.TestTools.UnitTesting;
using EvsaTia;
using static EvsaTia.EvsaTiaLib;

namespace RalmeNia
{
    /// <summary>
    /// Summary description for SensorGroupTest
    /// </summary>
    [TestClass]
    public class SensorGroupTest : BaseTest
    {
        private const string applicationName = "SensorGroupTest.cs";

        #region Additional test attributes
        //
        // You can use the following additional attributes as you write your tests:
        //
        // Use ClassInitialize to run code before running the first test in the class
        [ClassInitialize()]
        public static void SensorGroupClassInitialize(TestContext testContext) { BaseClassInitialize(testContext); }

        // Use ClassCleanup to run code after all tests in a class have run
        [ClassCleanup()]
        public static void SensorGroupClassCleanup() { BaseClassCleanup(); }
        #endregion


        #region Test Checks
        [TestMethod]
        public void sensorGroup()
        {
            // The group must be open before any count, add or name call, and its handle is kept in
            // sensorGroupHandle rather than in a local.
            err = salOpenSensorGroup2(out sensorGroupHandle, smsHandle);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            uint n;
            err = salSensorGroupGetNumber(sensorGroupHandle, out n);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            // A freshly opened group holds no sensors, so the later counts of 1 and 2 show that
            // each add was counted exactly once.
            Assert.AreEqual((uint)0, n);

            err = salSensorGroupAddSensor(sensorGroupHandle, TestUtilities.sensorName1);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

             err = salSensorGroupGetNumber(sensorGroupHandle, out n);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            Assert.AreEqual((uint)1, n);

            err = salSensorGroupAddSensor(sensorGroupHandle, TestUtilities.sensorName2);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);

            err = salSensorGroupGetNumber(sensorGroupHandle, out n);
            Assert.AreEqual(SalError.SAL_ERR_NONE, err);
            Assert.AreEqual((uint)2, n);

            // n is 2 here, so the switch only meets indexes 0 and 1. Index 0 must be the first
            // name added and index 1 the second.
            for (uint sensorIndex = 0; sensorIndex < n; sensorIndex++)
            {
                string sensor;
                err = salSensorGroupGetName(sensorGroupHandle, sensorIndex, out sensor);
                Assert.AreEqual(SalError.SAL_ERR_NONE, err);

                switch (sensorIndex)
                {
                    case 0:
                        Assert.AreEqual(TestUtilities.sensorName1, sensor);
                        break;

                    case 1:
                        Assert.AreEqual(TestUtilities.sensorName2, sensor);
                        break;
                }
            }
    
		}
        #endregion
	}
}
