using System;
using System.Runtime.InteropServices;

namespace EvsaTia
{
	/// <summary>
	/// The class holds all the methods calling out to extern native c
	/// library built on top of the SAL c library.
	/// </summary>
    sealed public class EvsaTiaDiagLib
    {
        /// <summary>
        /// Both libraries export the same entry points, so each extern is declared twice and the
        /// wrappers below choose one per call from the process bitness. DllImport loads a library
        /// only on its first call, so these wrappers never load the library of the other bitness.
        /// </summary>
        const string EVSATIA_DLL_NAME_X64 = "evsaTia_x64.dll";
        const string EVSATIA_DLL_NAME_Win32 = "evsaTia.dll";

        /// <summary>
        /// Members up to LAST are bit positions in the salDiagBIT mask. ShortConfidence is 0 and
        /// Pci is 3, so running both gives (1&lt;&lt;3)|(1&lt;&lt;0) = 9. LAST is 8, the number of
        /// tests, so a mask for every test is (1&lt;&lt;8)-1 = 255.
        /// </summary>
        public enum SalDiagTests 
        {
            ShortConfidence,
            LongConfidence,
            Beep,
            Pci,
            SdramShort,
            SdramLong,
            SignalPath,
            LoUnlock,
            LAST,
            /// <summary>
            /// FORCE_FAIL_ON has an explicit value, so FORCE_FAIL_OFF follows it at 1715005.
            /// Neither falls in the 0 to 7 range of bit positions above.
            /// </summary>
            FORCE_FAIL_ON = 1715004, // 0x1A2B3C
            FORCE_FAIL_OFF, // 0x1A2B3D
        }

        /// <summary>
        /// Passed to salDiagSendCommand as an int, so the declared order is the value the native
        /// side receives. GPS_PERFORM_SURVEY is 4, TIME_SYNC_MODE_SET is 5 and NUM_COMMANDS, the
        /// count, is 6. Inserting a member renumbers every member after it.
        /// </summary>
        public enum SensorCmd
        {
            GPS_RESET_FACTORY_STATIC,
            GPS_RESET_TO_FACTORY_MOBILE,
            GPS_RESET_TO_MOBILE,
            GPS_RESET_TO_STATIC,
            GPS_PERFORM_SURVEY,
            TIME_SYNC_MODE_SET,
            NUM_COMMANDS
        }

        /// <summary>
        /// Passed by value to salDiagTemperatureInfo. RF_BOARD is 0, DIGITAL_BOARD is 1 and LAST is
        /// 2, the count.
        /// </summary>
        public enum salDiagTemperature
        {
            RF_BOARD,
            DIGITAL_BOARD,
            LAST
        };

        /// <summary>
        /// Only NONE is pinned to 0 and the rest count up from it, so GPS_1588GM is 4 and NUM is 5.
        /// </summary>
        public enum salTIME_SYNC_MODE
        {
            salTIME_SYNC_MODE_NONE = 0,     // Time synchronization is not enabled - i.e. automatic freerun mode
            salTIME_SYNC_MODE_GPS,          // Time synchronized to local GPS
            salTIME_SYNC_MODE_1588,         // Time synchronization from external source using IEEE 1588-2008 protocol
            salTIME_SYNC_MODE_PPS,          // Time synchronization from external source using PPS connector
            salTIME_SYNC_MODE_GPS_1588GM,   // Time synchronized to local GPS and GPS corrected time distributed via IEEE 1588-2008 Grandmaster
            salTIME_SYNC_MODE_NUM           // Number of elements in enum.  This should never be used to set a mode
        }

        /// <summary>
        /// Selector for salDiagSoftwareInfo. The value crosses to native code as its ordinal, so
        /// the order must stay as declared: FPGA_CRCS is 13 and LAST is 14.
        /// </summary>
        public enum salDIAG_SW_INFO
	    {
		    RELEASE_VERSION = 0,
		    BUILD_NUMBER,
		    RAMDISK_STAMP,
		    JFFS2_FILESYSTEM_STAMP,
		    CFG_FILESYSTEM_STAMP,
		    NODE_VERSION,
		    DOLPHIN_VERSION,
		    MINOLIB_VERSION,
		    HTTP_SERVER_VERSION,
		    LINUX_KERNEL_VERSION,
		    FPGA_DATE_CODE,
		    FPGA_DATE_CODES,
		    FPGA_VERSIONS,
		    FPGA_CRCS,
		    LAST
	    };

