/*
 * Declares the native M-Series library's entry points for platform invoke and keeps alive the
 * managed callback that the library calls back into. Every import and the callback delegate use
 * the StdCall convention, and each import returns the DLL's int status unchanged. The DLL reports
 * values through ref integers or caller-supplied byte arrays. A caller creates one wrapper and
 * passes its handler to permanentlyStoreCallbackFunctionAndRegisterItWithDLL, and that wrapper
 * must stay reachable for as long as the DLL may call back.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace MSeriesControllerGUI
{
    public class MSeriesDLLWrapper {
        /// <summary>
        /// The library is located by the normal Windows DLL search on the first call to any import,
        /// not when the class loads, so a missing DLL surfaces as a DllNotFoundException from that
        /// call.
        /// </summary>
        const string kDllPath = "MSeriesLib.dll";

        [DllImport(kDllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern int MSeriesInit();

        [DllImport(kDllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern int MSeriesFree();

        /// <summary>
        /// Each ref parameter passes the address of a caller variable that the library can
        /// overwrite, and C# requires that variable to be assigned before the call.
        /// </summary>
        [DllImport(kDllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern int MSeriesGetDevice(UInt32 n, ref UInt32 devRef);

        [DllImport(kDllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern int MSeriesGetDiagnostics(UInt32 devRef, ref Int32 errorFlags, ref Int32 latDpc, ref Int32 latIso, ref Int32 downstreamUsbState);

        [DllImport(kDllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern int MSeriesGetDeviceInfo(UInt32 devRef, byte[] bcdVersionReturnedByDLL, byte[] serialNumberReturnedByDLL, byte[] deviceNameReturnedByDLL);

        [DllImport(kDllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern int MSeriesGetDriverVersion(byte[] version);

        [DllImport(kDllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern int MSeriesSetSampleRate(UInt32 devRef, UInt32 sampleRateInHertz);

        [DllImport(kDllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern int MSeriesGetCurrentState(
            UInt32 devRef,
            ref UInt32 currentSampleRateReturnedByDLL,
            ref UInt32 currentHostBufferSizeReturnedByDLL,
            ref UInt32 xso1x,
            ref UInt32 waveInEnables,
            ref UInt32 waveOutEnables
        );

        [DllImport(kDllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern int MSeriesSetHostBufferSize(UInt32 devRef, UInt32 bufferSizeInSamples);

        /// <summary>
        /// Boolean is marshalled by default as a four-byte Win32 BOOL, zero for false and nonzero
        /// for true.
        /// </summary>
        [DllImport(kDllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern int MSeriesEnableLowLatencyMode(UInt32 devRef, Boolean enable);

        [DllImport(kDllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern int MSeriesSetWaveInEnables(UInt32 devRef, UInt32 waveInEnables);

        [DllImport(kDllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern int MSeriesSetWaveOutEnables(UInt32 devRef, UInt32 waveOutEnables);
        
        [DllImport(kDllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern int MSeriesGetWaveSRCEnabled(UInt32 devRef, ref UInt32 outEnabled);

        [DllImport(kDllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern int MSeriesSetWaveSRCEnabled(UInt32 devRef, UInt32 isEnabled);
                
        [DllImport(kDllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern int RegisterGUINotificationCallback(CallbackFunctionDelegate func);
                
        /// <summary>
        /// This attribute makes the function pointer that the marshaller builds from the delegate
        /// use StdCall, matching the imports.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void CallbackFunctionDelegate(UInt32 notification, UInt32 arg);
        private CallbackFunctionDelegate instanceOfOurCallbackFunctionToHoldInMemory; // Needed to prevent .NET from garbage-collecting the function and breaking the interface b/w .NET and unmanaged locations

        public MSeriesDLLWrapper() {
            instanceOfOurCallbackFunctionToHoldInMemory = null;
        }

        ~MSeriesDLLWrapper() {
            instanceOfOurCallbackFunctionToHoldInMemory = null;
        }

        public void permanentlyStoreCallbackFunctionAndRegisterItWithDLL(CallbackFunctionDelegate func) {
            // A fresh delegate over the same target is stored in the field first, and that stored
            // instance is the one registered, so the pointer the DLL holds stays valid while this
            // wrapper is reachable; calling this method again replaces the stored delegate.
            instanceOfOurCallbackFunctionToHoldInMemory = new CallbackFunctionDelegate(func);
            RegisterGUINotificationCallback(instanceOfOurCallbackFunctionToHoldInMemory);
        }
    }
}
