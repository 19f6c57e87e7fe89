/*
 * Helpers shared by the window and updater tests. A test points update checks at LocalServer.Root,
 * which serves fixed bodies and records what is asked, or at a FreePort address, which refuses
 * connections. It writes these addresses through OverrideScope, which puts the previous override
 * file back afterwards, and waits for results on its own thread with Until.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SolvaVel.Tests
{
    internal static class Support
    {
        /// <summary>Pumps the UI thread's messages until done() holds, for at most 30 s.</summary>
        public static void Until(Func<bool> done)
        {
            // The final Assert checks done once more, so a timeout fails the test rather than
            // returning quietly.
            DateTime end = DateTime.UtcNow.AddSeconds(30);
            while (!done() && DateTime.UtcNow < end)
            {
                // Callbacks that the stub queues with BeginInvoke run only when this thread
                // handles its messages.
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(done());
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose; after Stop the port is free again, so connecting to
            // it is refused unless something else binds it meanwhile.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }

    /// <summary>
    /// Keeps the data folder's update_override.txt for the test to point at local servers, so that
    /// no check reaches the built-in sources, and restores it afterwards.
    /// </summary>
    internal sealed class OverrideScope : IDisposable
    {
        public static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "obnevex");
        public static readonly string Override = Path.Combine(DataDir, "update_override.txt");
        private readonly string saved;

        public OverrideScope(params string[] lines)
        {
            Directory.CreateDirectory(DataDir);
            // A null value records that no file existed, so Dispose deletes the file instead of
            // rewriting it.
            saved = File.Exists(Override) ? File.ReadAllText(Override) : null;
            File.WriteAllLines(Override, lines);
        }

        public void Dispose()
        {
            if (saved == null) File.Delete(Override);
            else File.WriteAllText(Override, saved);
        }
    }

    /// <summary>Serves fixed bodies on 127.0.0.1 and records the paths asked for.</summary>
    internal sealed class LocalServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly List<string> asked = new List<string>();
        public readonly string Root = "http://127.0.0.1:" + Support.FreePort() + "/";

        public LocalServer(Dictionary<string, byte[]> bodies)
        {
            listener.Prefixes.Add(Root);
            listener.Start();
            // A background thread does not keep the process alive; closing the listener makes
            // GetContext throw, which ends the loop.
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext c;
                    try { c = listener.GetContext(); } catch { return; }
                    byte[] body;
                    // Every path is recorded before it is answered, 404s included.
                    lock (asked) asked.Add(c.Request.Url.AbsolutePath);
                    if (bodies.TryGetValue(c.Request.Url.AbsolutePath, out body))
                    {
                        c.Response.ContentLength64 = body.Length;
                        c.Response.OutputStream.Write(body, 0, body.Length);
                    }
                    else c.Response.StatusCode = 404;
                    c.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public string[] Asked
        {
            get { lock (asked) return asked.ToArray(); }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
