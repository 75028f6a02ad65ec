/*
 * Tests a sensor's tuner through the EvsaTia library against a live setup. Each test connects to
 * the first test sensor through smsHandle, storing the handle and status in the inherited
 * sensorHandle and err fields. One test reads the tuner lock. The others write tuner parameters,
 * wait two seconds, read them back and require every field to match exactly. Class setup and
 * cleanup pass straight to the BaseTest helpers.
 */
using System;
using System.Threading;
using System.Net.Sockets;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using EvsaTia;
using static EvsaTia.EvsaTiaLib;
using RalmeNia;

namespace RalmeNia
{
  [TestClass]
  public class TunerTest : BaseTest
  {
    const string applicationName = "TunerTest.cs";

    [ClassInitialize()]
    public static void TunerClassInitialize(TestContext testContext)
    {
      // Runs once before any test in this class, through the shared base setup.
      BaseClassInitialize(testContext);
    }

    [ClassCleanup()]
    public static void TunerClassCleanup()
    {
      BaseClassCleanup();
    }

    [TestMethod]
    public void queryTunerLock()
    {
      err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
      Assert.AreEqual(SalError.SAL_ERR_NONE, err);

      Resource resource = Resource.Tuner;
      LockInfo lockInfo;
      // Reads who holds the tuner resource; only the status is asserted, and the session id is
      // just printed.
      err = salQueryResource(sensorHandle, resource, out lockInfo);
      Assert.AreEqual(SalError.SAL_ERR_NONE, err);
      Console.WriteLine("lockInfo: " + lockInfo.sessionId);
    }

    [TestMethod]
    public void setGetTuner()
    {
      err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
      Assert.AreEqual(SalError.SAL_ERR_NONE, err);

      //save settings
      TunerParms formerSettings;
      // Keeps the current settings so the random frequencies below can be undone; the restore at
      // the end runs only if every assertion in the loop passes.
      err = salGetTuner(sensorHandle, out formerSettings);
      Assert.AreEqual(SalError.SAL_ERR_NONE, err);

      // One parameter struct is reused for all ten passes, and every field is reassigned each
      // time.
      TunerParms tp = new TunerParms();
      TunerParms actualParms;

      Random rnd = new Random();
      for (int idx = 0; idx < 10; ++idx)
      {
        // rnd.Next() lies in [0, Int32.MaxValue), so this scales it to [0, 6e9) and adds 2e7,
        // giving 20 MHz up to just under 6.02 GHz; a draw of half of Int32.MaxValue gives about
        // 3.02e9.
        tp.centerFrequency = rnd.Next() * 6.0E9 / Int32.MaxValue + 2.0E7;
        // Rounds down to a multiple of 10 Hz, so 123456789.7 becomes 123456780, which is the value
        // the exact comparison below expects back.
        tp.centerFrequency = Math.Floor(tp.centerFrequency / 10) * 10;
        tp.sampleRate = 14E6;
        tp.attenuation = 0.0;
        tp.mixerLevel = 0.0;
        tp.antenna = AntennaType.Antenna_1;
        tp.preamp = 0;

        err = salSetTuner(sensorHandle, ref tp);
        Assert.AreEqual(SalError.SAL_ERR_NONE, err);
        // Gives the sensor two seconds to apply the setting before it is read back.
        Thread.Sleep(2000);
        err = salGetTuner(sensorHandle, out actualParms);
        Assert.AreEqual(SalError.SAL_ERR_NONE, err);

        Console.WriteLine("idx: " + idx + " desiredCF: " + tp.centerFrequency.ToString("f1") + " actualCF: " + actualParms.centerFrequency.ToString("f1"));
        // Compares doubles exactly, so the read-back frequency must equal the requested one bit
        // for bit.
        Assert.AreEqual(tp.centerFrequency, actualParms.centerFrequency);
        Assert.AreEqual(tp.sampleRate, actualParms.sampleRate);
        Assert.AreEqual(tp.attenuation, actualParms.attenuation);
        Assert.AreEqual(tp.mixerLevel, actualParms.mixerLevel);
        Assert.AreEqual(tp.antenna, actualParms.antenna);
        Assert.AreEqual(tp.preamp, actualParms.preamp);
      }

      //restore former settings
      err = salSetTuner(sensorHandle, ref formerSettings);
      // Writes back the saved settings and then checks each field, so the sensor ends as it
      // started.
      Assert.AreEqual(SalError.SAL_ERR_NONE, err);
      Thread.Sleep(2000);
      err = salGetTuner(sensorHandle, out actualParms);
      Assert.AreEqual(SalError.SAL_ERR_NONE, err);

      Assert.AreEqual(formerSettings.centerFrequency, actualParms.centerFrequency);
      Assert.AreEqual(formerSettings.sampleRate, actualParms.sampleRate);
      Assert.AreEqual(formerSettings.attenuation, actualParms.attenuation);
      Assert.AreEqual(formerSettings.mixerLevel, actualParms.mixerLevel);
      Assert.AreEqual(formerSettings.antenna, actualParms.antenna);
      Assert.AreEqual(formerSettings.preamp, actualParms.preamp);
    }