        /// <summary>
        /// Selector for salDiagHardwareInfo. The values run on without gaps across the grouping
        /// comments: Analog RF is 4 to 8, Digital IF 9 to 13, GPS module 14 to 18, GPS_STATUS 21,
        /// HW_IS_TIMESYNCED 31 and LAST 32.
        /// </summary>
        public enum salDIAG_HW_INFO
        {
            SERIAL_NUMBER,
            MFG_NUMBER,
            OPTIONS,
            CONFIGURATION,

            // Analog RF Card Specific
            ANALOG_RF_PART_NUMBER,
            ANALOG_RF_REVISION,
            ANALOG_RF_SERIAL_NUMBER,
            ANALOG_RF_DATE_CODE,
            ANALOG_RF_FIRMWARE,

            // Digital IF Card Specific
            DIGITAL_IF_PART_NUMBER,
            DIGITAL_IF_REVISION,
            DIGITAL_IF_SERIAL_NUMBER,
            DIGITAL_IF_DATE_CODE,
            DIGITAL_IF_FIRMWARE,

            // GPS Module Specific
            GPS_MODULE_PART_NUMBER,
            GPS_MODULE_REVISION,
            GPS_MODULE_SERIAL_NUMBER,
            GPS_MODULE_DATE_CODE,
            GPS_MODULE_FIRMWARE,

            SDRAM_PART_NUMBER,
            SDRAM_DATE_CODE,

            /// <summary>
            /// GPS_STATUS is the one attribute that the out GpsStatus overload of
            /// salDiagHardwareInfo requests. It fills the struct instead of a byte buffer.
            /// </summary>
            GPS_STATUS,
            GPS_STATUS_STRING,

            CPU_MODULE_PART_NUMBER,
            CPU_MODULE_REVISION,
            CPU_MODULE_SERIAL_NUMBER,
            CPU_MODULE_DATE_CODE,

            // RF Protection Card Specific
            RFP_MODULE_PART_NUMBER,
            RFP_MODULE_REVISION,
            RFP_MODULE_SERIAL_NUMBER,
            RFP_MODULE_DATE_CODE,

            HW_IS_TIMESYNCED,
	    
            LAST
        };

        /// <summary>
        /// Selector for salDiagCalibrationInfo: RF is 0, IF_SHIFT 1, FREQ_DAC 2 and LAST 3.
        /// </summary>
        public enum salDIAG_CAL_INFO
        {
            RF,
            IF_SHIFT,
            FREQ_DAC,
            LAST
        };

        /// <summary>
        /// Selector for salDiagNetworkInfo. ETHERNET_ADDRESS is 7 and LAST is 8.
        /// </summary>
        public enum salDIAG_NETWORK_INFO
        {
            HOSTNAME,
            IP_ADDRESS,
            SUBNET_MASK,
            GATEWAY_ADDRESS,
            PRIMARY_DNS_ADDRESS,
            SECONDARY_DNS_ADDRESS,
            STARTUP_MODE,
            ETHERNET_ADDRESS,
            LAST
        };

        /// <summary>
        /// Native code fills this struct through an out parameter. A C# struct is laid out
        /// sequentially by default, so the order and types of these fields fix the memory layout
        /// the native side writes into. Reordering, adding or retyping a field changes what every
        /// later field reads.
        /// </summary>
        public struct GpsStatus
        {
            /// <summary>
            /// With default packing the marshalled size is 80 bytes. Three ints fill 12 bytes, then
            /// 4 bytes of padding align latitude at 16. Four doubles end at 48 and four ints at 64.
            /// fpgaTimeError ends at 72, timeSyncAlarms at 76, and the size rounds up to 80.
            /// </summary>
            private int operatingState;
            private int timingMode;
            private int timeSec;
            private double latitude;
            private double longitude;
            private double altitude;
            private double temperature;
            private int surveyComplete;
            private int receiverMode;
            private int decodingStatus;
            private int gpsAlarms;
            private double fpgaTimeError;
            private int timeSyncAlarms;

