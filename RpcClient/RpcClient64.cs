/*
 * Binds AbstractClient's two native request hooks to the exports of the native RPC library in the
 * x64 subfolder. Each override passes the request length beside the array, because only the
 * pointer is marshalled, and passes the callbacks and endpoint through unchanged.
 */
using System.Runtime.InteropServices;
namespace Evritra.Vantage
{
    /// <summary>
    /// RPC client for x64
    /// </summary>
    internal class RpcClient64 : AbstractClient
    {
         protected  override int MakeNativeRequest(string endpoint, byte[] request,
            NativeResultCallback result, NativeCallBack progress)
        {
            // The status code is returned as is; AbstractClient turns nonzero values into an
            // error.
            return NativeMethods.MakeRpcRequest(request, request.Length, result, progress, endpoint);
        }

        protected override int MakeRawNativeRequest(string endpoint, byte[] request,
            RawNativeResultCallback result, RawNativeCallBack progress, NativeHeartBeat heartBeat)
        {
            return NativeMethods.MakeRawRpcRequest(request, request.Length, result, progress, heartBeat, endpoint);
        }

        protected static class NativeMethods
        {
            /// <summary>
            /// Relative path, so this class loads the copy in the x64 subfolder rather than the
            /// copy of the same name used by the other clients.
            /// </summary>
            internal const string NativeDllName = @"x64\VantageRpcClient.dll";

            /// <summary>
            /// CharSet.Unicode marshals endpointName as a UTF-16 string; the request bytes go as a
            /// plain array pointer.
            /// </summary>
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int MakeRpcRequest([MarshalAs(UnmanagedType.LPArray)] byte[] request, int length,
                NativeResultCallback result, NativeCallBack progress, string endpointName);

            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int MakeRawRpcRequest([MarshalAs(UnmanagedType.LPArray)] byte[] request, int requestLength,
                RawNativeResultCallback result, RawNativeCallBack progress, NativeHeartBeat heartBeat, string endpointName);

        }
    }
}
