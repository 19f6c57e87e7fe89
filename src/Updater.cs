/*
 * Checks for a newer release in the background, and if the user agrees, downloads the installer,
 * checks its SHA-256 against the manifest and hands over to it. CheckOnStartup queues SafeCheck on
 * a thread-pool thread, which tries the manifest URLs from ManifestUrls in order through TryFetch
 * and compares versions with IsNewer. On the first usable newer manifest it marshals OfferUpdate
 * onto the owner form's UI thread. OfferUpdate calls Download, which resolves the URL with
 * ResolveDownloadUrl and streams the file while ProgressForm shows progress, then verifies the
 * hash, starts the installer and exits. The override file, download folder and update.log all live
 * under one per-user folder in LocalApplicationData.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Windows.Forms;
using System.Drawing;

namespace SolvaVel
{
    internal static class Updater
    {
        // 清单地址，按优先级排列（优先 /api/app-version，再退静态页）
        private static string[] ManifestUrls()
        {
            // 1) 运维覆盖：%LocalAppData%\obnevex\update_override.txt（一行一个 URL）
            try
            {
                // Each non-blank line starting with "http", matched case-insensitively so "https"
                // also passes, is kept in file order; any read error falls through to the built-in
                // URLs.
                string ovr = Path.Combine(DataDir(), "update_override.txt");
                if (File.Exists(ovr))
                {
                    var list = new List<string>();
                    foreach (var ln in File.ReadAllLines(ovr))
                    {
                        var u = ln == null ? "" : ln.Trim();
                        if (u.Length > 0 && u.StartsWith("http", StringComparison.OrdinalIgnoreCase)) list.Add(u);
                    }
                    // An override file with no qualifying line is ignored rather than disabling
                    // update checks.
                    if (list.Count > 0) return list.ToArray();
                }
            }
            catch { }
            // 2) 缺省退回官网线上源
            return new string[] {
                "https://updates.example/api/app-version",
                "https://downloads.example/downloads/version.json"
            };
        }
        private static string DataDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "obnevex");
        }
        private static string UpdateDir()
        {
            return Path.Combine(DataDir(), "update");
        }
        private static void Log(string msg)
        {
            // Any write failure is swallowed, so logging can never break the update flow;
            // File.AppendAllText does not create the folder.
            try { File.AppendAllText(Path.Combine(DataDir(), "update.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + "\r\n"); } catch { }
        }

        // 清理上次残留的下载临时目录（静态方法，启动时调用一次）
        public static void CleanTemp()
        {
            // Removes the whole download folder recursively, including any earlier installer; a
            // locked file makes this throw, and the error is ignored.
            try { if (Directory.Exists(UpdateDir())) Directory.Delete(UpdateDir(), true); } catch { }
        }

        // 启动后台检查更新
        public static void CheckOnStartup(Form owner)
        {
            // The check runs off the UI thread, so fetch timeouts of up to 6 seconds per URL do
            // not freeze the form; the owner needs a window handle by the time Invoke is called.
            ThreadPool.QueueUserWorkItem(delegate { SafeCheck(owner); });
        }

        private static void SafeCheck(Form owner)
        {
            try
            {
                string[] urls = ManifestUrls();
                for (int i = 0; i < urls.Length; i++)
                {
                    string url = urls[i];
                    Manifest m = TryFetch(url);
                    // A failed fetch returns null and a manifest without a version is also
                    // skipped, so the next URL is tried.
                    if (m == null || String.IsNullOrEmpty(m.Version)) continue; // 清单源不通，顺延下一个
                    // The first manifest with a version decides the outcome; an older, equal or
                    // unparseable version stops the loop without trying the remaining URLs.
                    if (!IsNewer(m.Version, AppMeta.Version))
                    {
                        Log("已是最新版本 v" + AppMeta.Version + "（清单 " + url + "）");
                        return;
                    }
                    Log("发现新版本 v" + m.Version + "（当前 v" + AppMeta.Version + "），清单 " + url);
                    // Invoke blocks this pool thread until the whole dialog, download and install
                    // flow on the UI thread returns; it throws if the form is already gone.
                    try { owner.Invoke((MethodInvoker)delegate { OfferUpdate(owner, m, url); }); }
                    catch { Log("窗口已关闭，放弃更新提示"); }
                    return;
                }
                // Reached only when every URL failed or returned no version.
                Log("未获取到有效版本清单（可能断网），跳过更新检查");
            }
            catch (Exception ex) { Log("检查更新异常: " + ex.Message); }
        }

        // 从 URL 拉清单
        private static Manifest TryFetch(string url)
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                // Timeout covers getting the response and ReadWriteTimeout covers each read from
                // the stream, both 6 seconds.
                req.Timeout = 6000; req.ReadWriteTimeout = 6000;
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream()))
                {
                    string json = sr.ReadToEnd();
                    // Missing fields come back null; a manifest is returned even without a
                    // version, and the caller filters it out.
                    return new Manifest
                    {
                        Version = JsonField(json, "version"),
                        File = JsonField(json, "file"),
                        Sha256 = JsonField(json, "sha256"),
                        Notes = JsonField(json, "notes"),
                    };
                }
            }
            catch (Exception ex) { Log("清单获取失败 " + url + ": " + ex.Message); return null; }
        }

        // 简易 JSON 字段取值
        private static string JsonField(string json, string name)
        {
            if (String.IsNullOrEmpty(json)) return null;
            // Only quoted string values match, with whitespace allowed around the colon, a
            // case-insensitive key and the first occurrence winning; {"version": "1.2.0"} gives
            // "1.2.0", while {"version": 120} gives null.
            var m = Regex.Match(json, "\"" + Regex.Escape(name) + "\"\\s*:\\s*(?:\"([^\"]*)\")", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : null;
        }

        // 版本号比较：remote > local 返回 true
        private static bool IsNewer(string remote, string local)
        {
            Version rv = null, lv = null;
            // A leading v or V is stripped, so "v1.2.0" parses as 1.2.0; Version.TryParse needs
            // two to four numeric parts, so "1" fails and the check returns false.
            try { rv = Version.TryParse((remote ?? "").TrimStart('v', 'V'), out rv) ? rv : null; } catch { }
            try { lv = Version.TryParse((local ?? "").TrimStart('v', 'V'), out lv) ? lv : null; } catch { }
            if (rv == null || lv == null) return false;
            // Parts are compared numerically, so remote "1.0.10" against local "1.0.1" is newer
            // because 10 is greater than 1.
            return rv > lv;
        }

        // 弹出对话框，用户同意则下载+校验+退出+启动安装器
        private static void OfferUpdate(Form owner, Manifest m, string manifestUrl)
        {
            try
            {
                string notes = String.IsNullOrEmpty(m.Notes) ? "" : "\r\n\r\n本次更新：" + m.Notes;
                DialogResult dr = MessageBox.Show(owner,
                    "发现新版本 v" + m.Version + "（当前 v" + AppMeta.Version + "）" + notes + "\r\n\r\n是否立即更新？更新完成后程序将自动重启。",
                    "obnevex - 发现新版本", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                // Any answer other than Yes, including closing the box, cancels.
                if (dr != DialogResult.Yes) { Log("用户取消更新"); return; }

                // The download runs on the UI thread and pumps messages itself, so the form stays
                // responsive.
                string path = Download(owner, m, manifestUrl);
                if (path == null) { MessageBox.Show(owner, "下载更新失败，请检查门店网络后重启程序重试。", "obnevex", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

                // SHA256 校验
                if (String.IsNullOrEmpty(m.Sha256))
                {
                    // Whether a hash is present is checked only after the download, so the file is
                    // already on disk and is deleted here.
                    Log("清单缺少 sha256 字段，无法校验更新包，放弃安装");
                    try { File.Delete(path); } catch { }
                    MessageBox.Show(owner, "更新包完整性校验失败，已取消本次更新。请稍后重试。", "obnevex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                {
                    // Sha256OfFile returns lowercase hex, and the manifest value is trimmed and
                    // compared case-insensitively, so uppercase hex in the manifest also matches.
                    string sha = Sha256OfFile(path);
                    if (!String.Equals(sha, m.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        Log("SHA256 校验不匹配（期望 " + m.Sha256 + " 实际 " + sha + "），放弃安装");
                        try { File.Delete(path); } catch { }
                        MessageBox.Show(owner, "更新包完整性校验失败，已取消本次更新。请稍后重试。", "obnevex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }

                // 校验通过 → 静默安装（完成后自动拉起 --launch）
                Log("启动静默安装: " + path);
                // The installer gets "/silent --launch" and is started through the shell rather
                // than as a plain child process.
                Process.Start(new ProcessStartInfo(path, "/silent --launch") { UseShellExecute = true });
                Application.Exit();
                // Application.Exit closes the forms, then Environment.Exit ends the process at
                // once right after the installer starts.
                Environment.Exit(0);
            }
            catch (Exception ex) { Log("更新流程异常: " + ex.Message); }
        }

        // 解析安装包下载地址：app-version 清单只给文件名(file)，
        // 下载走 /api/app-download。
        private static string ResolveDownloadUrl(Manifest m, string manifestUrl)
        {
            // An empty file field yields null, and Download logs this and aborts.
            if (!String.IsNullOrEmpty(m.File))
            {
                // 接口端点：/api/app-download
                if (manifestUrl.IndexOf("/api/app-version", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    var u = new Uri(manifestUrl);
                    return u.GetLeftPart(UriPartial.Authority) + "/api/app-download";
                }
                // 退化成目录直链（兼容旧清单格式）
                int slash = manifestUrl.LastIndexOf('/');
                if (slash >= 0) return manifestUrl.Substring(0, slash + 1) + m.File;
            }
            return null;
        }

        // 下载到临时目录带进度条，返回本地路径
        private static string Download(Form owner, Manifest m, string manifestUrl)
        {
            string dl = ResolveDownloadUrl(m, manifestUrl);
            if (String.IsNullOrEmpty(dl)) { Log("清单缺少安装包信息（file 字段），无法下载"); return null; }
            Log("开始下载: " + dl);
            string tmpPath = null;
            try
            {
                Directory.CreateDirectory(UpdateDir());
                // A fixed name is used, and FileMode.Create overwrites any earlier copy.
                tmpPath = Path.Combine(UpdateDir(), "ixvelix-setup-update.exe");

                var req = (HttpWebRequest)WebRequest.Create(dl);
                // 10 seconds to get the response, then up to 120 seconds for each read.
                req.Timeout = 10000; req.ReadWriteTimeout = 120000;
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var rs = resp.GetResponseStream())
                {
                    // ContentLength is -1 when the server sends no length, and SetProgress then
                    // shows only kilobytes.
                    long total = resp.ContentLength; // -1 未知

                    using (var prog = new ProgressForm())
                    {
                        prog.StartPosition = FormStartPosition.CenterScreen;
                        // Show is non-modal, so the copy loop below keeps running on this thread.
                        prog.Show();
                        using (var fs = new FileStream(tmpPath, FileMode.Create, FileAccess.Write))
                        {
                            byte[] buf = new byte[65536];
                            long done = 0; int n;
                            while ((n = rs.Read(buf, 0, buf.Length)) > 0)
                            {
                                fs.Write(buf, 0, n); done += n;
                                prog.SetProgress(done, total);
                                // Pumping messages after each 64 KB chunk lets the progress window
                                // repaint during the blocking read loop.
                                Application.DoEvents();
                            }
                        }
                        prog.Close();
                    }
                }
                Log("下载完成: " + tmpPath + "（" + new FileInfo(tmpPath).Length + " 字节）");
                return tmpPath;
            }
            catch (Exception ex)
            {
                Log("下载失败: " + ex.Message);
                // A partial file is removed on any failure, so a truncated installer is never left
                // behind.
                try { if (tmpPath != null && File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }
                return null;
            }
        }

        private static string Sha256OfFile(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                // The 32-byte hash becomes 64 lowercase hex characters.
                byte[] h = sha.ComputeHash(fs);
                var sb = new StringBuilder(h.Length * 2);
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        // 清单字段
        class Manifest
        {
            /// <summary>
            /// Each field is null when the manifest lacks it or gives it as a non-string value.
            /// </summary>
            public string Version;
            public string File;
            public string Sha256;
            public string Notes;
        }
    }

    // 简易进度条窗口
    internal class ProgressForm : Form
    {
        private Label lbl;
        private ProgressBar bar;
        private long lastDone;
        private long lastTotal;
        public ProgressForm()
        {
            this.Text = "obnevex - 正在更新";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            // Without a control box the user cannot close the window while the download is
            // running.
            this.ControlBox = false;
            this.MinimizeBox = false;
            this.MaximizeBox = false;
            this.ClientSize = new Size(360, 92);
            this.Font = new Font("Microsoft YaHei", 9f);
            this.StartPosition = FormStartPosition.CenterScreen;
            lbl = new Label { Text = "正在下载更新…" };
            lbl.SetBounds(16, 12, 328, 18);
            this.Controls.Add(lbl);
            bar = new ProgressBar();
            bar.SetBounds(16, 40, 328, 18);
            bar.Minimum = 0;
            // The bar is in percent, and SetProgress clamps its value to this range.
            bar.Maximum = 100;
            this.Controls.Add(bar);
        }
        public void SetProgress(long done, long total)
        {
            lastDone = done;
            lastTotal = total;
            if (total > 0)
            {
                // The multiplication is done in long before dividing; for example, 3,276,800 of
                // 6,553,600 bytes gives 50, shown as "50%（3200 / 6400 KB）".
                int p = (int)(done * 100 / total);
                // Clamped in case more bytes arrive than ContentLength announced.
                if (p < 0) p = 0; if (p > 100) p = 100;
                bar.Value = p;
                lbl.Text = "正在下载更新… " + p + "%（" + (done / 1024) + " / " + (total / 1024) + " KB）";
            }
            else lbl.Text = "正在下载更新… " + (done / 1024) + " KB";
            Application.DoEvents();
        }
    }

    /// <summary>
    /// IsNewer compares the manifest version against this constant, so it decides whether an update
    /// is offered.
    /// </summary>
    public static class AppMeta { public const string Version = "1.0.1"; }
}