            /// <summary>
            /// The fields are private and have no accessors, so this text is the only view of them.
            /// Doubles are formatted with the current culture, and every line ends in a space
            /// before CRLF.
            /// </summary>
            public string PrintString() {
                System.Text.StringBuilder gpsStatusString = new System.Text.StringBuilder();
                gpsStatusString.AppendFormat("Operating state: {0} \r\n", operatingState);
                gpsStatusString.AppendFormat("timingMode:      {0} \r\n", timingMode);
                gpsStatusString.AppendFormat("timeSec:         {0} \r\n", timeSec);
                gpsStatusString.AppendFormat("latitude:        {0} \r\n", latitude);
                gpsStatusString.AppendFormat("longitude:       {0} \r\n", longitude);
                gpsStatusString.AppendFormat("altitude:        {0} \r\n", altitude);
                gpsStatusString.AppendFormat("temperature:     {0} \r\n", temperature);
                gpsStatusString.AppendFormat("surveyComplete:  {0} \r\n", surveyComplete);
                gpsStatusString.AppendFormat("receiverMode:    {0} \r\n", receiverMode);
                gpsStatusString.AppendFormat("decodingStatus:  {0} \r\n", decodingStatus);
                gpsStatusString.AppendFormat("gpsAlarms:       {0} \r\n", gpsAlarms);
                gpsStatusString.AppendFormat("fpgaTimeError:   {0} \r\n", fpgaTimeError);
                gpsStatusString.AppendFormat("timeSyncAlarms:  {0} \r\n", timeSyncAlarms);
                return (gpsStatusString.ToString());
            }
        }


