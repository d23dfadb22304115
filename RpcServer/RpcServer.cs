using System;
using System.Text;
using System.Threading;
using Evritra.Vantage.Interops;
using Evritra.Vantage.RpcCommon;

namespace Evritra.Vantage;

public class RpcServer
{
    private readonly RpcServerHelper _rpcServerHelper;
    private const string VantageDefaultEndpoint = "8EEFA2E8-D033-4A08-A484-139C0B09371D";

    //
    // Summary:
    //     Constructor.
    //
    // Parameters:
    //   endpoint:
    //     RpcServer endpoint.
    public RpcServer(string endpoint = VantageDefaultEndpoint)
    {
        _rpcServerHelper = new RpcServerHelper(endpoint);
    }

    //
    // Summary:
    //     Starts RPC server.
    //
    // Parameters:
    //   requestHandler:
    //     Request handler callback function.
    //
    // Returns:
    //     True if operation successful, otherwise, false.
    public bool Start(RequestHandler requestHandler)
    {
        return Start(requestHandler, null);
    }

    //
    // Summary:
    //     Starts RPC server.
    //
    // Parameters:
    //   requestHandler:
    //     Request handler callback function.
    //
    //   rawRequestHandler:
    //     Raw request handler callback function.
    //
    // Returns:
    //     True if operation successful, otherwise, false.
    public bool Start(RequestHandler requestHandler, RawRequestHandler rawRequestHandler)
    {
        bool RequestDelegate(string request, out string response, long pClient, uint clientPid)
        {
            // Set before the handler runs so that ReportProgress calls made inside the handler go
            // to this client.
            ClientId.Value = pClient;
            return requestHandler(request, out response, clientPid);
        }

        bool RawRequestDelegate(byte[] request, out byte[] response, long client, uint pid)
        {
            ClientId.Value = client;
            return rawRequestHandler(request, out response, pid);
        }

        // With no raw handler, null is passed as the raw delegate, so the native raw callback
        // finds no handler and returns without sending a response.
        return rawRequestHandler == null
            ? _rpcServerHelper.StartRpcServer(RequestDelegate, null)
            : _rpcServerHelper.StartRpcServer(RequestDelegate, RawRequestDelegate);
    }

    //
    // Summary:
    //     Stops RPC server.
    public void Stop()
    {
        _rpcServerHelper.StopRpcServer();
    }

    /// <summary>
    /// Holds the native client handle for the request running on the current thread. ReportProgress
    /// and the heartbeat methods read it, so they only reach the right client when called on the
    /// thread that runs the handler; on any other thread the value is 0.
    /// </summary>
    private static readonly ThreadLocal<long> ClientId = new();

    //
    // Summary:
    //     Report progress to binding client.
    //
    // Parameters:
    //   progress:
    //     Progress string.
    //
    // Returns:
    //     Result.
    public static RpcCallbackResult ReportProgress(string progress)
    {
        var result = RpcServerHelper.InvokeRpcCallback(Encoding.UTF8.GetBytes(progress), ClientId.Value);
        // Native result codes that are not a defined RpcCallbackResult value are reported as
        // Error.
        return Enum.IsDefined(typeof(RpcCallbackResult), result) ? (RpcCallbackResult)result : RpcCallbackResult.Error;
    }

    //
    // Summary:
    //     Report progress to client.
    //
    // Parameters:
    //   progress:
    //     Progress bytes.
    //
    // Returns:
    //     Result.
    public static RpcCallbackResult ReportProgress(byte[] progress)
    {
        var result = RpcServerHelper.InvokeRpcCallback(progress, ClientId.Value);
        return Enum.IsDefined(typeof(RpcCallbackResult), result) ? (RpcCallbackResult)result : RpcCallbackResult.Error;
    }

    //
    // Summary:
    //     Tests specified client availability.
    //
    // Returns:
    //     Heart beat result.
    public static RpcCallbackResult MakeHeartBeat()
    {
        try
        {
            // Sends the literal text "HeartBeat" through the progress callback, so the client
            // receives it like any other progress payload.
            var result = RpcServerHelper.InvokeRpcCallback(Encoding.UTF8.GetBytes("HeartBeat"), ClientId.Value);
            return Enum.IsDefined(typeof(RpcCallbackResult), result) ? (RpcCallbackResult)result : RpcCallbackResult.Error;
        }
        catch
        {
            // ignored
        }

        // Reached only when the native call threw; any exception is treated as the client being
        // gone.
        return RpcCallbackResult.BindingDisconnected;
    }

    //
    // Summary:
    //     Tests specified client availability.
    //
    // Returns:
    //     Heart beat result.
    public static RpcCallbackResult MakeHeartBeat2()
    {
        try
        {
            // Uses the dedicated native heartbeat entry point instead of a progress payload.
            var result = RpcServerHelper.InvokeHeartBeat(ClientId.Value);
            return Enum.IsDefined(typeof(RpcCallbackResult), result) ? (RpcCallbackResult)result : RpcCallbackResult.Error;
        }
        catch
        {
            // ignored
        }

        // Reached only when the native call threw; any exception is treated as the client being
        // gone.
        return RpcCallbackResult.BindingDisconnected;
    }

    //
    // Summary:
    //     Request delegate.
    //
    // Parameters:
    //   request:
    //     Request.
    //
    //   response:
    //     Response.
    //
    //   clientPid:
    //     Client process tag.
    //
    // Returns:
    //     True if operation successful, otherwise, false.
    public delegate bool RequestHandler(string request, out string response, uint clientPid);

    //
    // Summary:
    //     A delegate for raw requests coming from any connected client.
    //
    // Parameters:
    //   request:
    //     Data in byte-form.
    //
    //   response:
    //     Out parameter to hold response data in byte-form that would be sent to the client.
    //
    //   clientPid:
    //     Client process tag.
    //
    // Returns:
    //     True if operation successful, otherwise, false.
    public delegate bool RawRequestHandler(byte[] request, out byte[] response, uint clientPid);
}
