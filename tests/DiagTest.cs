/*
 * Connects to a sensor and checks that diagnostic queries return data, that built-in tests report
 * their result through the registered event callback, and that queued error messages drain until
 * none remain. The callback hands the event and workspace to the test thread through lastEvent,
 * userWorkspace and the wait handle inherited from BaseTest. The test blocks on that handle before
 * reading either value. Both test methods call connect first, and it fills the sensorHandle that
 * every diagnostic call uses.
 */
using System;
using System.Threading;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using EvsaTia;

namespace RalmeNia
{
    /// <summary>
    /// Sensor diagnostics through EvsaTiaDiagLib: information, built-in tests and error messages.
    /// </summary>
    [TestClass]
    public class DiagTest : BaseTest
    {
        /// <summary>
        /// Sent with the connection as the client's application name.
        /// </summary>
        private const string applicationName = "DiagTest.cs";

        /// <summary>
        /// Written on the callback's thread and read by the test only after the wait handle is
        /// signalled.
        /// </summary>
        private EvsaTiaLib.SensorEvent lastEvent;

        [ClassInitialize()]
        public static void DiagClassInitialize(TestContext testContext) { BaseClassInitialize(testContext); }

        [ClassCleanup()]
        public static void DiagClassCleanup() { BaseClassCleanup(); }

        private void connect()
        {
            // Opens the first test sensor and stores its handle in the inherited sensorHandle,
            // using the inherited smsHandle.
            err = EvsaTiaLib.salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
        }

        [TestMethod]
        public void diagInformation()
        {
            connect();
            byte[] raw = new byte[256];
            err = EvsaTiaDiagLib.salDiagNetworkInfo(sensorHandle, EvsaTiaDiagLib.salDIAG_NETWORK_INFO.HOSTNAME, raw, raw.Length);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
            // The reply fills only part of the buffer, so trailing NUL bytes are trimmed before
            // comparing.
            Assert.AreEqual("pilot07.example", System.Text.Encoding.ASCII.GetString(raw).TrimEnd('\0'));

            foreach (EvsaTiaDiagLib.salDIAG_SW_INFO attribute in Enum.GetValues(typeof(EvsaTiaDiagLib.salDIAG_SW_INFO)))
            {
                // Clearing first keeps bytes from the previous attribute from making raw[0] look
                // filled.
                Array.Clear(raw, 0, raw.Length);
                err = EvsaTiaDiagLib.salDiagSoftwareInfo(sensorHandle, attribute, raw, raw.Length);
                // The test expects the LAST value to be refused and every other value to write a
                // non-empty string.
                if (attribute == EvsaTiaDiagLib.salDIAG_SW_INFO.LAST)
                {
                    Assert.AreNotEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
                }
                else
                {
                    Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
                    Assert.IsTrue(raw[0] != 0, attribute.ToString());
                }
            }

            // A two-byte buffer is expected to be too small for the serial number, so the call
            // must fail.
            err = EvsaTiaDiagLib.salDiagHardwareInfo(sensorHandle, EvsaTiaDiagLib.salDIAG_HW_INFO.SERIAL_NUMBER, raw, 2);
            Assert.AreNotEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
            err = EvsaTiaDiagLib.salDiagCalibrationInfo(sensorHandle, EvsaTiaDiagLib.salDIAG_CAL_INFO.RF, raw, raw.Length);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            EvsaTiaDiagLib.GpsStatus gpsStatus;
            // This overload fills a GPS status structure instead of a byte buffer; the check
            // matches a latitude line in its printed form.
            err = EvsaTiaDiagLib.salDiagHardwareInfo(sensorHandle, out gpsStatus);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
            StringAssert.Contains(gpsStatus.PrintString(), "latitude:        37.32544");

            double rf, digital;
            err = EvsaTiaDiagLib.salDiagTemperatureInfo(sensorHandle, EvsaTiaDiagLib.salDiagTemperature.RF_BOARD, out rf);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
            err = EvsaTiaDiagLib.salDiagTemperatureInfo(sensorHandle, EvsaTiaDiagLib.salDiagTemperature.DIGITAL_BOARD, out digital);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
            // Both board temperatures are only checked to be above zero.
            Assert.IsTrue(rf > 0 && digital > 0);
        }

        private void eventCallback(ref EvsaTiaLib.SensorEvent eventInfo, IntPtr workspace)
        {
            // Storing the event and workspace before Set means the test sees both once its WaitOne
            // returns.
            lastEvent = eventInfo;
            userWorkspace = workspace;
            waitHandle.Set();
        }

        [TestMethod]
        public void diagBuiltInTestsAndErrorMessages()
        {
            connect();
            // The delegate is kept in a local and held by GC.KeepAlive at the end so native code
            // can still call it.
            EvsaTiaLib.SAL_EVENT_CALLBACK callback = new EvsaTiaLib.SAL_EVENT_CALLBACK(eventCallback);
            // The workspace value must come back unchanged in the callback, as checked after the
            // first run.
            err = EvsaTiaLib.salRegisterEventHandler(sensorHandle, callback, (IntPtr)0x1234);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
            // Error messages are enabled so failed tests queue text that
            // salDiagGetNextErrorMessage can read later.
            err = EvsaTiaDiagLib.salDiagSetArbParm(sensorHandle, "ERROR_MESSAGES_ENABLED", "1");
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            // One bit per test, shifted by the test's enum value; a result of 0 means none of them
            // failed.
            int mask = 1 << (int)EvsaTiaDiagLib.SalDiagTests.Pci | 1 << (int)EvsaTiaDiagLib.SalDiagTests.ShortConfidence;
            err = EvsaTiaDiagLib.salDiagBIT(sensorHandle, mask);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
            // The tests finish asynchronously, so the result is read only after the callback
            // signals, waiting up to five seconds.
            Assert.IsTrue(waitHandle.WaitOne(5000));
            Assert.AreEqual((IntPtr)0x1234, userWorkspace);
            Assert.AreEqual(0, lastEvent.eventValue, lastEvent.message);

            // forced failures fail every test asked for and queue their error messages
            err = EvsaTiaDiagLib.salDiagBIT(sensorHandle, (int)EvsaTiaDiagLib.SalDiagTests.FORCE_FAIL_ON);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
            err = EvsaTiaDiagLib.salDiagBIT(sensorHandle, mask);
            Assert.IsTrue(waitHandle.WaitOne(5000));
            err = EvsaTiaDiagLib.salDiagBIT(sensorHandle, (int)EvsaTiaDiagLib.SalDiagTests.FORCE_FAIL_OFF);
            // With forced failure the result is expected to equal the mask, one set bit per
            // requested test; forcing is switched off again before the result is checked.
            Assert.AreEqual(mask, lastEvent.eventValue, lastEvent.message);

            byte[] raw = new byte[256];
            // Two tests were requested, so exactly two messages are expected, each containing
            // "failed", and the third read reports no data.
            for (int i = 0; i < 2; i++)
            {
                err = EvsaTiaDiagLib.salDiagGetNextErrorMessage(sensorHandle, raw, raw.Length);
                Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
                StringAssert.Contains(System.Text.Encoding.ASCII.GetString(raw), "failed");
            }
            err = EvsaTiaDiagLib.salDiagGetNextErrorMessage(sensorHandle, raw, raw.Length);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NO_DATA_AVAILABLE, err);

            // An unknown parameter name is expected to be refused.
            err = EvsaTiaDiagLib.salDiagSetArbParm(sensorHandle, "NO_SUCH_PARAMETER", "1");
            Assert.AreNotEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
            GC.KeepAlive(callback);
        }
    }
}
