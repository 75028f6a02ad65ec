using System;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using EvsaTia;

namespace RalmeNia
{
    /// <summary>
    /// Test antenna configuration methods
    /// </summary>
    [TestClass]
    public class AntennaConfigTest : BaseTest
    {
        /// <summary>
        /// Passed to salConnectSensor2 by every test in this class as the application name.
        /// </summary>
        private const string applicationName = "AntennaConfigTest.cs";

        /// <summary>
        /// This method runs once before the tests in the class run
        /// This initializes the sal library and opens a connection
        /// to the sal server if necessary
        /// </summary>
        /// <param name="testContext">test context</param>
        [ClassInitialize]
        public static void AntennaConfigClassInitialize(TestContext testContext)
        {
            BaseClassInitialize(testContext);
        }

        /// <summary>
        /// clean up after all the tests in this class have run
        /// This closes the sal library and closes the connection to
        /// the sal server if this class opens it.
        /// </summary>
        [ClassCleanup]
        public static void AntennaConfigClassCleanup()
        {
            BaseClassCleanup();
        }

        /// <summary>
        /// Test the querying of sensor antenna configurations
        /// </summary>
        [TestMethod]
        public void antenaConfigQuery()
        {
            err = EvsaTiaLib.salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
            Assert.AreEqual(err, EvsaTiaLib.SalError.SAL_ERR_NONE);

            UInt32 getCount;
            // Ten slots are offered to the query. The array is passed by ref, so what it holds
            // afterwards is whatever the call leaves there, and getCount says how many entries
            // apply.
            EvsaTiaLib.AntennaAuto[] getAntennaAuto = new EvsaTiaLib.AntennaAuto[10];

            // Only the return code is checked, not the count or the contents, so any configuration
            // the sensor holds at the time passes.
            err = EvsaTiaLib.salGetSensorAutoAntenna(sensorHandle, out getCount, ref getAntennaAuto);
            Assert.AreEqual(err, EvsaTiaLib.SalError.SAL_ERR_NONE);
        }