		/// <summary>
		/// BIT - Kick off Built-in Tests against the specific sensor.  When the BIT test has finished, the the test results
        /// will be sent to the callback function already registered.
		/// </summary>
		/// <param name="sensorHandle">A valid SAL Sensor handle</param>
		/// <param name="mask">A bit field that represents which tests to run (1<<SalDiagTests.Pci | 1<<SalDiagTests.ShortConfidence)</param>
		/// <returns>SalError</returns>
		[DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salDiagBIT", CharSet=CharSet.Ansi)] 
        private static extern EvsaTiaLib.SalError salDiagBIT_Win32(IntPtr sensorHandle, int mask);

		/// <summary>
		/// BIT - Kick off Built-in Tests against the specific sensor.  When the BIT test has finished, the the test results
		/// will be sent to the callback function already registered.
		/// </summary>
		/// <param name="sensorHandle">A valid SAL Sensor handle</param>
		/// <param name="mask">A bit field that represents which tests to run (1<<SalDiagTests.Pci | 1<<SalDiagTests.ShortConfidence)</param>
		/// <returns>SalError</returns>
		[DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salDiagBIT", CharSet=CharSet.Ansi)] 
		private static extern EvsaTiaLib.SalError salDiagBIT_X64(IntPtr sensorHandle, int mask);

		/// <summary>
		/// Sets Diag Arbitrary Instrument Parameters
		/// </summary>
		/// <param name="sensorHandle">A valid SAL Sensor handle</param>
		/// <param name="parmname">The parameter name - i.e. ERROR_MESSAGES_ENABLED</param>
		/// <param name="parmValue">The parameter value for a given name - i.e. 1 </param>
		/// <returns>SalError</returns>
		[DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salDiagSetArbParm", CharSet = CharSet.Ansi)]
        private static extern EvsaTiaLib.SalError salDiagSetArbParm_Win32(IntPtr sensorHandle, string parmname, string parmValue);

		/// <summary>
		/// Sets Diag Arbitrary Instrument Parameters
		/// </summary>
		/// <param name="sensorHandle">A valid SAL Sensor handle</param>
		/// <param name="parmname">The parameter name - i.e. ERROR_MESSAGES_ENABLED</param>
		/// <param name="parmValue">The parameter value for a given name - i.e. 1 </param>
		/// <returns>SalError</returns>
		[DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salDiagSetArbParm", CharSet = CharSet.Ansi)]
		private static extern EvsaTiaLib.SalError salDiagSetArbParm_X64(IntPtr sensorHandle, string parmname, string parmValue);

        /// <summary>
        /// Retrieve the next error message
        /// </summary>
        /// <param name="sensorHandle">A valid Sensor Handle</param>
        /// <param name="raw">A byte array to hold the result</param>
        /// <param name="bufferSize">The size of the byte array</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salDiagGetNextErrorMessage", CharSet = CharSet.Ansi)]
        private static extern EvsaTiaLib.SalError salDiagGetNextErrorMessage_Win32(IntPtr sensorHandle, 
                                    [Out][MarshalAs(UnmanagedType.LPArray)] byte[] raw, int bufferSize);

        /// <summary>
        /// Retrieve the next error message
        /// </summary>
        /// <param name="sensorHandle">A valid Sensor Handle</param>
        /// <param name="raw">A byte array to hold the result</param>
        /// <param name="bufferSize">The size of the byte array</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salDiagGetNextErrorMessage", CharSet = CharSet.Ansi)]
        private static extern EvsaTiaLib.SalError salDiagGetNextErrorMessage_X64(IntPtr sensorHandle, 
                                    [Out][MarshalAs(UnmanagedType.LPArray)] byte[] raw, int bufferSize);

        /// <summary>
        /// Retrieve network information string
        /// </summary>
        /// <param name="sensorHandle">A valid Handle</param>
        /// <param name="attribute">The Attribute to get i.e. ETHERNET_ADDRESS </param>
        /// <param name="raw">A byte buffer that contains the result</param>
        /// <param name="bufferSize">The size of the buffer</param>
        /// <returns></returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salDiagNetworkInfo", CharSet = CharSet.Ansi, SetLastError=true)]
        private static extern EvsaTiaLib.SalError salDiagNetworkInfo_Win32(IntPtr sensorHandle, 
                                            EvsaTiaDiagLib.salDIAG_NETWORK_INFO  attribute,
                                            [Out][MarshalAs(UnmanagedType.LPArray)]byte[] raw, int bufferSize);

        /// <summary>
        /// Retrieve network information string
        /// </summary>
        /// <param name="sensorHandle">A valid Handle</param>
        /// <param name="attribute">The Attribute to get i.e. ETHERNET_ADDRESS </param>
        /// <param name="raw">A byte buffer that contains the result</param>
        /// <param name="bufferSize">The size of the buffer</param>
        /// <returns></returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salDiagNetworkInfo", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern EvsaTiaLib.SalError salDiagNetworkInfo_X64(IntPtr sensorHandle,
            EvsaTiaDiagLib.salDIAG_NETWORK_INFO attribute,
            [Out][MarshalAs(UnmanagedType.LPArray)]byte[] raw, int bufferSize);

        /// <summary>
        /// Retrieve Information about GPS Status - currently the rest of the GPS info is not available
        /// </summary>
        /// <param name="sensorHandle">A valid GPS sensor handle</param>
        /// <param name="gpsStatus">The GpsStatus struct information</param>
        /// <param name="bufferSize">The size of the struct to avoid incorrect usage of structs.</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salDiagHardwareInfo", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern EvsaTiaLib.SalError salDiagHardwareInfo_Win32(IntPtr sensorHandle, EvsaTiaDiagLib.salDIAG_HW_INFO attribute,
                                                      out EvsaTiaDiagLib.GpsStatus gpsStatus, int bufferSize);

        /// <summary>
        /// Retrieve Information about GPS Status - currently the rest of the GPS info is not available
        /// </summary>
        /// <param name="sensorHandle">A valid GPS sensor handle</param>
        /// <param name="gpsStatus">The GpsStatus struct information</param>
        /// <param name="bufferSize">The size of the struct to avoid incorrect usage of structs.</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salDiagHardwareInfo", CharSet = CharSet.Ansi, SetLastError = true)]
		private static extern EvsaTiaLib.SalError salDiagHardwareInfo_X64(IntPtr sensorHandle, EvsaTiaDiagLib.salDIAG_HW_INFO attribute,
													  out EvsaTiaDiagLib.GpsStatus gpsStatus, int bufferSize);

        /// <summary>
        /// Sends general commands to the sensor chassis device driver. Normally used for configure GPS, time syncs, etc.
        /// </summary>
        /// <param name="sensorHandle"></param>
        /// <param name="command"></param>
        /// <returns></returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salDiagSendCommand", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern EvsaTiaLib.SalError salDiagSendCommand_Win32(IntPtr sensorHandle, EvsaTiaDiagLib.SensorCmd command, int parameter);

        /// <summary>
        /// Sends general commands to the sensor chassis device driver. Normally used for configure GPS, time syncs, etc.
        /// </summary>
        /// <param name="sensorHandle"></param>
        /// <param name="command"></param>
        /// <returns></returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salDiagSendCommand", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern EvsaTiaLib.SalError salDiagSendCommand_X64(IntPtr sensorHandle, EvsaTiaDiagLib.SensorCmd command, int parameter);

        /// <summary>
        /// Retrieve hardware information string
        /// </summary>
        /// <param name="sensorHandle">A valid Sensor Handle</param>
        /// <param name="attribute">The Attribute to get i.e. SERIAL_NUMBER </param>
        /// <param name="raw">A byte buffer that contains the result</param>
        /// <param name="bufferSize">The size of the buffer</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salDiagHardwareInfo", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern EvsaTiaLib.SalError salDiagHardwareInfo_Win32(IntPtr sensorHandle, EvsaTiaDiagLib.salDIAG_HW_INFO attribute,
                                                      [Out][MarshalAs(UnmanagedType.LPArray)] byte[] raw, int bufferSize);

        /// <summary>
        /// Retrieve hardware information string
        /// </summary>
        /// <param name="sensorHandle">A valid Sensor Handle</param>
        /// <param name="attribute">The Attribute to get i.e. SERIAL_NUMBER </param>
        /// <param name="raw">A byte buffer that contains the result</param>
        /// <param name="bufferSize">The size of the buffer</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salDiagHardwareInfo", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern EvsaTiaLib.SalError salDiagHardwareInfo_X64(IntPtr sensorHandle, EvsaTiaDiagLib.salDIAG_HW_INFO attribute,
                                                      [Out][MarshalAs(UnmanagedType.LPArray)] byte[] raw, int bufferSize);

