using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace SolvaVel
{
    internal static class Program
    {
        [DllImport("kernel32.dll", EntryPoint = "SetDllDirectory", SetLastError = true)]
        private static extern bool SetDllDirectory(string lpPathName);

        [STAThread]
        private static void Main()
        {
            // WebView2 依赖内嵌在单个 exe 里，原生加载器启动时释放到用户目录。
            string nativeDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "obnevex", "native");
            try
            {
                Directory.CreateDirectory(nativeDir);

                string loaderDest = Path.Combine(nativeDir, "WebView2Loader.dll");
                // IntPtr.Size is 8 only in a 64-bit process. The loader's bitness must match
                // the process or it will not load.
                string res = IntPtr.Size == 8
                    ? "MkNative.WebView2Loader.x64.dll"
                    : "MkNative.WebView2Loader.x86.dll";
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(res))
                {
                    // A file already present is reused while its length matches the embedded
                    // loader; one cut short or left from another release is written anew.
                    if (s != null && (!File.Exists(loaderDest) || new FileInfo(loaderDest).Length != s.Length))
                    {
                        using (FileStream fs = new FileStream(loaderDest, FileMode.Create, FileAccess.Write))
                            s.CopyTo(fs);
                    }
                }

                // Adds nativeDir to the native DLL search path so the WebView2 control can find
                // WebView2Loader.dll. This must run before any WebView2 type loads. Errors are
                // swallowed so startup always continues.
                SetDllDirectory(nativeDir);
            }
            catch
            {
            }

            // Serves the two WebView2 managed assemblies from embedded resources. It must be
            // registered before MainForm is constructed, because MainForm uses their types.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                string want = new AssemblyName(args.Name).Name;
                // Returning null for any other name leaves normal resolution in charge.
                if (want != "Microsoft.Web.WebView2.Core" && want != "Microsoft.Web.WebView2.WinForms") return null;
                // A copy already served is handed out again, so that every assembly that references
                // it sees the same types.
                foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies())
                    if (loaded.GetName().Name == want) return loaded;
                try
                {
                    using (Stream s = Assembly.GetExecutingAssembly()
                        .GetManifestResourceStream("MkDll." + want + ".dll"))
                    {
                        if (s == null) return null;
                        byte[] buf = new byte[s.Length];
                        s.Read(buf, 0, buf.Length);
                        return Assembly.Load(buf);
                    }
                }
                catch
                {
                    return null;
                }
            };

            bool createdNew;
            // createdNew is false when another process already holds this name. The using block
            // keeps the mutex alive for the whole of Application.Run.
            using (Mutex mutex = new Mutex(true, "SolvaVel_SingleInstance_2026", out createdNew))
            {
                if (!createdNew)
                {
                    MessageBox.Show("obnevex 已经在运行中。", "obnevex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                try { Updater.CleanTemp(); }
                catch { }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(CreateMainForm());
            }
        }

        // Kept out of Main: Mono loads MainForm's field types when it compiles the method that
        // constructs it, which must come after the resolver above is registered.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Form CreateMainForm()
        {
            return new MainForm();
        }
    }
}
