/*
 * The constructor finds a free port by briefly binding a TcpListener to port 0. It then starts an
 * HttpListener on that address and runs Serve on a background thread until Dispose closes the
 * listener. Each request's body is read in full and recorded with the request under the Requests
 * lock, before Handler or Files answers it. The static helpers make a fresh temp folder per call
 * and reach non-public static members by reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;

// A loopback HTTP server for the tests: serves the bytes put in Files (with "Range: bytes=N-"
// answered 206 unless RangesIgnored), or what Handler answers, and records each request.
public sealed class Loopback : IDisposable
{
    /// <summary>
    /// Keys are absolute URL paths such as "/content/night-shift/.../video.cmv"; tests write them
    /// while Serve reads them.
    /// </summary>
    public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
    /// <summary>
    /// Requests and Bodies are appended together inside lock(Requests), so index i in both lists is
    /// the same request.
    /// </summary>
    public readonly List<HttpListenerRequest> Requests = new List<HttpListenerRequest>();
    public readonly List<byte[]> Bodies = new List<byte[]>();
    /// <summary>
    /// Returning true means the handler has sent the response itself; false falls through to the
    /// Files lookup.
    /// </summary>
    public Func<HttpListenerContext, bool> Handler;
    public bool RangesIgnored;
    public readonly string Url;
    private readonly HttpListener listener = new HttpListener();

    public Loopback()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = "http://127.0.0.1:" + port + "/";
        listener.Prefixes.Add(Url);
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    private void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            // GetContext throws once Dispose closes the listener, which ends the serving thread.
            try { context = listener.GetContext(); } catch (Exception) { return; }
            try
            {
                MemoryStream body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                lock (Requests) { Requests.Add(context.Request); Bodies.Add(body.ToArray()); }
                if (Handler != null && Handler(context)) continue;
                byte[] data;
                // Any path not in Files is answered 404 with an empty body.
                if (!Files.TryGetValue(context.Request.Url.AbsolutePath, out data)) { context.Response.StatusCode = 404; context.Response.Close(); continue; }
                Match range = Regex.Match(context.Request.Headers["Range"] ?? "", "^bytes=([0-9]+)-$");
                // Only an open-ended "bytes=N-" range is honoured. For example, "bytes=2000-" on a
                // 5000-byte file gives 206 with "bytes 2000-4999/5000" and 3000 bytes. Any other
                // form, or RangesIgnored, sends the whole file with the default status.
                long start = range.Success && !RangesIgnored ? long.Parse(range.Groups[1].Value) : 0;
                if (start > 0)
                {
                    context.Response.StatusCode = 206;
                    context.Response.AddHeader("Content-Range", "bytes " + start + "-" + (data.Length - 1) + "/" + data.Length);
                }
                context.Response.ContentLength64 = data.Length - start;
                context.Response.OutputStream.Write(data, (int)start, (int)(data.Length - start));
                context.Response.Close();
            }
            catch (Exception) { }
        }
    }

    public void Dispose() { listener.Close(); }

    public static string TempDir()
    {
        // A GUID-named folder under the temp path gives each call its own empty directory.
        string dir = Path.Combine(Path.GetTempPath(), "landavel-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static void SetStatic(Type type, string field, object value)
    {
        type.GetField(field, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static).SetValue(null, value);
    }

    public static object CallStatic(Type type, string method, params object[] args)
    {
        // Searches only non-public static methods, and unwraps TargetInvocationException so
        // callers see the method's own exception type and message.
        try { return type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }
}
