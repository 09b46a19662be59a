/*
 * Replaces the EDIABAS api32.dll (and api64.dll where one exists) with the EdiabasLib builds from
 * a SHA-256-checked release zip, writes an EdiabasLib.config that points at a raw TCP OBD
 * endpoint, and puts the originals back on request. Apply saves each original, or a "was-missing"
 * flag, into a state folder under common application data. It then copies the payload in and
 * writes a marker file. Restore and RecoverStaleBackup read those files to undo the swap, so the
 * files on disk, not the in-memory flag, decide whether a restore is pending, and a run that
 * stopped half-way is undone on the next start. Every public entry point and the deferred worker
 * take the Sync lock. When a file lock blocks a restore, one thread-pool worker retries it every
 * second.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace VelriNia
{
    public static class VehicleLinkEdiabasLibDcan
    {
        public const string ReleaseName = "Binaries-20260607.zip";
        public const string ReleaseUrl = "https://github.com/uholeschak/ediabaslib/releases/download/binaries_20260607/Binaries-20260607.zip";
        public const string ReleaseSha256 = "79800aa79c172933f74eda7b618d6e63fb6768238ab6e31437aab372aba278f4";
        /// <summary>
        /// Splitting on ':' gives four parts: a scheme word, host, port and mode. Apply reads parts
        /// 1 and 2 for its status text, and BuildConfig writes the whole string as ObdComPort.
        /// </summary>
        public const string RawEndpoint = "DEEPOBDWIFI:192.168.4.1:23:RAW";

        /// <summary>
        /// Guards the static fields below and serialises the file copies and deletes between Apply,
        /// the restore paths and the deferred worker.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Set only at the end of a successful Apply. Cleared by every successful restore, by
        /// RecoverStaleBackup when nothing is pending, and when a deferred restore is queued.
        /// </summary>
        private static bool active;
        /// <summary>
        /// Holds the lock classification of the most recent RestoreInternal call. Callers read it
        /// right after that call while still holding Sync.
        /// </summary>
        private static bool lastRestoreBlockedByFileLock;
        /// <summary>
        /// Kept as an int so Interlocked can flip it; it is 1 while a deferred-restore worker
        /// exists.
        /// </summary>
        private static int deferredRestoreWorkerRunning;
        /// <summary>
        /// True only after this process has unpacked and located the payload itself; it is never
        /// persisted.
        /// </summary>
        private static bool payloadExtracted;

        /// <summary>
        /// Machine-wide folder shared by all users. It holds the cached zip, the extracted payload,
        /// the backups, the trace folder and the marker.
        /// </summary>
        private static string StateDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VehicleLink", "EDIABASLIB"); } }
        private static string CacheZip { get { return Path.Combine(StateDir, ReleaseName); } }
        private static string ExtractDir { get { return Path.Combine(StateDir, "binaries_20260607"); } }
        private static string BackupDir { get { return Path.Combine(StateDir, "backup"); } }
        private static string MarkerPath { get { return Path.Combine(StateDir, "active.marker"); } }
        /// <summary>
        /// The BIN folder is taken as the directory of the EDIABAS ini path reported by
        /// EdiabasConfigManager, and all targets live there.
        /// </summary>
        private static string TargetBin { get { return Path.GetDirectoryName(EdiabasConfigManager.EdiabasIniPath); } }
        private static string Api32Target { get { return Path.Combine(TargetBin, "api32.dll"); } }
        private static string Api64Target { get { return Path.Combine(TargetBin, "api64.dll"); } }
        private static string ConfigTarget { get { return Path.Combine(TargetBin, "EdiabasLib.config"); } }
        /// <summary>
        /// Each backup's presence means that original still has to be copied back.
        /// </summary>
        private static string Api32Backup { get { return Path.Combine(BackupDir, "api32.dll.before-vehiclelink"); } }
        private static string Api64Backup { get { return Path.Combine(BackupDir, "api64.dll.before-vehiclelink"); } }
        private static string ConfigBackup { get { return Path.Combine(BackupDir, "EdiabasLib.config.before-vehiclelink"); } }
        /// <summary>
        /// These flags record that the file did not exist before Apply, so a restore deletes the
        /// file instead of copying one back.
        /// </summary>
        private static string Api64Missing { get { return Path.Combine(BackupDir, "api64.was-missing"); } }
        private static string ConfigMissing { get { return Path.Combine(BackupDir, "config.was-missing"); } }

        public static bool IsActive { get { lock (Sync) return active; } }

        /// <summary>
        /// Returns false with a German status message on any failure. A partly applied swap is
        /// rolled back before that happens.
        /// </summary>
        public static bool Apply(Action<string> log, out string status)
        {
            lock (Sync)
            {
                status = "";
                try
                {
                    // The shortcut needs both the flag and the marker file. If either is gone, for
                    // example after a restart clears the static flag, the full sequence runs
                    // again.
                    if (active && File.Exists(MarkerPath))
                    {
                        status = "EdiabasLib: RAW TCP → " + RawEndpoint.Split(':')[1] + ":" + RawEndpoint.Split(':')[2];
                        return true;
                    }

                    // The result is not checked. If the restore fails, the old backups stay in
                    // place, and the copy-only-if-absent checks below keep them instead of backing
                    // up the swapped-in EdiabasLib DLL.
                    RecoverStaleBackup(log);

                    if (!Directory.Exists(TargetBin))
                        throw new DirectoryNotFoundException("EDIABAS BIN nicht gefunden: " + TargetBin);
                    if (!File.Exists(Api32Target))
                        throw new FileNotFoundException("Original api32.dll nicht gefunden.", Api32Target);

                    string sourceDir;
                    string payloadStatus;
                    if (!EnsurePayload(log, out sourceDir, out payloadStatus))
                        throw new Exception(payloadStatus);

                    string src32 = Path.Combine(sourceDir, "api32.dll");
                    string src64 = Path.Combine(sourceDir, "api64.dll");
                    if (!File.Exists(src32))
                        throw new FileNotFoundException("EdiabasLib api32.dll fehlt im offiziellen Paket.", src32);

                    Directory.CreateDirectory(StateDir);
                    Directory.CreateDirectory(BackupDir);

                    // Backups are never overwritten, so the first saved original survives repeated
                    // Apply calls.
                    if (!File.Exists(Api32Backup)) File.Copy(Api32Target, Api32Backup, false);
                    if (File.Exists(Api64Target))
                    {
                        if (!File.Exists(Api64Backup)) File.Copy(Api64Target, Api64Backup, false);
                    }
                    else if (!File.Exists(Api64Missing))
                    {
                        File.WriteAllText(Api64Missing, "missing", Encoding.ASCII);
                    }

                    if (File.Exists(ConfigTarget))
                    {
                        if (!File.Exists(ConfigBackup)) File.Copy(ConfigTarget, ConfigBackup, false);
                    }
                    else if (!File.Exists(ConfigMissing))
                    {
                        File.WriteAllText(ConfigMissing, "missing", Encoding.ASCII);
                    }

                    try
                    {
                        File.Copy(src32, Api32Target, true);
                        // api64.dll is replaced only when the target already had one. Where it was
                        // missing, the flag written above stands and no api64.dll is created.
                        if (File.Exists(src64) && File.Exists(Api64Target))
                            File.Copy(src64, Api64Target, true);

                        // The ECU folder is taken as a sibling of BIN, for example C:\EDIABAS\BIN
                        // gives C:\EDIABAS\ECU.
                        string ecuDir = Path.Combine(Directory.GetParent(TargetBin).FullName, "ECU");
                        string traceDir = Path.Combine(StateDir, "Trace");
                        Directory.CreateDirectory(traceDir);
                        // UTF-8 without a BOM matches the encoding declared in the generated XML
                        // header.
                        File.WriteAllText(ConfigTarget, BuildConfig(ecuDir, traceDir), new UTF8Encoding(false));
                        // Holds a round-trip UTC timestamp, the BIN path and the endpoint, one per
                        // line. Its existence alone is what HasPendingRestore and the shortcut
                        // above test.
                        File.WriteAllText(MarkerPath, DateTime.UtcNow.ToString("o") + Environment.NewLine + TargetBin + Environment.NewLine + RawEndpoint, Encoding.ASCII);
                        active = true;
                    }
                    catch
                    {
                        // Undoes whatever part of the swap has happened, using the backups just
                        // taken, then rethrows so the outer catch reports the failure.
                        string ignored;
                        RestoreInternal(log, out ignored);
                        throw;
                    }

                    if (log != null)
                    {
                        log("EdiabasLib automatisch aktiviert • Original api32.dll gesichert.");
                        log("EdiabasLib.config: Interface=STD:OBD");
                        log("EdiabasLib.config: ObdComPort=" + RawEndpoint);
                        log("EDIABAS D-CAN: kein COM-Port / kein com0com • RAW TCP direkt über VehicleLink.");
                    }
                    status = "EdiabasLib: STD:OBD → RAW TCP 192.168.4.1:23";
                    return true;
                }
                catch (Exception ex)
                {
                    status = "EdiabasLib D-CAN Fehler • " + ex.Message;
                    if (log != null) log(status);
                    return false;
                }
            }
        }

        /// <summary>
        /// A restore blocked by a file lock is reported as success with a queued retry. Only other
        /// failures return false.
        /// </summary>
        public static bool Restore(Action<string> log, out string status)
        {
            lock (Sync)
            {
                bool ok = RestoreInternal(log, out status);
                if (!ok && lastRestoreBlockedByFileLock)
                {
                    status = "EdiabasLib Restore vorgemerkt • api32/api64 wird noch von einem Diagnoseprogramm verwendet";
                    if (log != null) log(status + " • VehicleLink versucht die Wiederherstellung automatisch weiter.");
                    QueueDeferredRestore(log);
                    return true;
                }
                return ok;
            }
        }

        /// <summary>
        /// Answers from the files on disk, so it stays true after a restart until the originals are
        /// back.
        /// </summary>
        public static bool RestorePending
        {
            get { lock (Sync) return HasPendingRestore(); }
        }

        /// <summary>
        /// Returns true when nothing is pending or the restore worked. Returns false when it
        /// failed, and queues the retry worker if a file lock was the cause.
        /// </summary>
        public static bool RecoverStaleBackup(Action<string> log)
        {
            lock (Sync)
            {
                if (!HasPendingRestore())
                {
                    // With no backups, flags or marker on disk, nothing is swapped, so the flag is
                    // cleared to match.
                    active = false;
                    return true;
                }
                string status;
                bool ok = RestoreInternal(log, out status);
                if (ok)
                {
                    if (log != null) log("EdiabasLib: Zustand nach vorherigem Abbruch wiederhergestellt.");
                    return true;
                }
                if (lastRestoreBlockedByFileLock)
                {
                    if (log != null) log("EdiabasLib: Wiederherstellung wartet noch auf Freigabe der EDIABAS API-Datei.");
                    QueueDeferredRestore(log);
                }
                return false;
            }
        }

        /// <summary>
        /// Callers must hold Sync. The order is api32, then api64, then config. Each backup is
        /// deleted right after it is copied back, so if a later copy throws, a rerun restores only
        /// what is left.
        /// </summary>
        private static bool RestoreInternal(Action<string> log, out string status)
        {
            status = "";
            lastRestoreBlockedByFileLock = false;
            try
            {
                bool changed = false;
                if (File.Exists(Api32Backup))
                {
                    Directory.CreateDirectory(TargetBin);
                    File.Copy(Api32Backup, Api32Target, true);
                    File.Delete(Api32Backup);
                    changed = true;
                }
                if (File.Exists(Api64Backup))
                {
                    File.Copy(Api64Backup, Api64Target, true);
                    File.Delete(Api64Backup);
                    changed = true;
                }
                else if (File.Exists(Api64Missing))
                {
                    // Errors deleting the swapped-in file are swallowed here, unlike copy errors,
                    // which abort the restore.
                    try { if (File.Exists(Api64Target)) File.Delete(Api64Target); } catch { }
                    changed = true;
                }

                if (File.Exists(ConfigBackup))
                {
                    File.Copy(ConfigBackup, ConfigTarget, true);
                    File.Delete(ConfigBackup);
                    changed = true;
                }
                else if (File.Exists(ConfigMissing))
                {
                    try { if (File.Exists(ConfigTarget)) File.Delete(ConfigTarget); } catch { }
                    changed = true;
                }

                // Flags and the marker are removed only after all copies have succeeded. Deletion
                // errors are ignored.
                TryDelete(Api64Missing);
                TryDelete(ConfigMissing);
                TryDelete(MarkerPath);
                active = false;
                // changed stays false when no backup or flag was found, so a call on an untouched
                // install reports the original API as active without logging.
                status = changed ? "EdiabasLib: ursprüngliche EDIABAS API wiederhergestellt" : "EdiabasLib: ursprüngliche EDIABAS API aktiv";
                if (changed && log != null) log(status + ".");
                return true;
            }
            catch (Exception ex)
            {
                // Lock failures are not logged here, because the caller logs its own message and
                // schedules a retry.
                lastRestoreBlockedByFileLock = IsFileLockException(ex);
                status = lastRestoreBlockedByFileLock
                    ? "EdiabasLib Restore wartet auf Dateifreigabe • " + ex.Message
                    : "EdiabasLib Restore fehlgeschlagen • " + ex.Message;
                if (log != null && !lastRestoreBlockedByFileLock) log(status);
                return false;
            }
        }

        private static bool HasPendingRestore()
        {
            return File.Exists(MarkerPath)
                || File.Exists(Api32Backup)
                || File.Exists(Api64Backup)
                || File.Exists(ConfigBackup)
                || File.Exists(Api64Missing)
                || File.Exists(ConfigMissing);
        }

        private static bool IsFileLockException(Exception ex)
        {
            try
            {
                IOException io = ex as IOException;
                if (io != null)
                {
                    // For IOExceptions that wrap a Win32 error, the low 16 bits of HResult carry
                    // the Win32 code; for example 0x80070020 & 0xFFFF gives 32.
                    int code = io.HResult & 0xFFFF;
                    if (code == 32 /* ERROR_SHARING_VIOLATION */ ||
                        code == 33 /* ERROR_LOCK_VIOLATION */)
                        return true;
                }
                // Falls back to English and German message text for exceptions that carry no
                // usable code.
                string message = (ex.Message ?? "").ToLowerInvariant();
                if (message.Contains("another process") ||
                    message.Contains("anderen prozess") ||
                    message.Contains("being used by another process") ||
                    message.Contains("verwendet wird"))
                    return true;
            }
            catch { }
            return false;
        }

        private static void QueueDeferredRestore(Action<string> log)
        {
            // A pending restore counts as inactive, so a later Apply runs in full rather than
            // taking its shortcut, and the worker below stops once such an Apply has succeeded.
            active = false;
            // Only the caller that moves the counter from 0 to 1 starts a worker; later calls
            // return, so at most one worker runs.
            if (Interlocked.CompareExchange(ref deferredRestoreWorkerRunning, 1, 0) != 0)
                return;
            ThreadPool.QueueUserWorkItem(delegate(object param)
            {
                try
                {
                    // 600 attempts with a one-second sleep before each give roughly ten minutes of
                    // retries.
                    for (int attempt = 1; attempt <= 600; attempt++)
                    {
                        Thread.Sleep(1000);
                        bool completed = false;
                        bool blocked = false;
                        string status = "";
                        lock (Sync)
                        {
                            // An Apply since then has swapped EdiabasLib in again on purpose, and
                            // its marker and backups are not undone.
                            if (active) return;
                            // Another path may already have restored everything, which also counts
                            // as done.
                            if (!HasPendingRestore())
                            {
                                completed = true;
                            }
                            else
                            {
                                bool ok = RestoreInternal(null, out status);
                                if (ok) completed = true;
                                else blocked = lastRestoreBlockedByFileLock;
                            }
                        }
                        // Logging happens outside the lock so the callback cannot hold up other
                        // callers.
                        if (completed)
                        {
                            if (log != null) log("EdiabasLib: ursprüngliche EDIABAS API nach Dateifreigabe automatisch wiederhergestellt.");
                            return;
                        }
                        // A failure not caused by a file lock will not clear by waiting, so the
                        // worker stops.
                        if (!blocked)
                        {
                            if (log != null) log("EdiabasLib Deferred-Restore abgebrochen • " + status);
                            return;
                        }
                    }
                    // The backups and marker stay on disk, so RecoverStaleBackup or Apply on a
                    // later start finishes the job.
                    if (log != null) log("EdiabasLib Restore bleibt vorgemerkt • erfolgt beim nächsten VehicleLink-Start, sobald die API-Datei frei ist.");
                }
                finally
                {
                    // Reset in finally so that every return path, and any exception, allows a new
                    // worker later.
                    Interlocked.Exchange(ref deferredRestoreWorkerRunning, 0);
                }
            });
        }

        /// <summary>
        /// Sets STD:OBD with the raw TCP endpoint as its port. The connection is kept open, and
        /// interface trace output goes to the given folder.
        /// </summary>
        private static string BuildConfig(string ecuPath, string tracePath)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n" +
                   "<configuration>\r\n" +
                   "  <appSettings>\r\n" +
                   "    <add key=\"Interface\" value=\"STD:OBD\"/>\r\n" +
                   "    <add key=\"ObdComPort\" value=\"" + XmlEscape(RawEndpoint) + "\"/>\r\n" +
                   "    <add key=\"ObdKeepConnectionOpen\" value=\"1\"/>\r\n" +
                   "    <add key=\"EcuPath\" value=\"" + XmlEscape(ecuPath) + "\"/>\r\n" +
                   "    <add key=\"CompatMode\" value=\"1\"/>\r\n" +
                   "    <add key=\"RetryComm\" value=\"1\"/>\r\n" +
                   "    <add key=\"ApiTrace\" value=\"0\"/>\r\n" +
                   "    <add key=\"IfhTrace\" value=\"3\"/>\r\n" +
                   "    <add key=\"AppendTrace\" value=\"1\"/>\r\n" +
                   "    <add key=\"TracePath\" value=\"" + XmlEscape(tracePath) + "\"/>\r\n" +
                   "  </appSettings>\r\n" +
                   "</configuration>\r\n";
        }

        private static string XmlEscape(string value)
        {
            // The & is replaced first so the entities added by the later replacements are not
            // escaped twice. A null value becomes an empty string.
            return (value ?? "").Replace("&", "&amp;").Replace("\"", "&quot;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        /// <summary>
        /// Returns the folder that holds the payload's api32.dll. A cached zip is reused only if
        /// its hash matches ReleaseSha256; otherwise it is downloaded again and must match before
        /// extraction.
        /// </summary>
        private static bool EnsurePayload(Action<string> log, out string apiSourceDir, out string status)
        {
            // An extract folder with api32.dll next to EdiabasLib.config is used as it is only when
            // this process unpacked it from the checked zip. One found from before may have been
            // placed in the shared folder by someone else, so it is unpacked again.
            apiSourceDir = payloadExtracted ? FindApiSourceDir() : "";
            if (!String.IsNullOrWhiteSpace(apiSourceDir))
            {
                status = "EdiabasLib Payload lokal vorhanden";
                return true;
            }

            Directory.CreateDirectory(StateDir);
            // The cached zip is hashed on every call. A missing file or a failed hash gives "",
            // which never matches, so a download follows.
            bool needsDownload = !File.Exists(CacheZip) || !String.Equals(ComputeSha256(CacheZip), ReleaseSha256, StringComparison.OrdinalIgnoreCase);

            if (needsDownload)
            {
                TryDelete(CacheZip);
                if (log != null) log("EdiabasLib ist noch nicht lokal vorhanden • lade offizielles Paket " + ReleaseName + " (~86 MB) ...");
                string downloadOut;
                if (!DownloadOfficialPackage(out downloadOut))
                {
                    status = "Offizieller EdiabasLib Download fehlgeschlagen. " + Compact(downloadOut);
                    return false;
                }
                string sha = ComputeSha256(CacheZip);
                if (!String.Equals(sha, ReleaseSha256, StringComparison.OrdinalIgnoreCase))
                {
                    TryDelete(CacheZip);
                    status = "EdiabasLib SHA-256 Prüfung fehlgeschlagen • erhalten=" + sha;
                    return false;
                }
                if (log != null) log("EdiabasLib Download OK • SHA-256 verifiziert.");
            }

            // Runs every time this process has not yet extracted, even with a valid cached zip, so
            // stale contents never mix with the fresh ones.
            try { if (Directory.Exists(ExtractDir)) Directory.Delete(ExtractDir, true); }
            catch (Exception ex) { status = "EdiabasLib Cache konnte nicht erneuert werden: " + ex.Message; return false; }
            Directory.CreateDirectory(ExtractDir);
            if (log != null) log("EdiabasLib: offizielles Paket wird lokal entpackt ...");
            string extractOut;
            if (!ExtractZip(CacheZip, ExtractDir, out extractOut))
            {
                status = "EdiabasLib Entpacken fehlgeschlagen. " + Compact(extractOut);
                return false;
            }
            apiSourceDir = FindApiSourceDir();
            if (String.IsNullOrWhiteSpace(apiSourceDir))
            {
                status = "EdiabasLib Api32 Payload wurde nach dem Entpacken nicht gefunden.";
                return false;
            }
            payloadExtracted = true;
            if (log != null) log("EdiabasLib Payload bereit • " + apiSourceDir);
            status = "EdiabasLib Payload bereit";
            return true;
        }

        /// <summary>
        /// Prefers a folder named Api32 that holds both api32.dll and EdiabasLib.config. It then
        /// accepts any folder with both files. Errors and no match give "".
        /// </summary>
        private static string FindApiSourceDir()
        {
            try
            {
                if (!Directory.Exists(ExtractDir)) return "";
                foreach (string dir in Directory.GetDirectories(ExtractDir, "Api32", SearchOption.AllDirectories))
                {
                    if (File.Exists(Path.Combine(dir, "api32.dll")) && File.Exists(Path.Combine(dir, "EdiabasLib.config")))
                        return dir;
                }
                foreach (string file in Directory.GetFiles(ExtractDir, "api32.dll", SearchOption.AllDirectories))
                {
                    string dir = Path.GetDirectoryName(file);
                    if (File.Exists(Path.Combine(dir, "EdiabasLib.config"))) return dir;
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Tries the system curl.exe first. If it is absent or fails, PowerShell downloads the file
        /// instead, and both outputs are joined for the error text. A result counts only if the
        /// file exceeds 1,000,000 bytes.
        /// </summary>
        private static bool DownloadOfficialPackage(out string output)
        {
            output = "";
            string curl = Path.Combine(Environment.SystemDirectory, "curl.exe");
            if (File.Exists(curl))
            {
                // curl's own 360-second limit sits inside the 380-second process timeout, so curl
                // normally stops first.
                string curlArgs = "--fail --location --retry 2 --retry-delay 2 --connect-timeout 20 --max-time 360 --output " + Q(CacheZip) + " " + Q(ReleaseUrl);
                if (RunProcess(curl, curlArgs, 380000, out output))
                    return File.Exists(CacheZip) && new FileInfo(CacheZip).Length > 1000000;
            }
            string ps = "$ProgressPreference='SilentlyContinue';$ErrorActionPreference='Stop';Invoke-WebRequest -UseBasicParsing -Uri " + PsQ(ReleaseUrl) + " -OutFile " + PsQ(CacheZip) + ";";
            // -EncodedCommand takes base64 of UTF-16LE text, which Encoding.Unicode produces, so
            // the script needs no command-line quoting.
            string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(ps));
            string psOut;
            bool ok = RunProcess("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded, 380000, out psOut);
            output = (output ?? "") + Environment.NewLine + (psOut ?? "");
            return ok && File.Exists(CacheZip) && new FileInfo(CacheZip).Length > 1000000;
        }

        private static bool ExtractZip(string zipFile, string targetDir, out string output)
        {
            // -Force lets Expand-Archive overwrite any entries in the target folder.
            string ps = "$ProgressPreference='SilentlyContinue';$ErrorActionPreference='Stop';Expand-Archive -LiteralPath " + PsQ(zipFile) + " -DestinationPath " + PsQ(targetDir) + " -Force;";
            string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(ps));
            return RunProcess("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded, 240000, out output);
        }

        /// <summary>
        /// Returns lowercase hex so the case-insensitive compare works. Any read error gives "".
        /// </summary>
        private static string ComputeSha256(string fileName)
        {
            try
            {
                using (SHA256 sha = SHA256.Create())
                using (FileStream fs = File.OpenRead(fileName))
                {
                    byte[] hash = sha.ComputeHash(fs);
                    StringBuilder sb = new StringBuilder(hash.Length * 2);
                    foreach (byte b in hash) sb.Append(b.ToString("x2"));
                    return sb.ToString();
                }
            }
            catch { return ""; }
        }

        private static bool RunProcess(string fileName, string args, int timeoutMs, out string output)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = fileName;
                psi.Arguments = args;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using (Process p = new Process())
                {
                    p.StartInfo = psi;
                    // Both streams go into one builder under a lock, because the events arrive on
                    // thread-pool threads.
                    p.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
                    p.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
                    if (!p.Start())
                    {
                        output = "Prozess konnte nicht gestartet werden.";
                        return false;
                    }
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    // On timeout the process is killed, and the partial output is kept for the
                    // message.
                    if (!p.WaitForExit(timeoutMs))
                    {
                        try { p.Kill(); } catch { }
                        output = "TIMEOUT nach " + timeoutMs + " ms" + Environment.NewLine + sb.ToString();
                        return false;
                    }
                    // The untimed wait lets the asynchronous output handlers finish before the
                    // builder is read.
                    p.WaitForExit();
                    output = sb.ToString();
                    return p.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                output = ex.Message + Environment.NewLine + sb.ToString();
                return false;
            }
        }

        /// <summary>
        /// Q wraps a value in double quotes and escapes inner quotes with a backslash. PsQ makes a
        /// PowerShell single-quoted literal by doubling quotes, so a'b becomes 'a''b'.
        /// </summary>
        private static string Q(string value) { return "\"" + (value ?? "").Replace("\"", "\\\"") + "\""; }
        private static string PsQ(string value) { return "'" + (value ?? "").Replace("'", "''") + "'"; }
        /// <summary>
        /// Flattens process output onto one line and caps it at 700 characters plus " ..." for
        /// status messages.
        /// </summary>
        private static string Compact(string value)
        {
            string s = CollapseWhitespace(value);
            if (s.Length > 700) s = s.Substring(0, 700) + " ...";
            return s;
        }
        private static string CollapseWhitespace(string value)
        {
            if (String.IsNullOrWhiteSpace(value)) return "";
            // Splits only on CR, LF and tab, so a run of line breaks collapses to a single space
            // while runs of spaces stay; "a\r\n\r\nb" becomes "a b".
            return String.Join(" ", (value ?? "").Split(new char[] { '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries)).Trim();
        }
        private static void TryDelete(string fileName)
        {
            // Any delete error is ignored, so callers never fail on cleanup.
            try { if (File.Exists(fileName)) File.Delete(fileName); } catch { }
        }
    }
}
