/*
 * Wraps the functions of a native helper library for demodulation, audio output, a server socket
 * and FFT magnitude. Each function is imported twice, once from the 64-bit library and once from
 * the 32-bit one, under the same entry point name. Each public static method picks the import at
 * run time by checking IntPtr.Size, 8 meaning a 64-bit process, so only the matching library has
 * to be loadable. The callback delegates are declared Cdecl so the native code can call back into
 * managed code through them.
 */
using System;
using System.Runtime.InteropServices;

internal sealed class EvsaTiaDemoLib {
	/// <summary>
	/// Return codes of waveAudioWrite that callers handle by value; AudioOutput treats
	/// BufferNotReady as a missed block and BlocksizeMismatch as an error.
	/// </summary>
	public enum WaveAudioError {
		BufferNotReady = -999,
		BlocksizeMismatch = -2
	}

	public const int ServerBufferMaxLength = 512;

	/// <summary>
	/// The library is found by file name through the usual native search path, and is loaded only
	/// when one of its functions is first called.
	/// </summary>
	private const string AGSALDEMO_DLL_NAME_X64 = "evsaTiaDemo_x64.dll";
	private const string AGSALDEMO_DLL_NAME_Win32 = "evsaTiaDemo.dll";

	[DllImport(AGSALDEMO_DLL_NAME_Win32, EntryPoint= "fmDemodInit")]
	private extern static int fmDemodInit_Win32(int iqDataSampleRate, int audioSampleRate);

	[DllImport(AGSALDEMO_DLL_NAME_X64, EntryPoint = "fmDemodInit")]
	private extern static int fmDemodInit_X64(int iqDataSampleRate, int audioSampleRate);	

	/// <summary>
	/// Float arrays are blittable, so the marshaller pins them for the call and the native code
	/// writes its output straight into audioDataOut.
	/// </summary>
	[DllImport(AGSALDEMO_DLL_NAME_Win32, EntryPoint = "fmDemod")]
	private extern static float fmDemod_Win32(int nSamples, float[] iqDataIn, float[] audioDataOut);
	
	[DllImport(AGSALDEMO_DLL_NAME_X64, EntryPoint = "fmDemod")]
	private extern static float fmDemod_X64(int nSamples, float[] iqDataIn, float[] audioDataOut);
	
	[DllImport(AGSALDEMO_DLL_NAME_Win32, EntryPoint = "demodInit")]
	private extern static int demodInit_Win32(int numDecimations, int demodType);
	
	[DllImport(AGSALDEMO_DLL_NAME_X64, EntryPoint = "demodInit")]
	private extern static int demodInit_X64(int numDecimations, int demodType);
	
	[DllImport(AGSALDEMO_DLL_NAME_Win32, EntryPoint = "demod")]
	private extern static float demod_Win32(int nSamples, float[] iqDataIn, short[] audioDataOut);
	
	[DllImport(AGSALDEMO_DLL_NAME_X64, EntryPoint = "demod")]
	private extern static float demod_X64(int nSamples, float[] iqDataIn, short[] audioDataOut);
	
	[DllImport(AGSALDEMO_DLL_NAME_Win32, EntryPoint = "waveAudioOpen")]
	private extern static int waveAudioOpen_Win32(double sampleRate, int numSamplesPerBlock, int numWaveOutBuffers);
	
	[DllImport(AGSALDEMO_DLL_NAME_X64, EntryPoint = "waveAudioOpen")]
	private extern static int waveAudioOpen_X64(double sampleRate, int numSamplesPerBlock, int numWaveOutBuffers);
	
	[DllImport(AGSALDEMO_DLL_NAME_Win32, EntryPoint = "waveAudioClose")]
	private extern static int waveAudioClose_Win32();
	
	[DllImport(AGSALDEMO_DLL_NAME_X64, EntryPoint = "waveAudioClose")]
	private extern static int waveAudioClose_X64();
	
	[DllImport(AGSALDEMO_DLL_NAME_Win32, EntryPoint = "waveAudioWrite")]
	private extern static int waveAudioWrite_Win32(int numSamples, short[] data);
	
	[DllImport(AGSALDEMO_DLL_NAME_X64, EntryPoint = "waveAudioWrite")]
	private extern static int waveAudioWrite_X64(int numSamples, short[] data);
	
	[DllImport(AGSALDEMO_DLL_NAME_Win32, EntryPoint = "waveAudioBufferStatus")]
	private extern static int waveAudioBufferStatus_Win32(out float utilization, out int numPauses);
	
	[DllImport(AGSALDEMO_DLL_NAME_X64, EntryPoint = "waveAudioBufferStatus")]
	private extern static int waveAudioBufferStatus_X64(out float utilization, out int numPauses);

	/// <summary>
	/// Instances passed to serverSocketOpen must be kept referenced by the caller for as long as
	/// the native side may call them, because the marshalled function pointer does not keep the
	/// delegate alive once the call returns.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	public delegate void ClientAddedCallback();

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	public delegate void ClientDataAvailableCallback();

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	public delegate void ClientDroppedCallback();

	[DllImport(AGSALDEMO_DLL_NAME_Win32, EntryPoint = "serverSocketOpen")]
	private extern static int serverSocketOpen_Win32(string serverName, 
		ClientAddedCallback addedCallback,
		ClientDataAvailableCallback dataCallback,
		ClientDroppedCallback droppedCallback);
	
	[DllImport(AGSALDEMO_DLL_NAME_X64, EntryPoint = "serverSocketOpen")]
	private extern static int serverSocketOpen_X64(string serverName,
		ClientAddedCallback addedCallback,
		ClientDataAvailableCallback dataCallback,
		ClientDroppedCallback droppedCallback);
	
