/*
 * A COM-visible object handed to page script that lists printers, creates a print queue for a
 * newly attached USB printer, and sends raw bytes to a named printer. Each public method catches
 * its own errors and returns a string: a JSON array or an error object for listing, and status
 * prefixes (OK, FAIL, NO_DEVICE, ERROR) for the other two. Printer, port and driver lookups go
 * through WMI queries. Printing goes through RawPrinterHelper, which hands the bytes to the
 * spooler as a RAW document.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace SolvaVel
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class PrintBridge
    {
        /// <summary>
        /// Empty names and printers that IsVirtualPrinter flags are skipped, and the rest come back
        /// as a JSON array such as ["Receipt","Kitchen"]. On failure the result is an object with
        /// an "error" field instead, so callers must check which shape they got.
        /// </summary>
        public string GetPrinters()
        {
            try
            {
                List<string> names = new List<string>();
                foreach (string printerName in PrinterSettings.InstalledPrinters)
                {
                    if (string.IsNullOrEmpty(printerName)) continue;
                    if (IsVirtualPrinter(printerName))
                        continue;
                    names.Add(printerName);
                }
                return ToJsonArray(names);
            }
            catch (Exception ex)
            {
                return "{\"error\":" + QuoteJson(ex.Message) + "}";
            }
        }

        /// <summary>
        /// Handles at most one new device per call, namely the first USB printing device whose port
        /// no installed printer uses. For example, with usb001 already in use, a device whose ID
        /// ends in USB002 gets a queue on USB002 named with a fixed prefix plus the device name.
        /// Returns NO_DEVICE when there is no such device.
        /// </summary>
        public string AutoSetupPrinter()
        {
            try
            {
                // 1) 收集已安装打印机占用的端口（转小写后比较）
                List<string> installedPorts = new List<string>();
                // Ports are lowercased here and at the comparison below, so USB001 and usb001
                // count as the same port.
                foreach (string printerName in PrinterSettings.InstalledPrinters)
                {
                    string port = GetPrinterPort(printerName);
                    if (!string.IsNullOrEmpty(port)) installedPorts.Add(port.ToLower());
                }

                // 2) 扫描 USB 打印设备，找出尚未安装的新打印机（排除已安装端口）
                string newPort = null;
                string newName = null;
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    "SELECT Name, DeviceID FROM Win32_PnPEntity WHERE DeviceID LIKE '%USBPRINT%'"))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        // A missing DeviceID becomes "", so ExtractUsbPort finds no port and the
                        // device is skipped. A missing Name falls back to a generic label.
                        string deviceId = mo["DeviceID"] == null ? "" : mo["DeviceID"].ToString();
                        string name = mo["Name"] == null ? "USB打印机" : mo["Name"].ToString();
                        string port = ExtractUsbPort(deviceId);
                        if (string.IsNullOrEmpty(port)) continue;
                        if (installedPorts.Contains(port.ToLower())) continue;
                        newPort = port;
                        newName = name;
                        break;
                    }
                }

                if (newPort == null) return "NO_DEVICE";

                // 3) 驱动校验（Text Only 即可打印原始 ESC/POS 指令）
                if (!HasDriver("Generic / Text Only"))
                    return "FAIL:系统缺少「Generic / Text Only」驱动，请手动添加打印机后再试";

                // 4) 创建打印机队列
                string queueName = "前台小票机-" + newName;
                // Creating the queue through WMI can fail for lack of rights, which gives the FAIL
                // text. Unexpected errors elsewhere fall to the ERROR prefix.
                return CreatePrinterQueue(queueName, "Generic / Text Only", newPort)
                    ? "OK:" + queueName
                    : "FAIL:创建打印机队列失败，请右键以管理员身份运行本程序后重试";
            }
            catch (Exception ex)
            {
                return "ERROR:" + ex.Message;
            }
        }

        /// <summary>
        /// A printer is treated as virtual when its port starts with one of the listed prefixes, or
        /// contains PDF, XPS, FAX or Virtual in any case. FILE: and a port named MyPdfPort are both
        /// flagged, while USB001 is not. An empty port, a failed lookup or an error all give false,
        /// so that printer stays listed.
        /// </summary>
        private static bool IsVirtualPrinter(string printerName)
        {
            try
            {
                string port = GetPrinterPort(printerName);
                if (string.IsNullOrEmpty(port)) return false;
                string[] bad = { "PORTPROMPT:", "FILE:", "SHRFAX:", "NUL:" };
                foreach (string b in bad)
                    if (port.StartsWith(b, StringComparison.OrdinalIgnoreCase)) return true;
                if (port.IndexOf("PDF", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (port.IndexOf("XPS", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (port.IndexOf("FAX", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (port.IndexOf("Virtual", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// GetPrinters runs this once per installed printer, so each listing makes one WMI query
        /// per printer.
        /// </summary>
        private static string GetPrinterPort(string printerName)
        {
            try
            {
                // Backslashes (as in a network printer's name) are escaped and single quotes doubled
                // to stay inside the WQL string literal. Only the first matching row is read, and no
                // match or an error gives "".
                string q = "SELECT PortName FROM Win32_Printer WHERE Name = '" + printerName.Replace("\\", "\\\\").Replace("'", "''") + "'";
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(q))
                {
                    foreach (ManagementObject mo in s.Get())
                        return mo["PortName"] == null ? "" : mo["PortName"].ToString();
                }
            }
            catch { }
            return "";
        }

        private static string ExtractUsbPort(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId)) return "";
            // Takes "USB" plus trailing digits at the very end of the ID, in any case, and returns
            // it as written. An ID ending in usb002 gives usb002, and any other ending gives "".
            Match m = Regex.Match(deviceId, @"USB\d+$", RegexOptions.IgnoreCase);
            return m.Success ? m.Value : "";
        }

        /// <summary>
        /// LIKE with a trailing % is a prefix match, so any driver whose name starts with the given
        /// text counts. The first row found returns true. WMI errors give false, which
        /// AutoSetupPrinter reports as a missing driver.
        /// </summary>
        private static bool HasDriver(string driverName)
        {
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                    "SELECT Name FROM Win32_PrinterDriver WHERE Name LIKE '" + (driverName ?? "").Replace("'", "''") + "%'"))
                {
                    foreach (ManagementObject mo in s.Get()) return true;
                }
            }
            catch { }
            return false;
        }

        private static bool CreatePrinterQueue(string name, string driverName, string portName)
        {
            try
            {
                // UpdateOrCreate updates an existing queue that has the same name rather than
                // creating a second one. DeviceID is set to the same text as Name. Any exception,
                // including lack of rights, gives false.
                ManagementClass cls = new ManagementClass("Win32_Printer");
                ManagementObject obj = cls.CreateInstance();
                obj["Name"] = name;
                obj["DriverName"] = driverName;
                obj["PortName"] = portName;
                obj["DeviceID"] = name;
                PutOptions opts = new PutOptions();
                opts.Type = PutType.UpdateOrCreate;
                obj.Put(opts);
                return true;
            }
            catch { return false; }
        }

        public string Print(string printerName, string base64Data)
        {
            try
            {
                // Checks run in this order: printer name, then empty data, then Base64 decoding.
                // Each has its own ERROR text, and an invalid Base64 string is reported apart from
                // other exceptions.
                if (string.IsNullOrWhiteSpace(printerName))
                    return "ERROR:未指定打印机";
                if (string.IsNullOrWhiteSpace(base64Data))
                    return "ERROR:打印内容为空";

                byte[] bytes;
                try
                {
                    bytes = Convert.FromBase64String(base64Data);
                }
                catch (FormatException)
                {
                    return "ERROR:打印数据格式非法（不是合法 Base64）";
                }
                // The decoded bytes go to the printer unchanged, with no text encoding or layout
                // applied. A false result from the helper becomes a generic write-failure message.
                bool ok = RawPrinterHelper.SendBytesToPrinter(printerName, bytes);
                return ok ? "OK" : "ERROR:写入打印机失败，请检查打印机名称与驱动";
            }
            catch (Exception ex)
            {
                return "ERROR:" + ex.Message;
            }
        }

        private static string ToJsonArray(List<string> list)
        {
            string[] parts = new string[list.Count];
            for (int i = 0; i < list.Count; i++)
                parts[i] = QuoteJson(list[i]);
            // An empty list gives "[]".
            return "[" + string.Join(",", parts) + "]";
        }

        private static string QuoteJson(string s)
        {
            if (s == null) s = "";
            // Backslashes are doubled first so the backslashes added by later replacements are not
            // doubled again. A null becomes "" and a line break inside a message becomes \n, for
            // example.
            return "\"" + s.Replace("\\", "\\\\")
                          .Replace("\"", "\\\"")
                          .Replace("\r", "\\r")
                          .Replace("\n", "\\n") + "\"";
        }
    }

    /// <summary>
    /// Calls the ANSI entry points of the Windows spooler API, so printer and document names are
    /// marshaled as ANSI strings.
    /// </summary>
    public static class RawPrinterHelper
    {
        /// <summary>
        /// Field order follows the level-1 document info structure that StartDocPrinter receives:
        /// document name, output file, then data type.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class DOCINFOA
        {
            [MarshalAs(UnmanagedType.LPStr)] public string pDocName;
            [MarshalAs(UnmanagedType.LPStr)] public string pOutputFile;
            [MarshalAs(UnmanagedType.LPStr)] public string pDataType;
        }

        [DllImport("winspool.Drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPStr)] string szPrinter, out IntPtr hPrinter, IntPtr pd);

        [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool StartDocPrinter(IntPtr hPrinter, Int32 level, [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di);

        [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, Int32 dwCount, out Int32 dwWritten);

        public static bool SendBytesToPrinter(string printerName, byte[] bytes)
        {
            // Empty input returns false without opening the printer.
            if (string.IsNullOrEmpty(printerName) || bytes == null || bytes.Length == 0) return false;

            IntPtr hPrinter = IntPtr.Zero;
            DOCINFOA di = new DOCINFOA();
            di.pDocName = "obnevex 小票";
            di.pOutputFile = null;
            // The RAW data type makes the spooler pass the bytes straight to the device without
            // driver rendering.
            di.pDataType = "RAW";
            if (!OpenPrinter(printerName, out hPrinter, IntPtr.Zero)) return false;

            bool success = false;
            try
            {
                // If StartDocPrinter fails, nothing is written and success stays false. The
                // printer handle is still closed by the outer finally.
                if (StartDocPrinter(hPrinter, 1, di))
                {
                    try
                    {
                        StartPagePrinter(hPrinter);
                        // WritePrinter takes a pointer, so the bytes are copied into a CoTaskMem
                        // buffer that is freed after the write.
                        IntPtr pUnmanagedBytes = Marshal.AllocCoTaskMem(bytes.Length);
                        Marshal.Copy(bytes, 0, pUnmanagedBytes, bytes.Length);
                        int written;
                        success = WritePrinter(hPrinter, pUnmanagedBytes, bytes.Length, out written);
                        Marshal.FreeCoTaskMem(pUnmanagedBytes);
                        EndPagePrinter(hPrinter);
                    }
                    finally
                    {
                        EndDocPrinter(hPrinter);
                    }
                }
            }
            finally
            {
                ClosePrinter(hPrinter);
            }
            // True only when WritePrinter itself reported success. The inner finally ends the
            // document and the outer one closes the handle, on every path past OpenPrinter.
            return success;
        }
    }
}
