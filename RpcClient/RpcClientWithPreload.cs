/*
 * Sends requests through a native RPC client library and hands back the replies. The static
 * constructor finds and loads the native DLL before any call into it. MakeRequest encodes a string
 * as UTF-8 and supplies native callbacks. One callback captures the reply; another routes progress
 * text either to the caller's progress delegate or to its heartbeat delegate. A nonzero native
 * status becomes a JSON error string. MakeRawRequest does the same with byte arrays, but on
 * failure it throws a Win32Exception built from the FormatWin32Message text.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

using Evritra.Vantage.RpcCommon;

namespace Evritra.Vantage
{
    public class RpcClient
    {
        internal const string NativeDllName = "VantageRpcClient.dll";
        private const string VantageDefaultEndpoint = "8EEFA2E8-D033-4A08-A484-139C0B09371D";

        /// <summary>
        /// Passed to every native request as an ANSI string naming the endpoint to connect to.
        /// </summary>
        private readonly string _endpoint;

        /// <summary>
        /// Runs once, before the first use of the type. If the DLL is not found, the
        /// FileNotFoundException reaches callers wrapped in a TypeInitializationException, and the
        /// type cannot be used for the rest of the process.
        /// </summary>
        static RpcClient()
        {
            LoadNativeDll();
        }

        public RpcClient(string endpoint = VantageDefaultEndpoint)
        {
            this._endpoint = endpoint;
        }

        public delegate RpcCallbackResult ProgressCallBack(string progress);

        public delegate RpcCallbackResult RawProgressCallBack(byte[] progress);

        public delegate RpcCallbackResult HeartBeatCallBack();

        /// <summary>
        /// Returns an empty string if the call succeeds but the native side never invokes the
        /// result callback. If the result callback fires more than once, only the last reply is
        /// kept.
        /// </summary>
        public unsafe string MakeRequest(string request, ProgressCallBack progressCallBack = null, HeartBeatCallBack heartBeat = null)
        {
            var result = string.Empty;
            var data = Encoding.UTF8.GetBytes(request);

            var error = NativeMethods.MakeRpcRequest(
                data,
                data.Length,
                (outputData, length) => result = Encoding.UTF8.GetString(outputData, length),
                (progressData, length) =>
                {
                    var progress = Encoding.UTF8.GetString(progressData, length);
                    // Progress text that is exactly "HeartBeat" goes only to heartBeat; all other
                    // text goes to progressCallBack. For example, "HeartBeat" with heartBeat null
                    // returns 0 even when progressCallBack is set.
                    if (progressCallBack != null && !progress.Equals("HeartBeat"))
                    {
                        return (int)progressCallBack(progress);
                    }

                    if (heartBeat != null && progress.Equals("HeartBeat"))
                    {
                        return (int)heartBeat();
                    }

                    return 0;
                },
                this._endpoint);

            // Any reply already captured is replaced by this error object. JsonEncodedText.Encode
            // escapes quotes and control characters in the system message so the string stays
            // valid JSON; error 5 gives "errorcode":5 plus that code's system text.
            if (error != 0)
            {
                // Format error to match what we are sending from .net service side.
                result = $"{{\"type\":0,\"percentage\":0,\"errorcode\":{error},\"errordesc\":\"{JsonEncodedText.Encode(FormatWin32Message(error))}\",\"payload\":null}}";
            }

            return result;
        }

        /// <summary>
        /// A null request throws NullReferenceException at request.Length, before any native call.
        /// </summary>
        public byte[] MakeRawRequest(byte[] request, RawProgressCallBack progressCallBack = null, HeartBeatCallBack heartBeat = null)
        {
            var result = Array.Empty<byte>();
            var errorCode = NativeMethods.MakeRawRpcRequest(request, request.Length, (data, length) =>
            {
                // Each buffer is copied into a managed array before the callback returns, so later
                // reads do not depend on the native pointer.
                result = new byte[length];
                Marshal.Copy(data, result, 0, length);
            }, (data, length) =>
            {
                byte[] progress = new byte[length];
                Marshal.Copy(data, progress, 0, length);
                // With no progress delegate, the null-conditional call yields null and the ??
                // fallback returns 0 to the native side; the heartbeat lambda works the same way.
                return (int?)progressCallBack?.Invoke(progress) ?? 0;
            }, () => (int?)heartBeat?.Invoke() ?? 0, this._endpoint);

            if (errorCode != 0)
            {
                // Rethrow error code from vantage rpc client library.
                throw new Win32Exception(errorCode, FormatWin32Message(errorCode));
            }

            return result;
        }

        /// <summary>
        /// The directory is derived from the assembly's Location, so it is the folder this assembly
        /// was loaded from. ProcessArchitecture formats as names such as X64 or Arm64.
        /// </summary>
        private static void LoadNativeDll()
        {
            var assemblyDirectory = Path.GetDirectoryName(typeof(RpcClient).Assembly.Location);

            var vantageRpcClientPath = $"{assemblyDirectory}\\{RuntimeInformation.ProcessArchitecture}\\{NativeDllName}";
            // On .NET Framework (major version 4 or lower), only the architecture subfolder is
            // tried. Newer runtimes fall back in turn to the assembly folder and then to the
            // runtimes\win-<arch>\native layout used by NuGet packages.
            if (Environment.Version.Major <= 4)
            {
                if (!File.Exists(vantageRpcClientPath))
                {
                    throw new FileNotFoundException($"Not able to find {vantageRpcClientPath}");
                }
            }
            else if (Environment.Version.Major > 4)
            {
                if (!File.Exists(vantageRpcClientPath))
                {
                    vantageRpcClientPath = $"{assemblyDirectory}\\{NativeDllName}";
                }

                if (!File.Exists(vantageRpcClientPath))
                {
                    vantageRpcClientPath = $"{assemblyDirectory}\\runtimes\\win-{RuntimeInformation.ProcessArchitecture}\\native\\{NativeDllName}";
                }

                if (!File.Exists(vantageRpcClientPath))
                {
                    // The message names only the last path tried, which on newer runtimes is the
                    // runtimes folder path.
                    throw new FileNotFoundException($"Not able to find {vantageRpcClientPath}");
                }
            }

            // With these flags, the DLL's own dependencies resolve from its folder and from
            // System32.
            NativeMethods.LoadLibraryEx(vantageRpcClientPath);
        }

        /// <summary>
        /// FormatMessage returns the number of characters written into the 1024-character buffer,
        /// or zero when the code has no system message, which selects the fallback text.
        /// </summary>
        private static string FormatWin32Message(int win32ErrorCode)
        {
            const uint FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;
            const uint FORMAT_MESSAGE_IGNORE_INSERTS = 0x00000200;

            var sb = new StringBuilder(1024);
            var result = NativeMethods.FormatMessage(
                (int)(FORMAT_MESSAGE_FROM_SYSTEM | FORMAT_MESSAGE_IGNORE_INSERTS),
                IntPtr.Zero,
                win32ErrorCode,
                0,
                sb,
                sb.Capacity,
                null);
            if (result != 0)
            {
                return sb.ToString();
            }
            else
            {
                return "Unrecognized Win32 error code";
            }
        }

        private static class NativeMethods
        {
            /// <summary>
            /// The endpoint string is marshaled as LPStr (ANSI) even though CharSet is Unicode; the
            /// explicit MarshalAs overrides the CharSet for that parameter.
            /// </summary>
            [DllImport(NativeDllName, EntryPoint = "MakeRpcRequest", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
            internal static extern int MakeRpcRequest(
                [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] request,
                int length,
                NativeResultCallback result,
                NativeCallBack progress,
                [MarshalAs(UnmanagedType.LPStr)] string endpointName);

            [DllImport(NativeDllName, EntryPoint = "MakeRawRpcRequest", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
            internal static extern int MakeRawRpcRequest(
                [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] request,
                int requestLength,
                RawNativeResultCallback result,
                RawNativeCallBack progress,
                NativeHeartBeat heartBeat,
                [MarshalAs(UnmanagedType.LPStr)] string endpointName);

            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            internal static extern IntPtr LoadLibraryEx(
                string lpFileName,
                IntPtr hFile = default,
                LoadLibraryExFlags dwFlags =
                    LoadLibraryExFlags.LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR |
                    LoadLibraryExFlags.LOAD_LIBRARY_SEARCH_SYSTEM32);

            [Flags]
            internal enum LoadLibraryExFlags : uint
            {
                LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR = 0x00000200,
                LOAD_LIBRARY_SEARCH_SYSTEM32 = 0x00000800,
            }

            [DllImport("Kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            internal static extern int FormatMessage(int dwFlags, IntPtr lpSource, int dwMessageId, int dwLanguageId, StringBuilder lpBuffer, int nSize, IntPtr[] arguments);

            /// <summary>
            /// The byte* forms let MakeRequest pass the native pointer straight to
            /// Encoding.GetString(byte*, int) without copying to an array first.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal unsafe delegate void NativeResultCallback(byte* data, int length);

            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal unsafe delegate void RawNativeResultCallback(IntPtr data, int length);

            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal unsafe delegate int NativeCallBack(byte* data, int length);

            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate int RawNativeCallBack(IntPtr data, int length);

            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate int NativeHeartBeat();
        }
    }
}