        /// <summary>
        /// Test the setting & querying of sensor antennas with multiple ranges
        /// </summary>
        [TestMethod]
        public void antenaDualConfig()
        {
            // connect to each sensor to set the dual antenna configuration
            err = EvsaTiaLib.salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
            Assert.AreEqual(err, EvsaTiaLib.SalError.SAL_ERR_NONE);

            UInt32 count = 3;
            // The number of entries written comes from the array length. count is kept separately
            // so the read-back count can be compared with it.
            EvsaTiaLib.AntennaAuto[] setAntennaAuto = new EvsaTiaLib.AntennaAuto[count];

            // setup a default auto antenna config with several ranges
            setAntennaAuto[0].startFreq = 750E6;
            setAntennaAuto[0].stopFreq = 1799E6;
            setAntennaAuto[0].antenna = EvsaTiaLib.AntennaType.Antenna_2;
            setAntennaAuto[0].preamp = 1;
            setAntennaAuto[0].attenuation = 1.0;
            setAntennaAuto[0].mixerLevel = 1.0;

            setAntennaAuto[1].startFreq = 2000E6;
            setAntennaAuto[1].stopFreq = 3000E6;
            setAntennaAuto[1].antenna = EvsaTiaLib.AntennaType.Antenna_2;
            setAntennaAuto[1].preamp = 1;
            setAntennaAuto[1].attenuation = 5.0;
            setAntennaAuto[1].mixerLevel = 2.0;

            setAntennaAuto[2].startFreq = 4000E6;
            setAntennaAuto[2].stopFreq = 5000E6;
            setAntennaAuto[2].antenna = EvsaTiaLib.AntennaType.Antenna_2;
            setAntennaAuto[2].preamp = 1;
            setAntennaAuto[2].attenuation = 15.0;
            setAntennaAuto[2].mixerLevel = 3.0;

            err = EvsaTiaLib.salSetSensorAutoAntenna(sensorHandle, setAntennaAuto);
            Assert.AreEqual(err, EvsaTiaLib.SalError.SAL_ERR_NONE);

            UInt32 getCount;
            // Ten slots exceed the three entries written, so a short read-back cannot be caused by
            // the buffer size.
            EvsaTiaLib.AntennaAuto[] getAntennaAuto = new EvsaTiaLib.AntennaAuto[10];

            err = EvsaTiaLib.salGetSensorAutoAntenna(sensorHandle, out getCount, ref getAntennaAuto);
            Assert.AreEqual(err, EvsaTiaLib.SalError.SAL_ERR_NONE);

            // verify that we translate between the Single & Dual antenna configurations correctly
            Assert.AreEqual(getCount, count);
            // Bounded by getCount, which was just asserted to equal 3, so the index stays within
            // both arrays.
            for (int i = 0; i < getCount; i++)
            {
                Assert.AreEqual(setAntennaAuto[i].startFreq, getAntennaAuto[i].startFreq);
                Assert.AreEqual(setAntennaAuto[i].stopFreq, getAntennaAuto[i].stopFreq);
                Assert.AreEqual(setAntennaAuto[i].antenna, getAntennaAuto[i].antenna);
                Assert.AreEqual(setAntennaAuto[i].preamp, getAntennaAuto[i].preamp);
                Assert.AreEqual(setAntennaAuto[i].attenuation, getAntennaAuto[i].attenuation);
                Assert.AreEqual(setAntennaAuto[i].mixerLevel, getAntennaAuto[i].mixerLevel);
            }

            // verify that the tuner is set correctly to all three antenna configurations
            EvsaTiaLib.TunerParms getTuner;
            // Attenuation, mixer level and preamp are zeroed and the antenna is Auto. Any non-zero
            // value read back must therefore come from the auto-antenna entry, not from these
            // fields.
            EvsaTiaLib.TunerParms setTuner = new EvsaTiaLib.TunerParms();

            // Midpoint of the first range: (750e6 + 1799e6) / 2 = 1274.5 MHz.
            setTuner.centerFrequency = (setAntennaAuto[0].startFreq + setAntennaAuto[0].stopFreq) / 2;
            setTuner.sampleRate = 14E6;
            setTuner.attenuation = 0.0;
            setTuner.mixerLevel = 0.0;
            setTuner.antenna = EvsaTiaLib.AntennaType.Auto;
            setTuner.preamp = 0;
            err = EvsaTiaLib.salSetTuner(sensorHandle, ref setTuner);
            Assert.AreEqual(err, EvsaTiaLib.SalError.SAL_ERR_NONE);

            // Half a second lets the sensor apply the tuner change before it is read back. The
            // same pause comes before each read below.
            System.Threading.Thread.Sleep(500);
            err = EvsaTiaLib.salGetTuner(sensorHandle, out getTuner);
            Assert.AreEqual(err, EvsaTiaLib.SalError.SAL_ERR_NONE);
            Assert.AreEqual(setAntennaAuto[0].antenna, getTuner.antenna);
            Assert.AreEqual(setAntennaAuto[0].attenuation, getTuner.attenuation);
            Assert.AreEqual(setAntennaAuto[0].mixerLevel, getTuner.mixerLevel);
            Assert.AreEqual(setAntennaAuto[0].preamp, getTuner.preamp);

            // Midpoint of the second range: (2000e6 + 3000e6) / 2 = 2500 MHz.
            setTuner.centerFrequency = (setAntennaAuto[1].startFreq + setAntennaAuto[1].stopFreq) / 2;
            setTuner.sampleRate = 14E6;
            setTuner.attenuation = 0.0;
            setTuner.mixerLevel = 0.0;
            setTuner.antenna = EvsaTiaLib.AntennaType.Auto;
            setTuner.preamp = 0;
            err = EvsaTiaLib.salSetTuner(sensorHandle, ref setTuner);
            Assert.AreEqual(err, EvsaTiaLib.SalError.SAL_ERR_NONE);

            System.Threading.Thread.Sleep(500);
            err = EvsaTiaLib.salGetTuner(sensorHandle, out getTuner);
            Assert.AreEqual(err, EvsaTiaLib.SalError.SAL_ERR_NONE);
            Assert.AreEqual(setAntennaAuto[1].antenna, getTuner.antenna);
            Assert.AreEqual(setAntennaAuto[1].attenuation, getTuner.attenuation);
            Assert.AreEqual(setAntennaAuto[1].mixerLevel, getTuner.mixerLevel);
            // For this range the read-back preamp is expected to be 0, while the first range
            // expects the table's value of 1.
            Assert.AreEqual(0, getTuner.preamp);

            // Midpoint of the third range: (4000e6 + 5000e6) / 2 = 4500 MHz.
            setTuner.centerFrequency = (setAntennaAuto[2].startFreq + setAntennaAuto[2].stopFreq) / 2;
            setTuner.sampleRate = 14E6;
            setTuner.attenuation = 0.0;
            setTuner.mixerLevel = 0.0;
            setTuner.antenna = EvsaTiaLib.AntennaType.Auto;
            setTuner.preamp = 0;
            err = EvsaTiaLib.salSetTuner(sensorHandle, ref setTuner);
            Assert.AreEqual(err, EvsaTiaLib.SalError.SAL_ERR_NONE);

            System.Threading.Thread.Sleep(500);
            err = EvsaTiaLib.salGetTuner(sensorHandle, out getTuner);
            Assert.AreEqual(err, EvsaTiaLib.SalError.SAL_ERR_NONE);
            Assert.AreEqual(setAntennaAuto[2].antenna, getTuner.antenna);
            Assert.AreEqual(setAntennaAuto[2].attenuation, getTuner.attenuation);
            Assert.AreEqual(setAntennaAuto[2].mixerLevel, getTuner.mixerLevel);
            Assert.AreEqual(0, getTuner.preamp);
        }

        /// <summary>
        /// Test the setting and querying of sensor antennas which are set to a zero length config
        /// </summary>
        [TestMethod]
        public void antenaConfigZero()
        {
            // set the sensor antenna config to zero in order to query size count
            err = EvsaTiaLib.salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
            Assert.AreEqual(err, EvsaTiaLib.SalError.SAL_ERR_NONE);

            UInt32 setCount = 0;
            // A zero-length array writes an empty table, and the read-back below must then report
            // zero entries.
            EvsaTiaLib.AntennaAuto[] setAntennaAuto = new EvsaTiaLib.AntennaAuto[setCount];

            err = EvsaTiaLib.salSetSensorAutoAntenna(sensorHandle, setAntennaAuto);
            Assert.AreEqual(err, EvsaTiaLib.SalError.SAL_ERR_NONE);

            UInt32 getCount = 0;

            // The same variable is reused as a fresh 10-slot receive buffer, because the empty
            // array above would give the query no room.
            setAntennaAuto = new EvsaTiaLib.AntennaAuto[10];

            err = EvsaTiaLib.salGetSensorAutoAntenna(sensorHandle, out getCount, ref setAntennaAuto);
            Assert.AreEqual(err, EvsaTiaLib.SalError.SAL_ERR_NONE);

            // getCount was preset to 0, but as an out argument it is overwritten by the call, so
            // this checks the count the sensor reported.
            Assert.AreEqual(getCount, (UInt32)0);
        }
    }
}
