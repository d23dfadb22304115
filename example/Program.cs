// Example for both libraries:
//   serve [endpoint]           serves text and raw requests until Enter or Ctrl+C
//   send TEXT [endpoint]       makes a text request
//   send-raw TEXT [endpoint]   makes a raw request with the UTF-8 bytes of TEXT
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using Evritra.Vantage;
using Evritra.Vantage.RpcCommon;

// TEXT comes before the endpoint for send and send-raw, so the endpoint is at index 1 for serve
// and index 2 otherwise; for "send hi" index 2 is missing and ElementAtOrDefault gives null.
var endpoint = args.ElementAtOrDefault(args.FirstOrDefault() == "serve" ? 1 : 2);
// A null endpoint selects the parameterless constructor and so the library's default endpoint.
var client = endpoint == null ? new RpcClient() : new RpcClient(endpoint);
switch (args.FirstOrDefault())
{
    case "serve":
        var server = endpoint == null ? new RpcServer() : new RpcServer(endpoint);
        // Each handler sets the response through its out parameter and gets the caller's process
        // id.
        var started = server.Start((request, out response, clientPid) =>
        {
            Console.WriteLine($"text request from process {clientPid}: {request}");
            // ReportProgress and MakeHeartBeat2 return the client's callback answer; request "abc"
            // reports "working on 3 characters".
            Console.WriteLine($"progress: {RpcServer.ReportProgress($"working on {request.Length} characters")}");
            Console.WriteLine($"heartbeat: {RpcServer.MakeHeartBeat2()}");
            response = request.ToUpperInvariant();
            return true;
        }, (request, out response, clientPid) =>
        {
            Console.WriteLine($"raw request from process {clientPid}: {request.Length} bytes");
            // The cast keeps only the low byte of the length, so a 300-byte request reports 44.
            Console.WriteLine($"progress: {RpcServer.ReportProgress(new[] { (byte)request.Length })}");
            Console.WriteLine($"heartbeat: {RpcServer.MakeHeartBeat2()}");
            response = request.Reverse().ToArray();
            return true;
        });
        if (!started)
        {
            Console.Error.WriteLine("could not serve the endpoint (is it served already?)");
            return 1;
        }

        Console.WriteLine("serving; Enter or Ctrl+C stops");
        var stop = new ManualResetEventSlim();
        // Cancelling the event keeps the process alive, so Ctrl+C falls through to server.Stop
        // like Enter does.
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            stop.Set();
        };
        // As a background thread, a ReadLine still pending after Ctrl+C does not keep the process
        // running.
        new Thread(() =>
        {
            Console.ReadLine();
            stop.Set();
        }) { IsBackground = true }.Start();
        stop.Wait();
        server.Stop();
        return 0;

    // The guard requires TEXT; a bare "send" falls to the usage message and exit code 2.
    case "send" when args.Length > 1:
        // The text path reports failures as JSON in the answer rather than throwing, so it needs
        // no try.
        Console.WriteLine("answer: " + client.MakeRequest(args[1], progress =>
        {
            Console.WriteLine("progress: " + progress);
            return RpcCallbackResult.Success;
        }, HeartBeat));
        return 0;

    // The raw path throws Win32Exception on a non-zero native status, caught below to print the
    // code and return 1.
    case "send-raw" when args.Length > 1:
        try
        {
            var answer = client.MakeRawRequest(Encoding.UTF8.GetBytes(args[1]), progress =>
            {
                Console.WriteLine("progress: " + Convert.ToHexString(progress));
                return RpcCallbackResult.Success;
            }, HeartBeat);
            Console.WriteLine("answer: " + Encoding.UTF8.GetString(answer));
            return 0;
        }
        catch (Win32Exception e)
        {
            Console.WriteLine($"error {e.NativeErrorCode}: {e.Message}");
            return 1;
        }

    default:
        Console.Error.WriteLine("usage: serve [endpoint] | send TEXT [endpoint] | send-raw TEXT [endpoint]");
        return 2;
}

// Shared by both send paths; its answer returns to the server's heartbeat call.
static RpcCallbackResult HeartBeat()
{
    Console.WriteLine("heartbeat");
    return RpcCallbackResult.Success;
}