        /// <summary>
        /// Retrieve software information string
        /// </summary>
        /// <param name="sensorHandle">A valid Sensor Handle</param>
        /// <param name="attribute">The Attribute to get i.e. RELEASE_VERSION </param>
        /// <param name="raw">A byte buffer that contains the result</param>
        /// <param name="bufferSize">The size of the buffer</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salDiagSoftwareInfo", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern EvsaTiaLib.SalError salDiagSoftwareInfo_Win32(IntPtr sensorHandle, EvsaTiaDiagLib.salDIAG_SW_INFO attribute,
                                                      [Out][MarshalAs(UnmanagedType.LPArray)] byte[] raw, int bufferSize);

        /// <summary>
        /// Retrieve software information string
        /// </summary>
        /// <param name="sensorHandle">A valid Sensor Handle</param>
        /// <param name="attribute">The Attribute to get i.e. RELEASE_VERSION </param>
        /// <param name="raw">A byte buffer that contains the result</param>
        /// <param name="bufferSize">The size of the buffer</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salDiagSoftwareInfo", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern EvsaTiaLib.SalError salDiagSoftwareInfo_X64(IntPtr sensorHandle, EvsaTiaDiagLib.salDIAG_SW_INFO attribute,
                                                      [Out][MarshalAs(UnmanagedType.LPArray)] byte[] raw, int bufferSize);

        /// <summary>
        /// Retrieve calibration information string
        /// </summary>
        /// <param name="sensorHandle">A valid Sensor Handle</param>
        /// <param name="attribute">The Attribute to get i.e. RF </param>
        /// <param name="raw">A byte buffer that contains the result</param>
        /// <param name="bufferSize">The size of the buffer</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salDiagCalibrationInfo", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern EvsaTiaLib.SalError salDiagCalibrationInfo_Win32(IntPtr sensorHandle, EvsaTiaDiagLib.salDIAG_CAL_INFO attribute,
                                                         [Out][MarshalAs(UnmanagedType.LPArray)] byte[] raw, int bufferSize);

        /// <summary>
        /// Retrieve calibration information string
        /// </summary>
        /// <param name="sensorHandle">A valid Sensor Handle</param>
        /// <param name="attribute">The Attribute to get i.e. RF </param>
        /// <param name="raw">A byte buffer that contains the result</param>
        /// <param name="bufferSize">The size of the buffer</param>
        /// <returns>SalError</returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salDiagCalibrationInfo", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern EvsaTiaLib.SalError salDiagCalibrationInfo_X64(IntPtr sensorHandle, EvsaTiaDiagLib.salDIAG_CAL_INFO attribute,
                                                         [Out][MarshalAs(UnmanagedType.LPArray)] byte[] raw, int bufferSize);

        /// <summary>
        /// Generic .Net Wrapper funcion to call the native method - salDiagBIT.  Kicks off Built-in Tests.
        /// </summary>
        /// <param name="sensorHandle">A valid SAL Sensor handle</param>
        /// <param name="mask">A bit field that represents which tests to run</param>
        /// <returns>SalError</returns>
        public static EvsaTiaLib.SalError salDiagBIT(IntPtr sensorHandle, int mask)
        {
            // IntPtr.Size is 8 only in a 64-bit process, and any other size uses the 32-bit
            // library. Loading a library of the other bitness fails with BadImageFormatException,
            // so every wrapper below makes this same check.
            if (System.IntPtr.Size == 8)
            {
                return salDiagBIT_X64(sensorHandle, mask);
            }
            else
            {
                return salDiagBIT_Win32(sensorHandle, mask);
            }
        }

        /// <summary>
        /// Generic .Net Wrapper funcion to call the native method - salDiagSetArbParm.  Sets arbitrary instrument parameters.
        /// </summary>
        /// <param name="sensorHandle">A valid SAL Sensor handle</param>
        /// <param name="parmname">The parameter name</param>
        /// <param name="parmValue">The parameter value</param>
        /// <returns>SalError</returns>
        public static EvsaTiaLib.SalError salDiagSetArbParm(IntPtr sensorHandle, string parmname, string parmValue)
        {
            // Both imports set CharSet.Ansi, so parmname and parmValue cross as null-terminated
            // ANSI strings.
            if (System.IntPtr.Size == 8)
            {
                return salDiagSetArbParm_X64(sensorHandle, parmname, parmValue);
            }
            else
            {
                return salDiagSetArbParm_Win32(sensorHandle, parmname, parmValue);
            }
        }

        /// <summary>
        /// Generic .Net Wrapper funcion to call the native method - salDiagGetNextErrorMessage.  Used for error messages.
        /// </summary>
        /// <param name="sensorHandle"></param>
        /// <param name="raw"></param>
        /// <param name="bufferSize"></param>
        /// <returns>SalError</returns>
        public static EvsaTiaLib.SalError salDiagGetNextErrorMessage(IntPtr sensorHandle, byte[] raw, int bufferSize)
        {
            // raw is marked [Out], so the bytes the native side writes are visible in the array
            // after the call. bufferSize is passed through unchecked, so callers must keep it no
            // larger than raw.Length.
            if (System.IntPtr.Size == 8)
            {
                return salDiagGetNextErrorMessage_X64(sensorHandle, raw, bufferSize);
            }
            else
            {
                return salDiagGetNextErrorMessage_Win32(sensorHandle, raw, bufferSize);
            }
        }

        /// <summary>
        /// Generic .Net Wrapper funcion to call the native method - salDiagNetworkInfo.  Used for network info.
        /// </summary>
        /// <param name="sensorHandle"></param>
        /// <param name="attribute"></param>
        /// <param name="raw"></param>
        /// <param name="bufferSize"></param>
        /// <returns>SalError</returns>
        public static EvsaTiaLib.SalError salDiagNetworkInfo(IntPtr sensorHandle, EvsaTiaDiagLib.salDIAG_NETWORK_INFO attribute,
                                                      byte[] raw, int bufferSize)
        {
            // Both imports set SetLastError, so Marshal.GetLastWin32Error returns the native last
            // error when read straight after this call.
            if (System.IntPtr.Size == 8)
            {
                return salDiagNetworkInfo_X64(sensorHandle, attribute, raw, bufferSize);
            }
            else
            {
                return salDiagNetworkInfo_Win32(sensorHandle, attribute, raw, bufferSize);
            }
        }

        /// <summary>
        /// Generic .Net Wrapper funcion to call the native method - salDiagHardwareInfo.  Used for GPS status.
        /// </summary>
        /// <param name="sensorHandle">A valid GPS sensor handle</param>
        /// <param name="gpsStatus">The GpsStatus struct information</param>
        /// <returns>SalError</returns>
        public static EvsaTiaLib.SalError salDiagHardwareInfo(IntPtr sensorHandle, out EvsaTiaDiagLib.GpsStatus gpsStatus)
        {
            // Sizes the struct as the marshaller copies it, which is 80 bytes for the current
            // fields. That size goes to the native side along with the struct.
            int bufferSize = Marshal.SizeOf(new EvsaTiaDiagLib.GpsStatus());

            if (System.IntPtr.Size == 8)
            {
                // This overload always asks for GPS_STATUS. Every other hardware attribute goes
                // through the byte-buffer overload.
                return salDiagHardwareInfo_X64(sensorHandle, EvsaTiaDiagLib.salDIAG_HW_INFO.GPS_STATUS, out gpsStatus, bufferSize);
            }
            else
            {
                return salDiagHardwareInfo_Win32(sensorHandle, EvsaTiaDiagLib.salDIAG_HW_INFO.GPS_STATUS, out gpsStatus, bufferSize);
            }
        }

        /// <summary>
        /// Sends general commands to the sensor chassis device driver. Normally used for configure GPS, time syncs, etc.
        /// </summary>
        /// <param name="sensorHandle"></param>
        /// <param name="command"></param>
        /// <returns></returns>
        public static EvsaTiaLib.SalError salDiagSendCommand(IntPtr sensorHandle, EvsaTiaDiagLib.SensorCmd command)
        {
            // Commands sent through this overload always carry a parameter of 0.
            int parameter = 0;

            if (System.IntPtr.Size == 8)
            {
                return salDiagSendCommand_X64(sensorHandle, command, parameter);
            }
            else
            {
                return salDiagSendCommand_Win32(sensorHandle, command, parameter);
            }

        }

        /// <summary>
        /// Sends general commands to the sensor chassis device driver. Normally used for configure GPS, time syncs, etc.
        /// </summary>
        /// <param name="sensorHandle"></param>
        /// <param name="command"></param>
        /// <param name = "parameter"></param>
        /// <returns></returns>
        public static EvsaTiaLib.SalError salDiagSendCommand(IntPtr sensorHandle, EvsaTiaDiagLib.SensorCmd command, int parameter)
        {
            // Unlike the overload above, which fixes the parameter at 0, this one passes the
            // caller's value.
            if (System.IntPtr.Size == 8)
            {
                return salDiagSendCommand_X64(sensorHandle, command, parameter);
            }
            else
            {
                return salDiagSendCommand_Win32(sensorHandle, command, parameter);
            }

        }

        /// <summary>
        /// Generic .Net Wrapper funcion to call the native method - salDiagHardwareInfo.  Used for hardware info.
        /// </summary>
        /// <param name="sensorHandle"></param>
        /// <param name="attribute"></param>
        /// <param name="raw"></param>
        /// <param name="bufferSize"></param>
        /// <returns>SalError</returns>
        public static EvsaTiaLib.SalError salDiagHardwareInfo(IntPtr sensorHandle, EvsaTiaDiagLib.salDIAG_HW_INFO attribute, 
                                                      byte []raw, int bufferSize)
        {
            // Uses the byte-buffer import of salDiagHardwareInfo. The same bufferSize rule as for
            // error messages applies.
            if (System.IntPtr.Size == 8)
            {
                return salDiagHardwareInfo_X64(sensorHandle, attribute, raw, bufferSize);
            }
            else
            {
                return salDiagHardwareInfo_Win32(sensorHandle, attribute, raw, bufferSize);
            }
        }

        /// <summary>
        /// Generic .Net Wrapper funcion to call the native method - salDiagSoftwareInfo.  Used for software info.
        /// </summary>
        /// <param name="sensorHandle"></param>
        /// <param name="attribute"></param>
        /// <param name="raw"></param>
        /// <param name="bufferSize"></param>
        /// <returns>SalError</returns>
        public static EvsaTiaLib.SalError salDiagSoftwareInfo(IntPtr sensorHandle, EvsaTiaDiagLib.salDIAG_SW_INFO attribute, 
                                                      byte []raw, int bufferSize)
        {
            // raw and bufferSize follow the same rule as salDiagGetNextErrorMessage: bufferSize is
            // passed through unchecked.
            if (System.IntPtr.Size == 8)
            {
                return salDiagSoftwareInfo_X64(sensorHandle, attribute, raw, bufferSize);
            }
            else
            {
                return salDiagSoftwareInfo_Win32(sensorHandle, attribute, raw, bufferSize);
            }
        }

        /// <summary>
        /// Generic .Net Wrapper funcion to call the native method - salDiagCalibrationInfo.  Used for calibration info.
        /// </summary>
        /// <param name="sensorHandle"></param>
        /// <param name="attribute"></param>
        /// <param name="raw"></param>
        /// <param name="bufferSize"></param>
        /// <returns>SalError</returns>
        public static EvsaTiaLib.SalError salDiagCalibrationInfo(IntPtr sensorHandle, EvsaTiaDiagLib.salDIAG_CAL_INFO attribute, 
                                                         byte []raw, int bufferSize)
        {
            // Same buffer rule as the other info wrappers: bufferSize must not exceed raw.Length.
            if (System.IntPtr.Size == 8)
            {
                return salDiagCalibrationInfo_X64(sensorHandle, attribute, raw, bufferSize);
            }
            else
            {
                return salDiagCalibrationInfo_Win32(sensorHandle, attribute, raw, bufferSize);
            }
        }


        /// <summary>
        /// Retrieve temperature readings from the sensor
        /// </summary>
        /// <param name="sensorHandle"></param>
        /// <param name="location"></param>
        /// <param name="temperature"></param>
        /// <returns></returns>
        [DllImport(EVSATIA_DLL_NAME_Win32, EntryPoint = "salDiagTemperatureInfo", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern EvsaTiaLib.SalError salDiagTemperatureInfo_Win32(IntPtr sensorHandle, 
                                                        salDiagTemperature location,
                                                        out double temperature);

        /// <summary>
        /// Retrieve temperature readings from the sensor
        /// </summary>
        /// <param name="sensorHandle"></param>
        /// <param name="location"></param>
        /// <param name="temperature"></param>
        /// <returns></returns>
        [DllImport(EVSATIA_DLL_NAME_X64, EntryPoint = "salDiagTemperatureInfo", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern EvsaTiaLib.SalError salDiagTemperatureInfo_X64(IntPtr sensorHandle,
                                                          salDiagTemperature location,
                                                          out double temperature);

        /// <summary>
        /// Generic .Net Wrapper funcion to call the native method - salDiagTemperatureInfo.  Used for system temperatures.
        /// </summary>
        /// <param name="sensorHandle"></param>
        /// <param name="location"></param>
        /// <param name="temperature"></param>
        /// <returns></returns>
        public static EvsaTiaLib.SalError salDiagTemperatureInfo(IntPtr sensorHandle, salDiagTemperature location, out double temperature)
        {
            // temperature is an out double, so the marshaller passes a pointer and the native side
            // writes the reading through it.
            if (System.IntPtr.Size == 8)
            {
                return salDiagTemperatureInfo_X64(sensorHandle, location, out temperature);
            }
            else
            {
                return salDiagTemperatureInfo_Win32(sensorHandle, location, out temperature);
            }
        }
    }
}
