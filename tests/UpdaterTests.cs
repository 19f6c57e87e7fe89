/*
 * Tests Updater by calling its private static members through reflection and by reading the log it
 * appends to in the data folder. Each instance starts with an empty override file and notes the
 * log's length, so NewLog returns only what the test added. Tests then write their own source
 * addresses into the override, served by LocalServer or refused through a FreePort address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace SolvaVel.Tests
{
    public class UpdaterTests : IDisposable
    {
        private static readonly string LogFile = Path.Combine(OverrideScope.DataDir, "update.log");
        private readonly OverrideScope scope = new OverrideScope();
        /// <summary>
        /// The length is in bytes, not characters, because NewLog slices the raw bytes at this
        /// offset.
        /// </summary>
        private readonly int logStart = File.Exists(LogFile) ? File.ReadAllBytes(LogFile).Length : 0;

        public void Dispose()
        {
            scope.Dispose();
        }

        private string NewLog()
        {
            byte[] all = File.Exists(LogFile) ? File.ReadAllBytes(LogFile) : new byte[0];
            return Encoding.UTF8.GetString(all, logStart, all.Length - logStart);
        }

        /// <summary>
        /// Invoke wraps any exception from the called method in TargetInvocationException.
        /// </summary>
        private static object Call(string name, params object[] args)
        {
            return typeof(Updater).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        private static object Manifest(string version, string file, string sha256)
        {
            // Manifest is a private nested type whose Version, File and Sha256 are public fields.
            Type type = typeof(Updater).GetNestedType("Manifest", BindingFlags.NonPublic);
            object m = Activator.CreateInstance(type);
            type.GetField("Version").SetValue(m, version);
            type.GetField("File").SetValue(m, file);
            type.GetField("Sha256").SetValue(m, sha256);
            return m;
        }

        private static byte[] Utf8(string s)
        {
            return Encoding.UTF8.GetBytes(s);
        }

        [Fact]
        public void StartupCheckStopsAtTheFirstSourceWithAVersion()
        {
            // Opening the window starts the check; the first source already reports the running
            // version, so the second one's higher version must never be asked for.
            using (LocalServer server = new LocalServer(new Dictionary<string, byte[]>
            {
                { "/api/app-version", Utf8("{\"version\":\"" + AppMeta.Version + "\",\"file\":\"setup.exe\"}") },
                { "/downloads/version.json", Utf8("{\"version\":\"99.0.0\"}") },
            }))
            {
                File.WriteAllLines(OverrideScope.Override, new[] { server.Root + "api/app-version", server.Root + "downloads/version.json" });
                WebView2 view;
                using (MainFormTests.Open(out view))
                    Support.Until(() => NewLog().Contains("已是最新版本 v" + AppMeta.Version + "（清单 " + server.Root + "api/app-version）"));
                Assert.Equal(new[] { "/api/app-version" }, server.Asked);
            }
        }

        [Fact]
        public void FailedOrVersionlessSourceMovesOnToTheNext()
        {
            // The refused address and a numeric version both count as failures to move past, and a
            // leading v is accepted, so b.json is where the search ends.
            using (LocalServer server = new LocalServer(new Dictionary<string, byte[]>
            {
                { "/a.json", Utf8("{\"file\":\"setup.exe\",\"version\":1}") },
                { "/b.json", Utf8("{\"version\":\"v" + AppMeta.Version + "\"}") },
            }))
            {
                string refused = "http://127.0.0.1:" + Support.FreePort() + "/v.json";
                File.WriteAllLines(OverrideScope.Override, new[] { refused, server.Root + "a.json", server.Root + "b.json" });
                // The array is spelled out because a lone null passed for params would make args
                // itself null.
                Call("SafeCheck", new object[] { null });
                Assert.Contains("清单获取失败 " + refused, NewLog());
                Assert.Contains("已是最新版本 v" + AppMeta.Version + "（清单 " + server.Root + "b.json）", NewLog());
                Assert.Equal(new[] { "/a.json", "/b.json" }, server.Asked);
            }
        }

        [Fact]
        public void OverrideKeepsHttpLinesElseTheBuiltInSources()
        {
            // Worked example: the blank line is dropped, surrounding spaces are trimmed, ftp is
            // rejected, and the scheme is matched regardless of case but kept as written.
            File.WriteAllLines(OverrideScope.Override, new[] { "", "  https://a.test/version.json  ", "ftp://b.test/version.json", "HTTP://c.test/api/app-version" });
            Assert.Equal(new[] { "https://a.test/version.json", "HTTP://c.test/api/app-version" }, (string[])Call("ManifestUrls"));

            File.Delete(OverrideScope.Override);
            string[] builtIn = (string[])Call("ManifestUrls");
            Assert.NotEmpty(builtIn);
            // When no line qualifies, the built-in list is used, as if the file were absent.
            File.WriteAllLines(OverrideScope.Override, new[] { " ", "ftp://b.test/version.json" });
            Assert.Equal(builtIn, (string[])Call("ManifestUrls"));
        }

        [Fact]
        public void VersionsAndDownloadAddressesFollowTheirRules()
        {
            // Parts compare as numbers, so 10 beats 9; a leading v or V is ignored, an equal
            // version is not newer, and a text version never is.
            Assert.True((bool)Call("IsNewer", "v1.0.10", "1.0.9"));
            Assert.False((bool)Call("IsNewer", "V1.0.1", "1.0.1"));
            Assert.False((bool)Call("IsNewer", "1.0.0", "1.0.1"));
            Assert.False((bool)Call("IsNewer", "latest", "1.0.1"));

            object m = Manifest("1.0.2", "setup.exe", null);
            // An api/app-version source downloads from api/app-download on the same host and port
            // without the query; any other source takes file from its own folder, and no file
            // gives null.
            Assert.Equal("https://u.test:8443/api/app-download", Call("ResolveDownloadUrl", m, "https://u.test:8443/api/app-version?channel=store"));
            Assert.Equal("https://d.test/downloads/setup.exe", Call("ResolveDownloadUrl", m, "https://d.test/downloads/version.json"));
            Assert.Null(Call("ResolveDownloadUrl", Manifest("1.0.2", null, null), "https://d.test/downloads/version.json"));
        }

        /// <summary>
        /// One case has no digest, the other a digest that does not match the body.
        /// </summary>
        [Theory]
        [InlineData(null, "清单缺少 sha256 字段")]
        [InlineData("0000", "SHA256 校验不匹配")]
        public void UnverifiedDownloadIsDeletedAndNotInstalled(string sha256, string logged)
        {
            using (LocalServer server = new LocalServer(new Dictionary<string, byte[]> { { "/downloads/setup.exe", Utf8("installer") } }))
            using (Form owner = new Form())
            using (Timer answer = new Timer { Interval = 100 })
            {
                // Answers every dialog with Yes: the offer, then the failure notice.
                answer.Tick += delegate
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                        f.DialogResult = DialogResult.Yes;
                };
                // The WinForms timer ticks on this thread, and modal dialogs pump messages, so
                // ticks arrive while OfferUpdate waits in a dialog; setting DialogResult closes
                // that dialog.
                answer.Start();
                Call("OfferUpdate", owner, Manifest("99.0.0", "setup.exe", sha256), server.Root + "downloads/version.json");
                Assert.Equal(new[] { "/downloads/setup.exe" }, server.Asked);
            }
            // In both cases the body downloads, then the check fails, no install starts and no
            // installer file is left.
            Assert.Contains("下载完成", NewLog());
            Assert.Contains(logged, NewLog());
            Assert.DoesNotContain("启动静默安装", NewLog());
            Assert.False(File.Exists(Path.Combine(OverrideScope.DataDir, "update", "ixvelix-setup-update.exe")));
        }
    }
}
