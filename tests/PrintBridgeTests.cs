/*
 * Checks PrintBridge against the WMI stub: each test writes repository lines, has cups-queues.sh
 * create CUPS queues for their printers, then calls the bridge and inspects its result strings and
 * the repository. The constructor points WMI_REPOSITORY, a process-wide variable, at a fresh
 * temporary folder, and Dispose removes the queue of every printer line present at that time
 * before deleting the folder and clearing the variable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace SolvaVel.Tests
{
    /// <summary>
    /// Runs on a WMI repository of its own; its printers get CUPS queues as stubs/cups-queues.sh
    /// adds them before a start, and lose them afterwards.
    /// </summary>
    public class PrintBridgeTests : IDisposable
    {
        /// <summary>
        /// Repository lines in the stub's format; the setup test expects the new printer's port to
        /// be USB002, the last part of Device's DeviceID, and its driver to be Driver's Name up to
        /// the first comma.
        /// </summary>
        private const string Receipt = "Win32_Printer\tName=obnevex-test-receipt\tPortName=USB001\tDriverName=Generic / Text Only";
        private const string Virtual = "Win32_Printer\tName=obnevex-test-pdf\tPortName=PDF-Writer:";
        private const string Device = "Win32_PnPEntity\tName=POS58\tDeviceID=USBPRINT\\GENERICPOS58\\7&2B5B4A4&0&USB002";
        private const string Driver = "Win32_PrinterDriver\tName=Generic / Text Only,3,Windows x64";

        private readonly string dir = Path.Combine(Path.GetTempPath(), "obnevex-wmi-" + Guid.NewGuid().ToString("N"));
        private readonly string repository;
        private readonly PrintBridge bridge = new PrintBridge();

        public PrintBridgeTests()
        {
            Directory.CreateDirectory(dir);
            repository = Path.Combine(dir, "wmi.txt");
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", repository);
        }

        private void Write(params string[] instances)
        {
            File.WriteAllLines(repository, instances);
            // The script path climbs four folders from the test output folder to the stubs folder;
            // a non-zero exit fails the test.
            Assert.Equal(0, Run("sh", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/cups-queues.sh") + "\" " + repository));
        }

        private static int Run(string file, string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false }))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        public void Dispose()
        {
            // Printers that AutoSetupPrinter added through Put are on this list too, so their
            // queues go as well; the exit codes of these lpadmin runs are not checked.
            foreach (string line in File.ReadAllLines(repository).Where(l => l.StartsWith("Win32_Printer\t")))
                Run("lpadmin", "-x \"" + line.Split('\t').First(f => f.StartsWith("Name=")).Substring(5) + "\"");
            Directory.Delete(dir, true);
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", null);
        }

        [Fact]
        public void ListsPhysicalPrintersOnly()
        {
            Write(Receipt, Virtual);
            string json = bridge.GetPrinters();
            Assert.StartsWith("[", json);
            Assert.Contains("\"obnevex-test-receipt\"", json);
            Assert.DoesNotContain("obnevex-test-pdf", json);
        }

        [Fact]
        public void SetsUpTheFirstUnusedUsbPrinterOnce()
        {
            Write(Receipt, Device, Driver);
            Assert.Equal("OK:前台小票机-POS58", bridge.AutoSetupPrinter());
            Assert.Single(File.ReadAllLines(repository), l => l.StartsWith("Win32_Printer\tName=前台小票机-POS58\t")
                && l.Contains("\tPortName=USB002") && l.Contains("\tDriverName=Generic / Text Only"));
            Assert.Contains("\"前台小票机-POS58\"", bridge.GetPrinters());
            // The device's port is now held by the new printer, so a second run finds nothing to
            // set up.
            Assert.Equal("NO_DEVICE", bridge.AutoSetupPrinter());
        }

        [Fact]
        public void SetupReportsWhatStopsIt()
        {
            // Without a Win32_PrinterDriver line, setup fails and writes no printer.
            Write(Receipt, Device);
            Assert.StartsWith("FAIL:", bridge.AutoSetupPrinter());
            Assert.DoesNotContain(File.ReadAllLines(repository), l => l.Contains("前台小票机"));

            // A missing repository makes the stub's file read throw, which the bridge reports as
            // ERROR:; Dispose still uses the original path kept in repository.
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", Path.Combine(dir, "missing.txt"));
            Assert.StartsWith("ERROR:", bridge.AutoSetupPrinter());
        }

        [Fact]
        public void PrintSendsTheDecodedBytesToThePrintersPort()
        {
            Write(Receipt);
            // The bytes include a zero and values above 0x7F, so any text conversion on the way
            // would change them.
            byte[] receipt = { 0x1B, 0x40, 0xD0, 0xA1, 0xC6, 0xB1, 0x00, 0x0A, 0x1D, 0x56, 0x00 };
            Assert.Equal("OK", bridge.Print("obnevex-test-receipt", Convert.ToBase64String(receipt)));
            // The test expects the data in a file named after the port, under ports in the
            // temporary folder.
            Assert.Equal(receipt, File.ReadAllBytes(Path.Combine(dir, "ports", "USB001")));
            Assert.StartsWith("ERROR:", bridge.Print("obnevex-test-unknown", Convert.ToBase64String(receipt)));
            Assert.StartsWith("ERROR:", bridge.Print("obnevex-test-receipt", "not base64!"));
        }
    }
}
