/*
 * Walks one sensor capture from start to finish. It opens an SMS session, prints the sensor list,
 * connects to a sensor, tunes it and polls for one block of complex IQ samples. The int buffer it
 * receives is reinterpreted as float I/Q pairs and FM-demodulated into an audio stream. The
 * samples are then scaled to Int32 points and saved to a capture file, whose first playback block
 * is read back and printed. Each error-returning SAL call goes through Check, which uses the
 * shared static handles to close open sessions before exiting.
 */
using System;
using System.IO;
using System.Threading;
using EvsaTia;
using static EvsaTia.EvsaTiaLib;

// Opens the SMS, lists its sensors, connects to one, sets its tuner, requests a block of IQ time data,
// passes it through FmDemodulator into AudioOutput, saves it with E3238sCapFile and reads the first block back.
// Usage: EvsaTiaExample [smsHost] [sensorName]
class Program
{
    /// <summary>
    /// Shared with Check so a failure at any later step can close whatever is already open;
    /// IntPtr.Zero means not yet opened.
    /// </summary>
    static IntPtr smsHandle, sensorHandle, measHandle;

    /// <summary>
    /// Prints the result text for every step, including successes; on any other error it closes the
    /// sensor before the SMS and exits with code 1, so Main never runs past a failed step.
    /// </summary>
    static void Check(string step, SalError err)
    {
        Console.WriteLine(step + ": " + salGetErrorString(err, Localization.English));
        if (err == SalError.SAL_ERR_NONE)
        {
            return;
        }
        if (sensorHandle != IntPtr.Zero) salClose(sensorHandle);
        if (smsHandle != IntPtr.Zero) salClose(smsHandle);
        Environment.Exit(1);
    }

    static int Main(string[] args)
    {
        string smsHost = args.Length > 0 ? args[0] : "smshost01.example";
        string sensorName = args.Length > 1 ? args[1] : "pilot07";
        Console.WriteLine("SAL version: " + salGetVersionString());

        Check("open SMS " + smsHost, salOpenSms(out smsHandle, smsHost, 0, ""));
        IntPtr listHandle;
        uint count;
        Check("list sensors", salOpenSensorList2(out listHandle, smsHandle, out count));
        for (uint i = 0; i < count; i++)
        {
            SensorStatus status;
            salGetNextSensor(listHandle, out status);
            Console.WriteLine("  " + status.name + " on " + status.hostName + " (" + status.ipAddress + ")");
        }
        salCloseSensorList(listHandle);

        Check("connect to " + sensorName, salConnectSensor2(out sensorHandle, smsHandle, sensorName, "EvsaTiaExample"));
        TunerParms tuner = new TunerParms();
        tuner.centerFrequency = 500e6;
        tuner.sampleRate = 28e6;
        tuner.antenna = AntennaType.Antenna_1;
        Check("set tuner to 500 MHz", salSetTuner(sensorHandle, ref tuner));

        TimeDataParms2 parms = new TimeDataParms2();
        parms.centerFrequency = tuner.centerFrequency;
        parms.sampleRate = 256e3;
        parms.numSamples = 4096;
        parms.numTransferSamples = 4096;
        parms.dataType = DataType.COMPLEX_FLOAT32;
        Check("request IQ time data", salRequestTimeData2(out measHandle, sensorHandle, ref parms, null));
        TimeData header = new TimeData();
        // Sized for 4096 complex samples at two 32-bit values each; the byte length passed below
        // is 8192 * 4 = 32768.
        int[] raw = new int[2 * 4096];
        SalError err = SalError.SAL_ERR_NO_DATA_AVAILABLE;
        // Polls at most 100 times with a 20 ms pause each, about 2 s in total, and stops at the
        // first result other than no-data-available; Check then judges that result.
        for (int tries = 0; tries < 100 && err == SalError.SAL_ERR_NO_DATA_AVAILABLE; tries++)
        {
            Thread.Sleep(20);
            err = salGetTimeData(measHandle, out header, raw, (uint)(raw.Length * 4));
        }
        Check("get " + header.numSamples + " samples at " + new TimeInfo(header.timestampSeconds, header.timestampNSeconds), err);
        salClose(measHandle);
        float[] iq = new float[2 * header.numSamples];
        Buffer.BlockCopy(raw, 0, iq, 0, iq.Length * 4);

        AudioOutput audio = new AudioOutput(status => Console.WriteLine("  audio: missed " + status.MissedBlocks + " pauses " + status.NumPauses));
        audio.Open(8000, 128);
        // Each demodulated block goes straight into the audio stream through this callback; 128 is
        // the same value passed to audio.Open.
        FmDemodulator demodulator = new FmDemodulator(128, (block, n) => audio.Write(block, n));
        demodulator.Init((int)parms.sampleRate, 8000);
        demodulator.Demodulate(iq, (int)header.numSamples);
        Console.WriteLine("FM demodulated into audio, utilization " + audio.GetUtilization().ToString("f2"));
        audio.Close();

        string file = Path.Combine(Path.GetTempPath(), "EvsaTiaExample.cap");
        E3238sCapFile capture = new E3238sCapFile();
        capture.scalar = 1e-9;
        capture.deltaT = 1 / parms.sampleRate;
        capture.centerFreq = parms.centerFrequency;
        capture.dataType = E3238sCapFile.DataType.Int32;
        capture.complex = true;
        capture.SaveDataStart(file);
        int[] points = new int[iq.Length];
        // Dividing by the 1e-9 scalar turns volts into integer counts, e.g. 0.5 becomes
        // 500,000,000, so magnitudes above about 2.147 do not fit in an Int32.
        for (int i = 0; i < iq.Length; i++) points[i] = (int)(iq[i] / capture.scalar);
        capture.SaveData(points);
        capture.SaveDataStop();
        E3238sCapFile playback = new E3238sCapFile(file);
        float[] block = new float[2 * playback.NumPlaybackSamplesPerBlock];
        double timeOffset = 0;
        playback.GetBlock(E3238sCapFile.PlaybackDirection.Begin, block, ref timeOffset);
        Console.WriteLine("saved " + file + ", first block at " + timeOffset + " s: " + block[0] + ", " + block[1] + " V");

        // Closes in the same order as Check, sensor before SMS.
        salClose(sensorHandle);
        salClose(smsHandle);
        return 0;
    }
}
