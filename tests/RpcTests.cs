/*
 * Each test runs an RpcServer and RpcClient in the same process on a new endpoint, then checks how
 * text and raw requests reach their handlers, how progress and heartbeat answers travel back, and
 * how failures are reported. Most tests start a server through Serve, which asserts that Start
 * succeeded, make their client calls while it runs, and stop it at the end. Only
 * DefaultEndpointServesDefaultClient uses the shared default endpoint.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Evritra.Vantage.RpcCommon;
using Xunit;

namespace Evritra.Vantage.Tests;

/// <summary>
/// A server and its clients in one process, through the native stand-ins; each test serves an
/// endpoint of its own.
/// </summary>
public class RpcTests
{
    /// <summary>
    /// The Guid gives every call a distinct endpoint, so tests running at the same time never reach
    /// each other's server.
    /// </summary>
    private static string NewEndpoint() => "test-" + Guid.NewGuid();

    /// <summary>
    /// Has the handler signature so it can be passed directly, and turns "hello" into "echo hello".
    /// </summary>
    private static bool Echo(string request, out string response, uint clientPid)
    {
        response = "echo " + request;
        return true;
    }

    /// <summary>
    /// A null rawHandler leaves the endpoint with no raw handler;
    /// RawRequestWithoutRawHandlerReturnsEmpty shows a raw request then yields an empty array.
    /// </summary>
    private static RpcServer Serve(string endpoint, RpcServer.RequestHandler handler,
        RpcServer.RawRequestHandler rawHandler = null)
    {
        var server = new RpcServer(endpoint);
        Assert.True(server.Start(handler, rawHandler));
        return server;
    }

    [Fact]
    public void TextRequestReachesTheHandlerAndReturnsItsResponse()
    {
        var endpoint = NewEndpoint();
        string seen = null;
        uint seenPid = 0;
        var server = Serve(endpoint, (request, out response, clientPid) =>
        {
            seen = request;
            seenPid = clientPid;
            return Echo(request, out response, clientPid);
        });

        Assert.Equal("echo hello", new RpcClient(endpoint).MakeRequest("hello"));
        Assert.Equal("hello", seen);
        // Client and server share this process, so the pid passed to the handler equals this
        // process's id.
        Assert.Equal((uint)Environment.ProcessId, seenPid);
        // A second server on an endpoint that is already served fails to Start.
        Assert.False(new RpcServer(endpoint).Start(Echo));
        server.Stop();
    }

    [Fact]
    public void DefaultEndpointServesDefaultClient()
    {
        var server = new RpcServer();
        Assert.True(server.Start(Echo));
        // The parameterless constructors on both sides meet on the same default endpoint.
        Assert.Equal("echo hi", new RpcClient().MakeRequest("hi"));
        server.Stop();
    }

    [Fact]
    public void HandlerExceptionMessageIsTheResponse()
    {
        var endpoint = NewEndpoint();
        var server = Serve(endpoint, (request, out response, clientPid) => throw new InvalidOperationException("text failed"),
            (request, out response, clientPid) => throw new InvalidOperationException("raw failed"));
        var client = new RpcClient(endpoint);

        // The exception message from the handler comes back as the reply text; on the raw path it
        // comes back as its UTF-8 bytes.
        Assert.Equal("text failed", client.MakeRequest("x"));
        Assert.Equal("raw failed", Encoding.UTF8.GetString(client.MakeRawRequest(new byte[] { 1 })));
        server.Stop();
    }

    [Fact]
    public void RawRequestReachesTheRawHandlerAndTextStillTheTextHandler()
    {
        var endpoint = NewEndpoint();
        var server = Serve(endpoint, Echo, (request, out response, clientPid) =>
        {
            // Copies the request first, so reversing the response leaves the request array
            // unchanged.
            response = request.AsSpan().ToArray();
            Array.Reverse(response);
            return true;
        });
        var client = new RpcClient(endpoint);

        Assert.Equal(new byte[] { 3, 2, 1 }, client.MakeRawRequest(new byte[] { 1, 2, 3 }));
        Assert.Equal("echo text", client.MakeRequest("text"));
        server.Stop();
    }

    [Fact]
    public void RawRequestWithoutRawHandlerReturnsEmpty()
    {
        var endpoint = NewEndpoint();
        var server = Serve(endpoint, Echo);

        Assert.Empty(new RpcClient(endpoint).MakeRawRequest(new byte[] { 1, 2, 3 }));
        server.Stop();
    }

    [Fact]
    public void ReportProgressReachesTheClientAndReturnsItsAnswer()
    {
        var endpoint = NewEndpoint();
        var results = new List<RpcCallbackResult>();
        var server = Serve(endpoint, (request, out response, clientPid) =>
        {
            results.Add(RpcServer.ReportProgress("first"));
            results.Add(RpcServer.ReportProgress(Encoding.UTF8.GetBytes("second")));
            // The test expects Error for a report made on a thread other than the handler's, and
            // that report never reaches the client.
            results.Add(Task.Run(() => RpcServer.ReportProgress("other thread")).Result);
            response = "done";
            return true;
        });
        var progress = new List<string>();
        var client = new RpcClient(endpoint);

        Assert.Equal("done", client.MakeRequest("go", p =>
        {
            progress.Add(p);
            // Only the text report answers Success; the bytes "second" arrive at the text client
            // as a string and get BindingDisconnected, which the server sees as the return of
            // ReportProgress.
            return p == "first" ? RpcCallbackResult.Success : RpcCallbackResult.BindingDisconnected;
        }));
        Assert.Equal(new[] { "first", "second" }, progress);
        Assert.Equal(new[] { RpcCallbackResult.Success, RpcCallbackResult.BindingDisconnected, RpcCallbackResult.Error }, results);

        // A client without a progress callback answers Success.
        results.Clear();
        // With no progress callback, the client passes 0 back, which the server reads as Success.
        Assert.Equal("done", client.MakeRequest("go"));
        Assert.Equal(RpcCallbackResult.Success, results[0]);
        server.Stop();
    }

    [Fact]
    public async Task ReportProgressGoesToTheClientOfItsOwnRequest()
    {
        var endpoint = NewEndpoint();
        // The barrier holds each handler until both requests are running, so the two progress
        // reports overlap; after a 10 second timeout a lone handler goes on anyway.
        var bothRunning = new Barrier(2);
        var server = Serve(endpoint, (request, out response, clientPid) =>
        {
            bothRunning.SignalAndWait(TimeSpan.FromSeconds(10));
            // Each report carries its own request text, so a client that sees another client's
            // text would fail the assertions below.
            RpcServer.ReportProgress(request);
            return Echo(request, out response, clientPid);
        });

        List<string> Call(string text)
        {
            var progress = new List<string>();
            new RpcClient(endpoint).MakeRequest(text, p =>
            {
                progress.Add(p);
                return RpcCallbackResult.Success;
            });
            return progress;
        }

        var a = Task.Run(() => Call("a"));
        var b = Task.Run(() => Call("b"));
        Assert.Equal(new[] { "a" }, await a);
        Assert.Equal(new[] { "b" }, await b);
        server.Stop();
    }

    [Fact]
    public void HeartBeatsAreAnsweredByTheClient()
    {
        var endpoint = NewEndpoint();
        RpcCallbackResult heartBeat = default, heartBeat2 = default;
        // Calls both heartbeat kinds and keeps the client's answer to each.
        void Beat()
        {
            heartBeat = RpcServer.MakeHeartBeat();
            heartBeat2 = RpcServer.MakeHeartBeat2();
        }
        var server = Serve(endpoint, (request, out response, clientPid) =>
        {
            Beat();
            response = "";
            return true;
        }, (request, out response, clientPid) =>
        {
            Beat();
            response = Array.Empty<byte>();
            return true;
        });
        var client = new RpcClient(endpoint);
        var progress = new List<string>();
        var beats = 0;

        // A text client answers both from its heartbeat callback.
        client.MakeRequest("text", p =>
        {
            progress.Add(p);
            return RpcCallbackResult.Success;
        }, () =>
        {
            beats++;
            return RpcCallbackResult.Error;
        });
        // The progress callback sees nothing, because the "HeartBeat" payload is routed away from
        // it, and the Error returned by the heartbeat callback reaches the server for both kinds.
        Assert.Empty(progress);
        Assert.Equal(2, beats);
        Assert.Equal(RpcCallbackResult.Error, heartBeat);
        Assert.Equal(RpcCallbackResult.Error, heartBeat2);

        // A raw client gets MakeHeartBeat as the progress bytes "HeartBeat".
        client.MakeRawRequest(new byte[] { 0 }, p =>
        {
            progress.Add(Encoding.UTF8.GetString(p));
            return RpcCallbackResult.Success;
        }, () => RpcCallbackResult.BindingDisconnected);
        // MakeHeartBeat is answered by the progress callback (Success), while MakeHeartBeat2
        // reaches the heartbeat callback (BindingDisconnected).
        Assert.Equal(new[] { "HeartBeat" }, progress);
        Assert.Equal(RpcCallbackResult.Success, heartBeat);
        Assert.Equal(RpcCallbackResult.BindingDisconnected, heartBeat2);
        server.Stop();
    }

    [Fact]
    public void StoppedServerIsUnavailable()
    {
        var endpoint = NewEndpoint();
        var server = Serve(endpoint, Echo);
        var client = new RpcClient(endpoint);
        Assert.Equal("echo up", client.MakeRequest("up"));

        server.Stop();
        // After Stop nothing serves the endpoint, so the text client gets the JSON error with code
        // 1722 instead of an exception.
        Assert.Contains(@"""errorcode"":1722", client.MakeRequest("down"));
    }

    [Fact]
    public void UnavailableEndpointIsReported()
    {
        var client = new RpcClient(NewEndpoint());

        // The system text ends in a line break, which must come escaped to keep the JSON valid.
        Assert.Equal(@"{""type"":0,""percentage"":0,""errorcode"":1722,""errordesc"":""The RPC server is unavailable.\r\n"",""payload"":null}",
            client.MakeRequest("x"));
        // The raw path throws instead of returning JSON, with the same code, and the system text
        // as its message.
        var error = Assert.Throws<Win32Exception>(() => client.MakeRawRequest(new byte[] { 1 }));
        Assert.Equal(1722, error.NativeErrorCode);
        Assert.Equal("The RPC server is unavailable.\r\n", error.Message);
    }
}
