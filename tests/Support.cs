/*
 * Ui queues every window test body onto one background STA thread, so all windows and their
 * continuations share a single thread. Run blocks the calling test until its body finishes and
 * rethrows the body's exception. PumpUntil processes messages while it polls a condition. TestSite
 * serves fixed loopback answers.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Runtime.ExceptionServices;

namespace RetroWeatherRewind.Tests;

/// <summary>Runs window tests and pumps their messages.</summary>
internal static class Ui
{
    // Mono's WinForms posts every await's continuation to its first UI thread, so all run on one.
    private static readonly BlockingCollection<Action> Work = new();

    static Ui()
    {
        // A background thread, so it does not keep the test process alive.
        Thread thread = new(() => { foreach (Action work in Work.GetConsumingEnumerable()) work(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static void Run(Action body)
    {
        Exception? error = null;
        using ManualResetEventSlim done = new();
        Work.Add(() =>
        {
            // The exception is captured here and rethrown on the test thread;
            // ExceptionDispatchInfo keeps its original stack trace.
            try { body(); } catch (Exception e) { error = e; }
            done.Set();
        });
        done.Wait();
        if (error is not null)
            ExceptionDispatchInfo.Capture(error).Throw();
    }

    public static bool PumpUntil(Func<bool> done, double seconds)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        // Checks the condition before each 20 ms round of message processing.
        while (!done() && DateTime.Now < end)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        // Checks one final time, so a condition met right at the deadline still counts as true.
        return done();
    }
}

/// <summary>A loopback site answering each GET with one status and the body plus the query.</summary>
internal sealed class TestSite : IDisposable
{
    private readonly HttpListener _listener = new();

    public TestSite(int port, int status, string body)
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context = await _listener.GetContextAsync();
                // Echoing the query lets tests see which address was requested.
                byte[] data = System.Text.Encoding.UTF8.GetBytes(body + context.Request.Url.Query);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
        });
    }

    /// <summary>
    /// Closing stops the listener and frees the port for the next test that uses it.
    /// </summary>
    public void Dispose() => _listener.Close();
}
