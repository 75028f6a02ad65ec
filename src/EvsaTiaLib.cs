using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace EvsaTia
{
    /// <summary>
    /// The class holds all the methods calling out to the extern native SAL c library
    /// (sensor access library), with the types, enums and callbacks that they pass.
    /// </summary>
    sealed public class EvsaTiaLib
    {
        /// <summary>
        /// The 64-bit DLL is used when IntPtr.Size is 8 and the other one otherwise. Every native
        /// function is imported once from each. A DllImport library is loaded on the first call
        /// into it, so a process needs only the DLL that matches its bitness.
        /// </summary>
        const string EVSATIA_DLL_NAME_X64 = "evsaTia_x64.dll";
        const string EVSATIA_DLL_NAME_Win32 = "evsaTia.dll";

        /// <summary>
        /// The callback delegates handed to the native library, kept referenced until the handle they serve is closed.
        /// </summary>
        private static readonly Dictionary<IntPtr, List<Delegate>> callbacks = new Dictionary<IntPtr, List<Delegate>>();

        /// <summary>
        /// 0 is success and every listed error is negative. Other native codes can still arrive,
        /// since an enum holds any int; salGetErrorString turns any of them into text.
        /// </summary>
        public enum SalError
        {
            SAL_ERR_NONE = 0,
            SAL_ERR_INVALID_HANDLE = -2,
            SAL_ERR_NO_DATA_AVAILABLE = -6,
            SAL_ERR_SENSOR_NOT_CONNECTED = -9,
            SAL_ERR_SMS_EXCEPTION = -17
        }

        public enum Localization
        {
            English
        }

        public enum Service
        {
            None,
            Diagnostics,
            IQ
        }

        public enum Resource
        {
            Sensor,
            Tuner,
            Fft
        }

        public enum Lock
        {
            salLock_none,
            salLock_exclusive
        }

        /// <summary>
        /// As in every enum here, the member numbers are what native code receives, so inserting a
        /// member renumbers the ones after it.
        /// </summary>
        public enum AntennaType
        {
            TestSignal,
            Antenna_1,
            Antenna_2,
            Auto
        }

        /// <summary>
        /// UseAntenna2 is pinned to 2; the value 1 has no name here.
        /// </summary>
        public enum AntennaOverride
        {
            None,
            UseAntenna2 = 2
        }

        public enum SensorAttributeType
        {
            SensorAttribute_double,
            SensorAttribute_float,
            SensorAttribute_int32,
            SensorAttribute_uint32,
            SensorAttribute_uint64,
            SensorAttribute_String
        }

        /// <summary>
        /// Only some attributes are named. Any value from 0 to 66 can be cast to SensorAttribute
        /// and passed. The number is also the index into SensorAttributeTypes, which has one entry
        /// per value from 0 to 66, in order. A new attribute's type goes at its numeric position,
        /// and that entry tells which typed overload of salGetSensorAttribute2 or
        /// salSetSensorAttribute to call.
        /// </summary>
        public enum SensorAttribute
        {
            /// <summary>
            /// String in SensorAttributeTypes: read it with the string overload.
            /// </summary>
            SENSOR_NAME = 0,
            /// <summary>
            /// double in SensorAttributeTypes.
            /// </summary>
            CENTER_FREQ_MAX = 3,
            /// <summary>
            /// 20 to 24 are int32 in SensorAttributeTypes, so use the int overloads.
            /// </summary>
            ATTRIBUTE_TIME_SYNC_MODE = 20,
            ATTRIBUTE_IEEE1588_STATE = 21,
            ATTRIBUTE_IEEE1588_DOMAIN = 22,
            ATTRIBUTE_IEEE1588_PRIORITY1 = 23,
            ATTRIBUTE_IEEE1588_PRIORITY2 = 24,
            /// <summary>
            /// 25 to 28 are double in SensorAttributeTypes.
            /// </summary>
            ATTRIBUTE_SENSOR_VARIANCE = 25,
            ATTRIBUTE_SENSOR_OFFSET = 26,
            ATTRIBUTE_VARIANCE_ALARM_THRESHOLD = 27,
            ATTRIBUTE_OFFSET_ALARM_THRESHOLD = 28,
            /// <summary>
            /// float, not double, in SensorAttributeTypes: use the float overloads.
            /// </summary>
            ATTRIBUTE_CPU_ALARM_THRESHOLD = 29
        }

        /// <summary>
        /// The type of each SensorAttribute, indexed by its value.
        /// </summary>
        public static readonly SensorAttributeType[] SensorAttributeTypes = new SensorAttributeType[]
        {
            SensorAttributeType.SensorAttribute_String,  //  0 SENSOR_NAME
            SensorAttributeType.SensorAttribute_String,  //  1 host name
            SensorAttributeType.SensorAttribute_double,  //  2 center frequency min
            SensorAttributeType.SensorAttribute_double,  //  3 CENTER_FREQ_MAX
            SensorAttributeType.SensorAttribute_double,  //  4 sample rate max
            SensorAttributeType.SensorAttribute_int32,   //  5 fft max blocksize
            SensorAttributeType.SensorAttribute_uint32,  //  6 rf fifo bytes
            SensorAttributeType.SensorAttribute_String,  //  7 model
            SensorAttributeType.SensorAttribute_String,  //  8 serial number
            SensorAttributeType.SensorAttribute_String,  //  9 ip address
            SensorAttributeType.SensorAttribute_double,  // 10 latitude
            SensorAttributeType.SensorAttribute_double,  // 11 longitude
            SensorAttributeType.SensorAttribute_double,  // 12 elevation
            SensorAttributeType.SensorAttribute_double,  // 13 tuner center frequency
            SensorAttributeType.SensorAttribute_double,  // 14 tuner sample rate
            SensorAttributeType.SensorAttribute_double,  // 15 tuner attenuation
            SensorAttributeType.SensorAttribute_double,  // 16 tuner mixer level
            SensorAttributeType.SensorAttribute_int32,   // 17 tuner antenna
            SensorAttributeType.SensorAttribute_int32,   // 18 tuner preamp
            SensorAttributeType.SensorAttribute_uint64,  // 19 uptime in seconds
            SensorAttributeType.SensorAttribute_int32,   // 20 ATTRIBUTE_TIME_SYNC_MODE
            SensorAttributeType.SensorAttribute_int32,   // 21 ATTRIBUTE_IEEE1588_STATE
            SensorAttributeType.SensorAttribute_int32,   // 22 ATTRIBUTE_IEEE1588_DOMAIN
            SensorAttributeType.SensorAttribute_int32,   // 23 ATTRIBUTE_IEEE1588_PRIORITY1
            SensorAttributeType.SensorAttribute_int32,   // 24 ATTRIBUTE_IEEE1588_PRIORITY2
            SensorAttributeType.SensorAttribute_double,  // 25 ATTRIBUTE_SENSOR_VARIANCE
            SensorAttributeType.SensorAttribute_double,  // 26 ATTRIBUTE_SENSOR_OFFSET
            SensorAttributeType.SensorAttribute_double,  // 27 ATTRIBUTE_VARIANCE_ALARM_THRESHOLD
            SensorAttributeType.SensorAttribute_double,  // 28 ATTRIBUTE_OFFSET_ALARM_THRESHOLD
            SensorAttributeType.SensorAttribute_float,   // 29 ATTRIBUTE_CPU_ALARM_THRESHOLD
            SensorAttributeType.SensorAttribute_float,   // 30 cpu load
            SensorAttributeType.SensorAttribute_int32,   // 31 time sync alarms
            SensorAttributeType.SensorAttribute_uint32,  // 32 sessions connected
            SensorAttributeType.SensorAttribute_uint32,  // 33 measurements open
            SensorAttributeType.SensorAttribute_uint32,  // 34 auto antenna ranges
            SensorAttributeType.SensorAttribute_double,  // 35 rf board temperature
            SensorAttributeType.SensorAttribute_double,  // 36 digital board temperature
            SensorAttributeType.SensorAttribute_int32,   // 37 has gps
            SensorAttributeType.SensorAttribute_int32,   // 38 has preamp
            SensorAttributeType.SensorAttribute_String,  // 39 release version
            SensorAttributeType.SensorAttribute_uint64,  // 40 time in nanoseconds
            SensorAttributeType.SensorAttribute_uint32,  // 41 time seconds
            SensorAttributeType.SensorAttribute_uint32,  // 42 time nanoseconds
            SensorAttributeType.SensorAttribute_double,  // 43 noise floor
            SensorAttributeType.SensorAttribute_int32,   // 44 service
            SensorAttributeType.SensorAttribute_uint32,  // 45 server version
            SensorAttributeType.SensorAttribute_String,  // 46 sms host
            SensorAttributeType.SensorAttribute_double,  // 47 x offset
            SensorAttributeType.SensorAttribute_double,  // 48 y offset
            SensorAttributeType.SensorAttribute_double,  // 49 z offset
            SensorAttributeType.SensorAttribute_double,  // 50 rotation
            SensorAttributeType.SensorAttribute_uint32,  // 51 locks held
            SensorAttributeType.SensorAttribute_uint64,  // 52 bytes sent
            SensorAttributeType.SensorAttribute_uint64,  // 53 blocks sent
            SensorAttributeType.SensorAttribute_int32,   // 54 error messages enabled
            SensorAttributeType.SensorAttribute_uint32,  // 55 error messages queued
            SensorAttributeType.SensorAttribute_int32,   // 56 bit force fail
            SensorAttributeType.SensorAttribute_float,   // 57 gps temperature
            SensorAttributeType.SensorAttribute_int32,   // 58 gps survey complete
            SensorAttributeType.SensorAttribute_uint32,  // 59 reboots
            SensorAttributeType.SensorAttribute_double,  // 60 mixer level max
            SensorAttributeType.SensorAttribute_double,  // 61 attenuation max
            SensorAttributeType.SensorAttribute_uint32,  // 62 antennas
            SensorAttributeType.SensorAttribute_double,  // 63 iq sample rate max
            SensorAttributeType.SensorAttribute_int32,   // 64 has dma hardware
            SensorAttributeType.SensorAttribute_uint32,  // 65 fft points max
            SensorAttributeType.SensorAttribute_String   // 66 mac address
        };

        /// <summary>
        /// 1, 2 and 4 are distinct powers of two, each a separate bit.
        /// </summary>
        public enum TimeSync
        {
            TimeSync_gps = 1,
            TimeSync_ieee1588 = 2,
            TimeSync_gps_1588gm = 4
        }

        /// <summary>
        /// Only three states are named, and their values are not contiguous.
        /// </summary>
        public enum salIeee1588State
        {
            PTP_MASTER = 6,
            PTP_PASSIVE = 7,
            PTP_SLAVE = 9
        }

        public enum TriggerType
        {
            RelativeTime,
            RelativeLevel
        }

        public enum Priority
        {
            CRITICAL
        }

        public enum LocateOutput
        {
            LOCATION = 1
        }

        public enum DopplerCompensation
        {
            OFF
        }

        public enum WindowType
        {
            Window_hann
        }

        /// <summary>
        /// Declaration order gives the values 0 to 3; TimeData.BytesPerSample sizes each one.
        /// </summary>
        public enum DataType
        {
            Complex16,
            Complex32,
            COMPLEX_FLOAT32,
            REAL_INT16
        }

        public enum MonitorMode
        {
            MonitorMode_off
        }

        public enum AverageType
        {
            Average_off,
            Average_rms,
            Average_peak
        }

        public enum OverlapType
        {
            OverlapType_on,
            OverlapType_off
        }

        public enum FftDataType
        {
            FftData_db
        }

        public enum SweepStatus
        {
        }

        public enum Demodulation
        {
            None,
            AM,
            FM
        }

        public enum SquelchState
        {
            Forced = 2
        }

        /// <summary>
        /// Starts at 1, so FALLING is 2 and EITHER is 3; a zeroed field is not a named slope.
        /// </summary>
        public enum TriggerSlope
        {
            RISING = 1,
            FALLING,
            EITHER
        }

        public enum DataProtocol
        {
            TCP
        }

        public enum IqMode
        {
            Stream
        }

        public enum MaxBufferAction
        {
            StopAcquistion
        }

        /// <summary>
        /// A sensor time as whole seconds plus nanoseconds, two 32-bit fields in this order as
        /// salGetSensorTime writes them. The nanosecond field is not forced below one second; set
        /// with normalize, and Add, produce that form.
        /// </summary>
        public struct TimeInfo
        {
            public UInt32 timestampSeconds;
            public UInt32 timestampNSeconds;

            public TimeInfo(UInt32 seconds, UInt32 nanoSeconds)
            {
                timestampSeconds = seconds;
                timestampNSeconds = nanoSeconds;
            }

            /// <summary>
            /// Sets the time; with normalize set, nanoseconds past a second are carried into the seconds.
            /// </summary>
            public void set(UInt32 seconds, UInt32 nanoSeconds, int normalize)
            {
                timestampSeconds = seconds;
                timestampNSeconds = nanoSeconds;
                // For example, 10 s and 2,500,000,000 ns normalize to 12 s and 500,000,000 ns.
                // With normalize 0 the pair is stored as given.
                if (normalize != 0)
                {
                    timestampSeconds += nanoSeconds / 1000000000;
                    timestampNSeconds = nanoSeconds % 1000000000;
                }
            }

            /// <summary>
            /// The duration from the other time to this one.
            /// </summary>
            public TimeDuration subtract(TimeInfo other)
            {
                // Both times are first reduced to total nanoseconds, so an unnormalized nanosecond
                // field still counts correctly. The result is negative when other is later:
                // 5.200000000 minus 7.000000000 gives -1.800000000.
                return new TimeDuration(0, TotalNanoseconds() - other.TotalNanoseconds());
            }

            /// <summary>
            /// Moves this time by the duration.
            /// </summary>
            public void Add(TimeDuration duration)
            {
                // The sum is split back into seconds and a nanosecond part below one second. For
                // example, 10.800000000 plus 0.5 s gives 11.300000000.
                long total = TotalNanoseconds() + duration.TotalNanoseconds();
                timestampSeconds = (UInt32)(total / 1000000000);
                timestampNSeconds = (UInt32)(total % 1000000000);
            }

            private long TotalNanoseconds()
            {
                // The cast to long must come before the multiply. uint times this constant is
                // computed in 32 bits and overflows for any time past about 4.29 seconds. In 64
                // bits the largest time, 4,294,967,295 s, is about 4.3e18 ns, well inside the long
                // range of about 9.2e18.
                return (long)timestampSeconds * 1000000000 + timestampNSeconds;
            }

            public override string ToString()
            {
                // D9 pads the nanoseconds to nine digits, so 12 s and 5 ns print as 12.000000005
                // and not 12.5.
                return timestampSeconds + "." + timestampNSeconds.ToString("D9");
            }
        }

        /// <summary>
        /// A signed span of time. Its fields are private and set only through total nanoseconds, so
        /// they are always normalized: the nanosecond part is below one second in size and has the
        /// same sign as seconds, or is zero.
        /// </summary>
        public struct TimeDuration
        {
            private long seconds;
            private long nanoSeconds;   // same sign as seconds, below one second

            public TimeDuration(long seconds, long nanoSeconds)
            {
                // C# integer division truncates toward zero and % keeps the sign of the dividend,
                // which gives the sign rule. For example, (1, -300000000) becomes 0 s and
                // 700,000,000 ns, and (0, -1500000000) becomes -1 s and -500,000,000 ns.
                // Multiplying seconds by 1e9 leaves the long range beyond about 9.2e9 seconds.
                long total = seconds * 1000000000 + nanoSeconds;
                this.seconds = total / 1000000000;
                this.nanoSeconds = total % 1000000000;
            }

            /// <summary>
            /// Rounds to the nearest nanosecond using Math.Round's default, which sends exact
            /// halves to the even neighbour. For example, 0.25 s becomes 250,000,000 ns.
            /// </summary>
            public TimeDuration(double seconds) : this(0, (long)Math.Round(seconds * 1e9))
            {
            }

            internal long TotalNanoseconds()
            {
                return seconds * 1000000000 + nanoSeconds;
            }

            public double ToDouble()
            {
                // For example, -1 s and -500,000,000 ns give -1.5. A double resolves single
                // nanoseconds only up to about 8.4 million seconds; longer spans lose their lowest
                // digits.
                return seconds + nanoSeconds / 1e9;
            }

            public override string ToString()
            {
                // The sign is taken from either field because a span under one second has seconds
                // 0. So 0 s and -500,000,000 ns prints as -0.500000000. Both parts then print as
                // magnitudes.
                return (seconds < 0 || nanoSeconds < 0 ? "-" : "") + Math.Abs(seconds) + "." + Math.Abs(nanoSeconds).ToString("D9");
            }
        }

        /// <summary>
        /// Field order, types and fixed string sizes must match the native struct; the marshaler
        /// lays the fields out in declaration order. Each ByValTStr is an inline 64-byte ANSI array
        /// whose SizeConst includes the terminator.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct SensorInfo
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string hostName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string ipAddress;
        }

        /// <summary>
        /// Seven doubles in this order. salComputeLocationOffset reports x as east and y as north,
        /// in meters.
        /// </summary>
        public struct Location
        {
            public double latitude;
            public double longitude;
            public double elevation;
            public double x_offset;
            public double y_offset;
            public double z_offset;
            public double rotation;
        }

        /// <summary>
        /// Three 64-byte names come before the location, so changing a SizeConst moves every later
        /// field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct SensorStatus
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string name;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string hostName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string ipAddress;
            public Location location;
            public UInt32 lastHeardFrom;
            public Int16 timeSyncAlarms;
        }

        public struct LockInfo
        {
            public Lock type;
            public UInt32 sessionId;
        }

        public struct TunerParms
        {
            public double centerFrequency;
            public double sampleRate;
            public double attenuation;
            public double mixerLevel;
            public AntennaType antenna;
            public int preamp;
        }

        public struct AntennaAuto
        {
            public double startFreq;
            public double stopFreq;
            public AntennaType antenna;
            public int preamp;
            public double attenuation;
            public double mixerLevel;
        }

        public struct SensorCapabilities
        {
            public double minFrequency;
            public double maxFrequency;
            public int fftMaxBlocksize;
            public UInt32 rfFifoBytes;
            public int hasDmaHardware;
        }

        /// <summary>
        /// Delivered by reference to SAL_EVENT_CALLBACK. The 256-byte message is marshaled into a
        /// managed string on entry, so it can be kept after the callback returns.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct SensorEvent
        {
            public int eventValue;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string message;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct GeolocationAlgorithm
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string name;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string id;
        }

        public struct LocateMeasParms2
        {
            public UInt32 numSensors;
            public double frequency;
            public double bandwidth;
            public AntennaType antenna;
            public double attenuation;
            public UInt32 numSamples;
            public TriggerType triggerType;
            public double triggerLevel;
            public UInt32 triggerTimeSecs;
            public UInt32 triggerTimeNSecs;
            public double timeout;
            public Priority priority;
            public double triggerHoldoff;
            public double triggerMinimumInterval;
        }

        public struct LocateRegion
        {
            public double north;
            public double south;
            public double east;
            public double west;
        }

        public struct LocateRegion2
        {
            public double north;
            public double south;
            public double east;
            public double west;
            public double altitude;
        }

        public struct LocateImage
        {
            public UInt32 width;
            public UInt32 height;
        }

        /// <summary>
        /// userWorkspace and excludeSensorGroup are pointers of 4 or 8 bytes by process bitness, so
        /// the same declaration fits both DLLs.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct LocateResultParms3
        {
            public LocateRegion region;
            public LocateImage image;
            public LocateOutput outputTypes;
            public DopplerCompensation dopplerComp;
            /// <summary>
            /// Passed into native code, so at most 63 characters fit with the terminator.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string geolocationAlgorithm;
            public IntPtr userWorkspace;
            public UInt32 numSensorsMax;
            public IntPtr excludeSensorGroup;
            public double maxDopplerSpeed;
            public int trimTimeSeriesMode;
            public UInt32 beginTimeSec;
            public UInt32 beginTimeNsec;
            public UInt32 endTimeSec;
            public UInt32 endTimeNsec;
        }

        /// <summary>
        /// Differs from LocateResultParms3 only in its region, LocateRegion2, which adds altitude.
        /// It goes with the functions ending in 4.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct LocateResultParms4
        {
            public LocateRegion2 region;
            public LocateImage image;
            public LocateOutput outputTypes;
            public DopplerCompensation dopplerComp;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string geolocationAlgorithm;
            public IntPtr userWorkspace;
            public UInt32 numSensorsMax;
            public IntPtr excludeSensorGroup;
            public double maxDopplerSpeed;
            public int trimTimeSeriesMode;
            public UInt32 beginTimeSec;
            public UInt32 beginTimeNsec;
            public UInt32 endTimeSec;
            public UInt32 endTimeNsec;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct GeoSensorSetup
        {
            /// <summary>
            /// Passed into native code, so at most 63 characters fit with the terminator; longer
            /// names are cut.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string sensorName;
            public double addAttenuation;
            public int disableTrigger;
            public AntennaOverride antennaOverride;
            public double addThreshold;
            public int useTriggerLevel;
            public double triggerLevel;
        }

        public struct LocateResult2
        {
            public int measurementId;
            public int numSensors;
            public int numValidSensors;
            public double resultQuality;
            public double cepRadius;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct TimeseriesInfo2
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string triggerSource;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct HistoricMeasurementDescription
        {
            public UInt32 measId;
            public double frequency;
            public double span;
            public UInt32 validCaptures;
            public UInt32 errorCaptures;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string comment;
        }

        public struct SweepParms
        {
            public UInt32 numSweeps;
            /// <summary>
            /// Passed by ref to salComputeFftSegmentTableSize and salInitializeFftSegmentTable,
            /// which set this count.
            /// </summary>
            public UInt32 numSegments;
            public WindowType window;
            public IntPtr userWorkspace;
            public DataType dataType;
            public UInt32 syncSweepEnable;
            public double sweepInterval;
            public UInt32 syncSweepSec;
            public UInt32 syncSweepNSec;
            public MonitorMode monitorMode;
        }

        public struct FrequencySegment
        {
            public AntennaType antenna;
            public int preamp;
            public UInt32 numFftPoints;
            public AverageType averageType;
            public UInt32 numAverages;
            public UInt32 firstPoint;
            public UInt32 numPoints;
            public UInt32 repeatAverage;
            public double attenuation;
            public double centerFrequency;
            public double sampleRate;
            public double duration;
            public double mixerLevel;
            public OverlapType overlapType;
            public FftDataType dataType;
            public int noTunerChange;
            public UInt32 noDataTransfer;
        }

        /// <summary>
        /// Arrives by reference in SAL_SEGMENT_CALLBACK and from salGetSegmentData. The three
        /// IntPtr fields are 4 bytes in a 32-bit process and 8 in a 64-bit one. The offsets of all
        /// later fields therefore differ by bitness, and this one declaration still serves both
        /// DLLs.
        /// </summary>
        public struct SegmentData
        {
            public IntPtr sensorHandle;
            public IntPtr measHandle;
            public IntPtr userWorkspace;
            public UInt32 sequenceNumber;
            public UInt32 sweepIndex;
            public UInt32 segmentIndex;
            /// <summary>
            /// The number of floats behind the callback's data pointer; salRetrieveFftData copies
            /// exactly this many.
            /// </summary>
            public UInt32 numPoints;
            public UInt32 numAverages;
            public double startFrequency;
            public double frequencyStep;
            public double averageDuration;
            public UInt32 timestampSec;
            public UInt32 timestampNSec;
            public SalError errorNum;
            public UInt32 sweepFlags;
            public UInt32 lastSegment;

            /// <summary>
            /// sweepFlags is a bit set: bit 0 marks the last block, bit 1 missing data, bit 2 a
            /// segment timeout and bit 3 a questionable time. Several can be set at once; for
            /// example, 0x9 is a last block with a questionable time.
            /// </summary>
            public bool IsLastBlock { get { return (sweepFlags & 0x1) != 0; } }
            public bool IsMissingData { get { return (sweepFlags & 0x2) != 0; } }
            public bool IsSegmentTimeout { get { return (sweepFlags & 0x4) != 0; } }
            public bool IsTimeQuestionable { get { return (sweepFlags & 0x8) != 0; } }
        }

        public struct salFlowControl
        {
            public UInt32 pacingPolicy;
            public float maxBacklogSeconds;
            public UInt32 maxBacklogMessages;
            public UInt32 maxBytesPerSec;
            public UInt32 maxBacklogBytes;
        }

        public struct salBacklogStatus
        {
            public salFlowControl flowControlStatus;
            public UInt32 backlogBytes;
            public UInt32 discardBytes;
            public UInt32 backlogMessages;
            public UInt32 discardMessages;
            public UInt32 rxBytesPerSec;
            public UInt32 txBytesPerSec;
            public float backlogSeconds;
        }

        public struct SweepComputationParms
        {
            public double startFrequency;
            public double stopFrequency;
            public double rbw;
        }

        public struct SweepComputationResults
        {
            public UInt32 numSegments;
            public UInt32 fftBlockSize;
            public double fftBinSize;
            public double actualRbw;
            public UInt32 numBinsReturned;
            public UInt32 numBinsReturnedLastSegment;
            public double centerFrequencyFirstSegment;
            public double centerFrequencyLastSegment;
        }

        public struct SyncSweepControl
        {
            public double minSegmentDurationClamp;
            public double minSweepDurationClamp;
            public double segmentPadTime;
            public double sweepStartDelay;
        }

        public struct AudioParms
        {
            public double sampleRate;
            public double squelchLevel;
            /// <summary>
            /// Declared int, so values such as SquelchState.Forced are passed with a cast.
            /// </summary>
            public int squelchState;
        }

        public struct IfTrigParms
        {
            public int ifMagTriggerEnabled;
            public int useLearnEnv;
            /// <summary>
            /// Declared int; pass a TriggerSlope with a cast, and note that its values start at 1.
            /// </summary>
            public int triggerSlope;
            public float userTriggerLevel;
            public double ifSearchTimeout;
            public double triggerHoldoff;
        }

        public struct TimeDataParms2
        {
            public IntPtr userWorkspace;
            public double centerFrequency;
            public double sampleRate;
            public UInt32 triggerTimeSecs;
            public UInt32 triggerTimeNSecs;
            public UInt32 numTransferSamples;
            public UInt64 numSamples;
            public DataType dataType;
            public Demodulation demodulation;
            public AudioParms audioParms;
            public IfTrigParms ifTrigParms;
            public UInt32 reserved;
        }

        /// <summary>
        /// TimeDataParms2 with flowControl appended at the end; it goes only to
        /// salRequestTimeData3.
        /// </summary>
        public struct TimeDataParms3
        {
            public IntPtr userWorkspace;
            public double centerFrequency;
            public double sampleRate;
            public UInt32 triggerTimeSecs;
            public UInt32 triggerTimeNSecs;
            public UInt32 numTransferSamples;
            public UInt64 numSamples;
            public DataType dataType;
            public Demodulation demodulation;
            public AudioParms audioParms;
            public IfTrigParms ifTrigParms;
            public UInt32 reserved;
            public salFlowControl flowControl;
        }

        public struct TimeData
        {
            public IntPtr sensorHandle;
            public IntPtr measHandle;
            public IntPtr userWorkspace;
            public UInt32 sequenceNumber;
            public UInt32 numSamples;
            public DataType dataType;
            public double scaleToVolts;
            public double centerFrequency;
            public double sampleRate;
            public UInt32 timestampSeconds;
            public UInt32 timestampNSeconds;
            public TriggerSlope triggerSlope;
            public UInt32 stateEventIndicator;
            public SalError error;

            /// <summary>
            /// Bit 0 of stateEventIndicator marks the final block.
            /// </summary>
            public bool IsLastBlock { get { return (stateEventIndicator & 0x1) != 0; } }

            public UInt32 BytesPerSample
            {
                get
                {
                    // The two 32-bit complex types take 8 bytes, 4 for each part. Complex16 takes
                    // 4. REAL_INT16 and any type not listed fall through to 2. For example, a
                    // block of 1024 Complex16 samples is 4096 bytes.
                    switch (dataType)
                    {
                        case DataType.Complex32:
                        case DataType.COMPLEX_FLOAT32:
                            return 8;
                        case DataType.Complex16:
                            return 4;
                        default:
                            return 2;
                    }
                }
            }
        }

        public struct IqParameters
        {
            public UInt32 numSamples;
            public double sampleRate;
            public double centerFrequency;
            public double attenuation;
            public int preamp;
            public AntennaType antenna;
            public IqMode iqMode;
            public DataType dataType;
            public double maxBufferSeconds;
            public MaxBufferAction maxBufferAction;
        }

        public struct IqArg
        {
            public int id;
        }

        /// <summary>
        /// The header is the only argument of SAL_IQ_DATA_CALLBACK. The samples are reached through
        /// pSamples, numSamples of them in dataType format.
        /// </summary>
        public struct IqDataHeader
        {
            public IntPtr userWorkspace;
            public UInt32 sequenceNumber;
            public UInt32 numSamples;
            public DataType dataType;
            public double scaleToVolts;
            public UInt32 timestampSec;
            public UInt32 timestampNsec;
            public UInt32 stateEventIndicator;
            public IntPtr pSamples;

            /// <summary>
            /// Bit 0 marks the last block and bit 1 lost samples. Both can be set at once, as in
            /// 0x3.
            /// </summary>
            public bool IsLastBlock { get { return (stateEventIndicator & 0x1) != 0; } }
            public bool IsSampleLoss { get { return (stateEventIndicator & 0x2) != 0; } }
        }

        public struct salFftTimestampParam
        {
            public UInt32 timestampSec;
            public UInt32 timestampNSec;
            public UInt32 numSamples;
            public UInt32 edgeSelect;
            public double centerFrequency;
            public double sampleRate;
            public double triggerLevel;
            public double lowSignalTime;
            public double retrySpan;
        }

        public struct salFftTimestampResult
        {
            public UInt32 timestampSec;
            public UInt32 timestampNSec;
            public int edgeDetected;
            public double peak;
            public UInt32 firstPoint;
            public UInt32 lastPoint;
        }

        /// <summary>
        /// Every delegate type here is Cdecl to match the native library's calling convention. The
        /// function pointer that native code receives stays valid only while the delegate object is
        /// reachable, so each wrapper that hands one over also stores it in callbacks.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int SAL_SEGMENT_CALLBACK(ref SegmentData dataHeader, IntPtr data);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int SAL_TIME_DATA_CALLBACK(ref TimeData dataHeader, IntPtr data);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int SAL_IQ_DATA_CALLBACK(ref IqDataHeader dataHeader);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int SAL_LOCATE_CALLBACK(IntPtr locationHandle, SalError err, IntPtr userWorkspace);

        /// <summary>
        /// The event callback returns nothing, unlike the data and locate callbacks, which return
        /// an int to native code.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void SAL_EVENT_CALLBACK(ref SensorEvent eventInfo, IntPtr workspace);

        /// <summary>
        /// Keeps a callback delegate referenced for as long as the handle it serves is open.
        /// </summary>
        private static void KeepCallback(IntPtr handle, Delegate callback)
        {
            // A zero handle has no later close that could release the entry, and a null callback
            // was never turned into a function pointer, so both are skipped. A call that fails but
            // still hands back a non-zero handle keeps its callback until that handle is closed.
            if (callback == null || handle == IntPtr.Zero)
            {
                return;
            }
            // The lock guards the shared dictionary. Handles can be opened and closed on different
            // threads, and Dictionary does not support concurrent writers.
            lock (callbacks)
            {
                // The first callback kept for a handle creates its list.
                if (!callbacks.ContainsKey(handle))
                {
                    callbacks[handle] = new List<Delegate>();
                }
                // Registering again on the same handle appends rather than replaces. Every
                // delegate handed to native code therefore stays referenced, and the list only
                // goes away when the handle is closed.
                callbacks[handle].Add(callback);
            }
        }

        /// <summary>
        /// Turns a zero-terminated ANSI byte buffer into a string.
        /// </summary>
        private static string AnsiString(byte[] raw)
        {
            // Only the bytes before the first zero count, so whatever the buffer held past the
            // terminator is dropped. With no zero at all the whole buffer is used, and an all-zero
            // buffer gives an empty string. Encoding.ASCII turns every byte above 127 into '?'.
            int length = Array.IndexOf(raw, (byte)0);
            return System.Text.Encoding.ASCII.GetString(raw, 0, length < 0 ? raw.Length : length);
        }

        /// <summary>
        /// Copies a segment's FFT points, the floats behind the data pointer its callback received, into a new array.
        /// </summary>
        /// <param name="dataHeader">The segment's header</param>
        /// <param name="data">The data pointer the callback received</param>
        /// <param name="fftData">The segment's points</param>
        /// <returns>SalError</returns>
        public static SalError salRetrieveFftData(ref SegmentData dataHeader, IntPtr data, out float[] fftData)
        {
            // The array is sized to numPoints before the call, so it comes back with that length
            // even when data is zero and nothing is copied. The reuse method then finds it large
            // enough and does not allocate again.
            fftData = new float[dataHeader.numPoints];
            return salRetrieveFftDataReuseMemory(ref dataHeader, data, ref fftData);
        }

        /// <summary>
        /// Copies a segment's FFT points into the caller's array, which grows when it is too small.
        /// </summary>
        /// <param name="dataHeader">The segment's header</param>
        /// <param name="data">The data pointer the callback received</param>
        /// <param name="fftData">The array that receives the points</param>
        /// <returns>SalError</returns>
        public static SalError salRetrieveFftDataReuseMemory(ref SegmentData dataHeader, IntPtr data, ref float[] fftData)
        {
            // A zero pointer returns SAL_ERR_NO_DATA_AVAILABLE and leaves the caller's array as it
            // was.
            if (data == IntPtr.Zero)
            {
                return SalError.SAL_ERR_NO_DATA_AVAILABLE;
            }
            // The array only grows and never shrinks. A larger array from an earlier segment is
            // kept, and its elements past numPoints keep their old values, so read numPoints
            // entries, not Length. A null array is allocated.
            if (fftData == null || fftData.Length < dataHeader.numPoints)
            {
                fftData = new float[dataHeader.numPoints];
            }
            // Copies numPoints floats of 4 bytes each from native memory. For example, 1601 points
            // read 6404 bytes.
            Marshal.Copy(data, fftData, 0, (int)dataHeader.numPoints);
            return SalError.SAL_ERR_NONE;
        }

        /// <summary>
        /// Opens a connection to the SMS (sensor management server) on the given host.
        /// </summary>
        /// <param name="smsHandle">The SMS handle returned</param>
        /// <param name="smsHost">The SMS host name</param>
        /// <param name="port">The SMS port, 0 for the default</param>
        /// <param name="directory">The SMS directory, empty for the default</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salOpenSms", CharSet = CharSet.Ansi)]
        private static extern SalError salOpenSms_Win32(out IntPtr smsHandle, string smsHost, UInt16 port, string directory);

        /// <summary>
        /// Opens a connection to the SMS (sensor management server) on the given host.
        /// </summary>
        /// <param name="smsHandle">The SMS handle returned</param>
        /// <param name="smsHost">The SMS host name</param>
        /// <param name="port">The SMS port, 0 for the default</param>
        /// <param name="directory">The SMS directory, empty for the default</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salOpenSms", CharSet = CharSet.Ansi)]
        private static extern SalError salOpenSms_X64(out IntPtr smsHandle, string smsHost, UInt16 port, string directory);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salOpenSms.  Opens a connection to the SMS (sensor management server) on the given host.
        /// </summary>
        /// <param name="smsHandle">The SMS handle returned</param>
        /// <param name="smsHost">The SMS host name</param>
        /// <param name="port">The SMS port, 0 for the default</param>
        /// <param name="directory">The SMS directory, empty for the default</param>
        /// <returns>SalError</returns>
        public static SalError salOpenSms(out IntPtr smsHandle, string smsHost, UInt16 port, string directory)
        {
            // IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one. The same test picks the
            // matching import in every wrapper.
            if (System.IntPtr.Size == 8)
            {
                return salOpenSms_X64(out smsHandle, smsHost, port, directory);
            }
            else
            {
                return salOpenSms_Win32(out smsHandle, smsHost, port, directory);
            }
        }

        /// <summary>
        /// Closes any SAL handle: an SMS, sensor, measurement, list, group or location handle.
        /// </summary>
        /// <param name="handle">A valid SAL handle</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salClose", CharSet = CharSet.Ansi)]
        private static extern SalError salClose_Win32(IntPtr handle);

        /// <summary>
        /// Closes any SAL handle: an SMS, sensor, measurement, list, group or location handle.
        /// </summary>
        /// <param name="handle">A valid SAL handle</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salClose", CharSet = CharSet.Ansi)]
        private static extern SalError salClose_X64(IntPtr handle);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salClose.  Releases the handle and the callbacks kept for it.
        /// </summary>
        public static SalError salClose(IntPtr handle)
        {
            SalError err;
            if (System.IntPtr.Size == 8)
            {
                err = salClose_X64(handle);
            }
            else
            {
                err = salClose_Win32(handle);
            }
            // The entries are dropped only after the native close has returned, so the delegates
            // stay reachable for any callback made while the handle shuts down. They are dropped
            // whatever err says. Only entries keyed by this exact handle go, so closing a sensor
            // handle leaves the entries of measurements and streams opened on it.
            lock (callbacks)
            {
                callbacks.Remove(handle);
            }
            return err;
        }

        /// <summary>
        /// Retrieves the address of the SMS that new connections use.
        /// </summary>
        /// <param name="hostname">A byte buffer that receives the host name</param>
        /// <param name="hostnameSize">The size of the host name buffer</param>
        /// <param name="port">The SMS port</param>
        /// <param name="directory">A byte buffer that receives the directory</param>
        /// <param name="directorySize">The size of the directory buffer</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salGetSMSAddress", CharSet = CharSet.Ansi)]
        private static extern SalError salGetSMSAddress_Win32([Out][MarshalAs(UnmanagedType.LPArray)] byte[] hostname, int hostnameSize, out UInt16 port, [Out][MarshalAs(UnmanagedType.LPArray)] byte[] directory, int directorySize);

        /// <summary>
        /// Retrieves the address of the SMS that new connections use.
        /// </summary>
        /// <param name="hostname">A byte buffer that receives the host name</param>
        /// <param name="hostnameSize">The size of the host name buffer</param>
        /// <param name="port">The SMS port</param>
        /// <param name="directory">A byte buffer that receives the directory</param>
        /// <param name="directorySize">The size of the directory buffer</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salGetSMSAddress", CharSet = CharSet.Ansi)]
        private static extern SalError salGetSMSAddress_X64([Out][MarshalAs(UnmanagedType.LPArray)] byte[] hostname, int hostnameSize, out UInt16 port, [Out][MarshalAs(UnmanagedType.LPArray)] byte[] directory, int directorySize);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salGetSMSAddress.  Gets the SMS address as strings.
        /// </summary>
        public static SalError salGetSMSAddress(out string hostname, out UInt16 port, out string directory)
        {
            // 256 bytes each. The lengths passed tell native code how far it may write, so each
            // size stays tied to its array.
            byte[] rawHostname = new byte[256];
            byte[] rawDirectory = new byte[256];
            SalError err;
            if (System.IntPtr.Size == 8)
            {
                err = salGetSMSAddress_X64(rawHostname, rawHostname.Length, out port, rawDirectory, rawDirectory.Length);
            }
            else
            {
                err = salGetSMSAddress_Win32(rawHostname, rawHostname.Length, out port, rawDirectory, rawDirectory.Length);
            }
            // Converted whatever err says. The arrays start zeroed, so a buffer left unwritten
            // gives an empty string.
            hostname = AnsiString(rawHostname);
            directory = AnsiString(rawDirectory);
            return err;
        }

        /// <summary>
        /// Sets the address of the SMS that new connections use.
        /// </summary>
        /// <param name="hostname">The SMS host name</param>
        /// <param name="port">The SMS port</param>
        /// <param name="directory">The SMS directory</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salSetSMSAddress", CharSet = CharSet.Ansi)]
        private static extern SalError salSetSMSAddress_Win32(string hostname, UInt16 port, string directory);

        /// <summary>
        /// Sets the address of the SMS that new connections use.
        /// </summary>
        /// <param name="hostname">The SMS host name</param>
        /// <param name="port">The SMS port</param>
        /// <param name="directory">The SMS directory</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salSetSMSAddress", CharSet = CharSet.Ansi)]
        private static extern SalError salSetSMSAddress_X64(string hostname, UInt16 port, string directory);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salSetSMSAddress.  Sets the address of the SMS that new connections use.
        /// </summary>
        /// <param name="hostname">The SMS host name</param>
        /// <param name="port">The SMS port</param>
        /// <param name="directory">The SMS directory</param>
        /// <returns>SalError</returns>
        public static SalError salSetSMSAddress(string hostname, UInt16 port, string directory)
        {
            if (System.IntPtr.Size == 8)
            {
                return salSetSMSAddress_X64(hostname, port, directory);
            }
            else
            {
                return salSetSMSAddress_Win32(hostname, port, directory);
            }
        }

        /// <summary>
        /// Retrieves the SAL library version string.
        /// </summary>
        /// <returns>IntPtr</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salGetVersionString", CharSet = CharSet.Ansi)]
        private static extern IntPtr salGetVersionString_Win32();

        /// <summary>
        /// Retrieves the SAL library version string.
        /// </summary>
        /// <returns>IntPtr</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salGetVersionString", CharSet = CharSet.Ansi)]
        private static extern IntPtr salGetVersionString_X64();

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salGetVersionString.  Returns the version as a string.
        /// </summary>
        public static string salGetVersionString()
        {
            IntPtr version;
            if (System.IntPtr.Size == 8)
            {
                version = salGetVersionString_X64();
            }
            else
            {
                version = salGetVersionString_Win32();
            }
            // PtrToStringAnsi copies the text into a managed string and returns null for a zero
            // pointer. The native memory is neither freed nor kept here.
            return Marshal.PtrToStringAnsi(version);
        }

        /// <summary>
        /// Retrieves the text of a SAL error.
        /// </summary>
        /// <param name="err">The SAL error</param>
        /// <param name="language">The language of the text</param>
        /// <returns>IntPtr</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salGetErrorString", CharSet = CharSet.Ansi)]
        private static extern IntPtr salGetErrorString_Win32(SalError err, Localization language);

        /// <summary>
        /// Retrieves the text of a SAL error.
        /// </summary>
        /// <param name="err">The SAL error</param>
        /// <param name="language">The language of the text</param>
        /// <returns>IntPtr</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salGetErrorString", CharSet = CharSet.Ansi)]
        private static extern IntPtr salGetErrorString_X64(SalError err, Localization language);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salGetErrorString.  Returns the error text as a string.
        /// </summary>
        public static string salGetErrorString(SalError err, Localization language)
        {
            IntPtr text;
            if (System.IntPtr.Size == 8)
            {
                text = salGetErrorString_X64(err, language);
            }
            else
            {
                text = salGetErrorString_Win32(err, language);
            }
            // As with the version string, the text is copied and null comes back for a zero
            // pointer.
            return Marshal.PtrToStringAnsi(text);
        }

        /// <summary>
        /// Retrieves the text of the last exception the SMS reported.
        /// </summary>
        /// <param name="raw">A byte buffer that receives the text</param>
        /// <param name="bufferSize">The size of the buffer</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salQuerySmsExceptionString", CharSet = CharSet.Ansi)]
        private static extern SalError salQuerySmsExceptionString_Win32([Out][MarshalAs(UnmanagedType.LPArray)] byte[] raw, int bufferSize);

        /// <summary>
        /// Retrieves the text of the last exception the SMS reported.
        /// </summary>
        /// <param name="raw">A byte buffer that receives the text</param>
        /// <param name="bufferSize">The size of the buffer</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salQuerySmsExceptionString", CharSet = CharSet.Ansi)]
        private static extern SalError salQuerySmsExceptionString_X64([Out][MarshalAs(UnmanagedType.LPArray)] byte[] raw, int bufferSize);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salQuerySmsExceptionString.  Returns the exception text as a string.
        /// </summary>
        public static SalError salQuerySmsExceptionString(out string exceptionString)
        {
            // 1024 bytes; bufferSize gives native code that limit.
            byte[] raw = new byte[1024];
            SalError err;
            if (System.IntPtr.Size == 8)
            {
                err = salQuerySmsExceptionString_X64(raw, raw.Length);
            }
            else
            {
                err = salQuerySmsExceptionString_Win32(raw, raw.Length);
            }
            exceptionString = AnsiString(raw);
            return err;
        }

        /// <summary>
        /// Discovers the sensors the SMS can reach and opens a list of them.
        /// </summary>
        /// <param name="discoveryHandle">The handle of the list of discovered sensors</param>
        /// <param name="smsHandle">A valid SMS handle</param>
        /// <param name="count">The number of sensors discovered</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salDiscoverSensors", CharSet = CharSet.Ansi)]
        private static extern SalError salDiscoverSensors_Win32(out IntPtr discoveryHandle, IntPtr smsHandle, out UInt32 count);

        /// <summary>
        /// Discovers the sensors the SMS can reach and opens a list of them.
        /// </summary>
        /// <param name="discoveryHandle">The handle of the list of discovered sensors</param>
        /// <param name="smsHandle">A valid SMS handle</param>
        /// <param name="count">The number of sensors discovered</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salDiscoverSensors", CharSet = CharSet.Ansi)]
        private static extern SalError salDiscoverSensors_X64(out IntPtr discoveryHandle, IntPtr smsHandle, out UInt32 count);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salDiscoverSensors.  Discovers the sensors the SMS can reach and opens a list of them.
        /// </summary>
        /// <param name="discoveryHandle">The handle of the list of discovered sensors</param>
        /// <param name="smsHandle">A valid SMS handle</param>
        /// <param name="count">The number of sensors discovered</param>
        /// <returns>SalError</returns>
        public static SalError salDiscoverSensors(out IntPtr discoveryHandle, IntPtr smsHandle, out UInt32 count)
        {
            // count says how many entries the returned list holds for salGetNextDiscoveredSensor.
            if (System.IntPtr.Size == 8)
            {
                return salDiscoverSensors_X64(out discoveryHandle, smsHandle, out count);
            }
            else
            {
                return salDiscoverSensors_Win32(out discoveryHandle, smsHandle, out count);
            }
        }

        /// <summary>
        /// Retrieves the next sensor of a discovery list.
        /// </summary>
        /// <param name="discoveryHandle">A valid discovery handle</param>
        /// <param name="info">The sensor's host name and IP address</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salGetNextDiscoveredSensor", CharSet = CharSet.Ansi)]
        private static extern SalError salGetNextDiscoveredSensor_Win32(IntPtr discoveryHandle, out SensorInfo info);

        /// <summary>
        /// Retrieves the next sensor of a discovery list.
        /// </summary>
        /// <param name="discoveryHandle">A valid discovery handle</param>
        /// <param name="info">The sensor's host name and IP address</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salGetNextDiscoveredSensor", CharSet = CharSet.Ansi)]
        private static extern SalError salGetNextDiscoveredSensor_X64(IntPtr discoveryHandle, out SensorInfo info);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salGetNextDiscoveredSensor.  Retrieves the next sensor of a discovery list.
        /// </summary>
        /// <param name="discoveryHandle">A valid discovery handle</param>
        /// <param name="info">The sensor's host name and IP address</param>
        /// <returns>SalError</returns>
        public static SalError salGetNextDiscoveredSensor(IntPtr discoveryHandle, out SensorInfo info)
        {
            if (System.IntPtr.Size == 8)
            {
                return salGetNextDiscoveredSensor_X64(discoveryHandle, out info);
            }
            else
            {
                return salGetNextDiscoveredSensor_Win32(discoveryHandle, out info);
            }
        }

        /// <summary>
        /// Opens the list of the sensors attached to the SMS, with their status.
        /// </summary>
        /// <param name="sensorListHandle">The handle of the sensor list</param>
        /// <param name="smsHandle">A valid SMS handle</param>
        /// <param name="count">The number of sensors in the list</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salOpenSensorList2", CharSet = CharSet.Ansi)]
        private static extern SalError salOpenSensorList2_Win32(out IntPtr sensorListHandle, IntPtr smsHandle, out UInt32 count);

        /// <summary>
        /// Opens the list of the sensors attached to the SMS, with their status.
        /// </summary>
        /// <param name="sensorListHandle">The handle of the sensor list</param>
        /// <param name="smsHandle">A valid SMS handle</param>
        /// <param name="count">The number of sensors in the list</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salOpenSensorList2", CharSet = CharSet.Ansi)]
        private static extern SalError salOpenSensorList2_X64(out IntPtr sensorListHandle, IntPtr smsHandle, out UInt32 count);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salOpenSensorList2.  Opens the list of the sensors attached to the SMS, with their status.
        /// </summary>
        /// <param name="sensorListHandle">The handle of the sensor list</param>
        /// <param name="smsHandle">A valid SMS handle</param>
        /// <param name="count">The number of sensors in the list</param>
        /// <returns>SalError</returns>
        public static SalError salOpenSensorList2(out IntPtr sensorListHandle, IntPtr smsHandle, out UInt32 count)
        {
            if (System.IntPtr.Size == 8)
            {
                return salOpenSensorList2_X64(out sensorListHandle, smsHandle, out count);
            }
            else
            {
                return salOpenSensorList2_Win32(out sensorListHandle, smsHandle, out count);
            }
        }

        /// <summary>
        /// Retrieves the status of the next sensor of a sensor list.
        /// </summary>
        /// <param name="sensorListHandle">A valid sensor list handle</param>
        /// <param name="status">The sensor's status</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salGetNextSensor", CharSet = CharSet.Ansi)]
        private static extern SalError salGetNextSensor_Win32(IntPtr sensorListHandle, out SensorStatus status);

        /// <summary>
        /// Retrieves the status of the next sensor of a sensor list.
        /// </summary>
        /// <param name="sensorListHandle">A valid sensor list handle</param>
        /// <param name="status">The sensor's status</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salGetNextSensor", CharSet = CharSet.Ansi)]
        private static extern SalError salGetNextSensor_X64(IntPtr sensorListHandle, out SensorStatus status);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salGetNextSensor.  Retrieves the status of the next sensor of a sensor list.
        /// </summary>
        /// <param name="sensorListHandle">A valid sensor list handle</param>
        /// <param name="status">The sensor's status</param>
        /// <returns>SalError</returns>
        public static SalError salGetNextSensor(IntPtr sensorListHandle, out SensorStatus status)
        {
            if (System.IntPtr.Size == 8)
            {
                return salGetNextSensor_X64(sensorListHandle, out status);
            }
            else
            {
                return salGetNextSensor_Win32(sensorListHandle, out status);
            }
        }

        /// <summary>
        /// Closes a sensor list.
        /// </summary>
        /// <param name="sensorListHandle">A valid sensor list handle</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salCloseSensorList", CharSet = CharSet.Ansi)]
        private static extern SalError salCloseSensorList_Win32(IntPtr sensorListHandle);

        /// <summary>
        /// Closes a sensor list.
        /// </summary>
        /// <param name="sensorListHandle">A valid sensor list handle</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salCloseSensorList", CharSet = CharSet.Ansi)]
        private static extern SalError salCloseSensorList_X64(IntPtr sensorListHandle);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salCloseSensorList.  Closes a sensor list.
        /// </summary>
        /// <param name="sensorListHandle">A valid sensor list handle</param>
        /// <returns>SalError</returns>
        public static SalError salCloseSensorList(IntPtr sensorListHandle)
        {
            // Unlike salClose, this does not touch callbacks. No wrapper keys a callback by a
            // sensor list handle.
            if (System.IntPtr.Size == 8)
            {
                return salCloseSensorList_X64(sensorListHandle);
            }
            else
            {
                return salCloseSensorList_Win32(sensorListHandle);
            }
        }

        /// <summary>
        /// Attaches a sensor to the SMS under a name.
        /// </summary>
        /// <param name="smsHandle">A valid SMS handle</param>
        /// <param name="hostName">The sensor's host name</param>
        /// <param name="sensorName">The name the SMS gives it</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salAddSensor", CharSet = CharSet.Ansi)]
        private static extern SalError salAddSensor_Win32(IntPtr smsHandle, string hostName, string sensorName);

        /// <summary>
        /// Attaches a sensor to the SMS under a name.
        /// </summary>
        /// <param name="smsHandle">A valid SMS handle</param>
        /// <param name="hostName">The sensor's host name</param>
        /// <param name="sensorName">The name the SMS gives it</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salAddSensor", CharSet = CharSet.Ansi)]
        private static extern SalError salAddSensor_X64(IntPtr smsHandle, string hostName, string sensorName);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salAddSensor.  Attaches a sensor to the SMS under a name.
        /// </summary>
        /// <param name="smsHandle">A valid SMS handle</param>
        /// <param name="hostName">The sensor's host name</param>
        /// <param name="sensorName">The name the SMS gives it</param>
        /// <returns>SalError</returns>
        public static SalError salAddSensor(IntPtr smsHandle, string hostName, string sensorName)
        {
            if (System.IntPtr.Size == 8)
            {
                return salAddSensor_X64(smsHandle, hostName, sensorName);
            }
            else
            {
                return salAddSensor_Win32(smsHandle, hostName, sensorName);
            }
        }

        /// <summary>
        /// Removes a sensor from the SMS.
        /// </summary>
        /// <param name="smsHandle">A valid SMS handle</param>
        /// <param name="sensorName">The sensor's name</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salRemoveSensor", CharSet = CharSet.Ansi)]
        private static extern SalError salRemoveSensor_Win32(IntPtr smsHandle, string sensorName);

        /// <summary>
        /// Removes a sensor from the SMS.
        /// </summary>
        /// <param name="smsHandle">A valid SMS handle</param>
        /// <param name="sensorName">The sensor's name</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salRemoveSensor", CharSet = CharSet.Ansi)]
        private static extern SalError salRemoveSensor_X64(IntPtr smsHandle, string sensorName);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salRemoveSensor.  Removes a sensor from the SMS.
        /// </summary>
        /// <param name="smsHandle">A valid SMS handle</param>
        /// <param name="sensorName">The sensor's name</param>
        /// <returns>SalError</returns>
        public static SalError salRemoveSensor(IntPtr smsHandle, string sensorName)
        {
            if (System.IntPtr.Size == 8)
            {
                return salRemoveSensor_X64(smsHandle, sensorName);
            }
            else
            {
                return salRemoveSensor_Win32(smsHandle, sensorName);
            }
        }

        /// <summary>
        /// Reboots a sensor attached to the SMS.
        /// </summary>
        /// <param name="smsHandle">A valid SMS handle</param>
        /// <param name="sensorName">The sensor's name</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salRebootSensor", CharSet = CharSet.Ansi)]
        private static extern SalError salRebootSensor_Win32(IntPtr smsHandle, string sensorName);

        /// <summary>
        /// Reboots a sensor attached to the SMS.
        /// </summary>
        /// <param name="smsHandle">A valid SMS handle</param>
        /// <param name="sensorName">The sensor's name</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salRebootSensor", CharSet = CharSet.Ansi)]
        private static extern SalError salRebootSensor_X64(IntPtr smsHandle, string sensorName);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salRebootSensor.  Reboots a sensor attached to the SMS.
        /// </summary>
        /// <param name="smsHandle">A valid SMS handle</param>
        /// <param name="sensorName">The sensor's name</param>
        /// <returns>SalError</returns>
        public static SalError salRebootSensor(IntPtr smsHandle, string sensorName)
        {
            if (System.IntPtr.Size == 8)
            {
                return salRebootSensor_X64(smsHandle, sensorName);
            }
            else
            {
                return salRebootSensor_Win32(smsHandle, sensorName);
            }
        }

        /// <summary>
        /// Connects to a sensor through the SMS by name or alias, or directly by host name when the SMS handle is zero.
        /// </summary>
        /// <param name="sensorHandle">The sensor handle returned</param>
        /// <param name="smsHandle">A valid SMS handle, or zero</param>
        /// <param name="sensorName">The sensor name, alias or host name</param>
        /// <param name="applicationName">The name of the calling application</param>
        /// <param name="options">Connection options, 0 for the default</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salConnectSensor2", CharSet = CharSet.Ansi)]
        private static extern SalError salConnectSensor2_Win32(out IntPtr sensorHandle, IntPtr smsHandle, string sensorName, string applicationName, UInt32 options);

        /// <summary>
        /// Connects to a sensor through the SMS by name or alias, or directly by host name when the SMS handle is zero.
        /// </summary>
        /// <param name="sensorHandle">The sensor handle returned</param>
        /// <param name="smsHandle">A valid SMS handle, or zero</param>
        /// <param name="sensorName">The sensor name, alias or host name</param>
        /// <param name="applicationName">The name of the calling application</param>
        /// <param name="options">Connection options, 0 for the default</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salConnectSensor2", CharSet = CharSet.Ansi)]
        private static extern SalError salConnectSensor2_X64(out IntPtr sensorHandle, IntPtr smsHandle, string sensorName, string applicationName, UInt32 options);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salConnectSensor2.  The options may be left out.
        /// </summary>
        public static SalError salConnectSensor2(out IntPtr sensorHandle, IntPtr smsHandle, string sensorName, string applicationName, UInt32 options = 0)
        {
            // With a zero smsHandle the name is taken as a host name and the connection is direct.
            // The handle returned stays open until salDisconnectSensor or salClose.
            SalError err;
            if (System.IntPtr.Size == 8)
            {
                err = salConnectSensor2_X64(out sensorHandle, smsHandle, sensorName, applicationName, options);
            }
            else
            {
                err = salConnectSensor2_Win32(out sensorHandle, smsHandle, sensorName, applicationName, options);
            }
            return err;
        }

        /// <summary>
        /// Disconnects from a sensor and releases its handle.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salDisconnectSensor", CharSet = CharSet.Ansi)]
        private static extern SalError salDisconnectSensor_Win32(IntPtr sensorHandle);

        /// <summary>
        /// Disconnects from a sensor and releases its handle.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salDisconnectSensor", CharSet = CharSet.Ansi)]
        private static extern SalError salDisconnectSensor_X64(IntPtr sensorHandle);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salDisconnectSensor.  Releases the callbacks kept for the sensor.
        /// </summary>
        public static SalError salDisconnectSensor(IntPtr sensorHandle)
        {
            SalError err;
            if (System.IntPtr.Size == 8)
            {
                err = salDisconnectSensor_X64(sensorHandle);
            }
            else
            {
                err = salDisconnectSensor_Win32(sensorHandle);
            }
            // As in salClose, removal follows the native call. The event handler kept by
            // salRegisterEventHandler is keyed by this sensor handle and is released here.
            // Callbacks of measurements started on the sensor are keyed by their own handles and
            // are not.
            lock (callbacks)
            {
                callbacks.Remove(sensorHandle);
            }
            return err;
        }

        /// <summary>
        /// Checks that a sensor handle is open.
        /// </summary>
        /// <param name="sensorHandle">A sensor handle</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salValidSensorHandle", CharSet = CharSet.Ansi)]
        private static extern SalError salValidSensorHandle_Win32(IntPtr sensorHandle);

        /// <summary>
        /// Checks that a sensor handle is open.
        /// </summary>
        /// <param name="sensorHandle">A sensor handle</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salValidSensorHandle", CharSet = CharSet.Ansi)]
        private static extern SalError salValidSensorHandle_X64(IntPtr sensorHandle);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salValidSensorHandle.  Checks that a sensor handle is open.
        /// </summary>
        /// <param name="sensorHandle">A sensor handle</param>
        /// <returns>SalError</returns>
        public static SalError salValidSensorHandle(IntPtr sensorHandle)
        {
            if (System.IntPtr.Size == 8)
            {
                return salValidSensorHandle_X64(sensorHandle);
            }
            else
            {
                return salValidSensorHandle_Win32(sensorHandle);
            }
        }

        /// <summary>
        /// Retrieves the version of the sensor's server.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="serverVersion">The version, major in the upper 16 bits</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salGetServerVersion", CharSet = CharSet.Ansi)]
        private static extern SalError salGetServerVersion_Win32(IntPtr sensorHandle, out UInt32 serverVersion);

        /// <summary>
        /// Retrieves the version of the sensor's server.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="serverVersion">The version, major in the upper 16 bits</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salGetServerVersion", CharSet = CharSet.Ansi)]
        private static extern SalError salGetServerVersion_X64(IntPtr sensorHandle, out UInt32 serverVersion);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salGetServerVersion.  Retrieves the version of the sensor's server.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="serverVersion">The version, major in the upper 16 bits</param>
        /// <returns>SalError</returns>
        public static SalError salGetServerVersion(IntPtr sensorHandle, out UInt32 serverVersion)
        {
            // The major version is serverVersion >> 16; for example, 0x00030001 gives major 3.
            if (System.IntPtr.Size == 8)
            {
                return salGetServerVersion_X64(sensorHandle, out serverVersion);
            }
            else
            {
                return salGetServerVersion_Win32(sensorHandle, out serverVersion);
            }
        }

        /// <summary>
        /// Selects the service the sensor connection uses.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="service">The service</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salSetService", CharSet = CharSet.Ansi)]
        private static extern SalError salSetService_Win32(IntPtr sensorHandle, Service service);

        /// <summary>
        /// Selects the service the sensor connection uses.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="service">The service</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salSetService", CharSet = CharSet.Ansi)]
        private static extern SalError salSetService_X64(IntPtr sensorHandle, Service service);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salSetService.  Selects the service the sensor connection uses.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="service">The service</param>
        /// <returns>SalError</returns>
        public static SalError salSetService(IntPtr sensorHandle, Service service)
        {
            if (System.IntPtr.Size == 8)
            {
                return salSetService_X64(sensorHandle, service);
            }
            else
            {
                return salSetService_Win32(sensorHandle, service);
            }
        }

        /// <summary>
        /// Retrieves the sensor's time.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="time">The sensor's time</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salGetSensorTime", CharSet = CharSet.Ansi)]
        private static extern SalError salGetSensorTime_Win32(IntPtr sensorHandle, out TimeInfo time);

        /// <summary>
        /// Retrieves the sensor's time.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="time">The sensor's time</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salGetSensorTime", CharSet = CharSet.Ansi)]
        private static extern SalError salGetSensorTime_X64(IntPtr sensorHandle, out TimeInfo time);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salGetSensorTime.  Retrieves the sensor's time.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="time">The sensor's time</param>
        /// <returns>SalError</returns>
        public static SalError salGetSensorTime(IntPtr sensorHandle, out TimeInfo time)
        {
            if (System.IntPtr.Size == 8)
            {
                return salGetSensorTime_X64(sensorHandle, out time);
            }
            else
            {
                return salGetSensorTime_Win32(sensorHandle, out time);
            }
        }

        /// <summary>
        /// Locks a sensor resource for this session.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="resource">The resource</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salLockResource", CharSet = CharSet.Ansi)]
        private static extern SalError salLockResource_Win32(IntPtr sensorHandle, Resource resource);

        /// <summary>
        /// Locks a sensor resource for this session.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="resource">The resource</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salLockResource", CharSet = CharSet.Ansi)]
        private static extern SalError salLockResource_X64(IntPtr sensorHandle, Resource resource);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salLockResource.  Locks a sensor resource for this session.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="resource">The resource</param>
        /// <returns>SalError</returns>
        public static SalError salLockResource(IntPtr sensorHandle, Resource resource)
        {
            if (System.IntPtr.Size == 8)
            {
                return salLockResource_X64(sensorHandle, resource);
            }
            else
            {
                return salLockResource_Win32(sensorHandle, resource);
            }
        }

        /// <summary>
        /// Releases a lock this session holds on a sensor resource.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="resource">The resource</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salUnlockResource", CharSet = CharSet.Ansi)]
        private static extern SalError salUnlockResource_Win32(IntPtr sensorHandle, Resource resource);

        /// <summary>
        /// Releases a lock this session holds on a sensor resource.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="resource">The resource</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salUnlockResource", CharSet = CharSet.Ansi)]
        private static extern SalError salUnlockResource_X64(IntPtr sensorHandle, Resource resource);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salUnlockResource.  Releases a lock this session holds on a sensor resource.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="resource">The resource</param>
        /// <returns>SalError</returns>
        public static SalError salUnlockResource(IntPtr sensorHandle, Resource resource)
        {
            if (System.IntPtr.Size == 8)
            {
                return salUnlockResource_X64(sensorHandle, resource);
            }
            else
            {
                return salUnlockResource_Win32(sensorHandle, resource);
            }
        }

        /// <summary>
        /// Queries the lock on a sensor resource.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="resource">The resource</param>
        /// <param name="lockInfo">The lock type and the session holding it</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salQueryResource", CharSet = CharSet.Ansi)]
        private static extern SalError salQueryResource_Win32(IntPtr sensorHandle, Resource resource, out LockInfo lockInfo);

        /// <summary>
        /// Queries the lock on a sensor resource.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="resource">The resource</param>
        /// <param name="lockInfo">The lock type and the session holding it</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salQueryResource", CharSet = CharSet.Ansi)]
        private static extern SalError salQueryResource_X64(IntPtr sensorHandle, Resource resource, out LockInfo lockInfo);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salQueryResource.  Queries the lock on a sensor resource.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="resource">The resource</param>
        /// <param name="lockInfo">The lock type and the session holding it</param>
        /// <returns>SalError</returns>
        public static SalError salQueryResource(IntPtr sensorHandle, Resource resource, out LockInfo lockInfo)
        {
            if (System.IntPtr.Size == 8)
            {
                return salQueryResource_X64(sensorHandle, resource, out lockInfo);
            }
            else
            {
                return salQueryResource_Win32(sensorHandle, resource, out lockInfo);
            }
        }

        /// <summary>
        /// Sets the sensor's tuner.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="tunerParms">The tuner settings</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salSetTuner", CharSet = CharSet.Ansi)]
        private static extern SalError salSetTuner_Win32(IntPtr sensorHandle, ref TunerParms tunerParms);

        /// <summary>
        /// Sets the sensor's tuner.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="tunerParms">The tuner settings</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salSetTuner", CharSet = CharSet.Ansi)]
        private static extern SalError salSetTuner_X64(IntPtr sensorHandle, ref TunerParms tunerParms);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salSetTuner.  Sets the sensor's tuner.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="tunerParms">The tuner settings</param>
        /// <returns>SalError</returns>
        public static SalError salSetTuner(IntPtr sensorHandle, ref TunerParms tunerParms)
        {
            if (System.IntPtr.Size == 8)
            {
                return salSetTuner_X64(sensorHandle, ref tunerParms);
            }
            else
            {
                return salSetTuner_Win32(sensorHandle, ref tunerParms);
            }
        }

        /// <summary>
        /// Retrieves the sensor's tuner settings.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="tunerParms">The tuner settings</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salGetTuner", CharSet = CharSet.Ansi)]
        private static extern SalError salGetTuner_Win32(IntPtr sensorHandle, out TunerParms tunerParms);

        /// <summary>
        /// Retrieves the sensor's tuner settings.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="tunerParms">The tuner settings</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salGetTuner", CharSet = CharSet.Ansi)]
        private static extern SalError salGetTuner_X64(IntPtr sensorHandle, out TunerParms tunerParms);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salGetTuner.  Retrieves the sensor's tuner settings.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="tunerParms">The tuner settings</param>
        /// <returns>SalError</returns>
        public static SalError salGetTuner(IntPtr sensorHandle, out TunerParms tunerParms)
        {
            if (System.IntPtr.Size == 8)
            {
                return salGetTuner_X64(sensorHandle, out tunerParms);
            }
            else
            {
                return salGetTuner_Win32(sensorHandle, out tunerParms);
            }
        }

        /// <summary>
        /// Sets the sensor's auto-antenna table.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="antennaAuto">The frequency ranges</param>
        /// <param name="count">The number of ranges</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salSetSensorAutoAntenna", CharSet = CharSet.Ansi)]
        private static extern SalError salSetSensorAutoAntenna_Win32(IntPtr sensorHandle, [In] AntennaAuto[] antennaAuto, UInt32 count);

        /// <summary>
        /// Sets the sensor's auto-antenna table.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="antennaAuto">The frequency ranges</param>
        /// <param name="count">The number of ranges</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salSetSensorAutoAntenna", CharSet = CharSet.Ansi)]
        private static extern SalError salSetSensorAutoAntenna_X64(IntPtr sensorHandle, [In] AntennaAuto[] antennaAuto, UInt32 count);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salSetSensorAutoAntenna.  The table's length is the number of ranges.
        /// </summary>
        public static SalError salSetSensorAutoAntenna(IntPtr sensorHandle, AntennaAuto[] antennaAuto)
        {
            SalError err;
            if (System.IntPtr.Size == 8)
            {
                // count is taken from the array's length, so every element is sent. A null array
                // throws before native code is reached, and an empty one sends count 0.
                err = salSetSensorAutoAntenna_X64(sensorHandle, antennaAuto, (UInt32)antennaAuto.Length);
            }
            else
            {
                err = salSetSensorAutoAntenna_Win32(sensorHandle, antennaAuto, (UInt32)antennaAuto.Length);
            }
            return err;
        }

        /// <summary>
        /// Retrieves the sensor's auto-antenna table.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="antennaAuto">The array that receives the ranges</param>
        /// <param name="maxCount">The size of the array</param>
        /// <param name="count">The number of ranges</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salGetSensorAutoAntenna", CharSet = CharSet.Ansi)]
        private static extern SalError salGetSensorAutoAntenna_Win32(IntPtr sensorHandle, [In, Out] AntennaAuto[] antennaAuto, UInt32 maxCount, out UInt32 count);

        /// <summary>
        /// Retrieves the sensor's auto-antenna table.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="antennaAuto">The array that receives the ranges</param>
        /// <param name="maxCount">The size of the array</param>
        /// <param name="count">The number of ranges</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salGetSensorAutoAntenna", CharSet = CharSet.Ansi)]
        private static extern SalError salGetSensorAutoAntenna_X64(IntPtr sensorHandle, [In, Out] AntennaAuto[] antennaAuto, UInt32 maxCount, out UInt32 count);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salGetSensorAutoAntenna.  Fills the caller's array.
        /// </summary>
        public static SalError salGetSensorAutoAntenna(IntPtr sensorHandle, out UInt32 count, ref AntennaAuto[] antennaAuto)
        {
            SalError err;
            if (System.IntPtr.Size == 8)
            {
                // maxCount is the array's length, so native code is told how many rows fit. Only
                // the first count rows are results.
                err = salGetSensorAutoAntenna_X64(sensorHandle, antennaAuto, (UInt32)antennaAuto.Length, out count);
            }
            else
            {
                err = salGetSensorAutoAntenna_Win32(sensorHandle, antennaAuto, (UInt32)antennaAuto.Length, out count);
            }
            return err;
        }

        /// <summary>
        /// Retrieves the sensor's capabilities.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="capabilities">The capabilities</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salGetSensorCapabilities", CharSet = CharSet.Ansi)]
        private static extern SalError salGetSensorCapabilities_Win32(IntPtr sensorHandle, out SensorCapabilities capabilities);

        /// <summary>
        /// Retrieves the sensor's capabilities.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="capabilities">The capabilities</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salGetSensorCapabilities", CharSet = CharSet.Ansi)]
        private static extern SalError salGetSensorCapabilities_X64(IntPtr sensorHandle, out SensorCapabilities capabilities);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salGetSensorCapabilities.  Retrieves the sensor's capabilities.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="capabilities">The capabilities</param>
        /// <returns>SalError</returns>
        public static SalError salGetSensorCapabilities(IntPtr sensorHandle, out SensorCapabilities capabilities)
        {
            if (System.IntPtr.Size == 8)
            {
                return salGetSensorCapabilities_X64(sensorHandle, out capabilities);
            }
            else
            {
                return salGetSensorCapabilities_Win32(sensorHandle, out capabilities);
            }
        }

        /// <summary>
        /// Retrieves a sensor attribute, typed as SensorAttributeTypes says.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="attribute">The attribute</param>
        /// <param name="raw">A byte buffer that receives the value</param>
        /// <param name="bufferSize">The size of the buffer</param>
        /// <param name="refresh">Non-zero to read the value afresh from the sensor</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salGetSensorAttribute2", CharSet = CharSet.Ansi)]
        private static extern SalError salGetSensorAttribute2_Win32(IntPtr sensorHandle, SensorAttribute attribute, [Out][MarshalAs(UnmanagedType.LPArray)] byte[] raw, int bufferSize, int refresh);

        /// <summary>
        /// Retrieves a sensor attribute, typed as SensorAttributeTypes says.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="attribute">The attribute</param>
        /// <param name="raw">A byte buffer that receives the value</param>
        /// <param name="bufferSize">The size of the buffer</param>
        /// <param name="refresh">Non-zero to read the value afresh from the sensor</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salGetSensorAttribute2", CharSet = CharSet.Ansi)]
        private static extern SalError salGetSensorAttribute2_X64(IntPtr sensorHandle, SensorAttribute attribute, [Out][MarshalAs(UnmanagedType.LPArray)] byte[] raw, int bufferSize, int refresh);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salGetSensorAttribute2.  Typed for double, float, int, uint, ulong and string; refresh may be left out.
        /// </summary>
        private static SalError salGetSensorAttribute2(IntPtr sensorHandle, SensorAttribute attribute, byte[] raw, int refresh)
        {
            SalError err;
            if (System.IntPtr.Size == 8)
            {
                // bufferSize is the array's length, which each typed overload sets to its value's
                // size. That is 8 bytes for double and UInt64, 4 for float, int and uint, and 256
                // for a string. The overload chosen must match the attribute's entry in
                // SensorAttributeTypes, since the size follows the overload, not the attribute.
                err = salGetSensorAttribute2_X64(sensorHandle, attribute, raw, raw.Length, refresh);
            }
            else
            {
                err = salGetSensorAttribute2_Win32(sensorHandle, attribute, raw, raw.Length, refresh);
            }
            return err;
        }

        /// <summary>
        /// For attributes typed SensorAttribute_double. The eight bytes are decoded whatever err
        /// says, so check err before using value. Bytes that native code left unwritten are zero
        /// and decode as 0.
        /// </summary>
        public static SalError salGetSensorAttribute2(IntPtr sensorHandle, SensorAttribute attribute, out double value, int refresh = 0)
        {
            byte[] raw = new byte[8];
            SalError err = salGetSensorAttribute2(sensorHandle, attribute, raw, refresh);
            // BitConverter reads in this machine's byte order, the same order native code in this
            // process writes.
            value = BitConverter.ToDouble(raw, 0);
            return err;
        }

        /// <summary>
        /// For SensorAttribute_float attributes such as ATTRIBUTE_CPU_ALARM_THRESHOLD.
        /// </summary>
        public static SalError salGetSensorAttribute2(IntPtr sensorHandle, SensorAttribute attribute, out float value, int refresh = 0)
        {
            byte[] raw = new byte[4];
            SalError err = salGetSensorAttribute2(sensorHandle, attribute, raw, refresh);
            value = BitConverter.ToSingle(raw, 0);
            return err;
        }

        /// <summary>
        /// For SensorAttribute_int32 attributes such as ATTRIBUTE_TIME_SYNC_MODE.
        /// </summary>
        public static SalError salGetSensorAttribute2(IntPtr sensorHandle, SensorAttribute attribute, out int value, int refresh = 0)
        {
            byte[] raw = new byte[4];
            SalError err = salGetSensorAttribute2(sensorHandle, attribute, raw, refresh);
            value = BitConverter.ToInt32(raw, 0);
            return err;
        }

        /// <summary>
        /// For SensorAttribute_uint32 attributes.
        /// </summary>
        public static SalError salGetSensorAttribute2(IntPtr sensorHandle, SensorAttribute attribute, out uint value, int refresh = 0)
        {
            byte[] raw = new byte[4];
            SalError err = salGetSensorAttribute2(sensorHandle, attribute, raw, refresh);
            value = BitConverter.ToUInt32(raw, 0);
            return err;
        }

        /// <summary>
        /// For SensorAttribute_uint64 attributes, such as entry 19 of SensorAttributeTypes.
        /// </summary>
        public static SalError salGetSensorAttribute2(IntPtr sensorHandle, SensorAttribute attribute, out UInt64 value, int refresh = 0)
        {
            byte[] raw = new byte[8];
            SalError err = salGetSensorAttribute2(sensorHandle, attribute, raw, refresh);
            value = BitConverter.ToUInt64(raw, 0);
            return err;
        }

        /// <summary>
        /// For SensorAttribute_String attributes. The text ends at the first zero byte within the
        /// 256, and it is converted even when err reports a failure.
        /// </summary>
        public static SalError salGetSensorAttribute2(IntPtr sensorHandle, SensorAttribute attribute, out string value, int refresh = 0)
        {
            byte[] raw = new byte[256];
            SalError err = salGetSensorAttribute2(sensorHandle, attribute, raw, refresh);
            value = AnsiString(raw);
            return err;
        }

        /// <summary>
        /// Sets a sensor attribute, typed as SensorAttributeTypes says.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="attribute">The attribute</param>
        /// <param name="raw">A byte buffer that holds the value</param>
        /// <param name="bufferSize">The size of the value</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salSetSensorAttribute", CharSet = CharSet.Ansi)]
        private static extern SalError salSetSensorAttribute_Win32(IntPtr sensorHandle, SensorAttribute attribute, [MarshalAs(UnmanagedType.LPArray)] byte[] raw, int bufferSize);

        /// <summary>
        /// Sets a sensor attribute, typed as SensorAttributeTypes says.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="attribute">The attribute</param>
        /// <param name="raw">A byte buffer that holds the value</param>
        /// <param name="bufferSize">The size of the value</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salSetSensorAttribute", CharSet = CharSet.Ansi)]
        private static extern SalError salSetSensorAttribute_X64(IntPtr sensorHandle, SensorAttribute attribute, [MarshalAs(UnmanagedType.LPArray)] byte[] raw, int bufferSize);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salSetSensorAttribute.  Typed for double, float and int.
        /// </summary>
        private static SalError salSetSensorAttribute(IntPtr sensorHandle, SensorAttribute attribute, byte[] raw)
        {
            SalError err;
            if (System.IntPtr.Size == 8)
            {
                // bufferSize carries the value's byte count: 8 for a double, 4 for a float or int.
                err = salSetSensorAttribute_X64(sensorHandle, attribute, raw, raw.Length);
            }
            else
            {
                err = salSetSensorAttribute_Win32(sensorHandle, attribute, raw, raw.Length);
            }
            return err;
        }

        /// <summary>
        /// For SensorAttribute_double attributes such as ATTRIBUTE_SENSOR_OFFSET.
        /// </summary>
        public static SalError salSetSensorAttribute(IntPtr sensorHandle, SensorAttribute attribute, double value)
        {
            return salSetSensorAttribute(sensorHandle, attribute, BitConverter.GetBytes(value));
        }

        /// <summary>
        /// For SensorAttribute_float attributes such as ATTRIBUTE_CPU_ALARM_THRESHOLD. A literal
        /// like 0.5 is a double in C# and picks the double overload, which sends 8 bytes. Write
        /// 0.5f to reach this one.
        /// </summary>
        public static SalError salSetSensorAttribute(IntPtr sensorHandle, SensorAttribute attribute, float value)
        {
            return salSetSensorAttribute(sensorHandle, attribute, BitConverter.GetBytes(value));
        }

        /// <summary>
        /// For SensorAttribute_int32 attributes such as ATTRIBUTE_IEEE1588_DOMAIN. There is no
        /// overload for string, uint or UInt64 attributes.
        /// </summary>
        public static SalError salSetSensorAttribute(IntPtr sensorHandle, SensorAttribute attribute, int value)
        {
            return salSetSensorAttribute(sensorHandle, attribute, BitConverter.GetBytes(value));
        }

        /// <summary>
        /// Registers the handler of the events the sensor sends, with a workspace passed back to it.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="eventHandler">The event handler</param>
        /// <param name="workspace">The caller's workspace</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salRegisterEventHandler", CharSet = CharSet.Ansi)]
        private static extern SalError salRegisterEventHandler_Win32(IntPtr sensorHandle, SAL_EVENT_CALLBACK eventHandler, IntPtr workspace);

        /// <summary>
        /// Registers the handler of the events the sensor sends, with a workspace passed back to it.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="eventHandler">The event handler</param>
        /// <param name="workspace">The caller's workspace</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salRegisterEventHandler", CharSet = CharSet.Ansi)]
        private static extern SalError salRegisterEventHandler_X64(IntPtr sensorHandle, SAL_EVENT_CALLBACK eventHandler, IntPtr workspace);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salRegisterEventHandler.  Keeps the handler referenced until the sensor handle is closed.
        /// </summary>
        public static SalError salRegisterEventHandler(IntPtr sensorHandle, SAL_EVENT_CALLBACK eventHandler, IntPtr workspace)
        {
            SalError err;
            if (System.IntPtr.Size == 8)
            {
                err = salRegisterEventHandler_X64(sensorHandle, eventHandler, workspace);
            }
            else
            {
                err = salRegisterEventHandler_Win32(sensorHandle, eventHandler, workspace);
            }
            // Kept even when err reports a failure; with a zero sensor handle nothing is kept.
            // salDisconnectSensor or salClose on this handle releases it. Registering again keeps
            // both handlers.
            KeepCallback(sensorHandle, eventHandler);
            return err;
        }

        /// <summary>
        /// Opens an empty sensor group on the SMS.
        /// </summary>
        /// <param name="sensorGroupHandle">The sensor group handle</param>
        /// <param name="smsHandle">A valid SMS handle</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salOpenSensorGroup2", CharSet = CharSet.Ansi)]
        private static extern SalError salOpenSensorGroup2_Win32(out IntPtr sensorGroupHandle, IntPtr smsHandle);

        /// <summary>
        /// Opens an empty sensor group on the SMS.
        /// </summary>
        /// <param name="sensorGroupHandle">The sensor group handle</param>
        /// <param name="smsHandle">A valid SMS handle</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salOpenSensorGroup2", CharSet = CharSet.Ansi)]
        private static extern SalError salOpenSensorGroup2_X64(out IntPtr sensorGroupHandle, IntPtr smsHandle);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salOpenSensorGroup2.  Opens an empty sensor group on the SMS.
        /// </summary>
        /// <param name="sensorGroupHandle">The sensor group handle</param>
        /// <param name="smsHandle">A valid SMS handle</param>
        /// <returns>SalError</returns>
        public static SalError salOpenSensorGroup2(out IntPtr sensorGroupHandle, IntPtr smsHandle)
        {
            if (System.IntPtr.Size == 8)
            {
                return salOpenSensorGroup2_X64(out sensorGroupHandle, smsHandle);
            }
            else
            {
                return salOpenSensorGroup2_Win32(out sensorGroupHandle, smsHandle);
            }
        }

        /// <summary>
        /// Adds a sensor to a sensor group.
        /// </summary>
        /// <param name="sensorGroupHandle">A valid sensor group handle</param>
        /// <param name="sensorName">The sensor's name</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salSensorGroupAddSensor", CharSet = CharSet.Ansi)]
        private static extern SalError salSensorGroupAddSensor_Win32(IntPtr sensorGroupHandle, string sensorName);

        /// <summary>
        /// Adds a sensor to a sensor group.
        /// </summary>
        /// <param name="sensorGroupHandle">A valid sensor group handle</param>
        /// <param name="sensorName">The sensor's name</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salSensorGroupAddSensor", CharSet = CharSet.Ansi)]
        private static extern SalError salSensorGroupAddSensor_X64(IntPtr sensorGroupHandle, string sensorName);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salSensorGroupAddSensor.  Adds a sensor to a sensor group.
        /// </summary>
        /// <param name="sensorGroupHandle">A valid sensor group handle</param>
        /// <param name="sensorName">The sensor's name</param>
        /// <returns>SalError</returns>
        public static SalError salSensorGroupAddSensor(IntPtr sensorGroupHandle, string sensorName)
        {
            if (System.IntPtr.Size == 8)
            {
                return salSensorGroupAddSensor_X64(sensorGroupHandle, sensorName);
            }
            else
            {
                return salSensorGroupAddSensor_Win32(sensorGroupHandle, sensorName);
            }
        }

        /// <summary>
        /// Retrieves the number of sensors in a sensor group.
        /// </summary>
        /// <param name="sensorGroupHandle">A valid sensor group handle</param>
        /// <param name="number">The number of sensors</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salSensorGroupGetNumber", CharSet = CharSet.Ansi)]
        private static extern SalError salSensorGroupGetNumber_Win32(IntPtr sensorGroupHandle, out UInt32 number);

        /// <summary>
        /// Retrieves the number of sensors in a sensor group.
        /// </summary>
        /// <param name="sensorGroupHandle">A valid sensor group handle</param>
        /// <param name="number">The number of sensors</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salSensorGroupGetNumber", CharSet = CharSet.Ansi)]
        private static extern SalError salSensorGroupGetNumber_X64(IntPtr sensorGroupHandle, out UInt32 number);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salSensorGroupGetNumber.  Retrieves the number of sensors in a sensor group.
        /// </summary>
        /// <param name="sensorGroupHandle">A valid sensor group handle</param>
        /// <param name="number">The number of sensors</param>
        /// <returns>SalError</returns>
        public static SalError salSensorGroupGetNumber(IntPtr sensorGroupHandle, out UInt32 number)
        {
            if (System.IntPtr.Size == 8)
            {
                return salSensorGroupGetNumber_X64(sensorGroupHandle, out number);
            }
            else
            {
                return salSensorGroupGetNumber_Win32(sensorGroupHandle, out number);
            }
        }

        /// <summary>
        /// Retrieves the name of a sensor of a sensor group.
        /// </summary>
        /// <param name="sensorGroupHandle">A valid sensor group handle</param>
        /// <param name="index">The sensor's index in the group</param>
        /// <param name="raw">A byte buffer that receives the name</param>
        /// <param name="bufferSize">The size of the buffer</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salSensorGroupGetName", CharSet = CharSet.Ansi)]
        private static extern SalError salSensorGroupGetName_Win32(IntPtr sensorGroupHandle, UInt32 index, [Out][MarshalAs(UnmanagedType.LPArray)] byte[] raw, int bufferSize);

        /// <summary>
        /// Retrieves the name of a sensor of a sensor group.
        /// </summary>
        /// <param name="sensorGroupHandle">A valid sensor group handle</param>
        /// <param name="index">The sensor's index in the group</param>
        /// <param name="raw">A byte buffer that receives the name</param>
        /// <param name="bufferSize">The size of the buffer</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salSensorGroupGetName", CharSet = CharSet.Ansi)]
        private static extern SalError salSensorGroupGetName_X64(IntPtr sensorGroupHandle, UInt32 index, [Out][MarshalAs(UnmanagedType.LPArray)] byte[] raw, int bufferSize);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salSensorGroupGetName.  Returns the name as a string.
        /// </summary>
        public static SalError salSensorGroupGetName(IntPtr sensorGroupHandle, UInt32 index, out string sensorName)
        {
            // 64 bytes, the same size as the ByValTStr name fields.
            byte[] raw = new byte[64];
            SalError err;
            if (System.IntPtr.Size == 8)
            {
                err = salSensorGroupGetName_X64(sensorGroupHandle, index, raw, raw.Length);
            }
            else
            {
                err = salSensorGroupGetName_Win32(sensorGroupHandle, index, raw, raw.Length);
            }
            // Converted even when err reports a failure; an unwritten buffer gives an empty
            // string.
            sensorName = AnsiString(raw);
            return err;
        }

        /// <summary>
        /// Retrieves the sensor's location.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="location">The sensor's location</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salGetSensorLocation", CharSet = CharSet.Ansi)]
        private static extern SalError salGetSensorLocation_Win32(IntPtr sensorHandle, out Location location);

        /// <summary>
        /// Retrieves the sensor's location.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="location">The sensor's location</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salGetSensorLocation", CharSet = CharSet.Ansi)]
        private static extern SalError salGetSensorLocation_X64(IntPtr sensorHandle, out Location location);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salGetSensorLocation.  Retrieves the sensor's location.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="location">The sensor's location</param>
        /// <returns>SalError</returns>
        public static SalError salGetSensorLocation(IntPtr sensorHandle, out Location location)
        {
            if (System.IntPtr.Size == 8)
            {
                return salGetSensorLocation_X64(sensorHandle, out location);
            }
            else
            {
                return salGetSensorLocation_Win32(sensorHandle, out location);
            }
        }

        /// <summary>
        /// Sets the sensor's location.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="location">The sensor's location</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salSetSensorLocation", CharSet = CharSet.Ansi)]
        private static extern SalError salSetSensorLocation_Win32(IntPtr sensorHandle, ref Location location);

        /// <summary>
        /// Sets the sensor's location.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="location">The sensor's location</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salSetSensorLocation", CharSet = CharSet.Ansi)]
        private static extern SalError salSetSensorLocation_X64(IntPtr sensorHandle, ref Location location);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salSetSensorLocation.  Sets the sensor's location.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="location">The sensor's location</param>
        /// <returns>SalError</returns>
        public static SalError salSetSensorLocation(IntPtr sensorHandle, ref Location location)
        {
            if (System.IntPtr.Size == 8)
            {
                return salSetSensorLocation_X64(sensorHandle, ref location);
            }
            else
            {
                return salSetSensorLocation_Win32(sensorHandle, ref location);
            }
        }

        /// <summary>
        /// Turns a location's east and north offsets in meters into WGS84 latitude and longitude.
        /// </summary>
        /// <param name="location">The location with its offsets</param>
        /// <param name="absoluteLocation">The same point with no offsets</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salGetAbsoluteLocation", CharSet = CharSet.Ansi)]
        private static extern SalError salGetAbsoluteLocation_Win32(ref Location location, out Location absoluteLocation);

        /// <summary>
        /// Turns a location's east and north offsets in meters into WGS84 latitude and longitude.
        /// </summary>
        /// <param name="location">The location with its offsets</param>
        /// <param name="absoluteLocation">The same point with no offsets</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salGetAbsoluteLocation", CharSet = CharSet.Ansi)]
        private static extern SalError salGetAbsoluteLocation_X64(ref Location location, out Location absoluteLocation);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salGetAbsoluteLocation.  Turns a location's east and north offsets in meters into WGS84 latitude and longitude.
        /// </summary>
        /// <param name="location">The location with its offsets</param>
        /// <param name="absoluteLocation">The same point with no offsets</param>
        /// <returns>SalError</returns>
        public static SalError salGetAbsoluteLocation(ref Location location, out Location absoluteLocation)
        {
            if (System.IntPtr.Size == 8)
            {
                return salGetAbsoluteLocation_X64(ref location, out absoluteLocation);
            }
            else
            {
                return salGetAbsoluteLocation_Win32(ref location, out absoluteLocation);
            }
        }

        /// <summary>
        /// Computes the east and north offsets in meters of the second location from the first.
        /// </summary>
        /// <param name="origin">The first location</param>
        /// <param name="location">The second location</param>
        /// <param name="xOffset">The east offset in meters</param>
        /// <param name="yOffset">The north offset in meters</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salComputeLocationOffset", CharSet = CharSet.Ansi)]
        private static extern SalError salComputeLocationOffset_Win32(ref Location origin, ref Location location, out double xOffset, out double yOffset);

        /// <summary>
        /// Computes the east and north offsets in meters of the second location from the first.
        /// </summary>
        /// <param name="origin">The first location</param>
        /// <param name="location">The second location</param>
        /// <param name="xOffset">The east offset in meters</param>
        /// <param name="yOffset">The north offset in meters</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salComputeLocationOffset", CharSet = CharSet.Ansi)]
        private static extern SalError salComputeLocationOffset_X64(ref Location origin, ref Location location, out double xOffset, out double yOffset);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salComputeLocationOffset.  Computes the east and north offsets in meters of the second location from the first.
        /// </summary>
        /// <param name="origin">The first location</param>
        /// <param name="location">The second location</param>
        /// <param name="xOffset">The east offset in meters</param>
        /// <param name="yOffset">The north offset in meters</param>
        /// <returns>SalError</returns>
        public static SalError salComputeLocationOffset(ref Location origin, ref Location location, out double xOffset, out double yOffset)
        {
            if (System.IntPtr.Size == 8)
            {
                return salComputeLocationOffset_X64(ref origin, ref location, out xOffset, out yOffset);
            }
            else
            {
                return salComputeLocationOffset_Win32(ref origin, ref location, out xOffset, out yOffset);
            }
        }

        /// <summary>
        /// Retrieves the geolocation algorithms the SMS offers.
        /// </summary>
        /// <param name="smsHandle">A valid SMS handle</param>
        /// <param name="algorithms">The array that receives the algorithms</param>
        /// <param name="maxCount">The size of the array</param>
        /// <param name="count">The number of algorithms</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salGetAlgorithms", CharSet = CharSet.Ansi)]
        private static extern SalError salGetAlgorithms_Win32(IntPtr smsHandle, [Out] GeolocationAlgorithm[] algorithms, UInt32 maxCount, out UInt32 count);

        /// <summary>
        /// Retrieves the geolocation algorithms the SMS offers.
        /// </summary>
        /// <param name="smsHandle">A valid SMS handle</param>
        /// <param name="algorithms">The array that receives the algorithms</param>
        /// <param name="maxCount">The size of the array</param>
        /// <param name="count">The number of algorithms</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salGetAlgorithms", CharSet = CharSet.Ansi)]
        private static extern SalError salGetAlgorithms_X64(IntPtr smsHandle, [Out] GeolocationAlgorithm[] algorithms, UInt32 maxCount, out UInt32 count);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salGetAlgorithms.  Returns an array of the algorithms.
        /// </summary>
        public static SalError salGetAlgorithms(IntPtr smsHandle, out GeolocationAlgorithm[] algorithms)
        {
            // Room for 32 algorithms; maxCount tells native code that limit.
            GeolocationAlgorithm[] buffer = new GeolocationAlgorithm[32];
            UInt32 count;
            SalError err;
            if (System.IntPtr.Size == 8)
            {
                err = salGetAlgorithms_X64(smsHandle, buffer, (UInt32)buffer.Length, out count);
            }
            else
            {
                err = salGetAlgorithms_Win32(smsHandle, buffer, (UInt32)buffer.Length, out count);
            }
            // On success the result is cut to count entries. On any error it is empty, whatever
            // count holds.
            algorithms = new GeolocationAlgorithm[err == SalError.SAL_ERR_NONE ? count : 0];
            Array.Copy(buffer, algorithms, algorithms.Length);
            return err;
        }

        /// <summary>
        /// Starts a geolocation measurement with the listed sensors; the callback reports when its result is ready.
        /// </summary>
        /// <param name="locationHandle">The location handle</param>
        /// <param name="smsHandle">A valid SMS handle</param>
        /// <param name="measParms">The measurement parameters</param>
        /// <param name="resultParms">The result parameters</param>
        /// <param name="callback">The callback</param>
        /// <param name="sensorTable">The sensors and their settings</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salMeasureLocation3", CharSet = CharSet.Ansi)]
        private static extern SalError salMeasureLocation3_Win32(out IntPtr locationHandle, IntPtr smsHandle, ref LocateMeasParms2 measParms, ref LocateResultParms3 resultParms, SAL_LOCATE_CALLBACK callback, [In] GeoSensorSetup[] sensorTable);

        /// <summary>
        /// Starts a geolocation measurement with the listed sensors; the callback reports when its result is ready.
        /// </summary>
        /// <param name="locationHandle">The location handle</param>
        /// <param name="smsHandle">A valid SMS handle</param>
        /// <param name="measParms">The measurement parameters</param>
        /// <param name="resultParms">The result parameters</param>
        /// <param name="callback">The callback</param>
        /// <param name="sensorTable">The sensors and their settings</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salMeasureLocation3", CharSet = CharSet.Ansi)]
        private static extern SalError salMeasureLocation3_X64(out IntPtr locationHandle, IntPtr smsHandle, ref LocateMeasParms2 measParms, ref LocateResultParms3 resultParms, SAL_LOCATE_CALLBACK callback, [In] GeoSensorSetup[] sensorTable);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salMeasureLocation3.  Keeps the callback referenced until the location handle is closed.
        /// </summary>
        public static SalError salMeasureLocation3(out IntPtr locationHandle, IntPtr smsHandle, ref LocateMeasParms2 measParms, ref LocateResultParms3 resultParms, SAL_LOCATE_CALLBACK callback, ref GeoSensorSetup[] sensorTable)
        {
            SalError err;
            if (System.IntPtr.Size == 8)
            {
                // sensorTable is marshaled in only, so the ref on the wrapper brings no values
                // back from native code.
                err = salMeasureLocation3_X64(out locationHandle, smsHandle, ref measParms, ref resultParms, callback, sensorTable);
            }
            else
            {
                err = salMeasureLocation3_Win32(out locationHandle, smsHandle, ref measParms, ref resultParms, callback, sensorTable);
            }
            // Keyed by the new location handle, not by smsHandle, so salClose on the location
            // handle releases it.
            KeepCallback(locationHandle, callback);
            return err;
        }

        /// <summary>
        /// Starts a geolocation measurement with the listed sensors; the callback reports when its result is ready.
        /// </summary>
        /// <param name="locationHandle">The location handle</param>
        /// <param name="smsHandle">A valid SMS handle</param>
        /// <param name="measParms">The measurement parameters</param>
        /// <param name="resultParms">The result parameters</param>
        /// <param name="callback">The callback</param>
        /// <param name="sensorTable">The sensors and their settings</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salMeasureLocation4", CharSet = CharSet.Ansi)]
        private static extern SalError salMeasureLocation4_Win32(out IntPtr locationHandle, IntPtr smsHandle, ref LocateMeasParms2 measParms, ref LocateResultParms4 resultParms, SAL_LOCATE_CALLBACK callback, [In] GeoSensorSetup[] sensorTable);

        /// <summary>
        /// Starts a geolocation measurement with the listed sensors; the callback reports when its result is ready.
        /// </summary>
        /// <param name="locationHandle">The location handle</param>
        /// <param name="smsHandle">A valid SMS handle</param>
        /// <param name="measParms">The measurement parameters</param>
        /// <param name="resultParms">The result parameters</param>
        /// <param name="callback">The callback</param>
        /// <param name="sensorTable">The sensors and their settings</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salMeasureLocation4", CharSet = CharSet.Ansi)]
        private static extern SalError salMeasureLocation4_X64(out IntPtr locationHandle, IntPtr smsHandle, ref LocateMeasParms2 measParms, ref LocateResultParms4 resultParms, SAL_LOCATE_CALLBACK callback, [In] GeoSensorSetup[] sensorTable);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salMeasureLocation4.  Keeps the callback referenced until the location handle is closed.
        /// </summary>
        public static SalError salMeasureLocation4(out IntPtr locationHandle, IntPtr smsHandle, ref LocateMeasParms2 measParms, ref LocateResultParms4 resultParms, SAL_LOCATE_CALLBACK callback, ref GeoSensorSetup[] sensorTable)
        {
            SalError err;
            if (System.IntPtr.Size == 8)
            {
                err = salMeasureLocation4_X64(out locationHandle, smsHandle, ref measParms, ref resultParms, callback, sensorTable);
            }
            else
            {
                err = salMeasureLocation4_Win32(out locationHandle, smsHandle, ref measParms, ref resultParms, callback, sensorTable);
            }
            // As with salMeasureLocation3, the callback is keyed by the location handle.
            KeepCallback(locationHandle, callback);
            return err;
        }

        /// <summary>
        /// Recalculates a stored geolocation measurement; the callback reports when its result is ready.
        /// </summary>
        /// <param name="locationHandle">The location handle</param>
        /// <param name="smsHandle">A valid SMS handle</param>
        /// <param name="measurementId">The measurement id</param>
        /// <param name="resultParms">The result parameters</param>
        /// <param name="callback">The callback</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salRecalculateLocation3", CharSet = CharSet.Ansi)]
        private static extern SalError salRecalculateLocation3_Win32(out IntPtr locationHandle, IntPtr smsHandle, int measurementId, ref LocateResultParms3 resultParms, SAL_LOCATE_CALLBACK callback);

        /// <summary>
        /// Recalculates a stored geolocation measurement; the callback reports when its result is ready.
        /// </summary>
        /// <param name="locationHandle">The location handle</param>
        /// <param name="smsHandle">A valid SMS handle</param>
        /// <param name="measurementId">The measurement id</param>
        /// <param name="resultParms">The result parameters</param>
        /// <param name="callback">The callback</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salRecalculateLocation3", CharSet = CharSet.Ansi)]
        private static extern SalError salRecalculateLocation3_X64(out IntPtr locationHandle, IntPtr smsHandle, int measurementId, ref LocateResultParms3 resultParms, SAL_LOCATE_CALLBACK callback);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salRecalculateLocation3.  Keeps the callback referenced until the location handle is closed.
        /// </summary>
        public static SalError salRecalculateLocation3(out IntPtr locationHandle, IntPtr smsHandle, int measurementId, ref LocateResultParms3 resultParms, SAL_LOCATE_CALLBACK callback)
        {
            SalError err;
            if (System.IntPtr.Size == 8)
            {
                err = salRecalculateLocation3_X64(out locationHandle, smsHandle, measurementId, ref resultParms, callback);
            }
            else
            {
                err = salRecalculateLocation3_Win32(out locationHandle, smsHandle, measurementId, ref resultParms, callback);
            }
            // Keyed by the new location handle. A recalculation therefore holds its own entry,
            // apart from the measurement it recalculates.
            KeepCallback(locationHandle, callback);
            return err;
        }

        /// <summary>
        /// Recalculates a stored geolocation measurement; the callback reports when its result is ready.
        /// </summary>
        /// <param name="locationHandle">The location handle</param>
        /// <param name="smsHandle">A valid SMS handle</param>
        /// <param name="measurementId">The measurement id</param>
        /// <param name="resultParms">The result parameters</param>
        /// <param name="callback">The callback</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salRecalculateLocation4", CharSet = CharSet.Ansi)]
        private static extern SalError salRecalculateLocation4_Win32(out IntPtr locationHandle, IntPtr smsHandle, int measurementId, ref LocateResultParms4 resultParms, SAL_LOCATE_CALLBACK callback);

        /// <summary>
        /// Recalculates a stored geolocation measurement; the callback reports when its result is ready.
        /// </summary>
        /// <param name="locationHandle">The location handle</param>
        /// <param name="smsHandle">A valid SMS handle</param>
        /// <param name="measurementId">The measurement id</param>
        /// <param name="resultParms">The result parameters</param>
        /// <param name="callback">The callback</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salRecalculateLocation4", CharSet = CharSet.Ansi)]
        private static extern SalError salRecalculateLocation4_X64(out IntPtr locationHandle, IntPtr smsHandle, int measurementId, ref LocateResultParms4 resultParms, SAL_LOCATE_CALLBACK callback);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salRecalculateLocation4.  Keeps the callback referenced until the location handle is closed.
        /// </summary>
        public static SalError salRecalculateLocation4(out IntPtr locationHandle, IntPtr smsHandle, int measurementId, ref LocateResultParms4 resultParms, SAL_LOCATE_CALLBACK callback)
        {
            SalError err;
            if (System.IntPtr.Size == 8)
            {
                err = salRecalculateLocation4_X64(out locationHandle, smsHandle, measurementId, ref resultParms, callback);
            }
            else
            {
                err = salRecalculateLocation4_Win32(out locationHandle, smsHandle, measurementId, ref resultParms, callback);
            }
            KeepCallback(locationHandle, callback);
            return err;
        }

        /// <summary>
        /// Retrieves the result of a geolocation measurement.
        /// </summary>
        /// <param name="locationHandle">A valid location handle</param>
        /// <param name="result">The result</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salGetLocationResult2", CharSet = CharSet.Ansi)]
        private static extern SalError salGetLocationResult2_Win32(IntPtr locationHandle, out LocateResult2 result);

        /// <summary>
        /// Retrieves the result of a geolocation measurement.
        /// </summary>
        /// <param name="locationHandle">A valid location handle</param>
        /// <param name="result">The result</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salGetLocationResult2", CharSet = CharSet.Ansi)]
        private static extern SalError salGetLocationResult2_X64(IntPtr locationHandle, out LocateResult2 result);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salGetLocationResult2.  Retrieves the result of a geolocation measurement.
        /// </summary>
        /// <param name="locationHandle">A valid location handle</param>
        /// <param name="result">The result</param>
        /// <returns>SalError</returns>
        public static SalError salGetLocationResult2(IntPtr locationHandle, out LocateResult2 result)
        {
            if (System.IntPtr.Size == 8)
            {
                return salGetLocationResult2_X64(locationHandle, out result);
            }
            else
            {
                return salGetLocationResult2_Win32(locationHandle, out result);
            }
        }

        /// <summary>
        /// Retrieves the information and samples of one sensor's time series of a geolocation measurement.
        /// </summary>
        /// <param name="locationHandle">A valid location handle</param>
        /// <param name="index">The index of the time series</param>
        /// <param name="info">The information</param>
        /// <param name="iqSamples">The array that receives interleaved IQ samples</param>
        /// <param name="numSamples">The number of samples to receive</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salGetTimeseriesInfo2", CharSet = CharSet.Ansi)]
        private static extern SalError salGetTimeseriesInfo2_Win32(IntPtr locationHandle, UInt32 index, out TimeseriesInfo2 info, [Out] float[] iqSamples, UInt32 numSamples);

        /// <summary>
        /// Retrieves the information and samples of one sensor's time series of a geolocation measurement.
        /// </summary>
        /// <param name="locationHandle">A valid location handle</param>
        /// <param name="index">The index of the time series</param>
        /// <param name="info">The information</param>
        /// <param name="iqSamples">The array that receives interleaved IQ samples</param>
        /// <param name="numSamples">The number of samples to receive</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salGetTimeseriesInfo2", CharSet = CharSet.Ansi)]
        private static extern SalError salGetTimeseriesInfo2_X64(IntPtr locationHandle, UInt32 index, out TimeseriesInfo2 info, [Out] float[] iqSamples, UInt32 numSamples);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salGetTimeseriesInfo2.  Retrieves the information and samples of one sensor's time series of a geolocation measurement.
        /// </summary>
        /// <param name="locationHandle">A valid location handle</param>
        /// <param name="index">The index of the time series</param>
        /// <param name="info">The information</param>
        /// <param name="iqSamples">The array that receives interleaved IQ samples</param>
        /// <param name="numSamples">The number of samples to receive</param>
        /// <returns>SalError</returns>
        public static SalError salGetTimeseriesInfo2(IntPtr locationHandle, UInt32 index, out TimeseriesInfo2 info, float[] iqSamples, UInt32 numSamples)
        {
            // numSamples is passed as given, not taken from iqSamples.Length, so the caller keeps
            // the two consistent.
            if (System.IntPtr.Size == 8)
            {
                return salGetTimeseriesInfo2_X64(locationHandle, index, out info, iqSamples, numSamples);
            }
            else
            {
                return salGetTimeseriesInfo2_Win32(locationHandle, index, out info, iqSamples, numSamples);
            }
        }

        /// <summary>
        /// Opens the list of stored geolocation measurements, newest first from the offset given.
        /// </summary>
        /// <param name="listHandle">The list handle</param>
        /// <param name="smsHandle">A valid SMS handle</param>
        /// <param name="numberToReturn">The most entries to list</param>
        /// <param name="offsetFromLatest">How many of the newest to pass over</param>
        /// <param name="actualNumEntries">The number of entries listed</param>
        /// <param name="totalMeasurements">The number of stored measurements</param>
        /// <param name="maxMeasurementId">The newest id</param>
        /// <param name="minMeasurementId">The oldest id</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salLocateHistoryOpen", CharSet = CharSet.Ansi)]
        private static extern SalError salLocateHistoryOpen_Win32(out IntPtr listHandle, IntPtr smsHandle, UInt32 numberToReturn, UInt32 offsetFromLatest, out UInt32 actualNumEntries, out UInt32 totalMeasurements, out UInt32 maxMeasurementId, out UInt32 minMeasurementId);

        /// <summary>
        /// Opens the list of stored geolocation measurements, newest first from the offset given.
        /// </summary>
        /// <param name="listHandle">The list handle</param>
        /// <param name="smsHandle">A valid SMS handle</param>
        /// <param name="numberToReturn">The most entries to list</param>
        /// <param name="offsetFromLatest">How many of the newest to pass over</param>
        /// <param name="actualNumEntries">The number of entries listed</param>
        /// <param name="totalMeasurements">The number of stored measurements</param>
        /// <param name="maxMeasurementId">The newest id</param>
        /// <param name="minMeasurementId">The oldest id</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salLocateHistoryOpen", CharSet = CharSet.Ansi)]
        private static extern SalError salLocateHistoryOpen_X64(out IntPtr listHandle, IntPtr smsHandle, UInt32 numberToReturn, UInt32 offsetFromLatest, out UInt32 actualNumEntries, out UInt32 totalMeasurements, out UInt32 maxMeasurementId, out UInt32 minMeasurementId);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salLocateHistoryOpen.  Opens the list of stored geolocation measurements, newest first from the offset given.
        /// </summary>
        /// <param name="listHandle">The list handle</param>
        /// <param name="smsHandle">A valid SMS handle</param>
        /// <param name="numberToReturn">The most entries to list</param>
        /// <param name="offsetFromLatest">How many of the newest to pass over</param>
        /// <param name="actualNumEntries">The number of entries listed</param>
        /// <param name="totalMeasurements">The number of stored measurements</param>
        /// <param name="maxMeasurementId">The newest id</param>
        /// <param name="minMeasurementId">The oldest id</param>
        /// <returns>SalError</returns>
        public static SalError salLocateHistoryOpen(out IntPtr listHandle, IntPtr smsHandle, UInt32 numberToReturn, UInt32 offsetFromLatest, out UInt32 actualNumEntries, out UInt32 totalMeasurements, out UInt32 maxMeasurementId, out UInt32 minMeasurementId)
        {
            // For example, numberToReturn 10 with offsetFromLatest 20 lists the 21st to 30th
            // newest measurements. actualNumEntries says how many were listed.
            if (System.IntPtr.Size == 8)
            {
                return salLocateHistoryOpen_X64(out listHandle, smsHandle, numberToReturn, offsetFromLatest, out actualNumEntries, out totalMeasurements, out maxMeasurementId, out minMeasurementId);
            }
            else
            {
                return salLocateHistoryOpen_Win32(out listHandle, smsHandle, numberToReturn, offsetFromLatest, out actualNumEntries, out totalMeasurements, out maxMeasurementId, out minMeasurementId);
            }
        }

        /// <summary>
        /// Retrieves the next entry of a geolocation history list.
        /// </summary>
        /// <param name="listHandle">A valid list handle</param>
        /// <param name="description">The measurement's description</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salLocateHistoryGetNext", CharSet = CharSet.Ansi)]
        private static extern SalError salLocateHistoryGetNext_Win32(IntPtr listHandle, out HistoricMeasurementDescription description);

        /// <summary>
        /// Retrieves the next entry of a geolocation history list.
        /// </summary>
        /// <param name="listHandle">A valid list handle</param>
        /// <param name="description">The measurement's description</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salLocateHistoryGetNext", CharSet = CharSet.Ansi)]
        private static extern SalError salLocateHistoryGetNext_X64(IntPtr listHandle, out HistoricMeasurementDescription description);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salLocateHistoryGetNext.  Retrieves the next entry of a geolocation history list.
        /// </summary>
        /// <param name="listHandle">A valid list handle</param>
        /// <param name="description">The measurement's description</param>
        /// <returns>SalError</returns>
        public static SalError salLocateHistoryGetNext(IntPtr listHandle, out HistoricMeasurementDescription description)
        {
            if (System.IntPtr.Size == 8)
            {
                return salLocateHistoryGetNext_X64(listHandle, out description);
            }
            else
            {
                return salLocateHistoryGetNext_Win32(listHandle, out description);
            }
        }

        /// <summary>
        /// Deletes a stored geolocation measurement.
        /// </summary>
        /// <param name="measurementId">The measurement id</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salDeleteLocationData", CharSet = CharSet.Ansi)]
        private static extern SalError salDeleteLocationData_Win32(int measurementId);

        /// <summary>
        /// Deletes a stored geolocation measurement.
        /// </summary>
        /// <param name="measurementId">The measurement id</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salDeleteLocationData", CharSet = CharSet.Ansi)]
        private static extern SalError salDeleteLocationData_X64(int measurementId);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salDeleteLocationData.  Deletes a stored geolocation measurement.
        /// </summary>
        /// <param name="measurementId">The measurement id</param>
        /// <returns>SalError</returns>
        public static SalError salDeleteLocationData(int measurementId)
        {
            // Takes no SMS handle; only the measurement id is sent.
            if (System.IntPtr.Size == 8)
            {
                return salDeleteLocationData_X64(measurementId);
            }
            else
            {
                return salDeleteLocationData_Win32(measurementId);
            }
        }

        /// <summary>
        /// Starts an FFT sweep over the segment table; each segment's result goes to the callback or, with none, waits for salGetSegmentData.
        /// </summary>
        /// <param name="measHandle">The measurement handle</param>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="parms">The sweep parameters</param>
        /// <param name="segments">The segment table</param>
        /// <param name="callback">The callback, or null</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salStartSweep", CharSet = CharSet.Ansi)]
        private static extern SalError salStartSweep_Win32(out IntPtr measHandle, IntPtr sensorHandle, ref SweepParms parms, [In] FrequencySegment[] segments, SAL_SEGMENT_CALLBACK callback);

        /// <summary>
        /// Starts an FFT sweep over the segment table; each segment's result goes to the callback or, with none, waits for salGetSegmentData.
        /// </summary>
        /// <param name="measHandle">The measurement handle</param>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="parms">The sweep parameters</param>
        /// <param name="segments">The segment table</param>
        /// <param name="callback">The callback, or null</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salStartSweep", CharSet = CharSet.Ansi)]
        private static extern SalError salStartSweep_X64(out IntPtr measHandle, IntPtr sensorHandle, ref SweepParms parms, [In] FrequencySegment[] segments, SAL_SEGMENT_CALLBACK callback);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salStartSweep.  Keeps the callback referenced until the measurement is closed.
        /// </summary>
        public static SalError salStartSweep(out IntPtr measHandle, IntPtr sensorHandle, ref SweepParms parms, ref FrequencySegment[] segments, SAL_SEGMENT_CALLBACK callback)
        {
            SalError err;
            if (System.IntPtr.Size == 8)
            {
                // segments is marshaled in only, so the ref on the wrapper does not bring native
                // changes back.
                err = salStartSweep_X64(out measHandle, sensorHandle, ref parms, segments, callback);
            }
            else
            {
                err = salStartSweep_Win32(out measHandle, sensorHandle, ref parms, segments, callback);
            }
            // Keyed by the measurement handle. A null callback, used when results are read with
            // salGetSegmentData, is not kept.
            KeepCallback(measHandle, callback);
            return err;
        }

        /// <summary>
        /// Starts an FFT sweep over the segment table; each segment's result goes to the callback or, with none, waits for salGetSegmentData.
        /// </summary>
        /// <param name="measHandle">The measurement handle</param>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="parms">The sweep parameters</param>
        /// <param name="segments">The segment table</param>
        /// <param name="flowControl">The flow control</param>
        /// <param name="callback">The callback, or null</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salStartSweep2", CharSet = CharSet.Ansi)]
        private static extern SalError salStartSweep2_Win32(out IntPtr measHandle, IntPtr sensorHandle, ref SweepParms parms, [In] FrequencySegment[] segments, ref salFlowControl flowControl, SAL_SEGMENT_CALLBACK callback);

        /// <summary>
        /// Starts an FFT sweep over the segment table; each segment's result goes to the callback or, with none, waits for salGetSegmentData.
        /// </summary>
        /// <param name="measHandle">The measurement handle</param>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="parms">The sweep parameters</param>
        /// <param name="segments">The segment table</param>
        /// <param name="flowControl">The flow control</param>
        /// <param name="callback">The callback, or null</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salStartSweep2", CharSet = CharSet.Ansi)]
        private static extern SalError salStartSweep2_X64(out IntPtr measHandle, IntPtr sensorHandle, ref SweepParms parms, [In] FrequencySegment[] segments, ref salFlowControl flowControl, SAL_SEGMENT_CALLBACK callback);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salStartSweep2.  Keeps the callback referenced until the measurement is closed.
        /// </summary>
        public static SalError salStartSweep2(out IntPtr measHandle, IntPtr sensorHandle, ref SweepParms parms, ref FrequencySegment[] segments, ref salFlowControl flowControl, SAL_SEGMENT_CALLBACK callback)
        {
            SalError err;
            if (System.IntPtr.Size == 8)
            {
                err = salStartSweep2_X64(out measHandle, sensorHandle, ref parms, segments, ref flowControl, callback);
            }
            else
            {
                err = salStartSweep2_Win32(out measHandle, sensorHandle, ref parms, segments, ref flowControl, callback);
            }
            // Keyed by the measurement handle, like salStartSweep.
            KeepCallback(measHandle, callback);
            return err;
        }

        /// <summary>
        /// Retrieves the next queued segment result of a sweep started with no callback.
        /// </summary>
        /// <param name="measHandle">A valid measurement handle</param>
        /// <param name="dataHeader">The segment's header</param>
        /// <param name="data">The array that receives the points</param>
        /// <param name="dataSize">The size of the array</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salGetSegmentData", CharSet = CharSet.Ansi)]
        private static extern SalError salGetSegmentData_Win32(IntPtr measHandle, out SegmentData dataHeader, [Out] float[] data, UInt32 dataSize);

        /// <summary>
        /// Retrieves the next queued segment result of a sweep started with no callback.
        /// </summary>
        /// <param name="measHandle">A valid measurement handle</param>
        /// <param name="dataHeader">The segment's header</param>
        /// <param name="data">The array that receives the points</param>
        /// <param name="dataSize">The size of the array</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salGetSegmentData", CharSet = CharSet.Ansi)]
        private static extern SalError salGetSegmentData_X64(IntPtr measHandle, out SegmentData dataHeader, [Out] float[] data, UInt32 dataSize);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salGetSegmentData.  Retrieves the next queued segment result of a sweep started with no callback.
        /// </summary>
        /// <param name="measHandle">A valid measurement handle</param>
        /// <param name="dataHeader">The segment's header</param>
        /// <param name="data">The array that receives the points</param>
        /// <param name="dataSize">The size of the array</param>
        /// <returns>SalError</returns>
        public static SalError salGetSegmentData(IntPtr measHandle, out SegmentData dataHeader, float[] data, UInt32 dataSize)
        {
            // dataSize is passed as given, not taken from the array. It must not exceed
            // data.Length, since native code is told it may write that many floats.
            if (System.IntPtr.Size == 8)
            {
                return salGetSegmentData_X64(measHandle, out dataHeader, data, dataSize);
            }
            else
            {
                return salGetSegmentData_Win32(measHandle, out dataHeader, data, dataSize);
            }
        }

        /// <summary>
        /// Retrieves the flow control and backlog of a sweep.
        /// </summary>
        /// <param name="measHandle">A valid measurement handle</param>
        /// <param name="status">The backlog status</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salGetSweepBacklogStatus", CharSet = CharSet.Ansi)]
        private static extern SalError salGetSweepBacklogStatus_Win32(IntPtr measHandle, out salBacklogStatus status);

        /// <summary>
        /// Retrieves the flow control and backlog of a sweep.
        /// </summary>
        /// <param name="measHandle">A valid measurement handle</param>
        /// <param name="status">The backlog status</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salGetSweepBacklogStatus", CharSet = CharSet.Ansi)]
        private static extern SalError salGetSweepBacklogStatus_X64(IntPtr measHandle, out salBacklogStatus status);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salGetSweepBacklogStatus.  Retrieves the flow control and backlog of a sweep.
        /// </summary>
        /// <param name="measHandle">A valid measurement handle</param>
        /// <param name="status">The backlog status</param>
        /// <returns>SalError</returns>
        public static SalError salGetSweepBacklogStatus(IntPtr measHandle, out salBacklogStatus status)
        {
            if (System.IntPtr.Size == 8)
            {
                return salGetSweepBacklogStatus_X64(measHandle, out status);
            }
            else
            {
                return salGetSweepBacklogStatus_Win32(measHandle, out status);
            }
        }

        /// <summary>
        /// Retrieves the status and elapsed time of a sweep.
        /// </summary>
        /// <param name="measHandle">A valid measurement handle</param>
        /// <param name="sensorIndex">The sensor's index, 0 for a single sensor</param>
        /// <param name="status">The sweep status</param>
        /// <param name="elapsedSeconds">The seconds since the sweep started</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salGetSweepStatus2", CharSet = CharSet.Ansi)]
        private static extern SalError salGetSweepStatus2_Win32(IntPtr measHandle, int sensorIndex, out SweepStatus status, out double elapsedSeconds);

        /// <summary>
        /// Retrieves the status and elapsed time of a sweep.
        /// </summary>
        /// <param name="measHandle">A valid measurement handle</param>
        /// <param name="sensorIndex">The sensor's index, 0 for a single sensor</param>
        /// <param name="status">The sweep status</param>
        /// <param name="elapsedSeconds">The seconds since the sweep started</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salGetSweepStatus2", CharSet = CharSet.Ansi)]
        private static extern SalError salGetSweepStatus2_X64(IntPtr measHandle, int sensorIndex, out SweepStatus status, out double elapsedSeconds);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salGetSweepStatus2.  Retrieves the status and elapsed time of a sweep.
        /// </summary>
        /// <param name="measHandle">A valid measurement handle</param>
        /// <param name="sensorIndex">The sensor's index, 0 for a single sensor</param>
        /// <param name="status">The sweep status</param>
        /// <param name="elapsedSeconds">The seconds since the sweep started</param>
        /// <returns>SalError</returns>
        public static SalError salGetSweepStatus2(IntPtr measHandle, int sensorIndex, out SweepStatus status, out double elapsedSeconds)
        {
            if (System.IntPtr.Size == 8)
            {
                return salGetSweepStatus2_X64(measHandle, sensorIndex, out status, out elapsedSeconds);
            }
            else
            {
                return salGetSweepStatus2_Win32(measHandle, sensorIndex, out status, out elapsedSeconds);
            }
        }

        /// <summary>
        /// Computes the segment table that covers a frequency range at a resolution bandwidth.
        /// </summary>
        /// <param name="computationParms">The range and resolution bandwidth</param>
        /// <param name="sweepParms">The sweep parameters; numSegments is set</param>
        /// <param name="results">The computed table size</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salComputeFftSegmentTableSize", CharSet = CharSet.Ansi)]
        private static extern SalError salComputeFftSegmentTableSize_Win32(ref SweepComputationParms computationParms, ref SweepParms sweepParms, out SweepComputationResults results);

        /// <summary>
        /// Computes the segment table that covers a frequency range at a resolution bandwidth.
        /// </summary>
        /// <param name="computationParms">The range and resolution bandwidth</param>
        /// <param name="sweepParms">The sweep parameters; numSegments is set</param>
        /// <param name="results">The computed table size</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salComputeFftSegmentTableSize", CharSet = CharSet.Ansi)]
        private static extern SalError salComputeFftSegmentTableSize_X64(ref SweepComputationParms computationParms, ref SweepParms sweepParms, out SweepComputationResults results);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salComputeFftSegmentTableSize.  Computes the segment table that covers a frequency range at a resolution bandwidth.
        /// </summary>
        /// <param name="computationParms">The range and resolution bandwidth</param>
        /// <param name="sweepParms">The sweep parameters; numSegments is set</param>
        /// <param name="results">The computed table size</param>
        /// <returns>SalError</returns>
        public static SalError salComputeFftSegmentTableSize(ref SweepComputationParms computationParms, ref SweepParms sweepParms, out SweepComputationResults results)
        {
            if (System.IntPtr.Size == 8)
            {
                return salComputeFftSegmentTableSize_X64(ref computationParms, ref sweepParms, out results);
            }
            else
            {
                return salComputeFftSegmentTableSize_Win32(ref computationParms, ref sweepParms, out results);
            }
        }

        /// <summary>
        /// Fills a segment table that covers a frequency range at a resolution bandwidth from the defaults given.
        /// </summary>
        /// <param name="computationParms">The range and resolution bandwidth</param>
        /// <param name="sweepParms">The sweep parameters; numSegments is set</param>
        /// <param name="segmentDefaults">The settings every segment takes</param>
        /// <param name="segments">The array that receives the table</param>
        /// <param name="maxSegments">The size of the array</param>
        /// <param name="results">The computed table size</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salInitializeFftSegmentTable", CharSet = CharSet.Ansi)]
        private static extern SalError salInitializeFftSegmentTable_Win32(ref SweepComputationParms computationParms, ref SweepParms sweepParms, ref FrequencySegment segmentDefaults, [Out] FrequencySegment[] segments, UInt32 maxSegments, out SweepComputationResults results);

        /// <summary>
        /// Fills a segment table that covers a frequency range at a resolution bandwidth from the defaults given.
        /// </summary>
        /// <param name="computationParms">The range and resolution bandwidth</param>
        /// <param name="sweepParms">The sweep parameters; numSegments is set</param>
        /// <param name="segmentDefaults">The settings every segment takes</param>
        /// <param name="segments">The array that receives the table</param>
        /// <param name="maxSegments">The size of the array</param>
        /// <param name="results">The computed table size</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salInitializeFftSegmentTable", CharSet = CharSet.Ansi)]
        private static extern SalError salInitializeFftSegmentTable_X64(ref SweepComputationParms computationParms, ref SweepParms sweepParms, ref FrequencySegment segmentDefaults, [Out] FrequencySegment[] segments, UInt32 maxSegments, out SweepComputationResults results);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salInitializeFftSegmentTable.  Returns a table of the computed size.
        /// </summary>
        public static SalError salInitializeFftSegmentTable(ref SweepComputationParms computationParms, ref SweepParms sweepParms, ref FrequencySegment segmentDefaults, out FrequencySegment[] segments, out SweepComputationResults results)
        {
            // The size is computed first so the table can be allocated at exactly numSegments
            // rows. maxSegments then equals that count, and a count of 0 sends an empty table.
            SalError err = salComputeFftSegmentTableSize(ref computationParms, ref sweepParms, out results);
            // On failure the table is empty, the second call is skipped, and the size step's error
            // is returned.
            segments = new FrequencySegment[err == SalError.SAL_ERR_NONE ? results.numSegments : 0];
            if (err != SalError.SAL_ERR_NONE)
            {
                return err;
            }
            if (System.IntPtr.Size == 8)
            {
                // results is filled again by this call, and its values replace those from the size
                // step.
                err = salInitializeFftSegmentTable_X64(ref computationParms, ref sweepParms, ref segmentDefaults, segments, (UInt32)segments.Length, out results);
            }
            else
            {
                err = salInitializeFftSegmentTable_Win32(ref computationParms, ref sweepParms, ref segmentDefaults, segments, (UInt32)segments.Length, out results);
            }
            return err;
        }

        /// <summary>
        /// Sets up a synchronized sweep on every sensor of a sensor group, each with its own workspace.
        /// </summary>
        /// <param name="measHandle">The measurement handle</param>
        /// <param name="smsHandle">A valid SMS handle</param>
        /// <param name="sensorGroupHandle">A valid sensor group handle</param>
        /// <param name="parms">The sweep parameters</param>
        /// <param name="segments">The segment table</param>
        /// <param name="syncControl">The synchronization controls</param>
        /// <param name="callback">The callback</param>
        /// <param name="userWorkspaces">Each sensor's workspace, in the group's order</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salSyncSweepInit", CharSet = CharSet.Ansi)]
        private static extern SalError salSyncSweepInit_Win32(out IntPtr measHandle, IntPtr smsHandle, IntPtr sensorGroupHandle, ref SweepParms parms, [In] FrequencySegment[] segments, ref SyncSweepControl syncControl, SAL_SEGMENT_CALLBACK callback, [In] IntPtr[] userWorkspaces);

        /// <summary>
        /// Sets up a synchronized sweep on every sensor of a sensor group, each with its own workspace.
        /// </summary>
        /// <param name="measHandle">The measurement handle</param>
        /// <param name="smsHandle">A valid SMS handle</param>
        /// <param name="sensorGroupHandle">A valid sensor group handle</param>
        /// <param name="parms">The sweep parameters</param>
        /// <param name="segments">The segment table</param>
        /// <param name="syncControl">The synchronization controls</param>
        /// <param name="callback">The callback</param>
        /// <param name="userWorkspaces">Each sensor's workspace, in the group's order</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salSyncSweepInit", CharSet = CharSet.Ansi)]
        private static extern SalError salSyncSweepInit_X64(out IntPtr measHandle, IntPtr smsHandle, IntPtr sensorGroupHandle, ref SweepParms parms, [In] FrequencySegment[] segments, ref SyncSweepControl syncControl, SAL_SEGMENT_CALLBACK callback, [In] IntPtr[] userWorkspaces);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salSyncSweepInit.  Keeps the callback referenced until the measurement is closed.
        /// </summary>
        public static SalError salSyncSweepInit(out IntPtr measHandle, IntPtr smsHandle, IntPtr sensorGroupHandle, ref SweepParms parms, ref FrequencySegment[] segments, ref SyncSweepControl syncControl, SAL_SEGMENT_CALLBACK callback, IntPtr[] userWorkspaces)
        {
            SalError err;
            if (System.IntPtr.Size == 8)
            {
                // userWorkspaces holds one pointer per sensor, in the group's order.
                err = salSyncSweepInit_X64(out measHandle, smsHandle, sensorGroupHandle, ref parms, segments, ref syncControl, callback, userWorkspaces);
            }
            else
            {
                err = salSyncSweepInit_Win32(out measHandle, smsHandle, sensorGroupHandle, ref parms, segments, ref syncControl, callback, userWorkspaces);
            }
            // Keyed by the measurement handle, not the sensor group, so closing the group does not
            // release it.
            KeepCallback(measHandle, callback);
            return err;
        }

        /// <summary>
        /// Retrieves the number of sensors of a synchronized sweep.
        /// </summary>
        /// <param name="measHandle">A valid measurement handle</param>
        /// <param name="numSensors">The number of sensors</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salSyncSweepGetNumSensors", CharSet = CharSet.Ansi)]
        private static extern SalError salSyncSweepGetNumSensors_Win32(IntPtr measHandle, out UInt32 numSensors);

        /// <summary>
        /// Retrieves the number of sensors of a synchronized sweep.
        /// </summary>
        /// <param name="measHandle">A valid measurement handle</param>
        /// <param name="numSensors">The number of sensors</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salSyncSweepGetNumSensors", CharSet = CharSet.Ansi)]
        private static extern SalError salSyncSweepGetNumSensors_X64(IntPtr measHandle, out UInt32 numSensors);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salSyncSweepGetNumSensors.  Retrieves the number of sensors of a synchronized sweep.
        /// </summary>
        /// <param name="measHandle">A valid measurement handle</param>
        /// <param name="numSensors">The number of sensors</param>
        /// <returns>SalError</returns>
        public static SalError salSyncSweepGetNumSensors(IntPtr measHandle, out UInt32 numSensors)
        {
            if (System.IntPtr.Size == 8)
            {
                return salSyncSweepGetNumSensors_X64(measHandle, out numSensors);
            }
            else
            {
                return salSyncSweepGetNumSensors_Win32(measHandle, out numSensors);
            }
        }

        /// <summary>
        /// Retrieves the names of the sensors of a synchronized sweep, 64 bytes a name.
        /// </summary>
        /// <param name="measHandle">A valid measurement handle</param>
        /// <param name="raw">A byte buffer that receives the names</param>
        /// <param name="numNames">The number of names the buffer holds</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salSyncSweepGetSensorNames", CharSet = CharSet.Ansi)]
        private static extern SalError salSyncSweepGetSensorNames_Win32(IntPtr measHandle, [Out][MarshalAs(UnmanagedType.LPArray)] byte[] raw, UInt32 numNames);

        /// <summary>
        /// Retrieves the names of the sensors of a synchronized sweep, 64 bytes a name.
        /// </summary>
        /// <param name="measHandle">A valid measurement handle</param>
        /// <param name="raw">A byte buffer that receives the names</param>
        /// <param name="numNames">The number of names the buffer holds</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salSyncSweepGetSensorNames", CharSet = CharSet.Ansi)]
        private static extern SalError salSyncSweepGetSensorNames_X64(IntPtr measHandle, [Out][MarshalAs(UnmanagedType.LPArray)] byte[] raw, UInt32 numNames);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salSyncSweepGetSensorNames.  Fills the caller's array of names.
        /// </summary>
        public static SalError salSyncSweepGetSensorNames(IntPtr measHandle, string[] sensorNames)
        {
            // 64 bytes per name, one slot per element of sensorNames. For example, 3 names use 192
            // bytes, with name 2 at bytes 128 to 191. The array's length is the number of names
            // requested, so size it from salSyncSweepGetNumSensors.
            byte[] raw = new byte[64 * sensorNames.Length];
            SalError err;
            if (System.IntPtr.Size == 8)
            {
                err = salSyncSweepGetSensorNames_X64(measHandle, raw, (UInt32)sensorNames.Length);
            }
            else
            {
                err = salSyncSweepGetSensorNames_Win32(measHandle, raw, (UInt32)sensorNames.Length);
            }
            // Every slot is decoded, even after an error. A slot left untouched is all zero and
            // gives an empty string.
            for (int i = 0; i < sensorNames.Length; i++)
            {
                byte[] name = new byte[64];
                // Each 64-byte slot is copied out on its own, so AnsiString stops within that
                // slot. A name that fills all 64 bytes can never run on into the next one.
                Array.Copy(raw, 64 * i, name, 0, 64);
                sensorNames[i] = AnsiString(name);
            }
            return err;
        }

        /// <summary>
        /// Retrieves the sensor handles of a synchronized sweep.
        /// </summary>
        /// <param name="measHandle">A valid measurement handle</param>
        /// <param name="sensorHandles">The array that receives the handles</param>
        /// <param name="numHandles">The size of the array</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salSyncSweepGetSensorHandles", CharSet = CharSet.Ansi)]
        private static extern SalError salSyncSweepGetSensorHandles_Win32(IntPtr measHandle, [Out] IntPtr[] sensorHandles, UInt32 numHandles);

        /// <summary>
        /// Retrieves the sensor handles of a synchronized sweep.
        /// </summary>
        /// <param name="measHandle">A valid measurement handle</param>
        /// <param name="sensorHandles">The array that receives the handles</param>
        /// <param name="numHandles">The size of the array</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salSyncSweepGetSensorHandles", CharSet = CharSet.Ansi)]
        private static extern SalError salSyncSweepGetSensorHandles_X64(IntPtr measHandle, [Out] IntPtr[] sensorHandles, UInt32 numHandles);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salSyncSweepGetSensorHandles.  Fills the caller's array of handles.
        /// </summary>
        public static SalError salSyncSweepGetSensorHandles(IntPtr measHandle, IntPtr[] sensorHandles)
        {
            SalError err;
            if (System.IntPtr.Size == 8)
            {
                // The array's length tells native code how many handles fit; size it from
                // salSyncSweepGetNumSensors.
                err = salSyncSweepGetSensorHandles_X64(measHandle, sensorHandles, (UInt32)sensorHandles.Length);
            }
            else
            {
                err = salSyncSweepGetSensorHandles_Win32(measHandle, sensorHandles, (UInt32)sensorHandles.Length);
            }
            return err;
        }

        /// <summary>
        /// Starts a synchronized sweep on all its sensors at the same sensor time.
        /// </summary>
        /// <param name="measHandle">A valid measurement handle</param>
        /// <param name="startSec">The start time's seconds</param>
        /// <param name="startNSec">The start time's nanoseconds</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salSyncSweepStart", CharSet = CharSet.Ansi)]
        private static extern SalError salSyncSweepStart_Win32(IntPtr measHandle, UInt32 startSec, UInt32 startNSec);

        /// <summary>
        /// Starts a synchronized sweep on all its sensors at the same sensor time.
        /// </summary>
        /// <param name="measHandle">A valid measurement handle</param>
        /// <param name="startSec">The start time's seconds</param>
        /// <param name="startNSec">The start time's nanoseconds</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salSyncSweepStart", CharSet = CharSet.Ansi)]
        private static extern SalError salSyncSweepStart_X64(IntPtr measHandle, UInt32 startSec, UInt32 startNSec);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salSyncSweepStart.  Starts a synchronized sweep on all its sensors at the same sensor time.
        /// </summary>
        /// <param name="measHandle">A valid measurement handle</param>
        /// <param name="startSec">The start time's seconds</param>
        /// <param name="startNSec">The start time's nanoseconds</param>
        /// <returns>SalError</returns>
        public static SalError salSyncSweepStart(IntPtr measHandle, UInt32 startSec, UInt32 startNSec)
        {
            if (System.IntPtr.Size == 8)
            {
                // The start is given in sensor time. salGetSensorTime plus a lead added through
                // TimeInfo.Add gives a pair whose nanoseconds stay below one second.
                return salSyncSweepStart_X64(measHandle, startSec, startNSec);
            }
            else
            {
                return salSyncSweepStart_Win32(measHandle, startSec, startNSec);
            }
        }

        /// <summary>
        /// Requests IQ time data from the sensor, delivered in blocks to the callback or, with none, queued for salGetTimeData.
        /// </summary>
        /// <param name="measHandle">The measurement handle</param>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="parms">The request</param>
        /// <param name="callback">The callback, or null</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salRequestTimeData2", CharSet = CharSet.Ansi)]
        private static extern SalError salRequestTimeData2_Win32(out IntPtr measHandle, IntPtr sensorHandle, ref TimeDataParms2 parms, SAL_TIME_DATA_CALLBACK callback);

        /// <summary>
        /// Requests IQ time data from the sensor, delivered in blocks to the callback or, with none, queued for salGetTimeData.
        /// </summary>
        /// <param name="measHandle">The measurement handle</param>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="parms">The request</param>
        /// <param name="callback">The callback, or null</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salRequestTimeData2", CharSet = CharSet.Ansi)]
        private static extern SalError salRequestTimeData2_X64(out IntPtr measHandle, IntPtr sensorHandle, ref TimeDataParms2 parms, SAL_TIME_DATA_CALLBACK callback);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salRequestTimeData2.  Keeps the callback referenced until the measurement is closed.
        /// </summary>
        public static SalError salRequestTimeData2(out IntPtr measHandle, IntPtr sensorHandle, ref TimeDataParms2 parms, SAL_TIME_DATA_CALLBACK callback)
        {
            SalError err;
            if (System.IntPtr.Size == 8)
            {
                err = salRequestTimeData2_X64(out measHandle, sensorHandle, ref parms, callback);
            }
            else
            {
                err = salRequestTimeData2_Win32(out measHandle, sensorHandle, ref parms, callback);
            }
            // Keyed by the measurement handle; a null callback, used with salGetTimeData, is not
            // kept.
            KeepCallback(measHandle, callback);
            return err;
        }

        /// <summary>
        /// Requests IQ time data from the sensor, delivered in blocks to the callback or, with none, queued for salGetTimeData.
        /// </summary>
        /// <param name="measHandle">The measurement handle</param>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="parms">The request</param>
        /// <param name="callback">The callback, or null</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salRequestTimeData3", CharSet = CharSet.Ansi)]
        private static extern SalError salRequestTimeData3_Win32(out IntPtr measHandle, IntPtr sensorHandle, ref TimeDataParms3 parms, SAL_TIME_DATA_CALLBACK callback);

        /// <summary>
        /// Requests IQ time data from the sensor, delivered in blocks to the callback or, with none, queued for salGetTimeData.
        /// </summary>
        /// <param name="measHandle">The measurement handle</param>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="parms">The request</param>
        /// <param name="callback">The callback, or null</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salRequestTimeData3", CharSet = CharSet.Ansi)]
        private static extern SalError salRequestTimeData3_X64(out IntPtr measHandle, IntPtr sensorHandle, ref TimeDataParms3 parms, SAL_TIME_DATA_CALLBACK callback);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salRequestTimeData3.  Keeps the callback referenced until the measurement is closed.
        /// </summary>
        public static SalError salRequestTimeData3(out IntPtr measHandle, IntPtr sensorHandle, ref TimeDataParms3 parms, SAL_TIME_DATA_CALLBACK callback)
        {
            SalError err;
            if (System.IntPtr.Size == 8)
            {
                err = salRequestTimeData3_X64(out measHandle, sensorHandle, ref parms, callback);
            }
            else
            {
                err = salRequestTimeData3_Win32(out measHandle, sensorHandle, ref parms, callback);
            }
            // Keyed by the measurement handle, like salRequestTimeData2.
            KeepCallback(measHandle, callback);
            return err;
        }

        /// <summary>
        /// Retrieves the next queued block of a time data request made with no callback.
        /// </summary>
        /// <param name="measHandle">A valid measurement handle</param>
        /// <param name="dataHeader">The block's header</param>
        /// <param name="data">The array that receives the samples</param>
        /// <param name="dataBytes">The size of the array in bytes</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salGetTimeData", CharSet = CharSet.Ansi)]
        private static extern SalError salGetTimeData_Win32(IntPtr measHandle, out TimeData dataHeader, [Out] int[] data, UInt32 dataBytes);

        /// <summary>
        /// Retrieves the next queued block of a time data request made with no callback.
        /// </summary>
        /// <param name="measHandle">A valid measurement handle</param>
        /// <param name="dataHeader">The block's header</param>
        /// <param name="data">The array that receives the samples</param>
        /// <param name="dataBytes">The size of the array in bytes</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salGetTimeData", CharSet = CharSet.Ansi)]
        private static extern SalError salGetTimeData_X64(IntPtr measHandle, out TimeData dataHeader, [Out] int[] data, UInt32 dataBytes);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salGetTimeData.  Retrieves the next queued block of a time data request made with no callback.
        /// </summary>
        /// <param name="measHandle">A valid measurement handle</param>
        /// <param name="dataHeader">The block's header</param>
        /// <param name="data">The array that receives the samples</param>
        /// <param name="dataBytes">The size of the array in bytes</param>
        /// <returns>SalError</returns>
        public static SalError salGetTimeData(IntPtr measHandle, out TimeData dataHeader, int[] data, UInt32 dataBytes)
        {
            // dataBytes counts bytes while data counts ints, so for an int[] of n elements pass at
            // most 4n. For example, 1024 Complex32 samples need 8192 bytes, an int[2048].
            if (System.IntPtr.Size == 8)
            {
                return salGetTimeData_X64(measHandle, out dataHeader, data, dataBytes);
            }
            else
            {
                return salGetTimeData_Win32(measHandle, out dataHeader, data, dataBytes);
            }
        }

        /// <summary>
        /// Opens an IQ data stream from the sensor to the callback.
        /// </summary>
        /// <param name="streamHandle">The stream handle</param>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="protocol">The transport</param>
        /// <param name="callback">The callback</param>
        /// <param name="userWorkspace">The caller's workspace</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salIqOpenDataStream", CharSet = CharSet.Ansi)]
        private static extern SalError salIqOpenDataStream_Win32(out IntPtr streamHandle, IntPtr sensorHandle, DataProtocol protocol, SAL_IQ_DATA_CALLBACK callback, IntPtr userWorkspace);

        /// <summary>
        /// Opens an IQ data stream from the sensor to the callback.
        /// </summary>
        /// <param name="streamHandle">The stream handle</param>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="protocol">The transport</param>
        /// <param name="callback">The callback</param>
        /// <param name="userWorkspace">The caller's workspace</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salIqOpenDataStream", CharSet = CharSet.Ansi)]
        private static extern SalError salIqOpenDataStream_X64(out IntPtr streamHandle, IntPtr sensorHandle, DataProtocol protocol, SAL_IQ_DATA_CALLBACK callback, IntPtr userWorkspace);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salIqOpenDataStream.  Keeps the callback referenced until the stream is closed.
        /// </summary>
        public static SalError salIqOpenDataStream(out IntPtr streamHandle, IntPtr sensorHandle, DataProtocol protocol, SAL_IQ_DATA_CALLBACK callback, IntPtr userWorkspace)
        {
            SalError err;
            if (System.IntPtr.Size == 8)
            {
                err = salIqOpenDataStream_X64(out streamHandle, sensorHandle, protocol, callback, userWorkspace);
            }
            else
            {
                err = salIqOpenDataStream_Win32(out streamHandle, sensorHandle, protocol, callback, userWorkspace);
            }
            // Keyed by the stream handle; salIqCloseDataStream or salClose on it releases the
            // callback.
            KeepCallback(streamHandle, callback);
            return err;
        }

        /// <summary>
        /// Sets the parameters of an IQ data stream.
        /// </summary>
        /// <param name="streamHandle">A valid stream handle</param>
        /// <param name="parms">The parameters</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salIqSetParameters", CharSet = CharSet.Ansi)]
        private static extern SalError salIqSetParameters_Win32(IntPtr streamHandle, ref IqParameters parms);

        /// <summary>
        /// Sets the parameters of an IQ data stream.
        /// </summary>
        /// <param name="streamHandle">A valid stream handle</param>
        /// <param name="parms">The parameters</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salIqSetParameters", CharSet = CharSet.Ansi)]
        private static extern SalError salIqSetParameters_X64(IntPtr streamHandle, ref IqParameters parms);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salIqSetParameters.  Sets the parameters of an IQ data stream.
        /// </summary>
        /// <param name="streamHandle">A valid stream handle</param>
        /// <param name="parms">The parameters</param>
        /// <returns>SalError</returns>
        public static SalError salIqSetParameters(IntPtr streamHandle, ref IqParameters parms)
        {
            if (System.IntPtr.Size == 8)
            {
                return salIqSetParameters_X64(streamHandle, ref parms);
            }
            else
            {
                return salIqSetParameters_Win32(streamHandle, ref parms);
            }
        }

        /// <summary>
        /// Starts an IQ data stream.
        /// </summary>
        /// <param name="streamHandle">A valid stream handle</param>
        /// <param name="arg">The start argument</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salIqStart", CharSet = CharSet.Ansi)]
        private static extern SalError salIqStart_Win32(IntPtr streamHandle, ref IqArg arg);

        /// <summary>
        /// Starts an IQ data stream.
        /// </summary>
        /// <param name="streamHandle">A valid stream handle</param>
        /// <param name="arg">The start argument</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salIqStart", CharSet = CharSet.Ansi)]
        private static extern SalError salIqStart_X64(IntPtr streamHandle, ref IqArg arg);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salIqStart.  Starts an IQ data stream.
        /// </summary>
        /// <param name="streamHandle">A valid stream handle</param>
        /// <param name="arg">The start argument</param>
        /// <returns>SalError</returns>
        public static SalError salIqStart(IntPtr streamHandle, ref IqArg arg)
        {
            if (System.IntPtr.Size == 8)
            {
                return salIqStart_X64(streamHandle, ref arg);
            }
            else
            {
                return salIqStart_Win32(streamHandle, ref arg);
            }
        }

        /// <summary>
        /// Stops and closes an IQ data stream.
        /// </summary>
        /// <param name="streamHandle">A valid stream handle</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salIqCloseDataStream", CharSet = CharSet.Ansi)]
        private static extern SalError salIqCloseDataStream_Win32(IntPtr streamHandle);

        /// <summary>
        /// Stops and closes an IQ data stream.
        /// </summary>
        /// <param name="streamHandle">A valid stream handle</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salIqCloseDataStream", CharSet = CharSet.Ansi)]
        private static extern SalError salIqCloseDataStream_X64(IntPtr streamHandle);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salIqCloseDataStream.  Releases the callback kept for the stream.
        /// </summary>
        public static SalError salIqCloseDataStream(IntPtr streamHandle)
        {
            SalError err;
            if (System.IntPtr.Size == 8)
            {
                err = salIqCloseDataStream_X64(streamHandle);
            }
            else
            {
                err = salIqCloseDataStream_Win32(streamHandle);
            }
            // Removal follows the native close, so the stream's callback stays referenced while
            // that close runs.
            lock (callbacks)
            {
                callbacks.Remove(streamHandle);
            }
            return err;
        }

        /// <summary>
        /// Searches the signal near the given time for an edge and returns the refined timestamp.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="parms">The search</param>
        /// <param name="result">The result</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salRefineFftTimestamp", CharSet = CharSet.Ansi)]
        private static extern SalError salRefineFftTimestamp_Win32(IntPtr sensorHandle, ref salFftTimestampParam parms, out salFftTimestampResult result);

        /// <summary>
        /// Searches the signal near the given time for an edge and returns the refined timestamp.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="parms">The search</param>
        /// <param name="result">The result</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salRefineFftTimestamp", CharSet = CharSet.Ansi)]
        private static extern SalError salRefineFftTimestamp_X64(IntPtr sensorHandle, ref salFftTimestampParam parms, out salFftTimestampResult result);

        /// <summary>
        /// Generic .Net Wrapper function to call the native method - salRefineFftTimestamp.  Searches the signal near the given time for an edge and returns the refined timestamp.
        /// </summary>
        /// <param name="sensorHandle">A valid sensor handle</param>
        /// <param name="parms">The search</param>
        /// <param name="result">The result</param>
        /// <returns>SalError</returns>
        public static SalError salRefineFftTimestamp(IntPtr sensorHandle, ref salFftTimestampParam parms, out salFftTimestampResult result)
        {
            if (System.IntPtr.Size == 8)
            {
                return salRefineFftTimestamp_X64(sensorHandle, ref parms, out result);
            }
            else
            {
                return salRefineFftTimestamp_Win32(sensorHandle, ref parms, out result);
            }
        }
    }
}