	[DllImport(AGSALDEMO_DLL_NAME_Win32, EntryPoint = "serverSocketCheck")]
	private extern static int serverSocketCheck_Win32();
	
	[DllImport(AGSALDEMO_DLL_NAME_X64, EntryPoint = "serverSocketCheck")]
	private extern static int serverSocketCheck_X64();
	
	/// <summary>
	/// Takes a raw pointer, so the caller must pin its buffer, and bufferSize must not exceed the
	/// buffer's length; numBytesReturned reports how much was filled.
	/// </summary>
	[DllImport(AGSALDEMO_DLL_NAME_Win32, EntryPoint = "serverSocketGetData")]
	private unsafe extern static int serverSocketGetData_Win32(int bufferSize,
		out int numBytesReturned,
		byte* pBuffer);
	
	[DllImport(AGSALDEMO_DLL_NAME_X64, EntryPoint = "serverSocketGetData")]
	private unsafe extern static int serverSocketGetData_X64(int bufferSize,
		out int numBytesReturned,
		byte* pBuffer);

	[DllImport(AGSALDEMO_DLL_NAME_Win32, EntryPoint = "doFFTandMagnitude")]
	private extern static void doFFTandMagnitude_Win32(float[] dataIn, double scalar, float[] dataOut, long numComplexPairs);

	[DllImport(AGSALDEMO_DLL_NAME_X64, EntryPoint = "doFFTandMagnitude")]
	private extern static void doFFTandMagnitude_X64(float[] dataIn, double scalar, float[] dataOut, long numComplexPairs);

	/// <summary>
	/// IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one, which selects the library
	/// matching the process; every wrapper below uses the same test.
	/// </summary>
	public static int fmDemodInit(int iqDataSampleRate, int audioSampleRate) {
		if (IntPtr.Size == 8) {
			return fmDemodInit_X64(iqDataSampleRate, audioSampleRate);
		} else {
			return fmDemodInit_Win32(iqDataSampleRate, audioSampleRate);
		}
	}
	
	public static float fmDemod(int nSamples, float[] iqDataIn, float[] audioDataOut) {
		if (IntPtr.Size == 8) {
			return fmDemod_X64(nSamples, iqDataIn, audioDataOut);
		} else {
			return fmDemod_Win32(nSamples, iqDataIn, audioDataOut);
		}
	}
	
	public static int demodInit(int numDecimations, int demodType) {
		if (IntPtr.Size == 8) {
			return demodInit_X64(numDecimations, demodType);
		} else {
			return demodInit_Win32(numDecimations, demodType);
		}
	}
	
	public static float demod(int nSamples, float[] iqDataIn, short[] audioDataOut) {
		if (IntPtr.Size == 8) {
			return demod_X64(nSamples, iqDataIn, audioDataOut);
		} else {
			return demod_Win32(nSamples, iqDataIn, audioDataOut);
		}
	}
	
	public static int waveAudioOpen(double sampleRate, int numSamplesPerBlock, int numWaveOutBuffers) {
		if (IntPtr.Size == 8) {
			return waveAudioOpen_X64(sampleRate, numSamplesPerBlock, numWaveOutBuffers);
		} else {
			return waveAudioOpen_Win32(sampleRate, numSamplesPerBlock, numWaveOutBuffers);
		}
	}
	
	public static int waveAudioClose() {
		if (IntPtr.Size == 8) {
			return waveAudioClose_X64();
		} else {
			return waveAudioClose_Win32();
		}
	}
	
	public static int waveAudioWrite(int numSamples, short[] data) {
		if (IntPtr.Size == 8) {
			return waveAudioWrite_X64(numSamples, data);
		} else {
			return waveAudioWrite_Win32(numSamples, data);
		}
	}
	
	public static int waveAudioBufferStatus(out float utilization, out int numPauses) {
		if (IntPtr.Size == 8) {
			return waveAudioBufferStatus_X64(out utilization, out numPauses);
		} else {
			return waveAudioBufferStatus_Win32(out utilization, out numPauses);
		}
	}

	public static int serverSocketOpen(string serverName, 
		ClientAddedCallback addedCallback,
		ClientDataAvailableCallback dataCallback,
		ClientDroppedCallback droppedCallback) {
		if (IntPtr.Size == 8) {
			return serverSocketOpen_X64(serverName, addedCallback, dataCallback, droppedCallback);
		} else {
			return serverSocketOpen_Win32(serverName, addedCallback, dataCallback, droppedCallback);
		}
	}
	public static int serverSocketCheck() {
		if (IntPtr.Size == 8) {
			return serverSocketCheck_X64();
		} else {
			return serverSocketCheck_Win32();
		}
	}
	
	/// <summary>
	/// Declared unsafe to pass the byte pointer through, so callers need an unsafe context and a
	/// pinned buffer.
	/// </summary>
	public unsafe static int serverSocketGetData(int bufferSize,
		out int numBytesReturned,
		byte* pBuffer) {
		if (IntPtr.Size == 8) {
			return serverSocketGetData_X64(bufferSize, out numBytesReturned, pBuffer);
		} else {
			return serverSocketGetData_Win32(bufferSize, out numBytesReturned, pBuffer);
		}
	}	

	/// <summary>
	/// dataOut must be large enough for what the native code writes for numComplexPairs pairs; the
	/// arrays are passed without any length check here.
	/// </summary>
	public static void doFFTandMagnitude(float[] dataIn, double scalar, float[] dataOut, long numComplexPairs) {
		if (IntPtr.Size == 8) {
			doFFTandMagnitude_X64(dataIn, scalar, dataOut, numComplexPairs);
		} else {
			doFFTandMagnitude_Win32(dataIn, scalar, dataOut, numComplexPairs);
		}	
	}
}
