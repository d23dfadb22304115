/*
 * Sends a request to a native RPC endpoint through a platform-specific native library and returns
 * its reply, either as UTF-8 text or as raw bytes. RpcClient is the public entry point: its static
 * constructor picks one AbstractClient subclass once per process, and every instance forwards its
 * own endpoint name to that shared client. AbstractClient turns the managed callbacks into native
 * function-pointer delegates, calls the subclass's P/Invoke wrapper, and collects the result in a
 * captured local variable. A non-zero native status becomes a JSON error string on the text path
 * and a Win32Exception on the raw path, both using message text from the Kernel32 FormatMessage
 * call.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Evritra.Vantage.RpcCommon;

namespace Evritra.Vantage
{
    /// <summary>
    /// Holds only an endpoint name. All native work goes through the shared static client, so
    /// instances with different endpoints use the same native library.
    /// </summary>
    public class RpcClient
    {
        /// <summary>
        /// Chosen once in the static constructor and shared by every instance. The subclasses hold
        /// no fields, and each call keeps its result in locals.
        /// </summary>
        private static readonly AbstractClient ActualClient;
        /// <summary>
        /// Used when the constructor is given no endpoint. The string is passed unchanged to the
        /// native library as the endpoint name.
        /// </summary>
        private const string VantageDefaultEndpoint = "8EEFA2E8-D033-4A08-A484-139C0B09371D";
        private readonly string _endpoint;

        /// <summary>
        /// The runtime version is checked before the architecture, so on .NET 6 or later the switch
        /// is never reached. DllImport loads the library at the first request, so a missing DLL
        /// surfaces as an exception from MakeRequest or MakeRawRequest, not here.
        /// </summary>
        static RpcClient()
        {
            // On .NET 6 or later the library is loaded by plain file name, without an architecture
            // subfolder.
            if (Environment.Version.Major >= 6)
            {
                ActualClient = new RpcClientNet6();
                return;
            }
            switch (RuntimeInformation.ProcessArchitecture)
            {
                // Any architecture other than X64 and Arm64 falls to the x86 library, including
                // X86 and 32-bit Arm.
                default:
                    ActualClient = new RpcClient86();
                    break;
                case Architecture.X64:
                    ActualClient = new RpcClient64();
                    break;
                case Architecture.Arm64:
                    ActualClient = new RpcClientArm64();
                    break;
            }
        }

        /// <summary>
        /// A null endpoint is stored as given, with no check here.
        /// </summary>
        public RpcClient(string endpoint = VantageDefaultEndpoint)
        {
            _endpoint = endpoint;
        }

        /// <summary>
        /// Sends the request as UTF-8 and returns the reply as text. Progress payloads equal to
        /// "HeartBeat" go to heartBeat and all others go to progressCallBack. The value each
        /// callback returns is passed back to the native side as an int. Errors come back as a JSON
        /// string rather than an exception.
        /// </summary>
        public string MakeRequest(string request,
            ProgressCallBack progressCallBack = null,
            HeartBeatCallBack heartBeat = null)
        {
            return ActualClient.MakeRequest(_endpoint, request, progressCallBack, heartBeat);
        }

        /// <summary>
        /// Byte-level counterpart of MakeRequest. The request and reply are not converted,
        /// heartbeats arrive through their own native callback, and a non-zero native status throws
        /// Win32Exception instead of returning text.
        /// </summary>
        public byte[] MakeRawRequest(byte[] request,
            RawProgressCallBack progressCallBack = null,
            HeartBeatCallBack heartBeat = null)
        {
            return ActualClient.MakeRawRequest(_endpoint, request, progressCallBack, heartBeat);
        }

        /// <summary>
        /// Receives each in-process payload as text. The returned result is cast to int and handed
        /// back to the native call.
        /// </summary>
        public delegate RpcCallbackResult ProgressCallBack(string progress);

        public delegate RpcCallbackResult RawProgressCallBack(byte[] progress);

        // heart beat callback
        public delegate RpcCallbackResult HeartBeatCallBack();
    }

    /// <summary>
    /// Subclasses supply only the two P/Invoke calls. This class builds the callbacks, decodes the
    /// results and formats errors.
    /// </summary>
    abstract internal class AbstractClient
    {
        #region Native delegate
        /// <summary>
        /// All native delegates use Cdecl to match the subclasses' DllImport declarations. The
        /// byte* forms are decoded in place as UTF-8, while the IntPtr forms are copied into
        /// managed arrays.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected unsafe delegate void NativeResultCallback(byte* data, int length);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected unsafe delegate int NativeCallBack(byte* data, int length);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected delegate int NativeHeartBeat();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected delegate void RawNativeResultCallback(IntPtr data, int length);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected delegate int RawNativeCallBack(IntPtr data, int length);
        #endregion

        #region RPC call
        /// <summary>
        /// Native rpc call in 32/64 bit version.
        /// </summary>
        /// <param name="endpoint">Rpc endpoint</param>
        /// <param name="request">The request data</param>
        /// <param name="result">Return the request result</param>
        /// <param name="progress">Callback when the request is in process</param>
        /// <returns>Return 0 if the request is complete to go.</returns>
        protected abstract int MakeNativeRequest(string endpoint, byte[] request, NativeResultCallback result,
            NativeCallBack progress);

        /// <summary>
        /// Like MakeNativeRequest, but with pointer-typed callbacks and a separate heartbeat
        /// callback. MakeRawRequest uses a non-zero return as a Win32 error code.
        /// </summary>
        protected abstract int MakeRawNativeRequest(string endpoint, byte[] request, RawNativeResultCallback result,
            RawNativeCallBack progress, NativeHeartBeat heartBeat);

        /// <summary>
        /// The result delegate writes the captured res. If it runs more than once the last reply
        /// wins, and if it never runs the method returns an empty string. Example: a "HeartBeat"
        /// payload with heartBeat null and progressCallBack set matches neither branch, so 0 goes
        /// back to the native side.
        /// </summary>
        internal unsafe string MakeRequest(string endpoint, string request, RpcClient.ProgressCallBack progressCallBack,
            RpcClient.HeartBeatCallBack heartBeat)
        {
            // Stays empty when the native side reports success but delivers no result.
            string res = string.Empty;

            // native call
            var status = MakeNativeRequest(endpoint, Encoding.UTF8.GetBytes(request),
                (data, length) =>
                {
                    // Decodes exactly length bytes from the native buffer and relies on no
                    // terminator.
                    res = Encoding.UTF8.GetString(data, length);
                },
                (data, length) =>
                {
                    // the api returned none null payload for in-process data
                    var payload = Encoding.UTF8.GetString(data, length);
                    // The heartbeat marker is matched by exact, case-sensitive comparison, so any
                    // other text, including "heartbeat", is treated as progress.
                    if (progressCallBack != null && !payload.Equals("HeartBeat"))
                        return (int) progressCallBack(payload);

                    if (heartBeat != null && payload.Equals("HeartBeat"))
                        return (int) heartBeat();
                    // Reached when the matching callback is null, for either kind of payload.
                    return 0;
                }
            );

            if (status != 0)
            {
                // A non-zero status discards any delivered result and returns a JSON error
                // instead. For status 1722 the text holds "errorcode":1722 and the system message,
                // JSON-escaped, as errordesc.
                res = string.Format(@"{{""type"":0,""percentage"":0,""errorcode"":{0},""errordesc"":""{1}"",""payload"":null}}", status, JsonEncodedText.Encode(FormatWin32Message(status)));
            }

            // On success this is the last decoded result, which may be empty.
            return res;
        }

        /// <summary>
        /// Callbacks receive managed copies of the native bytes, so the arrays they get and the
        /// array returned here do not refer to native memory.
        /// </summary>
        internal byte[] MakeRawRequest(string endpoint, byte[] request, RpcClient.RawProgressCallBack progressCallBack,
            RpcClient.HeartBeatCallBack heartBeat)
        {
            // Returned as a zero-length array when the native side succeeds without delivering a
            // result.
            byte[] res = Array.Empty<byte>();
            // native call
            var status = MakeRawNativeRequest(endpoint, request,
                (data, length) =>
                {
                    res = new byte[length];
                    // A zero length gives an empty array. A later result call replaces the earlier
                    // array.
                    Marshal.Copy(data, res, 0, length);
                },
                (data, length) =>
                {
                    // the api returned none null payload for in-process data
                    var payload = new byte[length];
                    Marshal.Copy(data, payload, 0, length);
                    // A null progress callback yields null, which the ?? turns into 0 for the
                    // native side.
                    return (int?)progressCallBack?.Invoke(payload) ?? 0;
                },
                () => (int?)heartBeat?.Invoke() ?? 0
            );

            // Unlike MakeRequest, any result already received is dropped by throwing. The
            // exception's NativeErrorCode is the native status.
            if (status != 0)
                throw new Win32Exception(status, FormatWin32Message(status));

            return res;
        }

        /// <summary>
        /// NativeMethods here resolves to the namespace-level Kernel32 declaration, because the
        /// architecture-specific NativeMethods classes are nested in the subclasses and are not
        /// visible from this class.
        /// </summary>
        private static string FormatWin32Message(int win32ErrorCode)
        {
           // Its capacity is the size limit passed to FormatMessage below.
           StringBuilder sb = new StringBuilder(1024);
           // Flag 0x1000 asks for the system message text, 0x200 leaves its inserts unfilled, as
           // no arguments are given, and language 0 lets the system pick it.
           // With CharSet.Unicode the size counts UTF-16 characters. A zero return means no
           // message was found.
           if (NativeMethods.FormatMessage(
               0x1000 | 0x200, // FORMAT_MESSAGE_FROM_SYSTEM | FORMAT_MESSAGE_IGNORE_INSERTS
               IntPtr.Zero, 
               win32ErrorCode, 
               0, 
               sb, 
               sb.Capacity, 
               null) != 0)
               return sb.ToString();

           // Returned for codes with no system message, so callers never get a null description.
           return "Unrecognized Win32 error code";
        }

        #endregion
    }

    /// <summary>
    /// Each subclass differs only in the library path. Its nested NativeMethods hides the
    /// namespace-level class of the same name within the subclass.
    /// </summary>
    internal class RpcClientArm64 : AbstractClient
    {
        /// <summary>
        /// Both imports reorder the arguments: the endpoint name goes last, and the request length
        /// is passed explicitly beside the array.
        /// </summary>
        protected static class NativeMethods
        {
            /// <summary>
            /// A relative path into an architecture subfolder, resolved by the runtime's library
            /// search when the first request is made.
            /// </summary>
            internal const string NativeDllName = @"arm64\VantageRpcClient.dll";

            /// <summary>
            /// With CharSet.Unicode the endpoint name is marshalled as a UTF-16 string.
            /// </summary>
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode,
                EntryPoint = "MakeRpcRequest")]
            internal static extern int MakeRpcRequest(
                byte[] request,
                int length,
                NativeResultCallback result,
                NativeCallBack progress,
                string endpointName
            );

            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "MakeRawRpcRequest")]
            internal static extern int MakeRawRpcRequest(byte[] request, int requestLength, RawNativeResultCallback result, RawNativeCallBack progress, NativeHeartBeat heartBeat, string endpointName);
        }

        /// <summary>
        /// The length is taken from the array, so the whole encoded request is sent.
        /// </summary>
        protected override int MakeNativeRequest(string endpoint, byte[] request, NativeResultCallback result,
            NativeCallBack progress)
        {
            return NativeMethods.MakeRpcRequest(request, request.Length, result, progress, endpoint);
        }

        protected override int MakeRawNativeRequest(string endpoint, byte[] request, RawNativeResultCallback result, RawNativeCallBack progress, NativeHeartBeat heartBeat)
        {
            return NativeMethods.MakeRawRpcRequest(request, request.Length, result, progress, heartBeat, endpoint);
        }
    }

    /// <summary>
    /// The 32-bit x86 client. Below .NET 6 it is also the fallback for architectures without their
    /// own subclass.
    /// </summary>
    internal class RpcClient86 : AbstractClient
    {
        protected static class NativeMethods
        {
            internal const string NativeDllName = @"x86\VantageRpcClient.dll";

            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode,
                EntryPoint = "MakeRpcRequest")]
            internal static extern int MakeRpcRequest(
                byte[] request,
                int length,
                NativeResultCallback result,
                NativeCallBack progress,
                string endpointName
            );

            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "MakeRawRpcRequest")]
            internal static extern int MakeRawRpcRequest(byte[] request, int requestLength, RawNativeResultCallback result, RawNativeCallBack progress, NativeHeartBeat heartBeat, string endpointName);
        }

        protected override int MakeNativeRequest(string endpoint, byte[] request, NativeResultCallback result,
            NativeCallBack progress)
        {
            return NativeMethods.MakeRpcRequest(request, request.Length, result, progress, endpoint);
        }

        protected override int MakeRawNativeRequest(string endpoint, byte[] request, RawNativeResultCallback result, RawNativeCallBack progress, NativeHeartBeat heartBeat)
        {
            return NativeMethods.MakeRawRpcRequest(request, request.Length, result, progress, heartBeat, endpoint);
        }
    }

    /// <summary>
    /// The x64 client, used only below .NET 6.
    /// </summary>
    internal class RpcClient64 : AbstractClient
    {
        protected static class NativeMethods
        {
            internal const string NativeDllName = @"x64\VantageRpcClient.dll";

            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode,
                EntryPoint = "MakeRpcRequest")]
            internal static extern int MakeRpcRequest(
                byte[] request,
                int length,
                NativeResultCallback result,
                NativeCallBack progress,
                string endpointName
            );

            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "MakeRawRpcRequest")]
            internal static extern int MakeRawRpcRequest(byte[] request, int requestLength, RawNativeResultCallback result, RawNativeCallBack progress, NativeHeartBeat heartBeat, string endpointName);
        }

        protected override int MakeNativeRequest(string endpoint, byte[] request, NativeResultCallback result,
            NativeCallBack progress)
        {
            return NativeMethods.MakeRpcRequest(request, request.Length, result, progress, endpoint);
        }

        protected override int MakeRawNativeRequest(string endpoint, byte[] request, RawNativeResultCallback result, RawNativeCallBack progress, NativeHeartBeat heartBeat)
        {
            return NativeMethods.MakeRawRpcRequest(request, request.Length, result, progress, heartBeat, endpoint);
        }
    }
    
    /// <summary>
    /// Used for every architecture on .NET 6 or later. The library name has no subfolder, so the
    /// runtime's normal search must find a build that matches the process.
    /// </summary>
    internal class RpcClientNet6 : AbstractClient
    {
        protected static class NativeMethods
        {
            internal const string NativeDllName = "VantageRpcClient.dll";

            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode,
                EntryPoint = "MakeRpcRequest")]
            internal static extern int MakeRpcRequest(
                byte[] request,
                int length,
                NativeResultCallback result,
                NativeCallBack progress,
                string endpointName
            );

            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "MakeRawRpcRequest")]
            internal static extern int MakeRawRpcRequest(byte[] request, int requestLength, RawNativeResultCallback result, RawNativeCallBack progress, NativeHeartBeat heartBeat, string endpointName);
        }

        protected override int MakeNativeRequest(string endpoint, byte[] request, NativeResultCallback result,
            NativeCallBack progress)
        {
            return NativeMethods.MakeRpcRequest(request, request.Length, result, progress, endpoint);
        }

        protected override int MakeRawNativeRequest(string endpoint, byte[] request, RawNativeResultCallback result, RawNativeCallBack progress, NativeHeartBeat heartBeat)
        {
            return NativeMethods.MakeRawRpcRequest(request, request.Length, result, progress, heartBeat, endpoint);
        }
    }

    /// <summary>
    /// The Kernel32 import used by FormatWin32Message.
    /// </summary>
    static class NativeMethods
    {
        /// <summary>
        /// Returns the count of characters written, or 0 when no message is produced.
        /// </summary>
        [DllImport("Kernel32", EntryPoint = "FormatMessage", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern int FormatMessage(int dwFlags, IntPtr lpSource, int dwMessageId, int dwLanguageId, StringBuilder lpBuffer, int nSize, IntPtr[] Arguments);
    }
}
