using System;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using EvsaTia;

namespace RalmeNia
{
    /// <summary>
    /// Pulic Interface for SAL - Unit Tests
    /// </summary>
    [TestClass]
    public class BaseTest
    {

        /// <summary>
        /// Every instance handle starts at zero, and BaseTestCleanup treats zero as not open.
        /// </summary>
        protected IntPtr discoveryHandle = IntPtr.Zero;
        protected IntPtr sensorHandle = IntPtr.Zero;
        protected IntPtr sensorHandle2 = IntPtr.Zero;
        protected IntPtr streamHandle = IntPtr.Zero;
        protected IntPtr measHandle = IntPtr.Zero;
        protected IntPtr sensorListHandle = IntPtr.Zero;
        protected IntPtr sensorGroupHandle = IntPtr.Zero;
        protected IntPtr locationHandle = IntPtr.Zero;

        // A callback shuld set this!
        protected UInt32 callbackCount = 0;
        
        protected IntPtr userWorkspace = IntPtr.Zero;

        /// <summary>
        /// 65536 ints, 256 KiB, allocated with each instance of the class.
        /// </summary>
        protected int[] dataArray = new int[65536];
        /// <summary>
        /// Static, so one SMS connection serves every test in the class. It is opened in
        /// BaseClassInitialize, checked before each test and closed in BaseClassCleanup.
        /// </summary>
        protected static IntPtr smsHandle = IntPtr.Zero;

        // Used for asynchronous callbacks to signal actions
        protected System.Threading.EventWaitHandle waitHandle = new System.Threading.AutoResetEvent(false);

        protected TestContext testContextInstance;

        /// <summary>
        ///Gets or sets the test context which provides
        ///information about and functionality for the current test run.
        ///</summary>
        public TestContext TestContext
        {
            set { testContextInstance = value; }
            get { return testContextInstance; }
        }

        protected EvsaTiaLib.SalError callbackErr = EvsaTiaLib.SalError.SAL_ERR_NONE;

        protected float maxMag = 0.0f;

        protected EvsaTiaLib.SalError err = EvsaTiaLib.SalError.SAL_ERR_NONE;

        
        /// <summary>
        /// This should be called only ONCE per test run!
        /// </summary>
        /// <param name="testContext"></param>
        [ClassInitialize]
        public static void BaseClassInitialize(TestContext testContext)
        {
            EvsaTiaLib.SalError err = EvsaTiaLib.SalError.SAL_ERR_NONE;
            // BaseTestInitialize asserts this handle is non-zero, so if the open fails, every test
            // fails at that check.
            err = EvsaTiaLib.salOpenSms(out smsHandle, TestUtilities.smsHostname, 0, "");
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
        }

        /// <summary>
        /// This should be called only ONCE per test run!!  Called after the batch of tests has run.
        /// </summary>
        [ClassCleanup]
        public static void BaseClassCleanup()
        {
            EvsaTiaLib.SalError err = EvsaTiaLib.SalError.SAL_ERR_NONE;

            // Make sure handle wasn't already released before trying to release it
            if (smsHandle != IntPtr.Zero)
            {
                err = EvsaTiaLib.salClose(smsHandle);
                Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
                // Zeroed after closing so that a second cleanup call skips salClose.
                smsHandle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Use TestInitialize to run code before running each test 
        /// </summary>
        [TestInitialize()]
        public void BaseTestInitialize()
        {
            // Check for valid handles first
            Assert.AreNotEqual(smsHandle, IntPtr.Zero);

            // Clean up any open sensor handles from a previous test run
            if (sensorHandle != IntPtr.Zero)
            {
                // A sensor handle still set when a test starts is closed and zeroed first. A
                // failed close fails the test.
                err = EvsaTiaLib.salClose(sensorHandle);
                Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
                sensorHandle = IntPtr.Zero;
            }

            // Reset test status per test run (Note: this is not static, so resets for each run)
            callbackCount = 0;

            userWorkspace = IntPtr.Zero;

            callbackErr = EvsaTiaLib.SalError.SAL_ERR_NONE;
            maxMag = 0;

            //Reset wait handle
            waitHandle.Reset();
        }

        /// <summary>
        /// Use TestCleanup to release all open handles after each test has run
        /// </summary>
        [TestCleanup()]
        public void BaseTestCleanup()
        {
            // Handles close in a fixed order: location, group, sensor list, measurement, stream,
            // both sensors, then discovery. Each is zeroed after closing, so a repeated cleanup
            // leaves it alone.
            if (locationHandle != IntPtr.Zero)
            {
                err = EvsaTiaLib.salClose(locationHandle);
                Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
                locationHandle = IntPtr.Zero;
            }

            if (sensorGroupHandle != IntPtr.Zero)
            {
                err = EvsaTiaLib.salClose(sensorGroupHandle);
                Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
                sensorGroupHandle = IntPtr.Zero;
            }

            if (sensorListHandle != IntPtr.Zero)
            {
                // Sensor lists are released with salCloseSensorList, not salClose.
                err = EvsaTiaLib.salCloseSensorList(sensorListHandle);
                Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
                sensorListHandle = IntPtr.Zero;
            }

            if (measHandle != IntPtr.Zero)
            {
                err = EvsaTiaLib.salClose(measHandle);
                Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
                measHandle = IntPtr.Zero;
            }

            if (streamHandle != IntPtr.Zero)
            {
                err = EvsaTiaLib.salClose(streamHandle);
                Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
                streamHandle = IntPtr.Zero;
            }

            if (sensorHandle != IntPtr.Zero)
            {
                err = EvsaTiaLib.salClose(sensorHandle);
                Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
                sensorHandle = IntPtr.Zero;
            }

            if (sensorHandle2 != IntPtr.Zero)
            {
                err = EvsaTiaLib.salClose(sensorHandle2);
                Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
                sensorHandle2 = IntPtr.Zero;
            }

            if (discoveryHandle != IntPtr.Zero)
            {
                err = EvsaTiaLib.salClose(discoveryHandle);
                Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
                discoveryHandle = IntPtr.Zero;
            }
        }
    }
}
