/*
 * Bridges a managed RPC server to a native server library through P/Invoke. A static constructor
 * picks one native binding per process, based on runtime version and CPU architecture. Each helper
 * instance wraps one endpoint name and passes two native-callable callbacks to the native start
 * function. When native code delivers a request, the matching callback turns the bytes into a
 * string or a managed array and calls the handler registered by StartRpcServer. It then returns
 * the handler's bytes, or an exception message, through the response callback together with the
 * request's id. Static methods send progress data and heartbeats for a client handle through the
 * same binding.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Evritra.Vantage.RpcCommon;

namespace Evritra.Vantage.Interops
{
    /// <summary>
    /// One instance per endpoint: it holds the user handlers and the two native-facing callbacks
    /// bound to this instance. All instances share the single native binding chosen in the static
    /// constructor.
    /// </summary>
    internal class RpcServerHelper
    {
        /// <summary>
        /// Managed handler shape that receives the decoded UTF-8 request plus the native client
        /// handle and process id. Its response string is encoded back to UTF-8 before it is sent.
        /// </summary>
        internal delegate bool RequestDelegate(string request, out string response, long pRpcClient, uint clientPid);
        /// <summary>
        /// Raw counterpart of RequestDelegate: the request arrives as a copied byte array, and the
        /// response bytes are sent back unchanged.
        /// </summary>
        internal delegate bool RawRequestDelegate(byte[] request, out byte[] response, long pRpcClient, uint clientPid);

        /// <summary>
        /// Static list of every native callback delegate created by any instance. Its static root
        /// keeps the delegates reachable, so the garbage collector does not reclaim them while
        /// native code still holds their function pointers.
        /// </summary>
        private static readonly List<Delegate> NativeRpcDelegates = new List<Delegate>();
        /// <summary>
        /// Assigned once in the static constructor and used by every instance method and static
        /// forwarder.
        /// </summary>
        private static readonly AbstractRpcServerHelper AbstractRpcServer;
        private readonly string _endpoint;
        /// <summary>
        /// The instance-bound callbacks are stored in fields as well as the static list, so the
        /// same delegate objects given to native start stay referenced.
        /// </summary>
        private readonly AbstractRpcServerHelper.NativeRpcRequestDelegate _nativeRpcRequestDelegate;
        private readonly AbstractRpcServerHelper.NativeRpcRawRequestDelegate _nativeRpcRawRequestDelegate;
        /// <summary>
        /// Not readonly: StartRpcServer sets these fields, and they stay null until then. A request
        /// arriving while a field is null returns without sending a response.
        /// </summary>
        private RequestDelegate _requestDelegate;
        private RawRequestDelegate _rawRequestDelegate;

        /// <summary>
        /// Runs once before first use of the class, including the static InvokeRpcCallback and
        /// InvokeHeartBeat. Those calls therefore work even if no instance has been built.
        /// </summary>
        static RpcServerHelper()
        {
            // On runtime major version 6 or higher, the binding loads the library by its bare file
            // name. Otherwise it uses an architecture subfolder.
            if (Environment.Version.Major >= 6)
            {
                AbstractRpcServer = new RpcServerHelperNet6();
            } else {
                // X64 and Arm64 get their own subfolder. Every other architecture falls back to
                // the x86 library.
                AbstractRpcServer = RuntimeInformation.ProcessArchitecture switch
                {
                    Architecture.X64 => new RpcServerHelper64(),
                    Architecture.Arm64 => new RpcServerHelperArm64(),
                    _ => new RpcServerHelper86()
                };
            }
        }

        /// <summary>
        /// Creates the two callbacks bound to this instance and appends both to the shared static
        /// list. They remain there, so building many instances grows that list.
        /// </summary>
        public unsafe RpcServerHelper(string endpoint)
        {
            _endpoint = endpoint;
            _nativeRpcRequestDelegate = RequestMade;

            NativeRpcDelegates.Add(_nativeRpcRequestDelegate);

            _nativeRpcRawRequestDelegate = RawRequestMade;
            NativeRpcDelegates.Add(_nativeRpcRawRequestDelegate);

            // keeping objects alive
            GC.KeepAlive(NativeRpcDelegates);
        }

        public bool StartRpcServer(RequestDelegate requestDelegate, RawRequestDelegate rawRequestDelegate)
        {
            _requestDelegate = requestDelegate;
            _rawRequestDelegate = rawRequestDelegate;
            // The handler fields are set before the native start, so a request arriving as soon as
            // the server is up already finds them. The result is the native start's one-byte
            // boolean.
            return AbstractRpcServer.StartRpcServer(_endpoint, _nativeRpcRequestDelegate, _nativeRpcRawRequestDelegate);
        }

        public void StopRpcServer()
        {
            // Uses the endpoint passed to the constructor, so it stops the server that this
            // instance started.
            AbstractRpcServer.StopRpcServer(_endpoint);
        }

        /// <summary>
        /// Forwards data to the native client identified by pRpcClient and returns the native
        /// status code unchanged. A null array throws before the native call, because the binding
        /// reads data.Length.
        /// </summary>
        public static int InvokeRpcCallback(byte[] data, long pRpcClient)
        {
            return AbstractRpcServer.InvokeRpcCallBack(data, pRpcClient);
        }

        /// <summary>
        /// Sends only the client handle with no payload and returns the raw native status code.
        /// </summary>
        public static int InvokeHeartBeat(long pRpcClient)
        {
            return AbstractRpcServer.InvokeRpcHeartBeat(pRpcClient);
        }

        /// <summary>
        /// Invoked from native code with a pointer to requestSize bytes. The id is handed back
        /// unchanged with whatever response is produced.
        /// </summary>
        private unsafe void RequestMade(byte* pRequest, int requestSize, long pRpcClient, uint clientPid,
            AbstractRpcServerHelper.NativeRpcResponseDelegate callback, nint id)
        {
            try
            {
                if (_requestDelegate == null)
                {
                    return;
                }

                // The request is decoded as UTF-8 over exactly requestSize bytes. For example, 5
                // bytes spelling hello become the string "hello". The handler's boolean return
                // value is not used.
                _requestDelegate(Encoding.UTF8.GetString(pRequest, requestSize), out var response, pRpcClient, clientPid);
                // A null response makes GetBytes throw ArgumentNullException. The catch below then
                // sends that exception's message as the response.
                var bResponse = Encoding.UTF8.GetBytes(response);
                callback(bResponse, bResponse.Length, id);
            }
            catch (Exception e)
            {
                // Do not crash the whole thing, send back an error to the client
                var bResponse = Encoding.UTF8.GetBytes(e.Message);
                callback(bResponse, bResponse.Length, id);
            }
        }

        /// <summary>
        /// Raw variant: the request arrives as an untyped native pointer instead of a byte pointer.
        /// </summary>
        private void RawRequestMade(nint pRequest, int requestSize, long pRpcClient, uint clientPid,
            AbstractRpcServerHelper.NativeRpcResponseDelegate callback, nint id)
        {
            try
            {
                if (_rawRequestDelegate == null)
                {
                    return;
                }

                // Copies requestSize bytes into a new managed array, so the handler never touches
                // the native pointer. A size of 0 yields an empty array.
                var request = new byte[requestSize];
                Marshal.Copy(pRequest, request, 0, requestSize);
                _rawRequestDelegate(request, out var response, pRpcClient, clientPid);
                // Response bytes are passed as-is with their own length. A null response throws
                // NullReferenceException at response.Length, which is reported through the catch
                // below.
                callback(response, response.Length, id);
            }
            catch (Exception e)
            {
                // Do not crash the whole thing, send back an error to the client
                var bResponse = Encoding.UTF8.GetBytes(e.Message);
                callback(bResponse, bResponse.Length, id);
            }
        }
    }

    /// <summary>
    /// Defines the native callback signatures and the four operations that each binding forwards to
    /// its own library path.
    /// </summary>
    internal abstract class AbstractRpcServerHelper
    {
        /// <summary>
        /// Cdecl function pointer that native code calls per text request. The callback and id it
        /// receives are used to reply.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal unsafe delegate void NativeRpcRequestDelegate(byte* pRequest, int requestSize, long pRpcClient, uint clientPid,
            NativeRpcResponseDelegate callback, nint id);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal delegate void NativeRpcRawRequestDelegate(nint pRequest, int requestSize, long pRpcClient, uint clientPid,
            NativeRpcResponseDelegate callback, nint id);

        /// <summary>
        /// Native code supplies this reply callback. The managed side passes the byte array, its
        /// length, and the id it was given with the request.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal delegate void NativeRpcResponseDelegate(byte[] pResponse, int responseSize, nint id);

        internal abstract bool StartRpcServer(string endpoint, NativeRpcRequestDelegate requestDelegate,
            NativeRpcRawRequestDelegate rawRequestDelegate);

        internal abstract void StopRpcServer(string endpoint);
        internal abstract int InvokeRpcCallBack(byte[] data, long pRpcClient);
        internal abstract int InvokeRpcHeartBeat(long pRpcClient);
    }


    /// <summary>
    /// Binding for runtime 6 or later: it loads the library by bare file name and leaves locating
    /// the file to the runtime's native library search.
    /// </summary>
    internal class RpcServerHelperNet6 : AbstractRpcServerHelper
    {
        private static class NativeMethods
        {
            const string NativeDllName = "VantageRpcServer.dll";

            /// <summary>
            /// The endpoint string is marshalled as UTF-16 because of CharSet.Unicode. The
            /// delegates are passed as native function pointers, and the return is read as a
            /// one-byte boolean.
            /// </summary>
            [DllImport(NativeDllName, EntryPoint = "StartRpcServer", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            [return: MarshalAs(UnmanagedType.I1)]
            public static extern bool NativeStartRpcServer(
                string endpointName,
                [MarshalAs(UnmanagedType.FunctionPtr)] NativeRpcRequestDelegate requestDelegate,
                [MarshalAs(UnmanagedType.FunctionPtr)] NativeRpcRawRequestDelegate rawRequestDelegate);

            [DllImport(NativeDllName, EntryPoint = "StopRpcServer", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            public static extern void NativeStopRpcServer(string endpoint);


            /// <summary>
            /// The payload goes as a byte array with an explicit length, because the native side
            /// receives only a pointer.
            /// </summary>
            [DllImport(NativeDllName, EntryPoint = "InvokeRpcCallback", CallingConvention = CallingConvention.Cdecl)]
            public static extern int NativeInvokeRpcCallback(byte[] data, int dataSize, long pRpcClient);

            [DllImport(NativeDllName, EntryPoint = "InvokeHeartBeat", CallingConvention = CallingConvention.Cdecl)]
            public static extern int NativeInvokeHeartBeat(long pRpcClient);
        }

        internal override bool StartRpcServer(string endpoint, NativeRpcRequestDelegate requestDelegate,
            NativeRpcRawRequestDelegate rawRequestDelegate)
        {
            return NativeMethods.NativeStartRpcServer(endpoint, requestDelegate, rawRequestDelegate);
        }

        internal override void StopRpcServer(string endpoint)
        {
            NativeMethods.NativeStopRpcServer(endpoint);
        }

        internal override int InvokeRpcCallBack(byte[] data, long pRpcClient)
        {
            return NativeMethods.NativeInvokeRpcCallback(data, data.Length, pRpcClient);
        }

        internal override int InvokeRpcHeartBeat(long pRpcClient)
        {
            return NativeMethods.NativeInvokeHeartBeat(pRpcClient);
        }
    }

    
    /// <summary>
    /// Binding for older runtimes on any architecture other than X64 and Arm64. It differs from the
    /// others only in the library path.
    /// </summary>
    internal class RpcServerHelper86 : AbstractRpcServerHelper
    {
        private static class NativeMethods
        {
            /// <summary>
            /// Relative path into an x86 subfolder, resolved by the native loader's search.
            /// </summary>
            const string NativeDllName = "x86\\VantageRpcServer.dll";

            [DllImport(NativeDllName, EntryPoint = "StartRpcServer", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            [return: MarshalAs(UnmanagedType.I1)]
            public static extern bool NativeStartRpcServer(
                string endpointName,
                [MarshalAs(UnmanagedType.FunctionPtr)] NativeRpcRequestDelegate requestDelegate,
                [MarshalAs(UnmanagedType.FunctionPtr)] NativeRpcRawRequestDelegate rawRequestDelegate);

            [DllImport(NativeDllName, EntryPoint = "StopRpcServer", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            public static extern void NativeStopRpcServer(string endpoint);


            [DllImport(NativeDllName, EntryPoint = "InvokeRpcCallback", CallingConvention = CallingConvention.Cdecl)]
            public static extern int NativeInvokeRpcCallback(byte[] data, int dataSize, long pRpcClient);

            [DllImport(NativeDllName, EntryPoint = "InvokeHeartBeat", CallingConvention = CallingConvention.Cdecl)]
            public static extern int NativeInvokeHeartBeat(long pRpcClient);
        }

        internal override bool StartRpcServer(string endpoint, NativeRpcRequestDelegate requestDelegate,
            NativeRpcRawRequestDelegate rawRequestDelegate)
        {
            return NativeMethods.NativeStartRpcServer(endpoint, requestDelegate, rawRequestDelegate);
        }

        internal override void StopRpcServer(string endpoint)
        {
            NativeMethods.NativeStopRpcServer(endpoint);
        }

        internal override int InvokeRpcCallBack(byte[] data, long pRpcClient)
        {
            return NativeMethods.NativeInvokeRpcCallback(data, data.Length, pRpcClient);
        }

        internal override int InvokeRpcHeartBeat(long pRpcClient)
        {
            return NativeMethods.NativeInvokeHeartBeat(pRpcClient);
        }
    }

    /// <summary>
    /// Binding for older runtimes on X64, identical apart from the library path.
    /// </summary>
    internal class RpcServerHelper64 : AbstractRpcServerHelper
    {
        private static class NativeMethods
        {
            const string NativeDllName = "x64\\VantageRpcServer.dll";

            [DllImport(NativeDllName, EntryPoint = "StartRpcServer", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            [return: MarshalAs(UnmanagedType.I1)]
            public static extern bool NativeStartRpcServer(
                string endpointName,
                [MarshalAs(UnmanagedType.FunctionPtr)] NativeRpcRequestDelegate requestDelegate,
                [MarshalAs(UnmanagedType.FunctionPtr)] NativeRpcRawRequestDelegate rawRequestDelegate);

            [DllImport(NativeDllName, EntryPoint = "StopRpcServer", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            public static extern void NativeStopRpcServer(string endpoint);


            [DllImport(NativeDllName, EntryPoint = "InvokeRpcCallback", CallingConvention = CallingConvention.Cdecl)]
            public static extern int NativeInvokeRpcCallback(byte[] data, int dataSize, long pRpcClient);

            [DllImport(NativeDllName, EntryPoint = "InvokeHeartBeat", CallingConvention = CallingConvention.Cdecl)]
            public static extern int NativeInvokeHeartBeat(long pRpcClient);
        }

        internal override bool StartRpcServer(string endpoint, NativeRpcRequestDelegate requestDelegate,
            NativeRpcRawRequestDelegate rawRequestDelegate)
        {
            return NativeMethods.NativeStartRpcServer(endpoint, requestDelegate, rawRequestDelegate);
        }

        internal override void StopRpcServer(string endpoint)
        {
            NativeMethods.NativeStopRpcServer(endpoint);
        }

        internal override int InvokeRpcCallBack(byte[] data, long pRpcClient)
        {
            return NativeMethods.NativeInvokeRpcCallback(data, data.Length, pRpcClient);
        }

        internal override int InvokeRpcHeartBeat(long pRpcClient)
        {
            return NativeMethods.NativeInvokeHeartBeat(pRpcClient);
        }
    }

    /// <summary>
    /// Binding for older runtimes on Arm64, identical apart from the library path.
    /// </summary>
    internal class RpcServerHelperArm64 : AbstractRpcServerHelper
    {
        private static class NativeMethods
        {
            const string NativeDllName = "arm64\\VantageRpcServer.dll";

            [DllImport(NativeDllName, EntryPoint = "StartRpcServer", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            [return: MarshalAs(UnmanagedType.I1)]
            public static extern bool NativeStartRpcServer(
                string endpointName,
                [MarshalAs(UnmanagedType.FunctionPtr)] NativeRpcRequestDelegate requestDelegate,
                [MarshalAs(UnmanagedType.FunctionPtr)] NativeRpcRawRequestDelegate rawRequestDelegate);

            [DllImport(NativeDllName, EntryPoint = "StopRpcServer", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            public static extern void NativeStopRpcServer(string endpoint);


            [DllImport(NativeDllName, EntryPoint = "InvokeRpcCallback", CallingConvention = CallingConvention.Cdecl)]
            public static extern int NativeInvokeRpcCallback(byte[] data, int dataSize, long pRpcClient);

            [DllImport(NativeDllName, EntryPoint = "InvokeHeartBeat", CallingConvention = CallingConvention.Cdecl)]
            public static extern int NativeInvokeHeartBeat(long pRpcClient);
        }

        internal override bool StartRpcServer(string endpoint, NativeRpcRequestDelegate requestDelegate,
            NativeRpcRawRequestDelegate rawRequestDelegate)
        {
            return NativeMethods.NativeStartRpcServer(endpoint, requestDelegate, rawRequestDelegate);
        }

        internal override void StopRpcServer(string endpoint)
        {
            NativeMethods.NativeStopRpcServer(endpoint);
        }

        internal override int InvokeRpcCallBack(byte[] data, long pRpcClient)
        {
            return NativeMethods.NativeInvokeRpcCallback(data, data.Length, pRpcClient);
        }

        internal override int InvokeRpcHeartBeat(long pRpcClient)
        {
            return NativeMethods.NativeInvokeHeartBeat(pRpcClient);
        }
    }
}