    [TestMethod]
    public void setGetTuner56MHz()
    {
      err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
      Assert.AreEqual(SalError.SAL_ERR_NONE, err);

      TunerParms tp = new TunerParms();

      // 56 MHz sits near the low end of the range the random test covers.
      tp.centerFrequency = 5.6E7;
      tp.sampleRate = 14E6;
      tp.attenuation = 0.0;
      tp.mixerLevel = 0.0;
      tp.antenna = AntennaType.Antenna_1;
      tp.preamp = 0;

      err = salSetTuner(sensorHandle, ref tp);
      Assert.AreEqual(SalError.SAL_ERR_NONE, err);
      Thread.Sleep(2000);
      TunerParms actualParms;
      err = salGetTuner(sensorHandle, out actualParms);
      Assert.AreEqual(SalError.SAL_ERR_NONE, err);

      Console.WriteLine(" desiredCF: " + tp.centerFrequency.ToString("f1") + " actualCF: " + actualParms.centerFrequency.ToString("f1"));
      Assert.AreEqual(tp.centerFrequency, actualParms.centerFrequency);
      Assert.AreEqual(tp.sampleRate, actualParms.sampleRate);
      Assert.AreEqual(tp.attenuation, actualParms.attenuation);
      Assert.AreEqual(tp.mixerLevel, actualParms.mixerLevel);
      Assert.AreEqual(tp.antenna, actualParms.antenna);
      Assert.AreEqual(tp.preamp, actualParms.preamp);
    }

    [TestMethod]
    public void setGetTuner500MHz()
    {
      err = salConnectSensor2(out sensorHandle, smsHandle, TestUtilities.sensorName1, applicationName, 0);
      Assert.AreEqual(SalError.SAL_ERR_NONE, err);

      TunerParms tp = new TunerParms();

      // 500 MHz, checked with the same parameters and the same two-second wait.
      tp.centerFrequency = 5E8;
      tp.sampleRate = 14E6;
      tp.attenuation = 0.0;
      tp.mixerLevel = 0.0;
      tp.antenna = AntennaType.Antenna_1;
      tp.preamp = 0;

      err = salSetTuner(sensorHandle, ref tp);
      Assert.AreEqual(SalError.SAL_ERR_NONE, err);
      Thread.Sleep(2000);
      TunerParms actualParms;
      err = salGetTuner(sensorHandle, out actualParms);
      Assert.AreEqual(SalError.SAL_ERR_NONE, err);

      Console.WriteLine(" desiredCF: " + tp.centerFrequency.ToString("f1") + " actualCF: " + actualParms.centerFrequency.ToString("f1"));
      Assert.AreEqual(tp.centerFrequency, actualParms.centerFrequency);
      Assert.AreEqual(tp.sampleRate, actualParms.sampleRate);
      Assert.AreEqual(tp.attenuation, actualParms.attenuation);
      Assert.AreEqual(tp.mixerLevel, actualParms.mixerLevel);
      Assert.AreEqual(tp.antenna, actualParms.antenna);
      Assert.AreEqual(tp.preamp, actualParms.preamp);
    }
  }
}
