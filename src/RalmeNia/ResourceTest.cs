namespace RalmeNia
{
    using System;
    using System.Linq;
    using EvsaTia;
    using Microsoft.VisualStudio.TestTools.UnitTesting;
    using static TestUtilities;

    /// <summary>
    /// Lock tests against a live sensor. The handles and err are shared members from BaseTest, so
    /// each test connects through salConnectSensor2 before it calls any resource function.
    /// </summary>
    [TestClass]
    public class ResourceTest : BaseTest
    {
        /// <summary>
        /// Passed to salConnectSensor2 as the client's application name. Each test class passes its
        /// own file name here.
        /// </summary>
        private const string applicationName = "ResourceTest.cs";

        #region Additional test attributes

        // Use ClassInitialize to run code before running the first test in the class
        [ClassInitialize()]
        public static void ResourceClassInitialize(TestContext testContext)
        {
            BaseClassInitialize(testContext);
        }

        // Use ClassCleanup to run code after all tests in a class have run
        [ClassCleanup()]
        public static void ResourceClassCleanup()
        {
            BaseClassCleanup();
        }

        #endregion


        /// <summary>
        /// Walks every value of the Resource enum, so a new enum value joins this test
        /// automatically. Each pass takes two locks and gives two unlocks, so the resource ends
        /// unlocked for the next pass and the next run.
        /// </summary>
        [TestMethod]
        public void TestSalResourceLock()
        {
            // Sensor must be connected for any tests to succeed
            err = EvsaTiaLib.salConnectSensor2(out sensorHandle, smsHandle, sensorName1, applicationName, 0);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            // For each for the resources
            foreach (EvsaTiaLib.Resource res in Enum.GetValues(typeof(EvsaTiaLib.Resource)))
            {
                // Query the lock state of the resource
                EvsaTiaLib.LockInfo resourceState1;
                // Query first, so that an exclusive lock left by an earlier aborted run is
                // released before the lock count starts.
                err = EvsaTiaLib.salQueryResource(sensorHandle, res, out resourceState1);
                Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

                // Since this is the first lock, there should never be an exclusive lock
                //  but to cover all the bases, if there is, first unlock it.
                if (resourceState1.type.Equals(EvsaTiaLib.Lock.salLock_exclusive))
                {
                    err = EvsaTiaLib.salUnlockResource(sensorHandle, res);
                    Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
                }

                // Lock the resource
                err = EvsaTiaLib.salLockResource(sensorHandle, res);
                Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

                // Query the lock state of the resource: Should be exclusive lock.
                EvsaTiaLib.LockInfo resourceState2;
                err = EvsaTiaLib.salQueryResource(sensorHandle, res, out resourceState2);
                Assert.AreEqual(resourceState2.type, EvsaTiaLib.Lock.salLock_exclusive);
                Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

                // Try locking again, it should work since this client has a lock
                err = EvsaTiaLib.salLockResource(sensorHandle, res);
                Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

                // Read the lock state and make sure the client hasn't changed
                EvsaTiaLib.LockInfo resourceState3;
                err = EvsaTiaLib.salQueryResource(sensorHandle, res, out resourceState3);
                Assert.AreEqual(resourceState3.type, EvsaTiaLib.Lock.salLock_exclusive);

                // If the resource is exclusively locked
                if (resourceState2.type.Equals(EvsaTiaLib.Lock.salLock_exclusive))
                {
                    // try releasing it to remove the first lock
                    err = EvsaTiaLib.salUnlockResource(sensorHandle, res);
                    Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
                }

                // Unlock the resource once to remove the second attempt
                err = EvsaTiaLib.salUnlockResource(sensorHandle, res);
                Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

                // We're done.
            }
        }



        // This test is disabled until we find a way to syncrhonize the activity 
        //   of the sensors.
        [TestMethod]
        [Ignore("disabled by its author until the activity of the sensors can be synchronized")]
        public void TestSalResourceLockInteractions()
        {
            Console.WriteLine("TestSalResourceLockInteractions() test disabled");
            // This stops the method whenever it runs without the Ignore attribute. Nothing below
            // it executes.
            Assert.IsTrue(false);

            IntPtr smsHandleB;
            IntPtr smsHandleA;

            // assign a client handle to each server
            err = EvsaTiaLib.salOpenSms(out smsHandleB, "sms-server-b.example", 0, "");
            Assert.AreEqual(err, EvsaTiaLib.SalError.SAL_ERR_NONE);
            err = EvsaTiaLib.salOpenSms(out smsHandleA, "sms-server-a.example", 0, "");
            Assert.AreEqual(err, EvsaTiaLib.SalError.SAL_ERR_NONE);

            // add a sensor to both
            err = EvsaTiaLib.salAddSensor(smsHandleB, "pilot12", "pilot12");
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            // get a channel handle on one of the servers that has the sensor
            IntPtr localSensorHandle;

            // The connection goes through smsHandleB only. smsHandleA is used further down, for
            // the add that is expected to fail.
            err = EvsaTiaLib.salConnectSensor2(out localSensorHandle, smsHandleB, "pilot12", "testApplication", 0);
            Assert.AreEqual(err, EvsaTiaLib.SalError.SAL_ERR_NONE);

            // lock a sensor through the channel
            err = EvsaTiaLib.salLockResource(localSensorHandle, EvsaTiaLib.Resource.Sensor);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            // make sure lock is visible in resource list from the other server okay
            EvsaTiaLib.LockInfo lockInfo;
            // The query goes through the same localSensorHandle that took the lock.
            err = EvsaTiaLib.salQueryResource(localSensorHandle, EvsaTiaLib.Resource.Sensor, out lockInfo);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
            Assert.AreEqual(lockInfo.type, EvsaTiaLib.Lock.salLock_exclusive);

            // try to add the sensor to a different server
            err = EvsaTiaLib.salAddSensor(smsHandleA, "pilot12", "pilot12");
            // While the sensor is locked through server B, adding it on server A must return an
            // error code of some kind.
            Assert.AreNotEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            // unlock the sensor
            err = EvsaTiaLib.salUnlockResource(localSensorHandle, EvsaTiaLib.Resource.Sensor);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            // make sure unlock is visible from the other server okay
            err = EvsaTiaLib.salQueryResource(localSensorHandle, EvsaTiaLib.Resource.Sensor, out lockInfo);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
            Assert.AreEqual(lockInfo.type, EvsaTiaLib.Lock.salLock_none);


            // if a sensor list is open and then the sensor is added, it's not reflected in the sensor list.

            // open sensor list on one server
            uint numSensors = 0;
            err = EvsaTiaLib.salOpenSensorList2(out sensorListHandle, smsHandleA, out numSensors);

            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);

            // add sensor to that server
            err = EvsaTiaLib.salAddSensor(smsHandleA, "pilot12", "pilot12");
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
        }



    }
}
