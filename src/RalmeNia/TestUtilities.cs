/*
 * Supplies fixed SMS host and sensor names for the tests, and turns a timestamp given as seconds
 * plus nanoseconds since 1970 into a text time and its age relative to the current UTC time.
 */
using System;
using System.Net.Sockets;

namespace RalmeNia
{
public class TestUtilities
{
  public static string smsHostname
  {
    get { return "smshost01.example"; }
  }

  public static string sensorName1
  {
    get { return "pilot07"; }
  }

  public static string sensorName2
  {
    get { return "pilot14"; }
  }

  public static string sensorName3
  {
    get { return "pilot21"; }
  }

  public static string sensorName4
  {
    get { return "pilot31"; }
  }

  public static string[] getSensors()
  {
    string[] sensors = new string[4] { sensorName1, sensorName2, sensorName3, sensorName4 };
    return sensors;
  }

  public static string sensorName5
  {
    get { return "pilot08"; }
  }

  public static string hostname5
  {
    get { return "sensor05.example"; }
  }

  public static string GetTimeString(uint seconds, uint nanoSeconds, out TimeSpan span)
  {
    // The nanoseconds are scaled to a fraction of a second, so seconds 0 and nanoSeconds 500000000
    // give 1970-01-01 00:00:00.500.
    DateTime dt = new DateTime(1970, 1, 1).AddSeconds(seconds + (double)nanoSeconds / 1000000000);
    span = DateTime.UtcNow - dt;
    // The "u" pattern ends in Z with no fraction, so the Z is removed and milliseconds are
    // appended, giving "1970-01-01 00:00:00.500".
    string validHostTimeAsString = dt.ToString("u").Replace("Z", "") + "." + dt.Millisecond.ToString("D3");
    return validHostTimeAsString;
  }
}
}
