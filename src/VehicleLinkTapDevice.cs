using System;
using System.ComponentModel;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace VelriNia
{
    /// <summary>
    /// Direkter Zugriff auf einen TAP-Windows6 Adapter (\\.\Global\{GUID}.tap): ein Read liefert
    /// einen Ethernet-Rahmen, ein Write sendet einen in den Windows-Netzwerkstapel.
    /// </summary>
    internal sealed class VehicleLinkTapDevice : IDisposable
    {
        private const uint GENERIC_READ = 0x80000000;
        private const uint GENERIC_WRITE = 0x40000000;
        private const uint OPEN_EXISTING = 3;
        private const uint FILE_ATTRIBUTE_SYSTEM = 0x4;
        private const uint FILE_FLAG_OVERLAPPED = 0x40000000;
        private const int ERROR_IO_PENDING = 997;
        // TAP_WIN_CONTROL_CODE(n, METHOD_BUFFERED) = CTL_CODE(FILE_DEVICE_UNKNOWN, n, METHOD_BUFFERED, FILE_ANY_ACCESS).
        private const uint TAP_WIN_IOCTL_GET_MAC = (0x22 << 16) | (1 << 2);
        private const uint TAP_WIN_IOCTL_SET_MEDIA_STATUS = (0x22 << 16) | (6 << 2);

        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
            IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode, byte[] lpInBuffer,
            int nInBufferSize, byte[] lpOutBuffer, int nOutBufferSize, out int lpBytesReturned, ref NativeOverlapped lpOverlapped);

        [DllImport("kernel32.dll", EntryPoint = "GetOverlappedResult", SetLastError = true)]
        private static extern bool GetOverlappedResult(SafeFileHandle hFile, ref NativeOverlapped lpOverlapped,
            out int lpNumberOfBytesTransferred, bool bWait);

        [DllImport("kernel32.dll", EntryPoint = "CancelIoEx", SetLastError = true)]
        private static extern bool CancelIoEx(SafeFileHandle hFile, IntPtr lpOverlapped);

        private readonly SafeFileHandle handle;
        private readonly FileStream stream;
        private readonly SemaphoreSlim writeGate = new SemaphoreSlim(1, 1);
        private readonly byte[] mac;
        private int disposed;

        public byte[] Mac { get { return mac; } }

        private VehicleLinkTapDevice(SafeFileHandle handle, byte[] mac)
        {
            this.handle = handle;
            this.mac = mac;
            // Puffergröße 1 = ungepuffert: jeder Read/Write ist genau ein Rahmen des Treibers.
            stream = new FileStream(handle, FileAccess.ReadWrite, 1, true);
        }

        /// <summary>
        /// Opens the TAP adapter with this IPv4 interface index, reads its MAC and sets its media
        /// status to connected. Throws when the adapter or the driver cannot be reached.
        /// </summary>
        public static VehicleLinkTapDevice Open(int ifIndex)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                throw new PlatformNotSupportedException("Der VehicleLink TAP-Adapter ist nur unter Windows verfügbar.");

            string guid = null;
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                try
                {
                    IPv4InterfaceProperties v4 = ni.GetIPProperties().GetIPv4Properties();
                    if (v4 != null && v4.Index == ifIndex) { guid = (ni.Id ?? "").Trim().Trim('{', '}'); break; }
                }
                catch { }
            }
            if (string.IsNullOrEmpty(guid))
                throw new IOException("TAP-Adapter mit IfIndex=" + ifIndex + " wurde nicht gefunden.");

            SafeFileHandle h = CreateFile(@"\\.\Global\{" + guid + "}.tap", GENERIC_READ | GENERIC_WRITE, 0,
                IntPtr.Zero, OPEN_EXISTING, FILE_ATTRIBUTE_SYSTEM | FILE_FLAG_OVERLAPPED, IntPtr.Zero);
            if (h.IsInvalid)
                throw new IOException("TAP-Gerät {" + guid + "} konnte nicht geöffnet werden.", new Win32Exception(Marshal.GetLastWin32Error()));
            try
            {
                // Die IOCTLs laufen, bevor der FileStream das Handle an den Threadpool bindet, so
                // erzeugen sie keine Completion-Pakete für ihn.
                byte[] mac = new byte[6];
                Ioctl(h, TAP_WIN_IOCTL_GET_MAC, null, mac, "MAC lesen");
                Ioctl(h, TAP_WIN_IOCTL_SET_MEDIA_STATUS, BitConverter.GetBytes(1), null, "Media Status setzen");
                return new VehicleLinkTapDevice(h, mac);
            }
            catch
            {
                h.Dispose();
                throw;
            }
        }

        private static void Ioctl(SafeFileHandle h, uint code, byte[] input, byte[] output, string what)
        {
            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                NativeOverlapped ov = new NativeOverlapped();
                ov.EventHandle = done.SafeWaitHandle.DangerousGetHandle();
                int bytes;
                bool ok = DeviceIoControl(h, code, input, input == null ? 0 : input.Length,
                    output, output == null ? 0 : output.Length, out bytes, ref ov);
                // Das Handle ist overlapped geöffnet: ein anstehender Aufruf wird hier abgewartet,
                // solange ov noch auf dem Stack liegt.
                if (!ok && Marshal.GetLastWin32Error() == ERROR_IO_PENDING)
                    ok = GetOverlappedResult(h, ref ov, out bytes, true);
                if (!ok)
                    throw new IOException("TAP-Treiber: " + what + " fehlgeschlagen.", new Win32Exception(Marshal.GetLastWin32Error()));
            }
        }

        /// <summary>
        /// Reads one Ethernet frame; the result is its length. Ends with an exception once the
        /// device is disposed.
        /// </summary>
        public Task<int> ReadAsync(byte[] buffer, int offset, int count)
        {
            return stream.ReadAsync(buffer, offset, count);
        }

        /// <summary>
        /// Writes one Ethernet frame; concurrent callers are serialised.
        /// </summary>
        public async Task WriteAsync(byte[] frame)
        {
            await writeGate.WaitAsync().ConfigureAwait(false);
            try
            {
                await stream.WriteAsync(frame, 0, frame.Length).ConfigureAwait(false);
            }
            finally
            {
                writeGate.Release();
            }
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            // Bricht einen anstehenden Read ab, bevor das Handle geschlossen wird.
            try { if (!handle.IsClosed) CancelIoEx(handle, IntPtr.Zero); } catch { }
            try { stream.Dispose(); } catch { }
        }
    }
}
