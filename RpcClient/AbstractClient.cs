/*
 * Sends a request to a native RPC library and gathers its callbacks into one result, with
 * subclasses supplying the actual native entry points. MakeRequest sends UTF-8 text and returns
 * the response as text. MakeRawRequest sends and returns bytes. In both, the native side calls
 * back with the final response and with progress messages; each callback's int return value goes
 * back to the native code. A nonzero return from the native call counts as a Win32 error code. The
 * text path reports it as a JSON error object, while the raw path throws.
 */
using System;
using System.Runtime.InteropServices;
using Evritra.Vantage.RpcCommon;
using System.Text;
using System.Text.Json;

namespace Evritra.Vantage
{
    internal abstract class AbstractClient
    {
        /// <summary>
        /// Used together in FormatWin32Message: the message text comes from the system table, and
        /// insert placeholders such as %1 are left unexpanded, so no argument array is needed.
        /// </summary>
        private const int FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;
        private const int FORMAT_MESSAGE_IGNORE_INSERTS = 0x00000200;

        /// <summary>
        /// Every delegate is Cdecl so that it matches the calling convention the native exports
        /// declare for their callback parameters.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected unsafe delegate void NativeResultCallback(byte* data, int length);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected unsafe delegate int NativeCallBack(byte* data, int length);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected delegate void RawNativeResultCallback(IntPtr data, int length);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected delegate int RawNativeCallBack(IntPtr data, int length);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected delegate int NativeHeartBeat();

        /// <summary>
        /// Implementations pass the request and callbacks to the native library and return its
        /// status code. Zero means success, and any other value is treated as a Win32 error code.
        /// </summary>
        protected abstract int MakeNativeRequest(string endpoint, byte[] request,
            NativeResultCallback result, NativeCallBack progress);
        protected abstract int MakeRawNativeRequest(string endpoint, byte[] request,
            RawNativeResultCallback result, RawNativeCallBack progress, NativeHeartBeat heartBeat);

        internal unsafe string MakeRequest(string endpoint, string request,
            RpcClient.ProgressCallBack progressCallBack, RpcClient.HeartBeatCallBack heartBeat)
        {
            // Stays empty if the native side returns 0 without ever calling the result callback.
            var response = string.Empty;
            var result = MakeNativeRequest(endpoint, Encoding.UTF8.GetBytes(request), (data, length) =>
            {
                response = Encoding.UTF8.GetString(data, length);
            }, (data, length) =>
            {
                // Progress and heartbeat share this one callback. A message that is exactly
                // "HeartBeat" goes to heartBeat, and any other message goes to progressCallBack.
                // If the matching handler is null, 0 is returned.
                var message = Encoding.UTF8.GetString(data, length);
                if (progressCallBack != null && !message.Equals("HeartBeat"))
                {
                    return (int)progressCallBack(message);
                }
                else
                {
                    if (heartBeat != null && message.Equals("HeartBeat"))
                    {
                        return (int)heartBeat();
                    }
                }
                return 0;
            });

            // On failure, this overwrites any response the result callback already stored, so
            // callers get only the error object.
            if (result != 0)
            {
                // The Win32 message is JSON-escaped, so its line break or a quote keeps the JSON
                // valid.
                response = $"{{\"type\":0,\"percentage\":0,\"errorcode\":{result},\"errordesc\":\"{JsonEncodedText.Encode(FormatWin32Message(result))}\",\"payload\":null}}";
            }
            return response;
        }

        internal byte[] MakeRawRequest(string endpoint, byte[] request,
           RpcClient.RawProgressCallBack progressCallBack, RpcClient.HeartBeatCallBack heartBeat)
        {
            var response = Array.Empty<byte>();
            // Unlike the text path, the heartbeat arrives on its own native callback, and each
            // buffer is copied with Marshal.Copy into a new managed array.
            var result = MakeRawNativeRequest(endpoint, request, (data, length) =>
            {
                response = new byte[length];
                Marshal.Copy(data, response, 0, length);
            }, (data, length) =>
            {
                var message = new byte[length];
                Marshal.Copy(data, message, 0, length);
                // With no progress handler, the native side gets 0.
                return (int?)progressCallBack?.Invoke(message) ?? 0;
            }, () => (int?)heartBeat?.Invoke() ?? 0);

            if (result != 0)
            {
                // The raw path has no JSON envelope to carry the error, so failure surfaces as an
                // exception holding the code and its system message.
                throw new System.ComponentModel.Win32Exception(result, FormatWin32Message(result));
            }
            return response;
        }
        private static string FormatWin32Message(int win32ErrorCode)
        {
            // The buffer holds 1024 characters, and that capacity is passed as nSize, so longer
            // messages make FormatMessage fail and lead to the fallback text.
            var lpMsgBuf = new StringBuilder(1024);
            var len = NativeMethods.FormatMessage(FORMAT_MESSAGE_FROM_SYSTEM | FORMAT_MESSAGE_IGNORE_INSERTS, IntPtr.Zero,
                win32ErrorCode, 0, lpMsgBuf, lpMsgBuf.Capacity, null);
            // FormatMessage returns the number of characters written, or 0 when the code has no
            // system message or the buffer is too small.
            if (len != 0)
            {
                return lpMsgBuf.ToString();
            }
            return "Unrecognized Win32 error code";
        }


    }
}
