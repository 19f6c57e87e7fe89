/*
 * Drives the main window through the WebView2 stub on the test thread, reaching private members by
 * reflection to check its size rules, disabled browser features, F11 handling, offline page and
 * which origins get the print bridge. Each test gets a new instance, whose OverrideScope points
 * the update check at a refused local port and restores the override file in Dispose. Waits go
 * through Support.Until, which pumps the messages that the stub's navigation callbacks need.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace SolvaVel.Tests
{
    public class MainFormTests : IDisposable
    {
        /// <summary>
        /// Static is included so that the same flags find the static BuildOfflinePage as well as
        /// the instance fields.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        // The update check that the window's load starts asks a local port that refuses.
        private readonly OverrideScope scope = new OverrideScope("http://127.0.0.1:" + Support.FreePort() + "/version.json");

        public void Dispose()
        {
            scope.Dispose();
        }

        /// <summary>The window as Program.Main creates it; showing it runs its Load.</summary>
        internal static MainForm Open(out WebView2 view)
        {
            MainForm form = new MainForm();
            form.Show();
            view = form.Controls.OfType<WebView2>().Single();
            return form;
        }

        [Fact]
        public void WindowFollowsItsRulesAndNavigatesHome()
        {
            WebView2 view;
            using (MainForm form = Open(out view))
            {
                Rectangle work = Screen.PrimaryScreen.WorkingArea;
                // Worked example: a 1920 by 1040 working area gives 1728 by 936 at 90 percent,
                // capped to 1280 by 800, while 1366 by 728 gives 1229 by 655, the casts dropping
                // the fractions.
                Assert.Equal(new Size(Math.Min((int)(work.Width * 0.9), 1280), Math.Min((int)(work.Height * 0.9), 800)), form.ClientSize);
                Assert.Equal(new Size(900, 600), form.MinimumSize);
                CoreWebView2Settings s = view.CoreWebView2.Settings;
                Assert.False(s.AreDefaultContextMenusEnabled || s.AreDevToolsEnabled || s.IsZoomControlEnabled || s.IsStatusBarEnabled);

                KeyEventArgs f11 = new KeyEventArgs(Keys.F11);
                // OnKeyDown is protected, so it is invoked by reflection; it raises the view's
                // KeyDown, and the assert holds only if the form's handler marks F11 as handled
                // and suppressed.
                typeof(Control).GetMethod("OnKeyDown", Private).Invoke(view, new object[] { f11 });
                Assert.True(f11.Handled && f11.SuppressKeyPress);

                // The home host does not resolve here, so its navigation ends in the offline page.
                Support.Until(() => view.Text.Contains("无法连接到盟客多多服务器"));
            }
        }

        [Fact]
        public void BridgeIsOfferedOnlyToThePortalOrigin()
        {
            WebView2 view;
            using (MainForm form = Open(out view))
            {
                CoreWebView2 core = view.CoreWebView2;
                // hostObjects is the stub's private dictionary, so it shows what the page could
                // reach; the form's own printBridge instance must already be in it once the window
                // is shown.
                IDictionary objects = (IDictionary)typeof(CoreWebView2).GetField("hostObjects", Private).GetValue(core);
                Assert.Same(typeof(MainForm).GetField("printBridge", Private).GetValue(form), objects["printBridge"]);

                // NavigationStarting is raised inside Navigate before any loading, so the
                // dictionary is checked right after each call: plain http and port 8443 lose the
                // bridge, while https with other letter case and the explicit default port 443
                // still count as the portal.
                core.Navigate("http://www.store-portal.example/");
                Assert.False(objects.Contains("printBridge"));
                core.Navigate("https://WWW.Store-Portal.example:443/orders?id=1");
                Assert.True(objects.Contains("printBridge"));
                core.Navigate("https://www.store-portal.example:8443/");
                Assert.False(objects.Contains("printBridge"));
                core.Navigate("https://www.store-portal.example/");
                core.Navigate("https://other.example/");
                Assert.False(objects.Contains("printBridge"));
            }
        }

        [Fact]
        public void FailedLoadShowsTheOfflinePageAndALoadedPageStays()
        {
            WebView2 view;
            using (LocalServer server = new LocalServer(new Dictionary<string, byte[]> { { "/", Encoding.UTF8.GetBytes("portal page") } }))
            using (MainForm form = Open(out view))
            {
                // Waits for the home navigation's offline script first, so its completion is not
                // among those counted below.
                Support.Until(() => view.Text.StartsWith("document.open();"));
                int completed = 0;
                view.CoreWebView2.NavigationCompleted += delegate { completed++; };
                view.CoreWebView2.Navigate(server.Root);
                Support.Until(() => view.Text == "portal page");

                // The server's own error page (an empty 404) stays.
                view.CoreWebView2.Navigate(server.Root + "missing");
                // LocalServer answers the unknown path with an empty 404 body, which the stub
                // shows as the document.
                Support.Until(() => completed == 2);
                Assert.Equal("", view.Text);

                // A load that a newer navigation cancels leaves the newer page.
                TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
                silent.Start();
                // Nothing reads from this listener, so the request hangs until Stop; completion 3
                // belongs to the newer navigation, and completion 4, the stale one ending after
                // Stop, must leave that page.
                view.CoreWebView2.Navigate("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/");
                view.CoreWebView2.Navigate(server.Root);
                Support.Until(() => completed == 3 && view.Text == "portal page");
                silent.Stop();
                Support.Until(() => completed == 4);
                Assert.Equal("portal page", view.Text);

                // FreePort gives a port nothing listens on, so the connection is refused and the
                // form shows its offline script.
                view.CoreWebView2.Navigate("http://127.0.0.1:" + Support.FreePort() + "/");
                Support.Until(() => view.Text.StartsWith("document.open();"));
                Assert.Contains("无法连接到盟客多多服务器", view.Text);
            }
        }

        [Fact]
        public void OfflineReasonFollowsTheStatus()
        {
            MethodInfo page = typeof(MainForm).GetMethod("BuildOfflinePage", Private);
            Assert.Contains("网络响应超时", (string)page.Invoke(null, new object[] { CoreWebView2WebErrorStatus.Timeout }));
            Assert.Contains("电脑当前未连接到网络", (string)page.Invoke(null, new object[] { CoreWebView2WebErrorStatus.Disconnected }));
            Assert.Contains("页面加载失败", (string)page.Invoke(null, new object[] { CoreWebView2WebErrorStatus.Unknown }));
        }

        [Fact]
        public void PageIsToldToLeaveFullscreen()
        {
            WebView2 view;
            using (MainForm form = Open(out view))
            {
                CoreWebView2 core = view.CoreWebView2;
                // A field-like event is backed by a private field of the same name holding the
                // subscribed delegate, so invoking it stands in for the event the stub never
                // raises.
                FieldInfo changed = typeof(CoreWebView2).GetField("ContainsFullScreenElementChanged", Private);
                view.Text = "";
                ((EventHandler<object>)changed.GetValue(core))(core, null);
                Assert.Equal("", view.Text);

                // Reflection sets it even though its setter is private.
                typeof(CoreWebView2).GetProperty("ContainsFullScreenElement").SetValue(core, true);
                ((EventHandler<object>)changed.GetValue(core))(core, null);
                Assert.Contains("document.exitFullscreen()", view.Text);
            }
        }
    }
}
