/*
 * Tests that the callback handler posts process notifications to a local HttpListener. In each
 * test that sends, a background task accepts the requests and records the body or a request count.
 * The handler is called synchronously on the test thread, and its progress reports are collected
 * by ListProgress for the assertions.
 */
using System.Net;
using System.Net.Sockets;
using CECommon;
using CECommon.Structures;
using Xunit;

namespace CECallbacks.Tests;

public class CallBackHandlerTests
{
    class ListProgress : IProgress<ProgressMessage>
    {
        /// <summary>
        /// Keeps messages in report order, so tests can check for a single entry or for the last
        /// one.
        /// </summary>
        public readonly List<ProgressMessage> Messages = new();
        public void Report(ProgressMessage value) => Messages.Add(value);
    }

    // An HttpListener on 127.0.0.1 at a free port.
    static HttpListener Listen(out Uri uri)
    {
        // Port 0 asks the OS for an unused port. The TcpListener is stopped so HttpListener can
        // bind that same port.
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        // HttpListener prefixes must end with a slash.
        uri = new Uri($"http://127.0.0.1:{((IPEndPoint)tcp.LocalEndpoint).Port}/callback/");
        tcp.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(uri.ToString());
        listener.Start();
        return listener;
    }

    [Theory]
    [InlineData(CallbackStates.ZonesApproved, "https://portal.test/zoneselection/7")]
    [InlineData(CallbackStates.ProcessComplete, "https://api.test/processes/7/download")]
    public async Task PostsNotificationJson(CallbackStates state, string url)
    {
        Global.PortalBaseUrl = new Uri("https://portal.test/");
        Global.ApiBaseUrl = new Uri("https://api.test/");
        using var listener = Listen(out var uri);
        // GetContext blocks, so the server side runs on a pool thread while the handler sends.
        var body = Task.Run(() =>
        {
            var context = listener.GetContext();
            var text = new StreamReader(context.Request.InputStream).ReadToEnd();
            // Closing the response completes the request so the handler's send can return.
            context.Response.Close();
            return text;
        });
        var progress = new ListProgress();
        new CallBackHandler().SendProcessNotification(uri, 7, state, progress);
        // The $$ raw string keeps the JSON braces literal. The state is expected as its enum name.
        Assert.Equal($$"""{"ProcessId":7,"State":"{{state}}","ZoneSelectionUrl":"{{url}}"}""", await body);
        Assert.Equal($"Sending callback notification to {uri}", Assert.Single(progress.Messages).Message);
    }

    [Fact]
    public void RetriesThreeTimesThenReportsFailure()
    {
        using var listener = Listen(out var uri);
        var attempts = 0;
        // Every request gets a 500. The loop ends only when disposing the listener makes
        // GetContext throw.
        Task.Run(() =>
        {
            while (true)
            {
                var context = listener.GetContext();
                attempts++;
                context.Response.StatusCode = 500;
                context.Response.Close();
            }
        });
        var progress = new ListProgress();
        new CallBackHandler().SendProcessNotification(uri, 7, CallbackStates.ZonesApproved, progress);
        // Four means one first try plus three retries, all finished before SendProcessNotification
        // returns.
        Assert.Equal(4, attempts);
        Assert.Equal("Callback notification failed", progress.Messages[^1].Message);
    }

    [Fact]
    public void NullCallbackUriReportsNothing()
    {
        var progress = new ListProgress();
        new CallBackHandler().SendProcessNotification(null, 7, CallbackStates.ZonesApproved, progress);
        Assert.Empty(progress.Messages);
    }
}
