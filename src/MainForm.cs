/*
 * Hosts a web portal in a WebView2 control that fills a window sized to the primary screen. The
 * constructor sets the window size and the key handling, and the Load handler builds the browser
 * environment in a per-user data folder, locks down browser settings, hooks the navigation and
 * full-screen events, and only then navigates to HomeUrl. As each navigation starts, the shared
 * PrintBridge is exposed to page script when the target has the same scheme, host and port as
 * HomeUrl, and removed otherwise. A failed load that is neither an HTTP error nor cancelled is
 * replaced by a generated offline page whose button returns to the portal.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SolvaVel
{
    internal class MainForm : Form
    {
        private const string HomeUrl = "https://www.store-portal.example/";
        private WebView2 webView;
        /// <summary>
        /// One bridge instance serves every navigation. It is added to and removed from script
        /// under the name "printBridge".
        /// </summary>
        private readonly PrintBridge printBridge = new PrintBridge();

        public MainForm()
        {
            Text = "obnevex";
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;

            // The size is 90% of the working area, capped at 1280x800. For example, a 1920x1040
            // area gives 1728x936, which is capped to 1280x800, while a 1366x728 area gives
            // 1229x655.
            Rectangle work = Screen.PrimaryScreen.WorkingArea;
            int w = (int)(work.Width * 0.9);
            int h = (int)(work.Height * 0.9);
            if (w > 1280) w = 1280;
            if (h > 800) h = 800;
            ClientSize = new Size(w, h);
            // Set after ClientSize, so on a small screen the form grows to at least 900x600. For
            // example, a 900x600 working area gives 810x540, which is then raised to the minimum.
            MinimumSize = new Size(900, 600);

            try
            {
                // Reuses the executable's own icon. If extraction fails, the form keeps its
                // default icon.
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch
            {
            }

            webView = new WebView2();
            webView.Dock = DockStyle.Fill;
            Controls.Add(webView);

            // KeyPreview lets the form see keys before its child controls. Attaching the same
            // handler to the WebView2 control also catches F11 when that control raises the key
            // event.
            KeyPreview = true;
            KeyDown += OnKeyDown;
            webView.KeyDown += OnKeyDown;

            Load += OnFormLoad;
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // F11 is marked handled and its key press is suppressed. Every other key passes
            // through unchanged.
            if (e.KeyCode == Keys.F11)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                // F11 全屏功能已关闭
            }
        }

        /// <summary>
        /// Whenever page content takes full screen, script asks the document to leave it, through
        /// the standard call or the webkit-prefixed one. The script call is not awaited, and
        /// exceptions are ignored.
        /// </summary>
        private void OnFullScreenChanged(object sender, object e)
        {
            try
            {
                if (webView.CoreWebView2 != null && webView.CoreWebView2.ContainsFullScreenElement)
                {
                    webView.CoreWebView2.ExecuteScriptAsync(
                        "if (document.exitFullscreen) { document.exitFullscreen(); } else if (document.webkitExitFullscreen) { document.webkitExitFullscreen(); }");
                }
            }
            catch
            {
            }
        }

        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            try
            {
                // This runs on every navigation, so moving away from the portal origin withdraws
                // the bridge. Any exception is swallowed so the navigation still goes ahead.
                if (IsPortalUri(e.Uri))
                    webView.CoreWebView2.AddHostObjectToScript("printBridge", printBridge);
                else
                    webView.CoreWebView2.RemoveHostObjectFromScript("printBridge");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only scheme, host (ignoring case) and port are compared, so the path and query never
        /// matter. An address that differs only in path matches. An http address, or one with a
        /// non-default port, does not. A string that is not an absolute URI gives false.
        /// </summary>
        private static bool IsPortalUri(string uri)
        {
            Uri target;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out target)) return false;
            Uri home = new Uri(HomeUrl);
            return string.Equals(target.Scheme, home.Scheme, StringComparison.OrdinalIgnoreCase)
                && string.Equals(target.Host, home.Host, StringComparison.OrdinalIgnoreCase)
                && target.Port == home.Port;
        }

        /// <summary>
        /// Successful loads pass through untouched, and so do a server's own error page and a load
        /// cancelled by a newer navigation. On any other failure the current document is
        /// overwritten with the offline page. The catch keeps this async void handler from raising
        /// errors on the UI thread.
        /// </summary>
        private async void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (e.IsSuccess || e.HttpStatusCode >= 400 || e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
            try
            {
                string html = BuildOfflinePage(e.WebErrorStatus);
                // JsString turns the whole page into one quoted literal, so quotes and line breaks
                // in the markup cannot end the document.write argument early.
                await webView.CoreWebView2.ExecuteScriptAsync(
                    "document.open();document.write(" + JsString(html) + ");document.close();");
            }
            catch
            {
            }
        }

        /// <summary>离线兜底页：无网/超时/不可达。</summary>
        private static string BuildOfflinePage(CoreWebView2WebErrorStatus status)
        {
            string reason;
            // Disconnected and Timeout each get their own text, the five connection statuses share
            // one message, and every other status falls to the generic text.
            switch (status)
            {
                case CoreWebView2WebErrorStatus.Disconnected:
                    reason = "电脑当前未连接到网络，请检查网线或 Wi-Fi。"; break;
                case CoreWebView2WebErrorStatus.Timeout:
                    reason = "网络响应超时，可能是门店网络不稳定。"; break;
                case CoreWebView2WebErrorStatus.ServerUnreachable:
                case CoreWebView2WebErrorStatus.ConnectionAborted:
                case CoreWebView2WebErrorStatus.ConnectionReset:
                case CoreWebView2WebErrorStatus.CannotConnect:
                case CoreWebView2WebErrorStatus.HostNameNotResolved:
                    reason = "无法连接到盟客多多服务器，请检查门店网络后重试。"; break;
                default:
                    reason = "页面加载失败，请检查门店网络后重试。"; break;
            }
            // The reason is inserted without HTML escaping and only ever comes from the fixed
            // texts above. The button's target address is written here literally rather than taken
            // from HomeUrl, so both must change together.
            return "<!DOCTYPE html><html><head><meta charset='utf-8'>"
                 + "<title>obnevex - 网络未连接</title></head>"
                 + "<body style='margin:0;height:100vh;display:flex;align-items:center;justify-content:center;"
                 + "background:#0A2643;color:#fff;font-family:Microsoft YaHei,sans-serif;text-align:center'><div>"
                 + "<div style='width:72px;height:72px;margin:0 auto 22px;border-radius:18px;display:flex;"
                 + "align-items:center;justify-content:center;background:linear-gradient(135deg,#fa8c16,#c2410c);"
                 + "box-shadow:0 12px 30px rgba(234,88,12,.4)'><svg viewBox='0 0 24 24' width='40' height='40' fill='none' "
                 + "stroke='#fff' stroke-width='2' stroke-linecap='round' stroke-linejoin='round'>"
                 + "<path d='M3 17V9l4 4 5-7 5 7 4-4v8'/></svg></div>"
                 + "<h1 style='font-size:24px;margin:0 0 10px'>网络未连接</h1>"
                 + "<p style='color:#9db4d0;font-size:14px;margin:0 0 6px'>" + reason + "</p>"
                 + "<p style='color:#6e89ac;font-size:13px;margin:0 0 28px'>恢复网络后点击重连；收银高峰期建议检查路由器或改用手机热点。</p>"
                 + "<button onclick=\"location.href='https://www.store-portal.example/'\" style='background:#fa8c16;color:#fff;"
                 + "border:0;border-radius:8px;padding:11px 34px;font-size:15px;font-weight:600;cursor:pointer'>重新连接</button>"
                 + "</div></body></html>";
        }

        /// <summary>安全的 JS 字符串字面量。</summary>
        private static string JsString(string s)
        {
            // The extra 16 characters of capacity cover the two quotes plus a few escapes.
            var sb = new System.Text.StringBuilder(s.Length + 16);
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    // For example, the input a"b\ becomes the literal "a\"b\\" with its
                    // surrounding quotes.
                    case '\\': sb.Append("\\\\"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '<': sb.Append("\\u003c"); break;
                    default: if (c < 0x20) sb.Append("\\u" + ((int)c).ToString("x4")); else sb.Append(c); break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// The order here matters. The environment must exist before the settings are changed, and
        /// all three handlers are attached before Navigate, so the very first load already gets the
        /// bridge and the offline page.
        /// </summary>
        private async void OnFormLoad(object sender, EventArgs e)
        {
            try
            {
                // 固定 WebView2 用户数据目录，避免 exe 同目录权限问题
                string userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "obnevex", "WebView2Data");
                // A failure to create the folder is ignored. CreateAsync still receives the path
                // and raises any real problem itself.
                try { Directory.CreateDirectory(userDataFolder); } catch { }
                // A null browser folder lets WebView2 pick the installed runtime.
                var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder, null);
                await webView.EnsureCoreWebView2Async(env);

                var s = webView.CoreWebView2.Settings;
                s.AreDefaultContextMenusEnabled = false;
                s.AreDevToolsEnabled = false;
                s.IsZoomControlEnabled = false;
                s.IsStatusBarEnabled = false;

                webView.CoreWebView2.ContainsFullScreenElementChanged += OnFullScreenChanged;
                webView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
                webView.CoreWebView2.NavigationStarting += OnNavigationStarting;
                webView.CoreWebView2.Navigate(HomeUrl);

                // Runs inside the same try block, so an exception thrown here also shows the
                // runtime message below.
                Updater.CheckOnStartup(this);
            }
            catch (Exception ex)
            {
                // Any exception from the steps above leads to this message, not only a missing
                // runtime. The exception text is appended at the end.
                MessageBox.Show(
                    "程序需要「Microsoft Edge WebView2 运行时」支持，当前系统可能未安装。\n\n" +
                    "请先安装运行时（免费，微软官方），再重新打开本程序：\n" +
                    "https://go.microsoft.com/fwlink/p/?LinkId=2124703\n\n" +
                    "技术信息：" + ex.Message,
                    "obnevex - 缺少运行环境",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }
    }
}
