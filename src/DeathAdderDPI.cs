/*
 * Reads and sets a Razer mouse's sensor resolution by exchanging 90-byte command packets through a
 * HID feature report, either from command-line words or by starting a window when there are no
 * arguments. ListInterfaces walks the Windows SetupAPI list of present HID interfaces and opens
 * each path to read its vendor ID, product ID and feature report length. Open keeps only
 * interfaces whose feature report holds the 91-byte buffer, tries them from the highest interface
 * number down, and keeps the first that answers a firmware query. Every command is built by
 * BuildRequest (header, arguments, XOR checksum) and sent by Transact, which writes the feature
 * report, reads the reply, retries while the mouse reports busy, and checks the status and the
 * echoed command. Program maps RazerException and other exceptions to exit code 1 and usage
 * mistakes to 2.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace DeathAdderDpi
{
    /// <summary>
    /// Carries a message meant for the user; Main catches it apart from other exceptions and prints
    /// it after "Error:".
    /// </summary>
    public class RazerException : Exception
    {
        public RazerException(string message) : base(message) { }
    }

    /// <summary>One HID interface of a detected Razer device.</summary>
    public class HidInterfaceInfo
    {
        /// <summary>
        /// Device interface path as returned by SetupAPI, later passed straight to CreateFile.
        /// </summary>
        public string Path;
        public ushort VendorId;
        public ushort ProductId;
        /// <summary>
        /// Zero when the HID capabilities could not be read; Open needs at least FeatureBufferSize
        /// (91) here.
        /// </summary>
        public int FeatureReportLength;

        public override string ToString()
        {
            // {2,3} right-aligns the length in three characters, e.g. "VID_1532 PID_0043  feature
            // report  91 bytes  " followed by the path.
            return string.Format(CultureInfo.InvariantCulture,
                "VID_{0:X4} PID_{1:X4}  feature report {2,3} bytes  {3}",
                VendorId, ProductId, FeatureReportLength, Path);
        }
    }

    /// <summary>
    /// Talks to a Razer mouse over its HID feature-report control interface
    /// (report 0x00, 91 bytes: [reportId][90-byte packet]).
    /// </summary>
    public sealed class RazerDevice : IDisposable
    {
        public const ushort RazerVendorId = 0x1532;
        public const ushort DeathAdderChromaProductId = 0x0043;

        /// <summary>
        /// Clamp snaps every value sent to the mouse into this range and onto multiples of DpiStep.
        /// </summary>
        public const int MinDpi = 100;
        public const int MaxDpi = 10000;
        public const int DpiStep = 100;

        const int ReportSize = 90;          // bytes in the Razer packet
        /// <summary>
        /// HID feature report lengths count the report ID byte, so Open compares the reported
        /// length against 91 rather than 90.
        /// </summary>
        const int FeatureBufferSize = 1 + ReportSize; // report ID followed by the packet

        /// <summary>
        /// Written to byte 1 of every request; Transact does not compare it in the reply.
        /// </summary>
        const byte TransactionId = 0xFF;

        /// <summary>
        /// Each class/command pair lands in bytes 6 and 7 of a request, and Transact rejects a
        /// reply that does not echo both; each read command here is its write command plus 0x80
        /// (0x85 versus 0x05).
        /// </summary>
        const byte ClassInfo = 0x00;
        const byte CmdGetFirmware = 0x81;
        const byte CmdGetSerial = 0x82;

        const byte ClassMisc = 0x04;        // DPI is a "misc" command on this model
        const byte CmdSetDpi = 0x05;
        const byte CmdGetDpi = 0x85;

        /// <summary>
        /// Sent as the first argument byte of both the DPI read and the DPI write.
        /// </summary>
        public const byte StorageVolatile = 0x00;   // lost when the mouse is unplugged
        public const byte StoragePersistent = 0x01; // written to the mouse's own memory

        /// <summary>
        /// Owned by this object from construction; Dispose closes it, and Open disposes the object
        /// when its probe fails.
        /// </summary>
        readonly SafeFileHandle _handle;
        readonly string _path;

        RazerDevice(SafeFileHandle handle, string path)
        {
            _handle = handle;
            _path = path;
        }

        public string DevicePath { get { return _path; } }

        /// <summary>Every Razer HID interface currently attached, whether or not it is usable.</summary>
        public static List<HidInterfaceInfo> ListInterfaces(int vendorId, int productId)
        {
            // A negative vendorId or productId turns that filter off; CommandList passes -1 to see
            // every Razer product.
            var result = new List<HidInterfaceInfo>();
            Guid hidClass;
            Native.HidD_GetHidGuid(out hidClass);

            // PRESENT limits the set to devices attached now; DEVICEINTERFACE makes it a list of
            // interfaces of the HID class GUID rather than of devices.
            IntPtr set = Native.SetupDiGetClassDevs(ref hidClass, IntPtr.Zero, IntPtr.Zero,
                                                    Native.DIGCF.PRESENT | Native.DIGCF.DEVICEINTERFACE);
            // Failure is signalled with INVALID_HANDLE_VALUE (-1); zero is rejected as well.
            if (set == IntPtr.Zero || set == new IntPtr(-1))
                throw new RazerException("Could not enumerate HID devices: " + LastError());

            try
            {
                var iface = new Native.SP_DEVICE_INTERFACE_DATA();
                // cbSize must be set before the first enumeration call or SetupAPI refuses the
                // structure.
                iface.cbSize = Marshal.SizeOf(typeof(Native.SP_DEVICE_INTERFACE_DATA));

                // Ends at the first index where enumeration returns false, which is how SetupAPI
                // reports that no interfaces are left.
                for (uint index = 0; Native.SetupDiEnumDeviceInterfaces(set, IntPtr.Zero, ref hidClass, index, ref iface); index++)
                {
                    string path = GetInterfacePath(set, ref iface);
                    // Interfaces whose path or attributes cannot be read are skipped without an
                    // error, so an interface that cannot be opened at all is left out of the
                    // result.
                    if (path == null) continue;

                    HidInterfaceInfo info = Describe(path);
                    if (info == null) continue;
                    if ((vendorId >= 0 && info.VendorId != vendorId) ||
                        (productId >= 0 && info.ProductId != productId)) continue;

                    result.Add(info);
                }
            }
            finally
            {
                // Runs even if Describe throws, so the device information set is freed on every
                // path.
                Native.SetupDiDestroyDeviceInfoList(set);
            }
            return result;
        }

        static string GetInterfacePath(IntPtr deviceInfoSet, ref Native.SP_DEVICE_INTERFACE_DATA iface)
        {
            // First call with no buffer only reports the size needed for the detail structure; it
            // returns false by design, so its result is ignored and only needed is checked.
            uint needed = 0;
            Native.SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref iface, IntPtr.Zero, 0, out needed, IntPtr.Zero);
            if (needed == 0) return null;

            IntPtr buffer = Marshal.AllocHGlobal((int)needed);
            try
            {
                // cbSize is the size of the fixed part (6 bytes on x86, 8 on x64)
                Marshal.WriteInt32(buffer, IntPtr.Size == 8 ? 8 : 6);
                uint total;
                // Second call fills the buffer that was just sized; its cbSize field must already
                // hold the fixed-part size written above.
                if (!Native.SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref iface, buffer, needed, out total, IntPtr.Zero))
                    return null;
                // DevicePath follows the DWORD cbSize as a null-terminated UTF-16 string;
                // PtrToStringUni copies it into a managed string before the finally block frees
                // the buffer.
                return Marshal.PtrToStringUni(new IntPtr(buffer.ToInt64() + 4)); // skip the 4-byte header
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Opens the path just long enough to read attributes and capabilities; the handle is
        /// disposed on every path. Returns null if the path cannot be opened or the attributes call
        /// fails, but still returns an entry with length 0 when only the capabilities fail.
        /// </summary>
        static HidInterfaceInfo Describe(string path)
        {
            string error;
            SafeFileHandle handle = OpenPath(path, out error);
            if (handle == null) return null;
            try
            {
                var attributes = new Native.HIDD_ATTRIBUTES();
                attributes.Size = Marshal.SizeOf(typeof(Native.HIDD_ATTRIBUTES));
                if (!Native.HidD_GetAttributes(handle, ref attributes)) return null;

                int featureLength = GetFeatureReportLength(handle);
                return new HidInterfaceInfo
                {
                    Path = path,
                    VendorId = attributes.VendorID,
                    ProductId = attributes.ProductID,
                    FeatureReportLength = featureLength
                };
            }
            finally
            {
                handle.Dispose();
            }
        }

        static SafeFileHandle OpenPath(string path, out string error)
        {
            // read+write first, then no access at all:
            // some interfaces refuse one combination but allow another
            uint[] accessModes = {
                Native.GENERIC_READ | Native.GENERIC_WRITE,
                0,
            };
            // Keeps the error code of the first failed attempt only, so the message reports why
            // the read/write open failed rather than the zero-access one.
            int lastCode = 0;
            foreach (uint access in accessModes)
            {
                SafeFileHandle handle = Native.CreateFile(path, access,
                    Native.FILE_SHARE_READ | Native.FILE_SHARE_WRITE, IntPtr.Zero,
                    Native.OPEN_EXISTING, 0, IntPtr.Zero);
                if (!handle.IsInvalid)
                {
                    error = null;
                    return handle;
                }
                if (lastCode == 0) lastCode = Marshal.GetLastWin32Error();
                handle.Dispose();
            }
            // Failure is returned as null plus a message instead of an exception, so Describe can
            // skip the path and Open can record the reason and try the next interface.
            error = new Win32Exception(lastCode).Message;
            return null;
        }

        static int GetFeatureReportLength(SafeFileHandle handle)
        {
            IntPtr preparsed;
            // Returns 0 if no preparsed data can be had, which makes Open treat the interface as
            // unusable.
            if (!Native.HidD_GetPreparsedData(handle, out preparsed)) return 0;
            try
            {
                // Receives a HIDP_CAPS structure; its first fields are Usage, UsagePage,
                // InputReportByteLength and OutputReportByteLength, two bytes each, so
                // FeatureReportByteLength starts at offset 8.
                var raw = new byte[128];
                if (Native.HidP_GetCaps(preparsed, raw) != Native.HIDP_STATUS_SUCCESS) return 0;
                return BitConverter.ToUInt16(raw, 8); // FeatureReportByteLength
            }
            finally
            {
                // Preparsed data is allocated by HidD_GetPreparsedData and must be released with
                // HidD_FreePreparsedData.
                Native.HidD_FreePreparsedData(preparsed);
            }
        }

        public static RazerDevice Open()
        {
            // Uses the DeathAdder Chroma product ID; Program always opens the mouse this way.
            return Open(DeathAdderChromaProductId);
        }

        public static RazerDevice Open(int productId)
        {
            var all = ListInterfaces(RazerVendorId, productId);
            // No interface with this vendor and product ID means nothing is attached.
            if (all.Count == 0)
                throw new RazerException("No Razer device with VID_1532 PID_" + productId.ToString("X4", CultureInfo.InvariantCulture) + " is plugged in. Check the cable, then try again.");

            var candidates = new List<HidInterfaceInfo>();
            foreach (HidInterfaceInfo info in all)
            {
                // Only interfaces whose feature report fits [report ID][90-byte packet] can carry
                // Razer commands.
                if (info.FeatureReportLength >= FeatureBufferSize) candidates.Add(info);
            }
            if (candidates.Count == 0)
                throw new RazerException("Found the device, but none of its HID interfaces exposes the 90-byte Razer feature report. Run \"list\" to see what was detected.");

            // try the highest interface number first
            candidates.Sort((a, b) => InterfaceNumber(b.Path).CompareTo(InterfaceNumber(a.Path)));

            // Gathers one line per failed candidate so the final exception explains each
            // interface; paths without an "mi_" part sort last because InterfaceNumber returns -1
            // for them.
            var errors = new List<string>();
            foreach (HidInterfaceInfo info in candidates)
            {
                string error;
                SafeFileHandle handle = OpenPath(info.Path, out error);
                if (handle == null)
                {
                    errors.Add(InterfaceLabel(info.Path) + " -> cannot open: " + error);
                    continue;
                }
                // The device takes ownership of the handle here, so from now on the handle is
                // released only by disposing the device.
                var device = new RazerDevice(handle, info.Path);
                try
                {
                    // Reading the firmware works as a probe: any failure, whether sending,
                    // reading, a bad status or a mismatched echo, disposes this device and moves
                    // on to the next candidate.
                    device.GetFirmwareVersion();
                    return device;
                }
                catch (Exception e)
                {
                    errors.Add(InterfaceLabel(info.Path) + " -> " + e.Message);
                    device.Dispose();
                }
            }
            throw new RazerException("Found the mouse, but no interface answered the Razer protocol:" +
                Environment.NewLine + "  " + string.Join(Environment.NewLine + "  ", errors.ToArray()) +
                Environment.NewLine + "If Razer Synapse is running, close it and try again.");
        }

        public static string InterfaceLabel(string path)
        {
            int number = InterfaceNumber(path);
            // For example a path containing "mi_02" yields "interface MI_02"; a path without one
            // yields "interface ??".
            return number >= 0 ? "interface MI_" + number.ToString("00", CultureInfo.InvariantCulture) : "interface ??";
        }

        static int InterfaceNumber(string path)
        {
            // USB HID paths look like \\?\hid#vid_1532&pid_0043&mi_02#7&2...
            int at = path.IndexOf("mi_", StringComparison.OrdinalIgnoreCase);
            // Requires two characters after the first "mi_"; they are parsed as hexadecimal, so
            // "mi_02" gives 2 and "mi_0a" gives 10. Anything unparseable gives -1.
            if (at < 0 || at + 5 > path.Length) return -1;
            int value;
            if (int.TryParse(path.Substring(at + 3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
                return value;
            return -1;
        }

        // ---- protocol ---------------------------------------------------

        static byte[] BuildRequest(byte commandClass, byte commandId, byte dataSize, byte[] arguments)
        {
            // Layout is an 8-byte header, arguments from offset 8, checksum at 88. dataSize is
            // written as given and need not match the arguments: GetFirmwareVersion sends 0x02 and
            // GetSerialNumber 0x16 with no arguments at all.
            var report = new byte[ReportSize];
            report[0] = 0x00;                   // reserved status, always zero in requests
            report[1] = TransactionId;
            report[2] = 0x00;                   // remaining packets (upper byte)
            report[3] = 0x00;                   // remaining packets (lower byte)
            report[4] = 0x00;                   // protocol type
            report[5] = dataSize;
            report[6] = commandClass;
            report[7] = commandId;
            // Arguments must be in place before Crc runs, because the checksum covers bytes 8 to
            // 87 as well as the header.
            if (arguments != null) Buffer.BlockCopy(arguments, 0, report, 8, arguments.Length);
            report[88] = Crc(report);           // XOR of bytes 2..87
            report[89] = 0x00;                  // reserved
            return report;
        }

        static byte Crc(byte[] report)
        {
            // For the firmware request (size 0x02, class 0x00, id 0x81, everything else zero) the
            // result is 0x02 ^ 0x81 = 0x83; bytes 0, 1, 88 and 89 are never included.
            byte crc = 0;
            for (int i = 2; i < 88; i++) crc ^= report[i];
            return crc;
        }

        byte[] Transact(byte[] request)
        {
            // Wraps the 90-byte packet in the 91-byte feature buffer, with report ID 0 at index 0
            // and the packet from index 1.
            var outboundBuffer = new byte[FeatureBufferSize];
            outboundBuffer[0] = 0x00;          // report ID inside the buffer
            Buffer.BlockCopy(request, 0, outboundBuffer, 1, ReportSize);

            const int maxAttempts = 5;
            // Each attempt resends the same request; only a busy status leads to another attempt.
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                // A failure to send or read throws at once without retrying.
                if (!Native.HidD_SetFeature(_handle, outboundBuffer, outboundBuffer.Length))
                    throw new RazerException("Could not send the command to the mouse: " + LastError());

                // Short pause so the mouse has time to prepare its reply before it is read.
                Thread.Sleep(3);

                var inboundBuffer = new byte[FeatureBufferSize];
                // HidD_GetFeature takes the wanted report ID from the first byte of the buffer it
                // fills.
                inboundBuffer[0] = 0x00;
                if (!Native.HidD_GetFeature(_handle, inboundBuffer, inboundBuffer.Length))
                    throw new RazerException("Could not read the mouse's reply: " + LastError());

                var response = new byte[ReportSize];
                Buffer.BlockCopy(inboundBuffer, 1, response, 0, ReportSize);

                // Status 0x02 means success and 0x01 busy; every other value ends the call with a
                // message from DescribeStatus.
                byte status = response[0];
                if (status == 0x01) // busy - ask again
                {
                    // Back-off grows with the attempt: 10, 20, 30, 40 then 50 ms; after a fifth
                    // busy reply the loop ends and the exception below is thrown.
                    Thread.Sleep(10 * attempt);
                    continue;
                }
                if (status != 0x02)
                    throw new RazerException(DescribeStatus(status));

                // Bytes 6 and 7 are the command class and id; a reply for any other command is
                // rejected.
                if (response[6] != request[6] || response[7] != request[7])
                    throw new RazerException("The mouse answered a different command than the one sent.");

                return response;
            }
            throw new RazerException("The mouse reported \"busy\" " + maxAttempts + " times in a row.");
        }

        static string DescribeStatus(byte status)
        {
            switch (status)
            {
                case 0x00: return "The mouse did not pick up the command (status 0x00).";
                case 0x03: return "The mouse rejected the command (status 0x03, failure).";
                case 0x04: return "The mouse timed out handling the command (status 0x04).";
                case 0x05: return "This device does not support that command (status 0x05).";
                // Codes 0x01 and 0x02 are handled in Transact and never reach here; any other
                // unlisted code is printed in hex, e.g. 0x07 gives "Unexpected reply status
                // 0x07.".
                default: return "Unexpected reply status 0x" + status.ToString("X2", CultureInfo.InvariantCulture) + ".";
            }
        }

        // ---- commands ---------------------------------------------------

        public string GetFirmwareVersion()
        {
            // Major and minor versions come back in bytes 8 and 9; the minor part is padded to two
            // digits, so 1 and 3 give "v1.03". Open also uses this call as its probe.
            byte[] reply = Transact(BuildRequest(ClassInfo, CmdGetFirmware, 0x02, null));
            return "v" + reply[8].ToString(CultureInfo.InvariantCulture) + "." + reply[9].ToString("00", CultureInfo.InvariantCulture);
        }

        public string GetSerialNumber()
        {
            // Reads at most 22 bytes from offset 8, stops at the first zero byte, maps each byte
            // to one char, then trims surrounding spaces.
            byte[] reply = Transact(BuildRequest(ClassInfo, CmdGetSerial, 0x16, null));
            var sb = new StringBuilder();
            for (int i = 8; i < 8 + 22; i++)
            {
                if (reply[i] == 0) break;
                sb.Append((char)reply[i]);
            }
            return sb.ToString().Trim();
        }

        /// <summary>Reads the DPI currently in use. Values come back as 16-bit big-endian.</summary>
        public void GetDpi(out int dpiX, out int dpiY)
        {
            // Reads the persistent slot, which is why CommandSet uses this overload to confirm a
            // saved write.
            GetDpi(StoragePersistent, out dpiX, out dpiY);
        }

        public void GetDpi(byte storage, out int dpiX, out int dpiY)
        {
            // Only the storage byte is filled in; the remaining six argument bytes are sent as
            // zero.
            var arguments = new byte[7];
            arguments[0] = storage;
            byte[] reply = Transact(BuildRequest(ClassMisc, CmdGetDpi, 0x07, arguments));
            // Each axis is big-endian starting at byte 9: bytes 0x07 and 0x08 give (7 << 8) | 8 =
            // 1800.
            dpiX = (reply[9] << 8) | reply[10];
            dpiY = (reply[11] << 8) | reply[12];
        }

        /// <summary>
        /// Sets the sensor resolution. <paramref name="persist"/> true writes the value
        /// into the mouse's own memory so it survives being unplugged; false changes it
        /// only until the mouse loses power.
        /// </summary>
        public void SetDpi(int dpiX, int dpiY, bool persist)
        {
            // Values are clamped here even when the caller already did so, so the mouse only ever
            // receives 100..10000 in steps of 100.
            dpiX = Clamp(dpiX);
            dpiY = Clamp(dpiY);

            var arguments = new byte[7];
            arguments[0] = persist ? StoragePersistent : StorageVolatile;
            // Written big-endian, e.g. 1800 becomes 0x07, 0x08; the maximum 10000 (0x2710) fits in
            // 16 bits.
            arguments[1] = (byte)(dpiX >> 8);
            arguments[2] = (byte)(dpiX & 0xFF);
            arguments[3] = (byte)(dpiY >> 8);
            arguments[4] = (byte)(dpiY & 0xFF);
            // The reply is discarded; reaching the next line means Transact saw status 0x02 and
            // the echoed command.
            Transact(BuildRequest(ClassMisc, CmdSetDpi, 0x07, arguments));
        }

        /// <summary>Rounds to a whole of <see cref="DpiStep"/> and keeps it inside <see cref="MinDpi"/>..<see cref="MaxDpi"/>.</summary>
        public static int Clamp(int dpi)
        {
            // Rounds halves away from zero: 1849 gives 1800, 1850 gives 1900, 40 gives 0 and is
            // raised to 100, 12345 gives 12300 and is lowered to 10000, -250 gives -300 and is
            // raised to 100.
            int snapped = (int)Math.Round(dpi / (double)DpiStep, MidpointRounding.AwayFromZero) * DpiStep;
            if (snapped < MinDpi) snapped = MinDpi;
            if (snapped > MaxDpi) snapped = MaxDpi;
            return snapped;
        }

        internal static string LastError()
        {
            // Must be called directly after the failing native call, because later calls can
            // overwrite the recorded error code.
            return new Win32Exception(Marshal.GetLastWin32Error()).Message;
        }

        public void Dispose()
        {
            // Calls after the first do nothing because the handle is already closed.
            if (_handle != null && !_handle.IsClosed) _handle.Dispose();
        }
    }

    static class Program
    {
        internal const string AppTitle = "DeathAdder Chroma DPI";

        /// <summary>
        /// Tells AttachConsole to use the console of the process that started this one.
        /// </summary>
        const int AttachParentProcess = -1;

        [DllImport("kernel32.dll")]
        static extern bool AttachConsole(int processId);

        [STAThread]
        static int Main(string[] args)
        {
            // With no arguments the window runs until closed and the exit code is always 0.
            if (args.Length == 0)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
                return 0;
            }

            // Attaches so Console output reaches the console the program was started from; the
            // result is ignored and execution continues either way.
            AttachConsole(AttachParentProcess);
            try
            {
                // Exit codes: 0 on success, 1 for device or unexpected errors, 2 for usage
                // mistakes.
                return RunCommandLine(args);
            }
            catch (RazerException e)
            {
                Console.Error.WriteLine("Error: " + e.Message);
                return 1;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Unexpected error: " + e.Message);
                return 1;
            }
        }

        static int RunCommandLine(string[] args)
        {
            // Saving to the mouse is the default; -v or --volatile anywhere among the arguments
            // turns it off.
            bool persist = true;
            var words = new List<string>();
            foreach (string arg in args)
            {
                if (arg == "--volatile" || arg == "-v") { persist = false; continue; }
                // Help flags become the word "help", which acts as the command only when first:
                // "set -h" makes "help" the DPI value, so TryParseDpi rejects it and the exit code
                // is 2.
                if (arg == "-h" || arg == "--help" || arg == "/?") { words.Add("help"); continue; }
                words.Add(arg);
            }

            // With no words left, for instance only "-v", the command falls back to help.
            string command = words.Count > 0 ? words[0].ToLowerInvariant() : "help";

            if (command == "help") { PrintUsage(); return 0; }
            if (command == "list") return CommandList();

            // The device is opened before the command is checked, so an unknown command with no
            // mouse attached ends as a RazerException with exit code 1; the using block disposes
            // the device on every return.
            using (RazerDevice mouse = RazerDevice.Open())
            {
                switch (command)
                {
                    case "info": return CommandInfo(mouse);
                    case "get":
                    case "dpi": return CommandGet(mouse);
                    case "set": return CommandSet(mouse, words, persist);
                    default:
                        Console.Error.WriteLine("Unknown command \"" + words[0] + "\".");
                        Console.Error.WriteLine();
                        PrintUsage();
                        return 2;
                }
            }
        }

        static int CommandList()
        {
            // Product ID -1 lists interfaces of every Razer product, not just the DeathAdder
            // Chroma.
            var interfaces = RazerDevice.ListInterfaces(RazerDevice.RazerVendorId, -1);
            if (interfaces.Count == 0)
            {
                Console.WriteLine("No Razer (VID_1532) HID interfaces found.");
                return 1;
            }
            Console.WriteLine("Razer HID interfaces currently attached:");
            foreach (HidInterfaceInfo info in interfaces)
                Console.WriteLine("  " + info);
            Console.WriteLine();
            Console.WriteLine("Interfaces with a 91-byte feature report are the ones this tool can talk to.");
            return 0;
        }

        static int CommandInfo(RazerDevice mouse)
        {
            int x, y;
            mouse.GetDpi(out x, out y);
            // Fixed text; it matches because Open() always looks for product 0x0043.
            Console.WriteLine("Device    Razer DeathAdder Chroma (VID_1532 PID_0043)");
            Console.WriteLine("Firmware  " + mouse.GetFirmwareVersion());
            Console.WriteLine("Serial    " + mouse.GetSerialNumber());
            Console.WriteLine("DPI       " + FormatDpi(x, y));
            Console.WriteLine("HID path  " + mouse.DevicePath);
            return 0;
        }

        static int CommandGet(RazerDevice mouse)
        {
            int x, y;
            mouse.GetDpi(out x, out y);
            Console.WriteLine(FormatDpi(x, y));
            return 0;
        }

        static int CommandSet(RazerDevice mouse, List<string> words, bool persist)
        {
            // A DPI value is required; the mouse is already open at this point.
            if (words.Count < 2)
            {
                Console.Error.WriteLine("\"set\" needs a DPI value, for example: set 1800");
                return 2;
            }

            int x, y;
            if (!TryParseDpi(words[1], out x)) return 2;
            // A single value sets both axes; a second value replaces Y, and further words are
            // ignored.
            y = x;
            if (words.Count >= 3 && !TryParseDpi(words[2], out y)) return 2;

            int clampedX = RazerDevice.Clamp(x), clampedY = RazerDevice.Clamp(y);
            // For example "set 1850 99" prints that 1850 x 99 DPI becomes 1900 x 100 DPI.
            if (clampedX != x || clampedY != y)
                Console.WriteLine("Note: DPI is limited to " + RazerDevice.MinDpi + "-" + RazerDevice.MaxDpi +
                    " in steps of " + RazerDevice.DpiStep + ", so " + FormatDpi(x, y) + " becomes " + FormatDpi(clampedX, clampedY) + ".");

            mouse.SetDpi(clampedX, clampedY, persist);

            // Only a saved write is read back, since GetDpi reads the persistent slot and would
            // show the old stored value after a volatile change.
            if (persist)
            {
                int readbackX, readbackY;
                mouse.GetDpi(out readbackX, out readbackY);
                Console.WriteLine("DPI set to " + FormatDpi(readbackX, readbackY) + " and saved to the mouse.");
            }
            else
            {
                Console.WriteLine("DPI set to " + FormatDpi(clampedX, clampedY) +
                    " (not saved - the stored value returns when the mouse is unplugged).");
            }
            return 0;
        }

        static bool TryParseDpi(string text, out int dpi)
        {
            // NumberStyles.Integer allows surrounding whitespace and a sign, so negative numbers
            // parse and are later raised to 100 by Clamp.
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out dpi))
                return true;
            Console.Error.WriteLine("\"" + text + "\" is not a number.");
            return false;
        }

        internal static string FormatDpi(int dpiX, int dpiY)
        {
            // Equal axes print once: 1800 and 1800 give "1800 DPI", while 1800 and 900 give "1800
            // x 900 DPI".
            return dpiX == dpiY
                ? dpiX.ToString(CultureInfo.InvariantCulture) + " DPI"
                : dpiX.ToString(CultureInfo.InvariantCulture) + " x " + dpiY.ToString(CultureInfo.InvariantCulture) + " DPI";
        }

        static void PrintUsage()
        {
            // Written to standard output, including after an unknown command whose error lines go
            // to standard error.
            Console.WriteLine("DeathAdder Chroma DPI - reads and sets the sensor resolution over USB.");
            Console.WriteLine();
            Console.WriteLine("Usage:");
            Console.WriteLine("  DeathAdderDPI.exe                  open the window");
            Console.WriteLine("  DeathAdderDPI.exe get              print the current DPI");
            Console.WriteLine("  DeathAdderDPI.exe set <dpi>        set both axes");
            Console.WriteLine("  DeathAdderDPI.exe set <x> <y>      set the axes separately");
            Console.WriteLine("  DeathAdderDPI.exe info             firmware, serial and current DPI");
            Console.WriteLine("  DeathAdderDPI.exe list             every Razer HID interface found");
            Console.WriteLine();
            Console.WriteLine("Options:");
            Console.WriteLine("  -v, --volatile   apply without writing to the mouse's memory");
            Console.WriteLine();
            // Limits come from the RazerDevice constants, so the text follows any change to them.
            Console.WriteLine("DPI ranges from " + RazerDevice.MinDpi + " to " + RazerDevice.MaxDpi + " and is rounded to the nearest " + RazerDevice.DpiStep + ".");
        }
    }
}
