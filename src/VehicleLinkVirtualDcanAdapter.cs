/*
 * Creates, configures and removes two temporary TAP-Windows network adapters, one under
 * FriendlyName and one under HuFriendlyName, using tapctl.exe and a signed tap0901 driver taken
 * from a bundled or embedded MSI without installing that MSI. The MSI is found beside the
 * executable or written out from a manifest resource; its Binary table is scanned for a PE file
 * whose RCDATA resources hold the driver inf, cat and sys, and an administrative msiexec run
 * supplies tapctl.exe, all landing in a payload folder under ProgramData. EnsureTemporary and
 * EnsureHuTemporary then stage the driver, create the adapter, force its media status through the
 * registry, restart it and set addresses and routes with PowerShell. A marker file per adapter,
 * written right after creation, together with the static owned index and tapctl path, decides
 * which adapter of that name this code may delete. The public create, cleanup and status methods
 * take the Sync lock so those sequences do not interleave between threads.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

using System.Security.Cryptography.X509Certificates;
using System.Text;

using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace VelriNia
{
    /// <summary>
    /// All state is static, so within one process there is at most one tracked D-CAN adapter and
    /// one tracked headunit adapter at any time.
    /// </summary>
    public static class VehicleLinkVirtualDcanAdapter
    {
        /// <summary>
        /// Name passed to tapctl create and delete, looked up with Get-NetAdapter -Name, and used
        /// by the netsh restart fallback; public so callers can address the adapter by it.
        /// </summary>
        public const string FriendlyName = "VehicleLink D-CAN";
        private const string VirtualIp = "192.168.4.1";
        /// <summary>
        /// Hardware ID handed to tapctl create; when creation with it fails, a second attempt
        /// passes the bare tap0901 id instead.
        /// </summary>
        private const string TapHardwareId = "root\\tap0901";
        private const uint ERROR_SUCCESS = 0;
        /// <summary>
        /// Returned by MsiViewFetch when the view has no more rows; the fetch loops treat it as the
        /// normal end and any other non-zero code as a failure, except ReadMsiFileMap, which simply
        /// stops on either.
        /// </summary>
        private const uint ERROR_NO_MORE_ITEMS = 259;
        /// <summary>
        /// Maps the DLL only as data, so its resources can be read without running any of its code.
        /// </summary>
        private const uint LOAD_LIBRARY_AS_DATAFILE = 0x00000002;

        /// <summary>
        /// MSI database imports; every handle is a uint, and callers release the ones they hold
        /// with MsiCloseHandle, mostly in finally blocks.
        /// </summary>
        [DllImport("msi.dll", EntryPoint = "MsiOpenDatabase", CharSet = CharSet.Unicode)]
        private static extern uint MsiOpenDatabase(string szDatabasePath, IntPtr szPersist, out uint phDatabase);

        [DllImport("msi.dll", EntryPoint = "MsiDatabaseOpenView", CharSet = CharSet.Unicode)]
        private static extern uint MsiDatabaseOpenView(uint hDatabase, string szQuery, out uint phView);

        [DllImport("msi.dll", EntryPoint = "MsiViewExecute")]
        private static extern uint MsiViewExecute(uint hView, uint hRecord);

        [DllImport("msi.dll", EntryPoint = "MsiViewFetch")]
        private static extern uint MsiViewFetch(uint hView, out uint hRecord);

        [DllImport("msi.dll", EntryPoint = "MsiRecordGetString", CharSet = CharSet.Unicode)]
        private static extern uint MsiRecordGetString(uint hRecord, uint iField, StringBuilder szValueBuf, ref uint pcchValueBuf);

        [DllImport("msi.dll", EntryPoint = "MsiRecordReadStream")]
        private static extern uint MsiRecordReadStream(uint hRecord, uint iField, [Out] byte[] szDataBuf, ref uint pcbDataBuf);

        [DllImport("msi.dll", EntryPoint = "MsiCloseHandle")]
        private static extern uint MsiCloseHandle(uint hAny);

        /// <summary>
        /// Resource imports used on a PE found in the MSI Binary table: FindResource,
        /// SizeofResource, LoadResource and LockResource give a pointer and a length that
        /// ExtractResource copies, and FreeLibrary releases the module afterwards.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "LoadLibraryEx", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryEx(string lpFileName, IntPtr hFile, uint dwFlags);

        [DllImport("kernel32.dll", EntryPoint = "FindResource", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr FindResource(IntPtr hModule, string lpName, IntPtr lpType);

        [DllImport("kernel32.dll", EntryPoint = "LoadResource", SetLastError = true)]
        private static extern IntPtr LoadResource(IntPtr hModule, IntPtr hResInfo);

        [DllImport("kernel32.dll", EntryPoint = "SizeofResource", SetLastError = true)]
        private static extern uint SizeofResource(IntPtr hModule, IntPtr hResInfo);

        [DllImport("kernel32.dll", EntryPoint = "LockResource")]
        private static extern IntPtr LockResource(IntPtr hResData);

        [DllImport("kernel32.dll", EntryPoint = "FreeLibrary")]
        private static extern bool FreeLibrary(IntPtr hModule);


        /// <summary>
        /// Predefined resource type for raw data, passed as an integer-valued pointer as
        /// FindResource expects for built-in types.
        /// </summary>
        private static readonly IntPtr RT_RCDATA = new IntPtr(10);

        /// <summary>
        /// Machine-wide folder under CommonApplicationData; the payload, scratch area, extracted
        /// MSI and both marker files live below it, so separate processes see the same files.
        /// </summary>
        private static string ProgramDataRoot { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VehicleLink", "TAP"); } }
        /// <summary>
        /// Holds tapctl.exe, OemVista.inf, tap0901.cat and tap0901.sys; EnsureTapPayload deletes
        /// and rebuilds it whenever the in-process extraction flag is not set.
        /// </summary>
        private static string PayloadRoot { get { return Path.Combine(ProgramDataRoot, "payload-2.7.7-amd64"); } }
        /// <summary>
        /// Scratch area for Binary-table dumps and the msiexec administrative image;
        /// ExtractTapPayloadFromMsi clears it before starting and again in its finally block.
        /// </summary>
        private static string WorkRoot { get { return Path.Combine(ProgramDataRoot, "extract-work"); } }
        /// <summary>
        /// A file here starting with the D-CAN prefix marks an adapter named FriendlyName as one
        /// this code created and may delete.
        /// </summary>
        private static string MarkerPath { get { return Path.Combine(ProgramDataRoot, "temporary-adapter.txt"); } }
        private static string HuMarkerPath { get { return Path.Combine(ProgramDataRoot, "temporary-hu-adapter.txt"); } }

        /// <summary>
        /// Wraps a value in double quotes for a command line after removing any double quotes
        /// inside it, so the argument stays one token; null becomes an empty quoted string.
        /// Example: C:\x "y" becomes "C:\x y".
        /// </summary>
        private static string Q(string s) { return "\"" + (s ?? "").Replace("\"", "") + "\""; }
        /// <summary>
        /// Builds a PowerShell single-quoted literal by doubling each single quote: it's becomes
        /// 'it''s', and null becomes ''.
        /// </summary>
        private static string PsQ(string s) { return "'" + (s ?? "").Replace("'", "''") + "'"; }


        /// <summary>
        /// Lock taken by the public entry points; it guards the owned index and tapctl fields and
        /// the marker checks made while deciding ownership.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// -1 means no D-CAN adapter is held by this process. It is set once the adapter is
        /// visible, reset on each failure path and in CleanupOwned, and DeleteExactTap treats any
        /// value of 0 or more as ownership even without a marker.
        /// </summary>
        private static int ownedInterfaceIndex = -1;
        /// <summary>
        /// tapctl path used at creation and reused by CleanupOwned; an empty or missing path makes
        /// DeleteExactTap fall back to the payload copy.
        /// </summary>
        private static string ownedTapctl = "";
        /// <summary>
        /// Set only after this process rebuilt the payload and found all four files; until then
        /// EnsureTapPayload ignores whatever already sits in the payload folder.
        /// </summary>
        private static bool tapPayloadExtracted;

        // Separater virtueller Headunit TAP.
        // Lokal wird 169.254.199.1 benutzt; die HU-IPs sind Zielwerte auf diesem Adapter.
        public const string HuFriendlyName = "VehicleLink Headunit";
        /// <summary>
        /// The only address ConfigureHuIp assigns to the headunit adapter, as a /24; the two
        /// targets below share that /24 but are reached through host routes and permanent neighbour
        /// entries, or added as /32 by AddHuTargetIps.
        /// </summary>
        public const string HuLocalIp = "169.254.199.1";
        public const string HuIpJacinto = "169.254.199.99";
        public const string HuIpOmap = "169.254.199.119";
        /// <summary>
        /// Passed unchanged to New-NetNeighbor as the link-layer address of both target IPs, and
        /// shown in the log.
        /// </summary>
        public const string HuProxyMacText = "02-56-4C-48-55-01";
        /// <summary>
        /// Headunit counterpart of ownedInterfaceIndex; callers read it through
        /// HuOwnedInterfaceIndex and AddHuTargetIps needs it to be 0 or more.
        /// </summary>
        private static int ownedHuInterfaceIndex = -1;
        private static string ownedHuTapctl = "";

        /// <summary>
        /// Manifest resource read by ExtractEmbeddedTapMsi when no MSI file is found beside the
        /// executable.
        /// </summary>
        private const string EmbeddedTapMsiResource = "VehicleLink.OpenVPN.TapMsi";

        /// <summary>
        /// Starts a process without a window and collects stdout and stderr through asynchronous
        /// line events, so neither pipe fills while the code waits. Returns true only for exit code
        /// 0 within timeoutMs; output then holds all stdout lines followed by all stderr lines, not
        /// interleaved. On timeout the child is killed and output starts with a TIMEOUT line plus
        /// whatever was captured. Start failures and exceptions return false with a message in
        /// output, so callers never get an exception from here.
        /// </summary>
        private static bool Run(string file, string args, int timeoutMs, out string output)
        {
            output = "";
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(file, args);
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using (Process p = new Process())
                {
                    p.StartInfo = psi;
                    StringBuilder so = new StringBuilder();
                    StringBuilder se = new StringBuilder();
                    p.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) so.AppendLine(e.Data); };
                    p.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) se.AppendLine(e.Data); };
                    if (!p.Start()) { output = "Prozess konnte nicht gestartet werden."; return false; }
                    // Asynchronous reading has to begin after Start and before waiting; the
                    // handlers above append each line as it arrives and skip the null that signals
                    // end of stream.
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    // On timeout the child is killed and given up to 2 s to exit; errors from Kill
                    // or the wait, such as for a process that has just ended, are ignored.
                    if (!p.WaitForExit(timeoutMs))
                    {
                        try { p.Kill(); } catch { }
                        try { p.WaitForExit(2000); } catch { }
                        output = "TIMEOUT nach " + timeoutMs + " ms" + Environment.NewLine + so.ToString() + se.ToString();
                        return false;
                    }
                    // After the timed wait succeeds, the parameterless wait also lets the
                    // asynchronous readers deliver their last lines before the builders are read.
                    p.WaitForExit();
                    output = so.ToString() + se.ToString();
                    return p.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                output = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Runs a script through powershell.exe with -EncodedCommand, so quotes, semicolons and
        /// dollar signs in the script need no command-line escaping. Progress output is switched
        /// off by a preference assignment prepended to every script. Success follows Run:
        /// PowerShell has to exit with 0 within the timeout, and a terminating error in the script
        /// gives a non-zero exit and so false.
        /// </summary>
        private static bool PS(string script, int timeoutMs, out string output)
        {
            script = "$ProgressPreference='SilentlyContinue';" + (script ?? "");
            // -EncodedCommand expects Base64 of the UTF-16LE text, which is what Encoding.Unicode
            // produces.
            string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            return Run("powershell.exe", "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded, timeoutMs, out output);
        }

        /// <summary>
        /// Writes the embedded MSI to driver-package under ProgramDataRoot and returns its path, or
        /// an empty string on any failure. A file already there larger than 1 MiB (1048576 bytes)
        /// is reused as is. The copy goes to a .tmp file first and is moved to the final name only
        /// after reaching 1 MiB, so a short or interrupted copy is not left under that name by this
        /// method.
        /// </summary>
        private static string ExtractEmbeddedTapMsi()
        {
            try
            {
                string directory = Path.Combine(ProgramDataRoot, "driver-package");
                string msiPath = Path.Combine(directory, "OpenVPN-2.7.7-I001-amd64.msi");
                if (File.Exists(msiPath) && new FileInfo(msiPath).Length > 1048576L)
                    return msiPath;
                Directory.CreateDirectory(directory);
                Assembly asm = Assembly.GetExecutingAssembly();
                using (Stream source = asm.GetManifestResourceStream(EmbeddedTapMsiResource))
                {
                    // No such resource in the assembly; FindBundledMsi returns empty and
                    // EnsureTapPayload reports the driver container as missing.
                    if (source == null)
                        return "";
                    string tmp = msiPath + ".tmp";
                    using (FileStream target = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        byte[] buffer = new byte[65536];
                        int read;
                        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                            target.Write(buffer, 0, read);
                    }
                    // Anything under 1 MiB is treated as a broken copy: the temporary file is
                    // removed and the method reports failure.
                    if (!File.Exists(tmp) || new FileInfo(tmp).Length < 1048576L)
                    {
                        try { File.Delete(tmp); } catch { }
                        return "";
                    }
                    // File.Move throws if the target exists, so an old file is deleted first; a
                    // failed delete is ignored here and then surfaces as a Move exception handled
                    // by the outer catch.
                    try
                    {
                        if (File.Exists(msiPath))
                            File.Delete(msiPath);
                    }
                    catch { }
                    File.Move(tmp, msiPath);
                }
                return File.Exists(msiPath) ? msiPath : "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Search order is the Drivers subfolder of the application base directory, then the base
        /// directory itself, then the embedded resource. The first existing file wins with no size
        /// or content check; an empty string means nothing was found.
        /// </summary>
        private static string FindBundledMsi()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory ?? "";
            string[] candidates = new string[]
            {
                Path.Combine(dir, "Drivers", "OpenVPN-2.7.7-I001-amd64.msi"),
                Path.Combine(dir, "OpenVPN-2.7.7-I001-amd64.msi")
            };
            foreach (string candidate in candidates)
                if (File.Exists(candidate))
                    return candidate;
            return ExtractEmbeddedTapMsi();
        }
        /// <summary>
        /// Returns the first match in the order Directory.GetFiles yields it, or an empty string
        /// when root is missing, nothing matches or the search throws, for example on a folder it
        /// may not read.
        /// </summary>
        private static string FindRecursive(string root, string fileName)
        {
            try
            {
                if (!Directory.Exists(root)) return "";
                string[] files = Directory.GetFiles(root, fileName, SearchOption.AllDirectories);
                return files.Length > 0 ? files[0] : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Reads a string field into a buffer of 4095 characters plus terminator; any error,
        /// including a value longer than the buffer, gives an empty string. Field numbers are
        /// 1-based in the column order of the query.
        /// </summary>
        private static string MsiString(uint record, uint field)
        {
            uint count = 4095;
            StringBuilder sb = new StringBuilder((int)count + 1);
            uint rc = MsiRecordGetString(record, field, sb, ref count);
            if (rc != ERROR_SUCCESS) return "";
            return sb.ToString();
        }

        /// <summary>
        /// Copies a stream field to path in 64 KiB chunks; each call sets count to the bytes
        /// actually read, and 0 marks the end. Returns true only when the file exists and is
        /// non-empty, so an empty stream counts as a failure. The record handle stays open; callers
        /// close it.
        /// </summary>
        private static bool ReadMsiStreamToFile(uint record, uint field, string path, out string error)
        {
            error = "";
            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] buffer = new byte[65536];
                    while (true)
                    {
                        uint count = (uint)buffer.Length;
                        uint rc = MsiRecordReadStream(record, field, buffer, ref count);
                        if (rc != ERROR_SUCCESS) { error = "MSI Stream konnte nicht gelesen werden (" + rc + ")."; return false; }
                        if (count == 0) break;
                        fs.Write(buffer, 0, (int)count);
                    }
                }
                return File.Exists(path) && new FileInfo(path).Length > 0;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        /// <summary>
        /// Scans the _Streams system table and writes the first stream whose name ends in .cab to
        /// cabPath. On a match the method returns with record still open, which is why the finally
        /// block closes record as well as view and database. A table without any .cab stream yields
        /// an error message and false.
        /// </summary>
        private static bool ExtractEmbeddedCab(string msi, string cabPath, out string error)
        {
            error = "";
            uint database = 0;
            uint view = 0;
            uint record = 0;
            try
            {
                uint rc = MsiOpenDatabase(msi, IntPtr.Zero, out database);
                if (rc != ERROR_SUCCESS) { error = "MSI konnte nicht geöffnet werden (" + rc + ")."; return false; }
                // Backticks quote identifiers in MSI SQL; column 1 is the stream name and column 2
                // its data.
                rc = MsiDatabaseOpenView(database, "SELECT `Name`,`Data` FROM `_Streams`", out view);
                if (rc != ERROR_SUCCESS) { error = "MSI Stream-Tabelle konnte nicht geöffnet werden (" + rc + ")."; return false; }
                rc = MsiViewExecute(view, 0);
                if (rc != ERROR_SUCCESS) { error = "MSI Stream-Abfrage fehlgeschlagen (" + rc + ")."; return false; }
                while (true)
                {
                    rc = MsiViewFetch(view, out record);
                    if (rc == ERROR_NO_MORE_ITEMS) break;
                    if (rc != ERROR_SUCCESS) { error = "MSI Stream konnte nicht gelesen werden (" + rc + ")."; return false; }
                    string name = MsiString(record, 1);
                    if (!string.IsNullOrEmpty(name) && name.EndsWith(".cab", StringComparison.OrdinalIgnoreCase))
                        return ReadMsiStreamToFile(record, 2, cabPath, out error);
                    // Non-matching rows are closed at once and record is reset, so the finally
                    // block does not close the same handle a second time.
                    MsiCloseHandle(record);
                    record = 0;
                }
                error = "Im OpenVPN-MSI wurde kein eingebettetes CAB gefunden.";
                return false;
            }
            catch (Exception ex) { error = "MSI CAB-Extraktion: " + ex.Message; return false; }
            finally
            {
                if (record != 0) MsiCloseHandle(record);
                if (view != 0) MsiCloseHandle(view);
                if (database != 0) MsiCloseHandle(database);
            }
        }

        /// <summary>
        /// Builds a case-insensitive map from File-table key to file name. Any open or query
        /// failure returns the map as built so far, possibly empty, and a fetch error ends the loop
        /// just like the end of rows. Where FileName holds a short|long pair, only the part after
        /// the bar is kept; for example TAPCTL~1.EXE|tapctl.exe maps to tapctl.exe. Rows with an
        /// empty key or name are skipped.
        /// </summary>
        private static Dictionary<string, string> ReadMsiFileMap(string msi)
        {
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            uint database = 0, view = 0, record = 0;
            try
            {
                if (MsiOpenDatabase(msi, IntPtr.Zero, out database) != ERROR_SUCCESS) return map;
                if (MsiDatabaseOpenView(database, "SELECT `File`,`FileName` FROM `File`", out view) != ERROR_SUCCESS) return map;
                if (MsiViewExecute(view, 0) != ERROR_SUCCESS) return map;
                while (true)
                {
                    uint rc = MsiViewFetch(view, out record);
                    if (rc == ERROR_NO_MORE_ITEMS || rc != ERROR_SUCCESS) break;
                    string key = MsiString(record, 1);
                    string name = MsiString(record, 2);
                    int bar = name.IndexOf('|');
                    // A bar at the very end, with nothing after it, leaves the value unchanged.
                    if (bar >= 0 && bar + 1 < name.Length) name = name.Substring(bar + 1);
                    if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(name)) map[key] = name;
                    MsiCloseHandle(record);
                    record = 0;
                }
            }
            catch { }
            finally
            {
                if (record != 0) MsiCloseHandle(record);
                if (view != 0) MsiCloseHandle(view);
                if (database != 0) MsiCloseHandle(database);
            }
            return map;
        }

        /// <summary>
        /// Finds an extracted file named after its File-table key: first root\key directly, then a
        /// case-insensitive file-name match anywhere below root. Empty inputs, a missing root, no
        /// match or a search error give an empty string.
        /// </summary>
        private static string FindExtractedByKey(string root, string fileKey)
        {
            if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(fileKey) || !Directory.Exists(root)) return "";
            string direct = Path.Combine(root, fileKey);
            if (File.Exists(direct)) return direct;
            try
            {
                string[] files = Directory.GetFiles(root, "*", SearchOption.AllDirectories);
                foreach (string f in files)
                    if (string.Equals(Path.GetFileName(f), fileKey, StringComparison.OrdinalIgnoreCase))
                        return f;
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Copies the file whose logical name is logicalName to destination, overwriting it. The
        /// first pass tries each key that maps to that name and stops at the first successful copy,
        /// moving on after a copy error. The second pass takes any extracted file literally named
        /// logicalName; there an error ends the search. False only when neither pass copied
        /// anything.
        /// </summary>
        private static bool CopyLogicalFromCab(string extractedRoot, Dictionary<string, string> map, string logicalName, string destination)
        {
            foreach (KeyValuePair<string, string> kv in map)
            {
                if (!string.Equals(kv.Value, logicalName, StringComparison.OrdinalIgnoreCase)) continue;
                string src = FindExtractedByKey(extractedRoot, kv.Key);
                if (string.IsNullOrEmpty(src)) continue;
                try { File.Copy(src, destination, true); return true; } catch { }
            }
            try
            {
                string[] files = Directory.GetFiles(extractedRoot, "*", SearchOption.AllDirectories);
                foreach (string src in files)
                    if (string.Equals(Path.GetFileName(src), logicalName, StringComparison.OrdinalIgnoreCase))
                    { File.Copy(src, destination, true); return true; }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Copies one RCDATA resource of a module mapped as data to destination, looking the name
        /// up first as given and then in upper case. Returns true only when the written file's
        /// length equals the resource size; a missing resource, zero size, a failed load or lock,
        /// or an exception gives false.
        /// </summary>
        private static bool ExtractResource(IntPtr module, string resourceName, string destination)
        {
            try
            {
                IntPtr resource = FindResource(module, resourceName, RT_RCDATA);
                if (resource == IntPtr.Zero)
                    resource = FindResource(module, (resourceName ?? "").ToUpperInvariant(), RT_RCDATA);
                if (resource == IntPtr.Zero)
                    return false;
                uint size = SizeofResource(module, resource);
                if (size == 0)
                    return false;
                IntPtr loaded = LoadResource(module, resource);
                if (loaded == IntPtr.Zero)
                    return false;
                IntPtr locked = LockResource(loaded);
                if (locked == IntPtr.Zero)
                    return false;
                // LockResource points into the mapped module, so the bytes are copied into a
                // managed array before the caller releases the module with FreeLibrary.
                byte[] data = new byte[(int)size];
                Marshal.Copy(locked, data, 0, (int)size);
                File.WriteAllBytes(destination, data);
                return new FileInfo(destination).Length == size;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Extracts prefix.inf, prefix.cat and prefix.sys, with prefix driver-whql or driver, into
        /// the payload under the fixed names OemVista.inf, tap0901.cat and tap0901.sys. Existing
        /// copies are deleted first so nothing from an earlier attempt remains, and all three are
        /// deleted again unless every extraction succeeded, so a partial set is not kept.
        /// </summary>
        private static bool TryDriverResourceSet(IntPtr module, bool whql)
        {
            string prefix = whql ? "driver-whql" : "driver";
            string infPath = Path.Combine(PayloadRoot, "OemVista.inf");
            string catPath = Path.Combine(PayloadRoot, "tap0901.cat");
            string sysPath = Path.Combine(PayloadRoot, "tap0901.sys");

            try { if (File.Exists(infPath)) File.Delete(infPath); } catch { }
            try { if (File.Exists(catPath)) File.Delete(catPath); } catch { }
            try { if (File.Exists(sysPath)) File.Delete(sysPath); } catch { }

            // All three extractions run even when an earlier one fails, then the combined check
            // decides whether the set is kept.
            bool inf = ExtractResource(module, prefix + ".inf", infPath);
            bool cat = ExtractResource(module, prefix + ".cat", catPath);
            bool sys = ExtractResource(module, prefix + ".sys", sysPath);
            if (inf && cat && sys)
                return true;

            try { if (File.Exists(infPath)) File.Delete(infPath); } catch { }
            try { if (File.Exists(catPath)) File.Delete(catPath); } catch { }
            try { if (File.Exists(sysPath)) File.Delete(sysPath); } catch { }
            return false;
        }

        /// <summary>
        /// Dumps each Binary-table stream to WorkRoot\binary as b000.bin, b001.bin and so on, keeps
        /// only files that start with the MZ signature, loads each as a data file and tries the
        /// WHQL resource set, then the plain one. The first module that yields a complete set ends
        /// the search with true. Streams that fail to save, are not PE files or do not load are
        /// skipped; reaching the end of the table gives false with an error naming the expected
        /// resources.
        /// </summary>
        private static bool ExtractDriverResourcesFromMsi(string msi, Action<string> log, out string error)
        {
            error = "";
            uint database = 0, view = 0, record = 0;
            int index = 0;
            try
            {
                uint rc = MsiOpenDatabase(msi, IntPtr.Zero, out database);
                if (rc != ERROR_SUCCESS) { error = "MSI konnte für TAP-Treiberressourcen nicht geöffnet werden (" + rc + ")."; return false; }
                rc = MsiDatabaseOpenView(database, "SELECT `Name`,`Data` FROM `Binary`", out view);
                if (rc != ERROR_SUCCESS) { error = "MSI Binary-Tabelle konnte nicht geöffnet werden (" + rc + ")."; return false; }
                rc = MsiViewExecute(view, 0);
                if (rc != ERROR_SUCCESS) { error = "MSI Binary-Abfrage fehlgeschlagen (" + rc + ")."; return false; }

                string binaryDir = Path.Combine(WorkRoot, "binary");
                Directory.CreateDirectory(binaryDir);
                while (true)
                {
                    rc = MsiViewFetch(view, out record);
                    if (rc == ERROR_NO_MORE_ITEMS) break;
                    if (rc != ERROR_SUCCESS) { error = "MSI Binary-Stream konnte nicht gelesen werden (" + rc + ")."; return false; }

                    string name = MsiString(record, 1);
                    // D3 pads to three digits, so the row with index 2 becomes b002.bin; the index
                    // grows for every row, saved or not, so names never repeat within a run.
                    string tmp = Path.Combine(binaryDir, "b" + index.ToString("D3") + ".bin");
                    index++;
                    string streamError;
                    bool saved = ReadMsiStreamToFile(record, 2, tmp, out streamError);
                    // The record is closed right after its stream is copied, before the PE probe,
                    // and reset so the finally block does not close it twice.
                    MsiCloseHandle(record);
                    record = 0;
                    if (!saved)
                        continue;

                    bool looksLikePe = false;
                    try
                    {
                        using (FileStream fs = File.OpenRead(tmp))
                            looksLikePe = fs.Length > 2 && fs.ReadByte() == 0x4D && fs.ReadByte() == 0x5A;
                    }
                    catch { }
                    if (!looksLikePe) continue;

                    IntPtr module = LoadLibraryEx(tmp, IntPtr.Zero, LOAD_LIBRARY_AS_DATAFILE);
                    // A file that cannot be mapped is skipped and the next Binary row is tried.
                    if (module == IntPtr.Zero) continue;
                    try
                    {
                        // The WHQL set is preferred; the plain set is tried only when the WHQL one
                        // is incomplete in this module.
                        if (TryDriverResourceSet(module, true) || TryDriverResourceSet(module, false))
                        {
                            if (log != null) log.Invoke("Signierter TAP-Windows6 Treiber aus dem OpenVPN-MSI extrahiert" + (string.IsNullOrEmpty(name) ? "." : " • " + name));
                            return true;
                        }
                    }
                    finally
                    {
                        // The module is released whether or not resources were found; any
                        // extracted files are already on disk by then.
                        FreeLibrary(module);
                    }
                }

                error = "TAP-Windows6 Treiberressourcen (driver-whql.inf/.cat/.sys) wurden im OpenVPN-MSI nicht gefunden.";
                return false;
            }
            catch (Exception ex)
            {
                error = "TAP-Treiberressourcen: " + ex.Message;
                return false;
            }
            finally
            {
                if (record != 0) MsiCloseHandle(record);
                if (view != 0) MsiCloseHandle(view);
                if (database != 0) MsiCloseHandle(database);
            }
        }

        /// <summary>
        /// Copies tapctl.exe from an administrative image of the MSI into the payload. A non-zero
        /// msiexec exit or its 90-second timeout fails with msiexec's output appended; a missing
        /// tapctl.exe in the image, or an empty copy in the payload, also fails.
        /// </summary>
        private static bool ExtractTapctlFromMsi(string msi, Action<string> log, out string error)
        {
            error = "";
            try
            {
                /*
                 * tapctl.exe wird lokal aus dem OpenVPN-MSI extrahiert.
                 * msiexec /a (Administrative Extraction) legt die Dateien in einen Unterordner;
                 * FindRecursive sucht tapctl.exe dort rekursiv.
                 */
                string adminDir = Path.Combine(WorkRoot, "msi-admin");
                // A leftover image is removed first so the recursive search cannot pick up
                // tapctl.exe from an older extraction.
                try { if (Directory.Exists(adminDir)) Directory.Delete(adminDir, true); } catch { }
                Directory.CreateDirectory(adminDir);

                if (log != null) log.Invoke("OpenVPN tapctl.exe: lokale MSI-Administrativextraktion ...");
                string output;
                // /qn runs msiexec without any user interface, so the call does not stop on a
                // dialog; TARGETDIR receives the unpacked tree.
                if (!Run("msiexec.exe", "/a " + Q(msi) + " /qn TARGETDIR=" + Q(adminDir), 90000, out output))
                {
                    error = "Lokale MSI-Extraktion fuer tapctl.exe fehlgeschlagen. " + (output ?? "").Trim();
                    return false;
                }

                string tapctlSource = FindRecursive(adminDir, "tapctl.exe");
                if (string.IsNullOrEmpty(tapctlSource) || !File.Exists(tapctlSource))
                {
                    error = "tapctl.exe wurde nach der lokalen MSI-Administrativextraktion nicht gefunden.";
                    return false;
                }

                string destination = Path.Combine(PayloadRoot, "tapctl.exe");
                // Overwrite is allowed; in the normal flow EnsureTapPayload has already emptied
                // PayloadRoot before extraction.
                File.Copy(tapctlSource, destination, true);
                if (!File.Exists(destination) || new FileInfo(destination).Length == 0)
                {
                    error = "tapctl.exe konnte nicht in den VehicleLink TAP-Payload kopiert werden.";
                    return false;
                }

                if (log != null) log.Invoke("OpenVPN tapctl.exe lokal bereit • OpenVPN wurde nicht installiert.");
                return true;
            }
            catch (Exception ex)
            {
                error = "tapctl MSI-Extraktion: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Driver resources come first and tapctl second; the first failure's error text is passed
        /// back unchanged. WorkRoot is cleared before starting and again in finally whatever the
        /// outcome, so only PayloadRoot keeps results.
        /// </summary>
        private static bool ExtractTapPayloadFromMsi(string msi, Action<string> log, out string error)
        {
            error = "";
            try
            {
                // Deleting the whole work tree also removes binary dumps and admin images left by
                // an earlier run that stopped part-way.
                if (Directory.Exists(WorkRoot)) Directory.Delete(WorkRoot, true);
                Directory.CreateDirectory(WorkRoot);
                Directory.CreateDirectory(PayloadRoot);

                if (log != null) log.Invoke("TAP-Windows6: bereite tapctl + signierten Treiber lokal aus dem gebündelten OpenVPN-MSI vor ...");

                if (!ExtractDriverResourcesFromMsi(msi, log, out error))
                    return false;

                if (!ExtractTapctlFromMsi(msi, log, out error))
                    return false;

                if (log != null) log.Invoke("TAP-Windows6 Payload bereit • OpenVPN wurde nicht installiert.");
                return true;
            }
            catch (Exception ex)
            {
                error = "TAP-Payload-Extraktion: " + ex.Message;
                return false;
            }
            finally
            {
                try { if (Directory.Exists(WorkRoot)) Directory.Delete(WorkRoot, true); } catch { }
            }
        }

        /// <summary>
        /// The payload counts as ready only when this process extracted it and tapctl, inf, cat and
        /// sys all exist. Otherwise the whole payload folder is deleted and rebuilt from the MSI, so
        /// files from different extractions, or placed in the shared folder by someone else, are
        /// never used.
        /// </summary>
        private static bool EnsureTapPayload(Action<string> log, out string tapctl, out string inf, out string error)
        {
            tapctl = Path.Combine(PayloadRoot, "tapctl.exe");
            inf = Path.Combine(PayloadRoot, "OemVista.inf");
            string cat = Path.Combine(PayloadRoot, "tap0901.cat");
            string sys = Path.Combine(PayloadRoot, "tap0901.sys");
            // The fast path needs both the in-process flag and all four files; a file removed from
            // outside since the last build causes a full rebuild.
            if (tapPayloadExtracted && File.Exists(tapctl) && File.Exists(inf) && File.Exists(cat) && File.Exists(sys))
            {
                error = "";
                return true;
            }

            string msi = FindBundledMsi();
            if (string.IsNullOrEmpty(msi))
            {
                error = "TAP-Treibercontainer fehlt (weder neben der EXE noch als eingebettete VehicleLink-Resource gefunden).";
                return false;
            }

            try
            {
                // The folder is removed as a whole, not file by file; an error here, such as a
                // file still in use, aborts before any extraction.
                if (Directory.Exists(PayloadRoot)) Directory.Delete(PayloadRoot, true);
                Directory.CreateDirectory(PayloadRoot);
            }
            catch (Exception ex)
            {
                error = "TAP-Arbeitsverzeichnis konnte nicht erstellt werden: " + ex.Message;
                return false;
            }

            if (!ExtractTapPayloadFromMsi(msi, log, out error))
                return false;

            // Each step reports its own success, so the final set of four files is checked again
            // before the flag is set.
            if (!File.Exists(tapctl) || !File.Exists(inf) || !File.Exists(cat) || !File.Exists(sys))
            {
                error = "TAP-Payload wurde extrahiert, ist danach aber unvollständig.";
                return false;
            }
            tapPayloadExtracted = true;
            return true;
        }

        /// <summary>
        /// Adds the inf to the Windows driver store through pnputil /add-driver, within 30 s. A
        /// non-zero exit fails with pnputil's output appended; the log states that existing TAP
        /// adapters are left as they are.
        /// </summary>
        private static bool EnsureDriver(string inf, Action<string> log, out string error)
        {
            string output;
            if (!Run("pnputil.exe", "/add-driver " + Q(inf), 30000, out output))
            {
                error = "TAP-Windows6 Treiber konnte nicht in den Windows Driver Store aufgenommen werden. " + (output ?? "").Trim();
                return false;
            }
            if (log != null) log.Invoke("Signierter TAP-Windows6 Treiber im Windows Driver Store bereit • vorhandene TAP-Adapter unangetastet.");
            error = "";
            return true;
        }

        /// <summary>
        /// Looks up the adapter named FriendlyName and accepts it only if its InterfaceDescription
        /// contains TAP-Windows, case-insensitive, so a non-TAP adapter that carries the name
        /// counts as not found. The script prints index|description, for example 12|TAP-Windows
        /// Adapter #2 gives ifIndex 12. A PowerShell failure, empty output, a leading bar or a
        /// non-numeric index return false with ifIndex -1.
        /// </summary>
        private static bool FindOwned(out int ifIndex, out string description)
        {
            ifIndex = -1;
            description = "";
            string output;
            string ps = "$a=Get-NetAdapter -Name " + PsQ(FriendlyName) + " -ErrorAction SilentlyContinue | Select-Object -First 1;" +
                        "if($a){Write-Output ($a.ifIndex.ToString()+'|'+$a.InterfaceDescription)}";
            if (!PS(ps, 8000, out output)) return false;
            string trimmed = (output ?? "").Trim();
            int sep = trimmed.IndexOf('|');
            // sep <= 0 rejects both output without a bar and output with an empty index part.
            if (sep <= 0) return false;
            int parsed;
            if (!int.TryParse(trimmed.Substring(0, sep).Trim(), out parsed)) return false;
            string info = trimmed.Substring(sep + 1).Trim();
            if (info.IndexOf("TAP-Windows", StringComparison.OrdinalIgnoreCase) < 0) return false;
            ifIndex = parsed;
            description = info;
            return true;
        }

        /// <summary>
        /// Polls FindOwned every 250 ms until timeoutMs has passed. Each poll starts PowerShell
        /// with up to 8 s of its own, so the total can run past timeoutMs by one poll. On timeout
        /// idx is -1, because the last FindOwned call reset it.
        /// </summary>
        private static bool WaitOwned(int timeoutMs, out int idx)
        {
            idx = -1;
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                string desc;
                if (FindOwned(out idx, out desc)) return true;
                Thread.Sleep(250);
            }
            return false;
        }

        /// <summary>
        /// Maps an IPv4 interface index to the adapter's Id, trimmed, without braces and in upper
        /// case, so {ab12-...} becomes AB12-... for comparison with NetCfgInstanceId. Interfaces
        /// without IPv4 properties throw inside the loop and are skipped; false when none matches
        /// or the Id is empty.
        /// </summary>
        private static bool TryGetInterfaceGuid(int idx, out string guid)
        {
            guid = "";
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    try
                    {
                        IPv4InterfaceProperties v4 = ni.GetIPProperties().GetIPv4Properties();
                        if (v4 != null && v4.Index == idx)
                        {
                            guid = (ni.Id ?? "").Trim().Trim('{', '}').ToUpperInvariant();
                            return !string.IsNullOrEmpty(guid);
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Sets MediaStatus to 1 in the adapter's instance subkey, found by matching
        /// NetCfgInstanceId against the interface GUID, then restarts the adapter so the value is
        /// read again; the log calls this Always Connected. The restart goes through WMI Disable
        /// and Enable first, then through netsh under cmd. False when the GUID cannot be resolved,
        /// the class key cannot be opened, no subkey matches, or both restarts fail; the registry
        /// value stays written in every case.
        /// </summary>
        private static bool SetTapAlwaysConnected(int idx, Action<string> log, out string error)
        {
            error = "";
            string guid;
            if (!TryGetInterfaceGuid(idx, out guid))
            {
                error = "Interface-GUID für TAP IfIndex=" + idx + " konnte nicht ermittelt werden.";
                return false;
            }

            bool found = false;
            string foundKey = "";
            try
            {
                // Network adapter device class key, opened read-only; each adapter instance is a
                // numeric subkey that is opened writable below.
                using (RegistryKey root = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4D36E972-E325-11CE-BFC1-08002BE10318}", false))
                {
                    if (root == null)
                    {
                        error = "Netzwerkadapter-Registryklasse konnte nicht geöffnet werden.";
                        return false;
                    }
                    foreach (string subKeyName in root.GetSubKeyNames())
                    {
                        // Only four-character numeric names are instance keys; other subkeys, such
                        // as Properties, are skipped.
                        if (string.IsNullOrEmpty(subKeyName) || subKeyName.Length != 4) continue;
                        int parsed;
                        if (!int.TryParse(subKeyName, out parsed)) continue;
                        try
                        {
                            // Each instance is opened for write on its own, so access denied on
                            // one subkey is swallowed and the scan continues with the rest.
                            using (RegistryKey child = root.OpenSubKey(subKeyName, true))
                            {
                                if (child == null) continue;
                                string component = Convert.ToString(child.GetValue("NetCfgInstanceId", "")) ?? "";
                                component = component.Trim().Trim('{', '}').ToUpperInvariant();
                                if (!string.Equals(component, guid, StringComparison.OrdinalIgnoreCase))
                                    continue;
                                // Written as DWORD; only the first matching instance is changed,
                                // then the loop stops.
                                child.SetValue("MediaStatus", 1, RegistryValueKind.DWord);
                                found = true;
                                foundKey = subKeyName;
                                break;
                            }
                        }
                        catch (UnauthorizedAccessException)
                        {
                        }
                        catch { }
                    }
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                error = "Registryzugriff für TAP MediaStatus wurde verweigert: " + ex.Message;
                return false;
            }
            catch (Exception ex)
            {
                error = "TAP MediaStatus Registryfehler: " + ex.Message;
                return false;
            }

            if (!found)
            {
                error = "TAP Registryeintrag für Interface-GUID " + guid + " wurde nicht gefunden.";
                return false;
            }

            string output;
            // WMI restart: disable, wait 800 ms, query the adapter again, enable, wait 1200 ms.
            // ErrorActionPreference Stop and the throws on a non-zero ReturnValue turn any failure
            // into a non-zero PowerShell exit, which triggers the netsh fallback.
            string ps =
                "$ProgressPreference='SilentlyContinue';" +
                "$ErrorActionPreference='Stop';" +
                "$f='InterfaceIndex = " + idx + "';" +
                "$a=Get-WmiObject -Class Win32_NetworkAdapter -Filter $f -ErrorAction Stop;" +
                "if($null -eq $a){throw 'TAP Adapter für IfIndex " + idx + " wurde per WMI nicht gefunden'};" +
                "$r=$a.Disable();if($null -ne $r -and $r.ReturnValue -ne 0){throw ('WMI Disable fehlgeschlagen, ReturnValue='+$r.ReturnValue)};" +
                "Start-Sleep -Milliseconds 800;" +
                "$a=Get-WmiObject -Class Win32_NetworkAdapter -Filter $f -ErrorAction Stop;" +
                "$r=$a.Enable();if($null -ne $r -and $r.ReturnValue -ne 0){throw ('WMI Enable fehlgeschlagen, ReturnValue='+$r.ReturnValue)};" +
                "Start-Sleep -Milliseconds 1200;";
            if (!PS(ps, 20000, out output))
            {
                /*
                 * Falls der WMI-Neustart scheitert, wird derselbe Disable/Enable-Ablauf
                 * über das Windows-Netzwerkkommando versucht.
                 */
                string fallbackOutput;
                // cmd runs disable, a pause of about one second from two pings to localhost, and
                // enable; & chains them regardless of each result, so the exit code reported is
                // that of the final netsh.
                string fallback = "/c netsh interface set interface name=" + Q(FriendlyName) + " admin=disabled & ping 127.0.0.1 -n 2 >nul & netsh interface set interface name=" + Q(FriendlyName) + " admin=enabled";
                if (!Run("cmd.exe", fallback, 12000, out fallbackOutput))
                {
                    error = "TAP MediaStatus wurde gesetzt, aber der Adapter-Neustart ist fehlgeschlagen. WMI: " + (output ?? "").Trim() + " | netsh: " + (fallbackOutput ?? "").Trim();
                    return false;
                }
                if (log != null) log.Invoke("VehicleLink TAP: Adapter über netsh kompatibel neu gestartet.");
            }
            else if (log != null)
            {
                log.Invoke("VehicleLink TAP: Adapter über WMI neu gestartet.");
            }
            if (log != null) log.Invoke("VehicleLink TAP: Media Status = Always Connected • Registry " + foundKey + ".");
            return true;
        }

        private static bool ConfigureIp(int idx, Action<string> log, out string error)
        {
            string output;
            string ps = "$ErrorActionPreference='Stop';$i=" + idx +
                        ";Set-NetIPInterface -InterfaceIndex $i -AddressFamily IPv4 -Dhcp Disabled -ErrorAction SilentlyContinue;" +
                        "Set-NetIPInterface -InterfaceIndex $i -AddressFamily IPv4 -DadTransmits 0 -ErrorAction SilentlyContinue;" +
                        "Get-NetIPAddress -InterfaceIndex $i -AddressFamily IPv4 -ErrorAction SilentlyContinue | Remove-NetIPAddress -Confirm:$false -ErrorAction SilentlyContinue;" +
                        "New-NetIPAddress -InterfaceIndex $i -IPAddress '192.168.4.1' -PrefixLength 32 -AddressFamily IPv4 -SkipAsSource $false -ErrorAction Stop | Out-Null;" +
                        "Set-NetIPInterface -InterfaceIndex $i -AddressFamily IPv4 -InterfaceMetric 5 -ErrorAction SilentlyContinue;" +
                        "$deadline=(Get-Date).AddSeconds(12);$state='';" +
                        "do{$x=Get-NetIPAddress -InterfaceIndex $i -AddressFamily IPv4 -IPAddress '192.168.4.1' -ErrorAction Stop;$state=[string]$x.AddressState;if($state -eq 'Preferred' -or [string]::IsNullOrWhiteSpace($state)){break};if($state -eq 'Duplicate' -or $state -eq 'Invalid'){throw ('IPv4 AddressState='+$state)};Start-Sleep -Milliseconds 250}while((Get-Date) -lt $deadline);" +
                        "if($state -ne 'Preferred' -and -not [string]::IsNullOrWhiteSpace($state)){throw ('IPv4 wurde nicht rechtzeitig Preferred. AddressState='+$state)};";
            // The 18-second process limit leaves room for the 12-second address wait plus the
            // setup commands.
            if (!PS(ps, 18000, out output))
            {
                error = "192.168.4.1 konnte nicht als verwendbare lokale Adresse auf dem VehicleLink TAP-Adapter bereitgestellt werden. " + (output ?? "").Trim();
                return false;
            }
            if (log != null) log.Invoke("Temporärer VehicleLink TAP-D-CAN Adapter aktiv • IfIndex=" + idx + " • 192.168.4.1/32 • AddressState=Preferred");
            error = "";
            return true;
        }

        /// <summary>
        /// Writes D-CAN|index|UTC time in round-trip format; HasMarker reads only the prefix, not
        /// the index. Write errors are ignored, which leaves the adapter unmarked.
        /// </summary>
        private static void SaveMarker(int idx)
        {
            try
            {
                Directory.CreateDirectory(ProgramDataRoot);
                File.WriteAllText(MarkerPath, "VehicleLink D-CAN|" + idx + "|" + DateTime.UtcNow.ToString("o"));
            }
            catch { }
        }

        /// <summary>
        /// True when the marker file exists and begins with the D-CAN prefix; a read error counts
        /// as no marker.
        /// </summary>
        private static bool HasMarker()
        {
            try
            {
                return File.Exists(MarkerPath) && File.ReadAllText(MarkerPath).StartsWith("VehicleLink D-CAN|", StringComparison.Ordinal);
            }
            catch { return false; }
        }

        /// <summary>
        /// Deletes the adapter named FriendlyName with tapctl, but only when this process holds an
        /// index or the marker exists. A missing tapctl path falls back to the payload copy; with
        /// no tapctl at all nothing is done and the marker stays. tapctl's result is not checked:
        /// FindOwned is polled for up to 6 s, and the log line and marker removal follow only once
        /// the adapter is gone.
        /// </summary>
        private static void DeleteExactTap(string tapctl, Action<string> log)
        {
            if (ownedInterfaceIndex < 0 && !HasMarker())
                return;
            if (string.IsNullOrEmpty(tapctl) || !File.Exists(tapctl))
                tapctl = Path.Combine(PayloadRoot, "tapctl.exe");
            if (string.IsNullOrEmpty(tapctl) || !File.Exists(tapctl))
                return;
            string output;
            Run(tapctl, "delete " + Q(FriendlyName), 12000, out output);
            int still;
            string desc;
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < 6000 && FindOwned(out still, out desc))
                Thread.Sleep(250);
            bool gone = !FindOwned(out still, out desc);
            if (gone && log != null)
                log.Invoke("Temporärer VehicleLink TAP-D-CAN Adapter entfernt.");
            // The marker stays while the adapter still exists, so a later cleanup knows it as its
            // own and removes it.
            try { if (gone && File.Exists(MarkerPath)) File.Delete(MarkerPath); } catch { }
        }

        /// <summary>
        /// Removes a D-CAN adapter left by an earlier run. Without a marker nothing happens; if the
        /// marker exists but no matching adapter does, only the marker is deleted. Otherwise tapctl
        /// comes from the payload, which is rebuilt from the MSI when this process has not
        /// extracted it yet, and DeleteExactTap does the removal.
        /// </summary>
        public static void CleanupStale(Action<string> log)
        {
            lock (Sync)
            {
                if (!HasMarker())
                    return;
                int idx;
                string desc;
                if (!FindOwned(out idx, out desc))
                {
                    try { if (File.Exists(MarkerPath)) File.Delete(MarkerPath); } catch { }
                    return;
                }

                string tapctl = Path.Combine(PayloadRoot, "tapctl.exe");
                if (!tapPayloadExtracted || !File.Exists(tapctl))
                {
                    string e;
                    string inf;
                    // The result is ignored; if rebuilding fails, the existence check below skips
                    // deletion and the marker remains for a later attempt.
                    EnsureTapPayload(log, out tapctl, out inf, out e);
                }
                if (File.Exists(tapctl))
                {
                    DeleteExactTap(tapctl, log);
                    if (log != null) log.Invoke("Verwaister VehicleLink TAP-D-CAN Adapter bereinigt.");
                }
            }
        }

        /// <summary>
        /// Runs the full creation sequence under the lock: refuse an unmarked adapter of the same
        /// name, prepare the payload, delete a marked leftover, stage the driver, create with
        /// tapctl, mark it, wait for Windows to list it, set the media status and restart, wait for
        /// it again and take the index then reported, and assign the address. Any failure after
        /// creation deletes the adapter and resets the owned index. On success adapterName is
        /// FriendlyName and error is empty.
        /// </summary>
        public static bool EnsureTemporary(Action<string> log, out string adapterName, out string error)
        {
            lock (Sync)
            {
                adapterName = "";
                error = "";
                int existingIdx;
                string desc;
                // The ownership check runs before any payload work, so an unmarked adapter blocks
                // the call without extraction.
                if (FindOwned(out existingIdx, out desc) && !HasMarker())
                {
                    error = "Ein vorhandener TAP-Adapter heißt bereits 'VehicleLink D-CAN', wurde aber nicht von dieser VehicleLink-Sitzung markiert. Er wird aus Sicherheitsgründen nicht verändert.";
                    return false;
                }

                string tapctl, inf;
                if (!EnsureTapPayload(log, out tapctl, out inf, out error)) return false;

                // Vorherige eigene Instanz mit demselben Namen sicher entfernen.
                if (FindOwned(out existingIdx, out desc) && HasMarker())
                {
                    DeleteExactTap(tapctl, log);
                    Thread.Sleep(300);
                }

                if (!EnsureDriver(inf, log, out error)) return false;

                if (log != null) log.Invoke("Erstelle temporären VehicleLink TAP-D-CAN Adapter ...");
                string output;
                // First try with root\tap0901, second with plain tap0901; the error text carries
                // the output of the last attempt.
                bool created = Run(tapctl, "create --name " + Q(FriendlyName) + " --hwid " + Q(TapHardwareId), 15000, out output);
                if (!created)
                    created = Run(tapctl, "create --name " + Q(FriendlyName) + " --hwid tap0901", 15000, out output);
                if (!created)
                {
                    error = "TAP-Adapter konnte nicht erstellt werden. " + (output ?? "").Trim();
                    return false;
                }

                // Marker vor der IP-Konfiguration schreiben, damit der Adapter als eigener erkannt und aufgeräumt wird.
                SaveMarker(-1);

                int idx;
                // The marker was written with -1 while ownedInterfaceIndex is still -1, so the
                // marker alone lets DeleteExactTap remove the adapter if it never shows up in
                // time.
                if (!WaitOwned(15000, out idx))
                {
                    DeleteExactTap(tapctl, null);
                    error = "Windows hat den VehicleLink TAP-D-CAN Adapter nicht rechtzeitig als Netzwerkinterface bereitgestellt.";
                    return false;
                }

                // Ownership is recorded only once the interface is visible, and the marker is
                // rewritten with the real index.
                ownedTapctl = tapctl;
                ownedInterfaceIndex = idx;
                SaveMarker(idx);
                if (log != null) log.Invoke("TAP-D-CAN Adapter erstellt • IfIndex=" + idx + ".");

                if (!SetTapAlwaysConnected(idx, log, out error))
                {
                    DeleteExactTap(tapctl, log);
                    ownedInterfaceIndex = -1;
                    return false;
                }

                // The index is looked up again after the restart and stored along with a rewritten
                // marker.
                if (!WaitOwned(15000, out idx))
                {
                    DeleteExactTap(tapctl, log);
                    ownedInterfaceIndex = -1;
                    error = "TAP-Windows Adapter kam nach dem MediaStatus-Neustart nicht zurück.";
                    return false;
                }
                ownedInterfaceIndex = idx;
                SaveMarker(idx);

                if (!ConfigureIp(idx, log, out error))
                {
                    DeleteExactTap(tapctl, log);
                    ownedInterfaceIndex = -1;
                    return false;
                }

                if (log != null) log.Invoke("TAP D-CAN bereit: " + FriendlyName + " • IfIndex=" + idx + " • normaler Windows Ethernet-Endpunkt");
                adapterName = FriendlyName;
                return true;
            }
        }

        /// <summary>
        /// Deletes the adapter this process created, or one left behind with a marker, then clears
        /// the owned fields whether or not deletion worked; an empty ownedTapctl makes
        /// DeleteExactTap use the payload copy.
        /// </summary>
        public static void CleanupOwned(Action<string> log)
        {
            lock (Sync)
            {
                if (ownedInterfaceIndex >= 0 || HasMarker())
                    DeleteExactTap(ownedTapctl, log);
                ownedTapctl = "";
                ownedInterfaceIndex = -1;
            }
        }

        // ------------------------------------------------------------------
        // Headunit TAP
        // ------------------------------------------------------------------
        private static bool FindNamedTap(string friendlyName, out int ifIndex, out string description)
        {
            // Same lookup and TAP-Windows description check as FindOwned, for any given adapter
            // name; the headunit code uses it with HuFriendlyName.
            ifIndex = -1;
            description = "";
            string output;
            string ps = "$a=Get-NetAdapter -Name " + PsQ(friendlyName) + " -ErrorAction SilentlyContinue | Select-Object -First 1;" +
                        "if($a){Write-Output ($a.ifIndex.ToString()+'|'+$a.InterfaceDescription)}";
            if (!PS(ps, 8000, out output)) return false;
            string trimmed = (output ?? "").Trim();
            int sep = trimmed.IndexOf('|');
            if (sep <= 0) return false;
            int parsed;
            if (!int.TryParse(trimmed.Substring(0, sep).Trim(), out parsed)) return false;
            string info = trimmed.Substring(sep + 1).Trim();
            if (info.IndexOf("TAP-Windows", StringComparison.OrdinalIgnoreCase) < 0) return false;
            ifIndex = parsed;
            description = info;
            return true;
        }

        /// <summary>
        /// Polls FindNamedTap every 250 ms until timeoutMs, with the same overrun and -1 result on
        /// timeout as WaitOwned.
        /// </summary>
        private static bool WaitNamedTap(string friendlyName, int timeoutMs, out int idx)
        {
            idx = -1;
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                string desc;
                if (FindNamedTap(friendlyName, out idx, out desc)) return true;
                Thread.Sleep(250);
            }
            return false;
        }

        /// <summary>
        /// Headunit counterpart of SetTapAlwaysConnected: the same registry update and
        /// WMI-then-netsh restart, with pauses of 700 and 1100 ms and the netsh fallback addressing
        /// friendlyName. Access denied on the class key lands in the general catch here, and no log
        /// lines are written.
        /// </summary>
        private static bool SetTapAlwaysConnectedNamed(int idx, string friendlyName, Action<string> log, out string error)
        {
            error = "";
            string guid;
            if (!TryGetInterfaceGuid(idx, out guid))
            {
                error = "Interface-GUID für TAP IfIndex=" + idx + " konnte nicht ermittelt werden.";
                return false;
            }

            bool found = false;
            try
            {
                using (RegistryKey root = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4D36E972-E325-11CE-BFC1-08002BE10318}", false))
                {
                    if (root == null)
                    {
                        error = "Netzwerkadapter-Registryklasse konnte nicht geöffnet werden.";
                        return false;
                    }
                    foreach (string subKeyName in root.GetSubKeyNames())
                    {
                        if (string.IsNullOrEmpty(subKeyName) || subKeyName.Length != 4) continue;
                        int parsed;
                        if (!int.TryParse(subKeyName, out parsed)) continue;
                        try
                        {
                            using (RegistryKey child = root.OpenSubKey(subKeyName, true))
                            {
                                if (child == null) continue;
                                string component = Convert.ToString(child.GetValue("NetCfgInstanceId", "")) ?? "";
                                component = component.Trim().Trim('{', '}').ToUpperInvariant();
                                if (!string.Equals(component, guid, StringComparison.OrdinalIgnoreCase)) continue;
                                child.SetValue("MediaStatus", 1, RegistryValueKind.DWord);
                                found = true;
                                break;
                            }
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                error = "TAP MediaStatus Registryfehler: " + ex.Message;
                return false;
            }

            if (!found)
            {
                error = "TAP Registryeintrag für Interface-GUID " + guid + " wurde nicht gefunden.";
                return false;
            }

            string output;
            string ps =
                "$ProgressPreference='SilentlyContinue';" +
                "$ErrorActionPreference='Stop';" +
                "$f='InterfaceIndex = " + idx + "';" +
                "$a=Get-WmiObject -Class Win32_NetworkAdapter -Filter $f -ErrorAction Stop;" +
                "if($null -eq $a){throw 'TAP Adapter für IfIndex " + idx + " wurde per WMI nicht gefunden'};" +
                "$r=$a.Disable();if($null -ne $r -and $r.ReturnValue -ne 0){throw ('WMI Disable fehlgeschlagen, ReturnValue='+$r.ReturnValue)};" +
                "Start-Sleep -Milliseconds 700;" +
                "$a=Get-WmiObject -Class Win32_NetworkAdapter -Filter $f -ErrorAction Stop;" +
                "$r=$a.Enable();if($null -ne $r -and $r.ReturnValue -ne 0){throw ('WMI Enable fehlgeschlagen, ReturnValue='+$r.ReturnValue)};" +
                "Start-Sleep -Milliseconds 1100;";
            if (!PS(ps, 20000, out output))
            {
                string fallbackOutput;
                // Same disable, pause and enable chain as the D-CAN fallback, addressed by the
                // headunit adapter's name.
                string fallback = "/c netsh interface set interface name=" + Q(friendlyName) + " admin=disabled & ping 127.0.0.1 -n 2 >nul & netsh interface set interface name=" + Q(friendlyName) + " admin=enabled";
                if (!Run("cmd.exe", fallback, 12000, out fallbackOutput))
                {
                    error = "TAP MediaStatus wurde gesetzt, aber Adapter-Neustart ist fehlgeschlagen. " + (output ?? "").Trim() + " | " + (fallbackOutput ?? "").Trim();
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Works in two PowerShell stages. The first enables the adapter if it is disabled, turns
        /// off DHCP, resets DNS servers, sets DadTransmits 0, metric 3 and MTU 1400, removes any
        /// default route and all IPv4 addresses, adds the local address to the active store only,
        /// so it does not persist across a reboot, waits up to 10 s for Preferred or Deprecated,
        /// and prints the address table. The second stage pins the target hosts to this interface.
        /// Either stage failing returns false with its output.
        /// </summary>
        private static bool ConfigureHuIp(int idx, Action<string> log, out string error)
        {
            string output;
            /*
             * HU-Stabilitätskorrektur:
             * Nur 169.254.199.1/24 als lokale Subnetzadresse. .99 und .119 sind
             * fremde HUs im selben Subnetz und dürfen NICHT als lokale IPv4-Adressen
             * angelegt/konfiguriert werden. Sie werden anschließend nur gezielt per
             * Host-Route + permanenter ARP-Zuordnung auf diesen TAP-Adapter gezwungen.
             */
            string ps = "$ErrorActionPreference='Stop';$i=" + idx +
                        ";$a=Get-NetAdapter -InterfaceIndex $i -ErrorAction Stop;" +
                        "if($a.Status -eq 'Disabled'){Enable-NetAdapter -InterfaceIndex $i -Confirm:$false -ErrorAction Stop;Start-Sleep -Milliseconds 500};" +
                        "Set-NetIPInterface -InterfaceIndex $i -AddressFamily IPv4 -Dhcp Disabled -ErrorAction Stop;" +
                        "Set-DnsClientServerAddress -InterfaceIndex $i -ResetServerAddresses -ErrorAction SilentlyContinue;" +
                        "Set-NetIPInterface -InterfaceIndex $i -AddressFamily IPv4 -DadTransmits 0 -InterfaceMetric 3 -NlMtuBytes 1400 -ErrorAction SilentlyContinue;" +
                        "Get-NetRoute -InterfaceIndex $i -AddressFamily IPv4 -DestinationPrefix '0.0.0.0/0' -ErrorAction SilentlyContinue | Remove-NetRoute -Confirm:$false -ErrorAction SilentlyContinue;" +
                        "Get-NetIPAddress -InterfaceIndex $i -AddressFamily IPv4 -ErrorAction SilentlyContinue | Remove-NetIPAddress -Confirm:$false -ErrorAction SilentlyContinue;" +
                        "Start-Sleep -Milliseconds 250;" +
                        "New-NetIPAddress -InterfaceIndex $i -IPAddress '169.254.199.1' -PrefixLength 24 -AddressFamily IPv4 -SkipAsSource $false -PolicyStore ActiveStore -ErrorAction Stop | Out-Null;" +
                        "$deadline=(Get-Date).AddSeconds(10);$ok=$false;" +
                        "do{$x=Get-NetIPAddress -InterfaceIndex $i -AddressFamily IPv4 -IPAddress '169.254.199.1' -ErrorAction SilentlyContinue;if($x -and ($x.AddressState -eq 'Preferred' -or $x.AddressState -eq 'Deprecated')){$ok=$true;break};Start-Sleep -Milliseconds 250}while((Get-Date) -lt $deadline);" +
                        "if(-not $ok){throw 'HU Packet TAP IPv4 wurde nicht Preferred'};" +
                        "$ips=Get-NetIPAddress -InterfaceIndex $i -AddressFamily IPv4 -ErrorAction SilentlyContinue | Select-Object IPAddress,PrefixLength,AddressState,SkipAsSource;" +
                        "$ips | Format-Table -AutoSize | Out-String;";
            // 24 s covers the 10-second address wait plus the setup commands and the optional 500
            // ms pause after enabling.
            if (!PS(ps, 24000, out output))
            {
                error = "Headunit Packet-TAP Grundkonfiguration fehlgeschlagen. " + (output ?? "").Trim();
                return false;
            }
            if (log != null)
            {
                log.Invoke("VehicleLink Headunit Packet-TAP aktiv • lokal 169.254.199.1/24 • .99/.119 werden NICHT als lokale IPs angelegt • MTU 1400 • kein Gateway/DNS.");
                if (!string.IsNullOrWhiteSpace(output))
                    log.Invoke("HU TAP IP-Status: " + output.Trim().Replace("\r", " ").Replace("\n", " "));
            }

            /*
             * Endpunktbasierte Routen:
             *   - Veraltete 169.254.199.x-Routen auf anderen Adaptern entfernen.
             *   - 169.254.199.99/32 + .119/32 als Host-Routen auf diesen TAP pinnen.
             *   - ARP-Einträge auf die Proxy-MAC 02-56-4C-48-55-01 setzen.
             *   - Per Find-NetRoute prüfen, dass die Ziele tatsächlich über diesen TAP laufen.
             */
            string endpointPs = "$ErrorActionPreference='Stop';$i=" + idx + ";$mac='" + HuProxyMacText + "';$targets=@('" + HuIpJacinto + "','" + HuIpOmap + "');" +
                                "foreach($p in @('169.254.199.0/24','169.254.199.99/32','169.254.199.119/32')){Get-NetRoute -DestinationPrefix $p -AddressFamily IPv4 -ErrorAction SilentlyContinue | Where-Object { $_.InterfaceIndex -ne $i } | ForEach-Object { Write-Output ('STALE_ROUTE '+$_.DestinationPrefix+' if='+$_.InterfaceIndex); Remove-NetRoute -InputObject $_ -Confirm:$false -ErrorAction SilentlyContinue }};" +
                                "foreach($t in $targets){$r=Get-NetRoute -InterfaceIndex $i -DestinationPrefix ($t+'/32') -AddressFamily IPv4 -ErrorAction SilentlyContinue;if(-not $r){New-NetRoute -InterfaceIndex $i -DestinationPrefix ($t+'/32') -NextHop 0.0.0.0 -RouteMetric 1 -PolicyStore ActiveStore -ErrorAction Stop | Out-Null};" +
                                "Get-NetNeighbor -InterfaceIndex $i -IPAddress $t -AddressFamily IPv4 -ErrorAction SilentlyContinue | Remove-NetNeighbor -Confirm:$false -ErrorAction SilentlyContinue;" +
                                "New-NetNeighbor -InterfaceIndex $i -IPAddress $t -LinkLayerAddress $mac -State Permanent -AddressFamily IPv4 -ErrorAction Stop | Out-Null};" +
                                "$ee='169.254.1.0/24';Get-NetRoute -DestinationPrefix $ee -AddressFamily IPv4 -ErrorAction SilentlyContinue | Where-Object { $_.InterfaceIndex -ne $i } | Remove-NetRoute -Confirm:$false -ErrorAction SilentlyContinue;$rr=Get-NetRoute -InterfaceIndex $i -DestinationPrefix $ee -AddressFamily IPv4 -ErrorAction SilentlyContinue;if(-not $rr){New-NetRoute -InterfaceIndex $i -DestinationPrefix $ee -NextHop 0.0.0.0 -RouteMetric 1 -PolicyStore ActiveStore -ErrorAction SilentlyContinue | Out-Null};" +
                                "$deadline=(Get-Date).AddSeconds(8);$okr=$false;do{$okr=$true;foreach($t in $targets){$f=Find-NetRoute -RemoteIPAddress $t -ErrorAction SilentlyContinue;$ifx=($f | Where-Object { $_.InterfaceIndex } | Select-Object -First 1).InterfaceIndex;if($ifx -ne $i){$okr=$false; Write-Output ('ROUTE_CHECK '+$t+' via if='+$ifx+' erwartet='+$i)}};if($okr){break};Start-Sleep -Milliseconds 250}while((Get-Date) -lt $deadline);" +
                                "if(-not $okr){throw 'HU-Ziele werden nicht ueber den VehicleLink Headunit TAP geroutet'};Write-Output 'HU_ROUTE_PINNED';";
            string endpointOut;
            if (!PS(endpointPs, 20000, out endpointOut))
            {
                error = "HU-Routen konnten nicht auf den Headunit TAP festgelegt werden. " + (endpointOut ?? "").Trim();
                return false;
            }
            if (log != null)
            {
                string txt = (endpointOut ?? "").Trim().Replace("\r", " ").Replace("\n", " ");
                // STALE_ROUTE appears only when a matching route on another interface was found
                // and removed, so this extra log line is written only then.
                if (txt.IndexOf("STALE_ROUTE", StringComparison.Ordinal) >= 0)
                    log.Invoke("HU TAP: veraltete 169.254.199.x Routen auf anderen Adaptern entfernt • " + txt);
                log.Invoke("HU TAP: 169.254.199.99/32 + 169.254.199.119/32 als Host-Routen (Metrik 1) und permanente ARP-Einträge → " + HuProxyMacText + " • Find-NetRoute bestätigt TAP ifIndex=" + idx + ".");
            }


            error = "";
            return true;
        }

        /// <summary>
        /// -1 when no headunit adapter is held; read under the lock so it matches the index stored
        /// by EnsureHuTemporary.
        /// </summary>
        public static int HuOwnedInterfaceIndex { get { lock (Sync) { return ownedHuInterfaceIndex; } } }

        /// <summary>
        /// Returns false in every case, with tapIfIndex -1 and the fixed message as error.
        /// </summary>
        public static bool ConfigureHuPacketGatewayForAgent(string vehicleIp, Action<string> log, out int tapIfIndex, out string error)
        {
            tapIfIndex = -1;
            error = "Legacy WinNAT Agent-Gateway ist in V1.6.8.3 deaktiviert.";
            return false;
        }
        /// <summary>
        /// Forwards to CleanupHuOwned; any exception from it is swallowed.
        /// </summary>
        public static void CleanupHuPacketGateway(Action<string> log)
        {
            try { CleanupHuOwned(log); } catch { }
        }

        /// <summary>
        /// Writes Headunit|index|UTC time; as with the D-CAN marker, only the prefix is read back
        /// and write errors are ignored.
        /// </summary>
        private static void SaveHuMarker(int idx)
        {
            try
            {
                Directory.CreateDirectory(ProgramDataRoot);
                File.WriteAllText(HuMarkerPath, "VehicleLink Headunit|" + idx + "|" + DateTime.UtcNow.ToString("o"));
            }
            catch { }
        }

        /// <summary>
        /// True when the headunit marker exists and begins with its prefix; a read error counts as
        /// no marker.
        /// </summary>
        private static bool HasHuMarker()
        {
            try
            {
                return File.Exists(HuMarkerPath) && File.ReadAllText(HuMarkerPath).StartsWith("VehicleLink Headunit|", StringComparison.Ordinal);
            }
            catch { return false; }
        }

        /// <summary>
        /// Headunit counterpart of DeleteExactTap: same ownership check, tapctl fallback, 6-second
        /// poll, and marker removal only after the adapter has gone.
        /// </summary>
        private static void DeleteExactHuTap(string tapctl, Action<string> log)
        {
            if (ownedHuInterfaceIndex < 0 && !HasHuMarker())
                return;
            if (string.IsNullOrEmpty(tapctl) || !File.Exists(tapctl))
                tapctl = Path.Combine(PayloadRoot, "tapctl.exe");
            if (string.IsNullOrEmpty(tapctl) || !File.Exists(tapctl))
                return;

            string output;
            Run(tapctl, "delete " + Q(HuFriendlyName), 12000, out output);
            int still;
            string desc;
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < 6000 && FindNamedTap(HuFriendlyName, out still, out desc))
                Thread.Sleep(250);
            bool gone = !FindNamedTap(HuFriendlyName, out still, out desc);
            if (gone && log != null)
                log.Invoke("Temporärer VehicleLink Headunit TAP entfernt.");
            try { if (gone && File.Exists(HuMarkerPath)) File.Delete(HuMarkerPath); } catch { }
        }

        /// <summary>
        /// Same stale cleanup as CleanupStale for the headunit name and marker. Both adapters share
        /// one payload folder, so a rebuild triggered here also replaces the tapctl.exe the D-CAN
        /// side refers to.
        /// </summary>
        public static void CleanupHuStale(Action<string> log)
        {
            lock (Sync)
            {
                if (!HasHuMarker())
                    return;
                int idx;
                string desc;
                if (!FindNamedTap(HuFriendlyName, out idx, out desc))
                {
                    try { if (File.Exists(HuMarkerPath)) File.Delete(HuMarkerPath); } catch { }
                    return;
                }
                string tapctl = Path.Combine(PayloadRoot, "tapctl.exe");
                if (!tapPayloadExtracted || !File.Exists(tapctl))
                {
                    string e;
                    string inf;
                    EnsureTapPayload(log, out tapctl, out inf, out e);
                }
                if (File.Exists(tapctl))
                {
                    DeleteExactHuTap(tapctl, log);
                    if (log != null) log.Invoke("Verwaister VehicleLink Headunit TAP bereinigt.");
                }
            }
        }

        /// <summary>
        /// Same sequence as EnsureTemporary for HuFriendlyName, ending with ConfigureHuIp instead
        /// of the D-CAN address. Both adapters use one payload and tapctl, but each has its own
        /// marker and owned index, so one can be created or removed without the other.
        /// </summary>
        public static bool EnsureHuTemporary(Action<string> log, out string adapterName, out string error)
        {
            lock (Sync)
            {
                adapterName = "";
                error = "";
                int idx;
                string desc;
                if (FindNamedTap(HuFriendlyName, out idx, out desc) && !HasHuMarker())
                {
                    error = "Ein vorhandener TAP-Adapter heißt bereits 'VehicleLink Headunit', wurde aber nicht von VehicleLink markiert und bleibt unangetastet.";
                    return false;
                }
                string tapctl, inf;
                if (!EnsureTapPayload(log, out tapctl, out inf, out error)) return false;

                if (FindNamedTap(HuFriendlyName, out idx, out desc) && HasHuMarker())
                {
                    DeleteExactHuTap(tapctl, log);
                    Thread.Sleep(300);
                }

                if (!EnsureDriver(inf, log, out error)) return false;

                if (log != null) log.Invoke("Erstelle isolierten VehicleLink Headunit TAP ...");
                string output;
                bool created = Run(tapctl, "create --name " + Q(HuFriendlyName) + " --hwid " + Q(TapHardwareId), 15000, out output);
                // Fallback to the bare tap0901 id, as in the D-CAN path; the last attempt's output
                // goes into the error text.
                if (!created) created = Run(tapctl, "create --name " + Q(HuFriendlyName) + " --hwid tap0901", 15000, out output);
                if (!created)
                {
                    error = "Headunit TAP konnte nicht erstellt werden. " + (output ?? "").Trim();
                    return false;
                }

                SaveHuMarker(-1);
                // The marker just written with -1 is what lets DeleteExactHuTap act if this wait
                // fails, since ownedHuInterfaceIndex is still -1 here.
                if (!WaitNamedTap(HuFriendlyName, 15000, out idx))
                {
                    DeleteExactHuTap(tapctl, null);
                    error = "Windows hat den VehicleLink Headunit TAP nicht rechtzeitig bereitgestellt.";
                    return false;
                }

                ownedHuTapctl = tapctl;
                ownedHuInterfaceIndex = idx;
                SaveHuMarker(idx);

                if (!SetTapAlwaysConnectedNamed(idx, HuFriendlyName, log, out error))
                {
                    DeleteExactHuTap(tapctl, log);
                    ownedHuInterfaceIndex = -1;
                    return false;
                }

                if (!WaitNamedTap(HuFriendlyName, 15000, out idx))
                {
                    DeleteExactHuTap(tapctl, log);
                    ownedHuInterfaceIndex = -1;
                    error = "Headunit TAP kam nach MediaStatus-Neustart nicht zurück.";
                    return false;
                }
                ownedHuInterfaceIndex = idx;
                SaveHuMarker(idx);

                // On failure the whole adapter is deleted, including any routes and neighbour
                // entries already placed on it.
                if (!ConfigureHuIp(idx, log, out error))
                {
                    DeleteExactHuTap(tapctl, log);
                    ownedHuInterfaceIndex = -1;
                    return false;
                }
                adapterName = HuFriendlyName;
                return true;
            }
        }

        /// <summary>
        /// Adds both target addresses as /32 on the headunit adapter with SkipAsSource true, so
        /// Windows does not choose them as source addresses, in the active store only; addresses
        /// already present are left alone. Then waits up to 10 s for both to be Preferred or
        /// Deprecated, throwing otherwise. Requires EnsureHuTemporary to have stored an index
        /// first; the lock covers only reading that index, and the PowerShell call runs without it.
        /// </summary>
        public static bool AddHuTargetIps(Action<string> log, out string error)
        {
            error = "";
            int idx;
            lock (Sync) { idx = ownedHuInterfaceIndex; }
            if (idx < 0) { error = "Headunit TAP InterfaceIndex fehlt."; return false; }
            string targets = "@('169.254.199.99','169.254.199.119')";
            string ps = "$ErrorActionPreference='Stop';$i=" + idx + ";" +
                        "foreach($ip in " + targets + "){$x=Get-NetIPAddress -InterfaceIndex $i -IPAddress $ip -AddressFamily IPv4 -ErrorAction SilentlyContinue;if(-not $x){New-NetIPAddress -InterfaceIndex $i -IPAddress $ip -PrefixLength 32 -AddressFamily IPv4 -SkipAsSource $true -PolicyStore ActiveStore -ErrorAction Stop | Out-Null}};" +
                        "$deadline=(Get-Date).AddSeconds(10);$ok=$false;do{$ok=$true;foreach($ip in " + targets + "){$x=Get-NetIPAddress -InterfaceIndex $i -IPAddress $ip -AddressFamily IPv4 -ErrorAction SilentlyContinue;if(-not $x -or ($x.AddressState -ne 'Preferred' -and $x.AddressState -ne 'Deprecated')){$ok=$false}};if($ok){break};Start-Sleep -Milliseconds 250}while((Get-Date) -lt $deadline);if(-not $ok){throw 'HU-Zieladressen wurden nicht rechtzeitig Preferred'};Write-Output 'HU_TARGETS_OK';";
            string output;
            if (!PS(ps, 25000, out output))
            {
                error = "HU-Zieladressen konnten nicht angelegt werden. " + (output ?? "").Trim();
                return false;
            }
            if (log != null)
                log.Invoke("Socket-Modus: " + HuIpJacinto + " und " + HuIpOmap + " liegen lokal auf dem isolierten VehicleLink Headunit TAP • SkipAsSource • /32.");
            return true;
        }

        /// <summary>
        /// Deletes the headunit adapter this process created, or one left with a marker, then
        /// clears the owned headunit fields whether or not deletion worked.
        /// </summary>
        public static void CleanupHuOwned(Action<string> log)
        {
            lock (Sync)
            {
                if (ownedHuInterfaceIndex >= 0 || HasHuMarker())
                    DeleteExactHuTap(ownedHuTapctl, log);
                ownedHuTapctl = "";
                ownedHuInterfaceIndex = -1;
            }
        }

        /// <summary>
        /// True only when the headunit marker exists and an adapter with that name and a
        /// TAP-Windows description is present; each call starts PowerShell, so it can take up to
        /// several seconds.
        /// </summary>
        public static bool IsHuOwnedAdapterActive()
        {
            lock (Sync)
            {
                int idx;
                string desc;
                return HasHuMarker() && FindNamedTap(HuFriendlyName, out idx, out desc);
            }
        }

        /// <summary>
        /// True only when the D-CAN marker exists and FindOwned finds the adapter; like the
        /// headunit check, each call starts PowerShell while holding the lock.
        /// </summary>
        public static bool IsOwnedAdapterActive()
        {
            lock (Sync)
            {
                int idx;
                string desc;
                return HasMarker() && FindOwned(out idx, out desc);
            }
        }
    }

}
