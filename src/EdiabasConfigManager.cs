/*
 * Switches a local EDIABAS installation from its own configuration to a connection profile and
 * back: a host address for ICOM, ENET or DOIP, a virtual COM port, or a fixed raw TCP setting.
 * Each Apply method resolves the BIN folder and pins it in a shared state folder. It backs up each
 * existing INI file before its first edit and writes an active marker. Restore and
 * RecoverStaleBackup copy the backups back, delete files this class created, and unpin last. All
 * INI edits go through UpdateIniFile and SetIniValue, which keep the byte order mark and
 * line-break style.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace VelriNia
{
    public static class EdiabasConfigManager
    {
        /// <summary>
        /// Every public method that writes files locks on this object, as do both state getters, so
        /// an Apply and a Restore never interleave their backup, edit and marker steps.
        /// </summary>
        private static readonly object Sync = new object();

        /// <summary>
        /// Last-resort folder. It is one of the search candidates, and ResolveBinDir returns it
        /// even when it holds no EDIABAS.INI, so derived paths can name missing files; the Apply
        /// and restore methods check File.Exists before relying on them.
        /// </summary>
        private const string DefaultBinDir = @"C:\EC-APPS\EDIABAS\BIN";

        /// <summary>
        /// Resolved again on every read, so every path derived from it (EDIABAS.INI, Rplus.ini,
        /// REMOTE.INI, OBD.INI, XRemot32.dll) follows the pin file once it is written and until it
        /// is deleted.
        /// </summary>
        public static string EdiabasBinDir
        {
            get { return ResolveBinDir(); }
        }

        public static string EdiabasIniPath
        {
            get { return Path.Combine(EdiabasBinDir, "EDIABAS.INI"); }
        }

        public static string RplusIniPath
        {
            get { return Path.Combine(EdiabasBinDir, "Rplus.ini"); }
        }

        public static string RemoteIniPath
        {
            get { return Path.Combine(EdiabasBinDir, "REMOTE.INI"); }
        }

        public static string ObdIniPath
        {
            get { return Path.Combine(EdiabasBinDir, "OBD.INI"); }
        }

        /// <summary>
        /// Unlike the BIN-folder paths, this is computed once when the type loads and does not
        /// follow the pin; ApplyDcanProfile overwrites this Windows-folder OBD.INI with the edited
        /// BIN copy.
        /// </summary>
        public static readonly string WindowsObdIniPath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "OBD.INI");

        // Der beim Anwenden verwendete EDIABAS-Ordner wird gemerkt. Ohne diese Fixierung
        // könnte später eine ANDERE EDIABAS-Installation (z.B. eine ältere unter C:\EDIABAS\BIN)
        // den Vorrang gewinnen und die Sicherung dorthin geschrieben werden – und beim Fertigstellen
        // aus einem ganz anderen Ordner wiederhergestellt werden. Die Fixierung wird erst beim
        // vollständigen Zurücksetzen wieder gelöst.
        private static string PinnedDirPath
        {
            // Lives in StateDir. Before StateDir exists, the File.Exists check in ResolveBinDir is
            // false and the search falls through to the other candidates.
            get { return Path.Combine(StateDir, "ediabas-dir.txt"); }
        }

        /// <summary>
        /// Accepts a folder only if it contains EDIABAS.INI. Whitespace and surrounding double
        /// quotes are stripped first, since PATH entries can carry them; null, blank or malformed
        /// paths give false instead of throwing.
        /// </summary>
        private static bool HasEdiabasIni(string dir)
        {
            try
            {
                return !string.IsNullOrWhiteSpace(dir)
                    && File.Exists(Path.Combine(dir.Trim().Trim('"'), "EDIABAS.INI"));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sucht die EDIABAS-Installation. Die Reihenfolge: festgehaltene Auswahl,
        /// EDIABAS_CONFIG_DIR, alle auf dem PATH enthaltenen EDIABAS-Ordner und anschließend
        /// die gebräuchlichen Installationsorte.
        /// </summary>
        private static string ResolveBinDir()
        {
            // 1. Eine bereits getroffene/gemerkte Auswahl gewinnt IMMER.
            try
            {
                // A pin whose folder no longer holds EDIABAS.INI is ignored but not deleted, and
                // any read error falls through to the search below. A valid pin is returned as
                // read, without GetFullPath.
                if (File.Exists(PinnedDirPath))
                {
                    string pinned = File.ReadAllText(PinnedDirPath).Trim();
                    if (HasEdiabasIni(pinned))
                        return pinned;
                }
            }
            catch { }

            // 2. Die im System registrierten EDIABAS-Ordner: EDIABAS_CONFIG_DIR bzw. die
            //    EDIABAS-Verzeichnisse im PATH.
            List<string> authoritative = new List<string>();

            // Process scope comes before machine scope. An unset variable yields null, which is
            // added to the list and later rejected by HasEdiabasIni.
            foreach (EnvironmentVariableTarget scope in new[]
            {
                EnvironmentVariableTarget.Process,
                EnvironmentVariableTarget.Machine
            })
            {
                try
                {
                    authoritative.Add(Environment.GetEnvironmentVariable("EDIABAS_CONFIG_DIR", scope));
                }
                catch { }
            }

            foreach (EnvironmentVariableTarget scope in new[]
            {
                EnvironmentVariableTarget.Process,
                EnvironmentVariableTarget.Machine
            })
            {
                try
                {
                    string pathValue = Environment.GetEnvironmentVariable("PATH", scope) ?? "";
                    // Keeps only PATH entries whose text contains EDIABAS in any case, in PATH
                    // order; for example C:\Tools;C:\EDIABAS\BIN adds only the second entry.
                    authoritative.AddRange(pathValue.Split(';')
                        .Where(p => p.IndexOf("EDIABAS", StringComparison.OrdinalIgnoreCase) >= 0));
                }
                catch { }
            }

            // 3. Anschließend die gebräuchlichen Installationsorte als Fallbacks.
            authoritative.Add(DefaultBinDir);
            authoritative.Add(@"C:\EDIABAS\BIN");

            // The first candidate holding EDIABAS.INI wins and is returned as a full path with
            // quotes and whitespace removed.
            foreach (string candidate in authoritative)
            {
                if (HasEdiabasIni(candidate))
                    return Path.GetFullPath(candidate.Trim().Trim('"'));
            }

            return DefaultBinDir;
        }

        /// <summary>
        /// Writes the pin only when none exists, so the first Apply fixes the folder and later
        /// Apply calls cannot move it. Only UnpinBinDir in Restore or RecoverStaleBackup releases
        /// it. Write errors are swallowed, and the folder then stays unpinned.
        /// </summary>
        private static void PinBinDir(string dir)
        {
            try
            {
                if (!File.Exists(PinnedDirPath))
                    File.WriteAllText(PinnedDirPath, dir, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Both restore paths call this last, after every backup has been copied back through the
        /// still-pinned paths.
        /// </summary>
        private static void UnpinBinDir()
        {
            try { if (File.Exists(PinnedDirPath)) File.Delete(PinnedDirPath); } catch { }
        }

        /// <summary>Beispiel: "EDIABAS 7.3.0.004 • C:\EC-APPS\EDIABAS\BIN".</summary>
        public static string DescribeInstallation()
        {
            string dir = EdiabasBinDir;
            string version = "Version unbekannt";

            try
            {
                string api = Path.Combine(dir, "api32.dll");

                if (File.Exists(api))
                {
                    FileVersionInfo info = FileVersionInfo.GetVersionInfo(api);
                    string product = (info.ProductName ?? "").Trim();
                    string fileVersion = (info.FileVersion ?? "").Trim();

                    if (fileVersion.Length > 0)
                    {
                        version = (product.Length > 0 && product.IndexOf("EDIABAS", StringComparison.OrdinalIgnoreCase) < 0 ? product + " " : "") + fileVersion;
                    }
                }
                else
                {
                    version = "api32.dll fehlt";
                }
            }
            catch { }

            return "EDIABAS " + version + " • " + dir;
        }

        /// <summary>
        /// Shared folder under common application data that holds the pin, every backup, every
        /// marker and the IFH override file. The Apply methods and EnsureLegacyRemoteHandler create
        /// it before writing into it.
        /// </summary>
        private static string StateDir
        {
            get
            {
                string programData = Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonApplicationData);

                return Path.Combine(programData, "VehicleLink", "EDIABAS");
            }
        }

        /// <summary>
        /// Each backup exists only between the first edit of its file and the next successful
        /// restore. The Apply methods copy with overwrite false only when no backup exists, so a
        /// repeated Apply never replaces the pre-Apply content.
        /// </summary>
        private static string EdiabasBackupPath
        {
            get { return Path.Combine(StateDir, "EDIABAS.INI.before-vehiclelink"); }
        }

        private static string RplusBackupPath
        {
            get { return Path.Combine(StateDir, "Rplus.ini.before-vehiclelink"); }
        }

        private static string RemoteBackupPath
        {
            get { return Path.Combine(StateDir, "REMOTE.INI.before-vehiclelink"); }
        }

        private static string ObdBackupPath
        {
            get { return Path.Combine(StateDir, "OBD.INI.before-vehiclelink"); }
        }

        private static string WindowsObdBackupPath
        {
            get { return Path.Combine(StateDir, "Windows-OBD.INI.before-vehiclelink"); }
        }

        /// <summary>
        /// Written when the Windows OBD.INI did not exist before ApplyDcanProfile; it tells restore
        /// to delete that file instead of copying a backup over it.
        /// </summary>
        private static string WindowsObdMissingMarker
        {
            get { return Path.Combine(StateDir, "Windows-OBD.INI.was-missing"); }
        }

        /// <summary>
        /// Holds timestamp, profile and host of the last Apply. This class writes and deletes it
        /// but never reads it.
        /// </summary>
        private static string MarkerPath
        {
            get { return Path.Combine(StateDir, "active.marker"); }
        }

        /// <summary>
        /// In-memory view of the last Apply in this process. It starts false after a restart even
        /// when the marker and backups remain on disk.
        /// </summary>
        private static bool active;
        private static string activeProfile = "";
        private static string activeHost = "";

        private const string RemoteDllName = "XRemot32.dll";

        private static string RemoteDllPath
        {
            get { return Path.Combine(EdiabasBinDir, RemoteDllName); }
        }

        /// <summary>
        /// Merker: XRemot32.dll wurde von VehicleLink nachgerüstet.</summary>
        private static string RemoteDllAddedMarker
        {
            // The marker's content is the source path of the copied DLL; later code checks only
            // whether the marker exists.
            get { return Path.Combine(StateDir, "XRemot32.dll.added-by-vehiclelink"); }
        }

        /// <summary>
        /// Merker: REMOTE.INI wurde von VehicleLink angelegt.</summary>
        private static string RemoteIniCreatedMarker
        {
            // Besides telling restore to delete REMOTE.INI, its presence stops ApplyProfile from
            // backing up REMOTE.INI on a repeated Apply, because the file is then this class's own
            // creation.
            get { return Path.Combine(StateDir, "REMOTE.INI.created-by-vehiclelink"); }
        }

        /// <summary>
        /// A REMOTE or RPLUS value in this file forces the ICOM handler in ApplyProfile, whatever
        /// capability was passed in.
        /// </summary>
        public static string IcomIfhOverridePath
        {
            get { return Path.Combine(StateDir, "icom-ifh-override.txt"); }
        }

        /// <summary>
        /// Liefert "REMOTE" oder "RPLUS", wenn icom-ifh-override.txt genau einen dieser
        /// Werte enthält, sonst "".</summary>
        public static string ReadIcomIfhOverride()
        {
            try
            {
                if (!File.Exists(IcomIfhOverridePath))
                    return "";

                // The content is upper-cased before comparison, so " remote " followed by a line
                // break yields REMOTE. Any other content, an empty file or a read error yields "".
                string v = (File.ReadAllText(IcomIfhOverridePath) ?? "").Trim().ToUpperInvariant();

                if (v == "REMOTE" || v == "RPLUS")
                    return v;
            }
            catch { }

            return "";
        }
        /// <summary>
        /// Yields "" when the base directory is not available, so callers test Length before
        /// combining paths with it.
        /// </summary>
        private static string AppBaseDir
        {
            get
            {
                try { return AppDomain.CurrentDomain.BaseDirectory ?? ""; }
                catch { return ""; }
            }
        }

        /// <summary>
        /// Mögliche Fundorte von XRemot32.dll außerhalb des eigenen BIN-Ordners
        /// (Legacy-Ordner der Anwendung und andere EDIABAS-Installationen).
        /// </summary>
        private static IEnumerable<string> LegacyRemoteDllCandidates()
        {
            // List order sets preference: the application's Legacy folders, the application folder
            // itself, the shared Legacy folder under common application data, the fixed list of
            // known BIN folders, and last the EDIABAS entries on PATH.
            List<string> candidates = new List<string>();

            string appDir = AppBaseDir;
            if (appDir.Length > 0)
            {
                candidates.Add(Path.Combine(appDir, "Legacy", RemoteDllName));
                candidates.Add(Path.Combine(appDir, "Legacy", "EDIABAS73", RemoteDllName));
                candidates.Add(Path.Combine(appDir, RemoteDllName));
            }

            string programData = Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData);
            candidates.Add(Path.Combine(programData, "VehicleLink", "Legacy", RemoteDllName));

            string[] knownBinDirs =
            {
                @"C:\EDIABAS\BIN",
                @"C:\EDIABAS_7.3\BIN",
                @"C:\EDIABAS73\BIN",
                DefaultBinDir,
                @"C:\EC-APPS\EDIABAS_7.3\BIN",
                @"C:\EC-APPS\ISTA\Ediabas\BIN",
                @"C:\Rheingold\Ediabas\BIN",
                @"C:\ISTA\Ediabas\BIN",
                @"C:\INPA\EDIABAS\BIN",
                @"C:\NCSEXPER\EDIABAS\BIN"
            };

            foreach (string dir in knownBinDirs)
                candidates.Add(Path.Combine(dir, RemoteDllName));

            // Zusätzlich jeder EDIABAS-Ordner, der auf dem PATH steht.
            foreach (EnvironmentVariableTarget scope in new[] { EnvironmentVariableTarget.Process, EnvironmentVariableTarget.Machine })
            {
                try
                {
                    string pathValue = Environment.GetEnvironmentVariable("PATH", scope) ?? "";

                    foreach (string entry in pathValue.Split(';'))
                    {
                        if (entry.IndexOf("EDIABAS", StringComparison.OrdinalIgnoreCase) >= 0)
                            candidates.Add(Path.Combine(entry.Trim().Trim('"'), RemoteDllName));
                    }
                }
                catch { }
            }

            string own = "";
            try { own = Path.GetFullPath(RemoteDllPath); } catch { }

            // As an iterator, this builds the list only when enumeration starts, and callers such
            // as Any stop at the first hit. Each candidate is turned into a full path. The target
            // DLL in the resolved BIN folder is skipped, so it is never offered as its own source.
            // Case-insensitive duplicates, such as a known folder that also appears on PATH, are
            // yielded once.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string candidate in candidates)
            {
                string full;
                // A path that GetFullPath rejects, for example one with invalid characters, is
                // dropped silently.
                try { full = Path.GetFullPath(candidate); } catch { continue; }

                if (string.Equals(full, own, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (!seen.Add(full))
                    continue;

                yield return full;
            }
        }

        /// <summary>Kleine Plausibilitätsprüfung: Win32-Executable beginnen mit "MZ".</summary>
        private static bool LooksLikeWin32Dll(string path)
        {
            try
            {
                using (FileStream fs = File.OpenRead(path))
                {
                    // Files shorter than 0x44 bytes are rejected before the two-byte MZ signature
                    // is read. Unreadable files also count as not being a DLL.
                    if (fs.Length < 0x44)
                        return false;

                    byte[] mz = new byte[2];
                    fs.Read(mz, 0, 2);
                    return mz[0] == 'M' && mz[1] == 'Z';
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Bei ICOM-Firmwares, die NUR REMOTE können, ist XRemot32 zwingend. Fehlt sie im
        /// gefundenen BIN-Ordner, wird sie aus einer anderen EDIABAS-Installation (z.B. dem
        /// ISTA-Ediabas-Ordner, wo sie regulär liegt) nachgerüstet und beim Trennen wieder
        /// entfernt. Gibt die Quelle zurück, oder "" wenn bereits vorhanden.
        /// </summary>
        private static string EnsureLegacyRemoteHandler(Action<string> log)
        {
            // An XRemot32.dll already in the BIN folder is used as it is and no marker is written,
            // so restore later leaves it in place.
            if (File.Exists(RemoteDllPath))
                return "";

            foreach (string candidate in LegacyRemoteDllCandidates())
            {
                if (!File.Exists(candidate))
                    continue;

                if (!LooksLikeWin32Dll(candidate))
                    continue;

                // StateDir must exist before the marker is written. File.Copy with overwrite false
                // throws if the target has appeared meanwhile, and that exception aborts
                // ApplyProfile.
                Directory.CreateDirectory(StateDir);
                File.Copy(candidate, RemoteDllPath, false);
                File.WriteAllText(RemoteDllAddedMarker, candidate, Encoding.UTF8);

                if (log != null)
                    log("EDIABAS: REMOTE-Handler XRemot32.dll nachgerüstet aus " + candidate);

                return candidate;
            }

            // Reached when no candidate exists and passes the MZ check. ApplyProfile calls this
            // before pinning, backing up or editing anything, so this exception leaves every file
            // unchanged. The message names the folder a copy would be picked up from.
            string legacyDir = AppBaseDir.Length > 0 ? Path.Combine(AppBaseDir, "Legacy") : @"<VehicleLink>\Legacy";
            throw new FileNotFoundException(
                "ICOM-Firmware spricht nur REMOTE, aber XRemot32.dll fehlt in " + EdiabasBinDir +
                " und wurde auch in keiner anderen EDIABAS-Installation gefunden. Bitte XRemot32.dll aus " +
                "EDIABAS 7.3.0 (BIN-Ordner) nach " + legacyDir + " kopieren und erneut verbinden.",
                RemoteDllName);
        }

        /// <summary>
        /// Entfernt XRemot32.dll nur, wenn VehicleLink sie nachgerüstet hat. Fehlt der Merker,
        /// ist die Zuordnung nicht nachweisbar, und die DLL wird bewusst NICHT gelöscht.
        /// </summary>
        private static void RemoveProvisionedLegacyRemoteHandler(Action<string> log)
        {
            if (!File.Exists(RemoteDllAddedMarker))
                return;

            try
            {
                if (File.Exists(RemoteDllPath))
                    File.Delete(RemoteDllPath);

                // The marker is deleted only after the DLL. If the DLL cannot be deleted, the
                // marker stays and the next Restore or RecoverStaleBackup tries again.
                File.Delete(RemoteDllAddedMarker);

                if (log != null)
                    log("EDIABAS: nachgerüsteter REMOTE-Handler wieder entfernt.");
            }
            catch (Exception ex)
            {
                // DLL noch in Benutzung – der Merker bleibt für den nächsten Restore.
                if (log != null)
                    log("EDIABAS: XRemot32.dll noch in Benutzung (" + ex.Message + ") • wird beim nächsten Trennen entfernt.");
            }
        }

        /// <summary>
        /// Vorlage für eine neu angelegte REMOTE.INI.
        /// </summary>
        private static string BuildRemoteIniTemplate(string host, string newline)
        {
            // The timeouts written here are only starting values. ApplyProfile then sets
            // TimeoutConnect and TimeoutReceive in the same section to 15000 and writes the host
            // again.
            StringBuilder sb = new StringBuilder();
            sb.Append(";#################################################").Append(newline);
            sb.Append(";# REMOTE.INI - erzeugt von VehicleLink          #").Append(newline);
            sb.Append(";# wird beim Trennen automatisch wieder entfernt  #").Append(newline);
            sb.Append(";#################################################").Append(newline);
            sb.Append(newline);
            sb.Append("[OBD_ab625]").Append(newline);
            sb.Append("ek_info = ICOM/OPPS Betrieb mit OBD Interface, also K-Line oder D-CAN").Append(newline);
            sb.Append("RemoteHost = ").Append(host).Append(newline);
            sb.Append(";Dieser Port hat _immer_ das OBD Interface, also K-Line oder D-CAN").Append(newline);
            sb.Append("Port = 6801").Append(newline);
            sb.Append("TimeoutConnect = 5000").Append(newline);
            sb.Append("TimeoutReceive = 5000").Append(newline);
            sb.Append("TimeoutFunction = 59000").Append(newline);
            return sb.ToString();
        }

        /// <summary>
        /// Prüft, ob ein Schlüssel in einer Sektion bereits gesetzt ist – ohne dort etwas zu ändern.
        /// </summary>
        private static bool IniHasKey(string text, string section, string key)
        {
            // Looks only at the body of the first matching section header, up to the next header,
            // and skips lines whose first non-blank character is ;. Section and key names match
            // case-insensitively.
            if (string.IsNullOrEmpty(text)) return false;
            Match sectionMatch = Regex.Match(text, @"(?im)^\s*\[" + Regex.Escape(section) + @"\]\s*(?:;.*)?$");
            if (!sectionMatch.Success) return false;
            int start = sectionMatch.Index + sectionMatch.Length;
            Match next = Regex.Match(text.Substring(start), @"(?im)^\s*\[[^\]]+\]\s*(?:;.*)?$");
            string body = next.Success ? text.Substring(start, next.Index) : text.Substring(start);
            return Regex.IsMatch(body, @"(?im)^(?!\s*;)\s*" + Regex.Escape(key) + @"\s*=.*$");
        }

        /// <summary>
        /// Never adds the key: without LoadWin64 in [Configuration] the text comes back unchanged.
        /// Otherwise it writes 1 only if ifh64 is given and that file exists in the BIN folder,
        /// else 0. For example, the REMOTE profile passes null and always gets 0.
        /// </summary>
        private static string ApplyLoadWin64(string ini, string newline, string ifh32, string ifh64)
        {
            if (!IniHasKey(ini, "Configuration", "LoadWin64"))
                return ini;

            bool use64 = !string.IsNullOrEmpty(ifh64)
                && File.Exists(Path.Combine(EdiabasBinDir, ifh64));

            return SetIniValue(ini, "Configuration", "LoadWin64", use64 ? "1" : "0", newline);
        }

        /// <summary>
        /// Undoes an Apply left over from an earlier run, with the same steps and order as Restore
        /// but without a status text. It returns true even when nothing needed restoring and logs
        /// only when something did. If a backup exists but its target INI is missing, the exception
        /// skips all later steps, so the remaining backups, markers and the pin stay for another
        /// attempt, and false is returned.
        /// </summary>
        public static bool RecoverStaleBackup(Action<string> log)
        {
            lock (Sync)
            {
                try
                {
                    bool restored = false;

                    if (File.Exists(EdiabasBackupPath))
                    {
                        if (!File.Exists(EdiabasIniPath))
                            throw new FileNotFoundException(
                                "EDIABAS.INI nicht gefunden.",
                                EdiabasIniPath);

                        // Copy before delete, so a failed copy keeps the backup for the next
                        // attempt.
                        File.Copy(EdiabasBackupPath, EdiabasIniPath, true);
                        File.Delete(EdiabasBackupPath);
                        restored = true;
                    }

                    if (File.Exists(RplusBackupPath))
                    {
                        if (!File.Exists(RplusIniPath))
                            throw new FileNotFoundException(
                                "Rplus.ini nicht gefunden.",
                                RplusIniPath);

                        File.Copy(RplusBackupPath, RplusIniPath, true);
                        File.Delete(RplusBackupPath);
                        restored = true;
                    }

                    if (File.Exists(RemoteBackupPath))
                    {
                        if (!File.Exists(RemoteIniPath))
                            throw new FileNotFoundException("REMOTE.INI nicht gefunden.", RemoteIniPath);

                        File.Copy(RemoteBackupPath, RemoteIniPath, true);
                        File.Delete(RemoteBackupPath);
                        restored = true;
                    }
                    else if (File.Exists(RemoteIniCreatedMarker))
                    {
                        // REMOTE.INI is deleted only when it had no backup and this class created
                        // it. Errors here are ignored and do not stop the remaining steps.
                        try { if (File.Exists(RemoteIniPath)) File.Delete(RemoteIniPath); } catch { }
                        try { File.Delete(RemoteIniCreatedMarker); } catch { }
                        restored = true;
                    }

                    // Runs whatever happened to the INI files above; it acts only when the
                    // provisioning marker exists.
                    RemoveProvisionedLegacyRemoteHandler(log);

                    if (File.Exists(ObdBackupPath))
                    {
                        // Unlike the other INI files, a missing OBD.INI does not stop the restore;
                        // the overwriting copy recreates it.
                        File.Copy(ObdBackupPath, ObdIniPath, true);
                        File.Delete(ObdBackupPath);
                        restored = true;
                    }

                    if (File.Exists(WindowsObdBackupPath))
                    {
                        File.Copy(WindowsObdBackupPath, WindowsObdIniPath, true);
                        File.Delete(WindowsObdBackupPath);
                        restored = true;
                    }
                    else if (File.Exists(WindowsObdMissingMarker))
                    {
                        // The Windows OBD.INI did not exist before the Apply, so it is removed
                        // rather than restored.
                        try { if (File.Exists(WindowsObdIniPath)) File.Delete(WindowsObdIniPath); } catch { }
                        restored = true;
                    }

                    // The missing marker is deleted in every case, after the Windows OBD.INI
                    // decision above has used it.
                    try { if (File.Exists(WindowsObdMissingMarker)) File.Delete(WindowsObdMissingMarker); } catch { }
                    try { if (File.Exists(MarkerPath)) File.Delete(MarkerPath); } catch { }

                    // Unpinning last keeps every path above pointing at the folder the Apply used.
                    UnpinBinDir();

                    active = false;
                    activeProfile = "";
                    activeHost = "";

                    if (restored && log != null)
                        log("EDIABAS: Zustand nach vorherigem Abbruch wiederhergestellt.");

                    return true;
                }
                catch (Exception ex)
                {
                    if (log != null)
                        log("EDIABAS Wiederherstellung fehlgeschlagen: " + ex.Message);

                    return false;
                }
            }
        }

        /// <summary>
        /// Keeps only major and minor. A missing file, a major part of 0 or any read error gives
        /// false and a null version.
        /// </summary>
        private static bool TryGetEdiabasApiVersion(out Version version)
        {
            version = null;

            try
            {
                string api = Path.Combine(EdiabasBinDir, "api32.dll");
                if (!File.Exists(api))
                    return false;

                FileVersionInfo info = FileVersionInfo.GetVersionInfo(api);
                if (info.FileMajorPart <= 0 || info.FileMinorPart < 0)
                    return false;

                version = new Version(info.FileMajorPart, info.FileMinorPart);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Inclusive bound: 7.3 and any 6.x give true, 7.4 gives false, and null gives false. In
        /// ApplyProfile this result only picks the log line; the handler check runs either way.
        /// </summary>
        private static bool ShipsRemoteHandler(Version version)
        {
            return version != null && version.CompareTo(new Version(7, 3)) <= 0;
        }

        /// <summary>
        /// Points EDIABAS at vehicleLinkHost for ICOM, ENET or DOIP and returns false, with the
        /// reason in status, on any failure. Argument checks, the Rplus.ini check for RPLUS and the
        /// DLL provisioning all run before the folder is pinned and EDIABAS.INI is backed up, so
        /// those rejections leave no backup. Edits made before a later failure keep their backups,
        /// and Restore undoes them.
        /// </summary>
        public static bool ApplyProfile(
            string connectionType,
            IPAddress vehicleLinkHost,
            string icomCapability,
            Action<string> log,
            out string status)
        {
            lock (Sync)
            {
                status = "";

                try
                {
                    if (vehicleLinkHost == null)
                        throw new Exception("Keine lokale VehicleLink-Adresse verfügbar.");

                    if (!File.Exists(EdiabasIniPath))
                        throw new FileNotFoundException(
                            "EDIABAS.INI nicht gefunden.",
                            EdiabasIniPath);

                    string type = (connectionType ?? "")
                        .Trim()
                        .ToUpperInvariant();

                    // Compared after trimming and upper-casing, so " doip " is accepted as DOIP.
                    // Anything else throws before a file is touched.
                    if (type != "ICOM" && type != "ENET" && type != "DOIP")
                        throw new Exception(
                            "Unbekannter Fahrzeug-Verbindungstyp: " + type);

                    // Intern: "REMOTE" oder "RPLUS" (vom ICOM per SLP gemeldet).
                    string icomFirmware = (icomCapability ?? "UNKNOWN")
                        .Trim()
                        .ToUpperInvariant();

                    bool icomRemoteMode = false;
                    bool provisionedRemote = false;

                    if (type == "ICOM")
                    {
                        // Handler precedence: override file, then the reported capability, then a
                        // guess. With override RPLUS and capability REMOTE, the log notes the
                        // mismatch and RPLUS is used.
                        string forced = ReadIcomIfhOverride();
                        if (forced.Length > 0)
                        {
                            if (log != null)
                                log("ICOM IFH-Override aktiv: " + forced +
                                    " (" + IcomIfhOverridePath + ")" +
                                    (icomFirmware != forced && icomFirmware != "UNKNOWN"
                                        ? " • SLP meldete " + icomFirmware : ""));

                            icomFirmware = forced;
                        }

                        // Any other value, including the UNKNOWN used for a null capability,
                        // becomes REMOTE when XRemot32.dll exists in the BIN folder or at any
                        // candidate location, and RPLUS otherwise.
                        if (icomFirmware != "RPLUS" && icomFirmware != "REMOTE")
                        {
                            bool remoteDllKnown = File.Exists(RemoteDllPath)
                                || LegacyRemoteDllCandidates().Any(c => File.Exists(c));

                            icomFirmware = remoteDllKnown ? "REMOTE" : "RPLUS";

                            if (log != null)
                            {
                                if (remoteDllKnown)
                                    log("ICOM meldet kein IfhProtocol per SLP → Firmware vor RPlus, automatisch REMOTE:OBD_ab625. " +
                                        "(Erzwingen: " + IcomIfhOverridePath + " mit Inhalt RPLUS oder REMOTE.)");
                                else
                                    log("WARNUNG: ICOM meldet kein IfhProtocol per SLP (vermutlich REMOTE-Firmware), " +
                                        "aber XRemot32.dll ist nirgends verfügbar. Vorläufig RPLUS:ICOM_P. " +
                                        "Für REMOTE die DLL aus EDIABAS 7.3 nach <VehicleLink>\\Legacy\\ legen.");
                            }
                        }

                        icomRemoteMode = (icomFirmware == "REMOTE");

                        if (icomRemoteMode)
                        {
                            // REMOTE-Firmware: EDIABAS.INI Interface=REMOTE, XRemot32.dll im BIN-Ordner.
                            Version api;
                            bool haveApi = TryGetEdiabasApiVersion(out api);

                            // Bis EDIABAS 7.3 gehört XRemot32.dll zur Installation. Fehlt die
                            // Handler-DLL, wird sie aus einer anderen Installation nachgerüstet
                            // und beim Trennen wieder entfernt.
                            if (haveApi && ShipsRemoteHandler(api))
                            {
                                if (log != null)
                                    log("EDIABAS " + api.ToString(2) + ": REMOTE-Handler ist Teil der Installation.");
                            }
                            else if (log != null)
                            {
                                log("EDIABAS " + (haveApi ? api.ToString(2) : "(Version unbekannt)") +
                                    ": REMOTE-Handler XRemot32.dll wird geprüft/nachgerüstet.");
                            }

                            // Runs whatever the version check said. It returns "" when the DLL is
                            // already present, so provisionedRemote is true only after a copy.
                            provisionedRemote = EnsureLegacyRemoteHandler(log).Length > 0;
                        }
                        else
                        {
                            // Checked here so that an RPLUS Apply without Rplus.ini fails before
                            // the pin and backups are written.
                            if (!File.Exists(RplusIniPath))
                                throw new FileNotFoundException(
                                    "ICOM meldet RPLUS, aber Rplus.ini fehlt.",
                                    RplusIniPath);
                        }
                    }

                    Directory.CreateDirectory(StateDir);

                    // Pins the folder resolved now; a pin that already exists is kept unchanged.
                    PinBinDir(EdiabasBinDir);

                    if (log != null)
                        log(DescribeInstallation());

                    // Backs up only when no backup exists, so repeated Apply calls keep the
                    // pre-Apply content.
                    if (!File.Exists(EdiabasBackupPath))
                        File.Copy(EdiabasIniPath, EdiabasBackupPath, false);

                    string host = vehicleLinkHost.ToString();

                    if (type == "ICOM")
                    {
                        if (log != null)
                            log("ICOM IFH: " + icomFirmware +
                                (icomRemoteMode
                                    ? (provisionedRemote
                                        ? " • REMOTE-Handler nachgerüstet"
                                        : " • REMOTE-Handler vorhanden")
                                    : " • RPLUS-Profil ausgewählt"));

                        if (icomRemoteMode)
                        {
                            // ----- REMOTE:OBD_ab625 -----
                            if (File.Exists(RemoteIniPath))
                            {
                                // No backup when one already exists, or when the file is this
                                // class's own creation from an earlier Apply, so restore still
                                // deletes it instead of restoring it as the original.
                                if (!File.Exists(RemoteBackupPath) &&
                                    !File.Exists(RemoteIniCreatedMarker))
                                {
                                    File.Copy(RemoteIniPath, RemoteBackupPath, false);
                                }
                            }
                            else
                            {
                                // The new REMOTE.INI is written without a BOM, and the created
                                // marker written next makes restore delete it.
                                File.WriteAllText(
                                    RemoteIniPath,
                                    BuildRemoteIniTemplate(host, "\r\n"),
                                    Encoding.Default);
                                File.WriteAllText(
                                    RemoteIniCreatedMarker,
                                    "created",
                                    Encoding.ASCII);

                                if (log != null)
                                    log("REMOTE.INI angelegt (" + RemoteIniPath + ").");
                            }

                            // Nur die Verbindungsschlüssel der Zielsektion anpassen; alle
                            // anderen Werte und REMOTE-Sektionen bleiben unverändert.
                            // SetIniValue adds the section or keys if they are missing, so this
                            // also completes a REMOTE.INI that lacks [OBD_ab625].
                            UpdateIniFile(RemoteIniPath, (ini, newline) =>
                            {
                                // These values override the template's timeouts. SetIniValue
                                // matches key names case-insensitively and writes them in the
                                // spelling given here.
                                ini = SetIniValue(ini, "OBD_ab625", "RemoteHost", host, newline);
                                ini = SetIniValue(ini, "OBD_ab625", "Port", "6801", newline);
                                ini = SetIniValue(ini, "OBD_ab625", "TimeoutConnect", "15000", newline);
                                ini = SetIniValue(ini, "OBD_ab625", "TimeoutReceive", "15000", newline);
                                ini = SetIniValue(ini, "OBD_ab625", "TimeoutFunction", "59000", newline);
                                return ini;
                            });

                            bool hasRPlus64 = File.Exists(Path.Combine(EdiabasBinDir, "XRPlus64.dll"));

                            // Rplus.ini gleich mit vorbereiten, falls vorhanden.
                            if (File.Exists(RplusIniPath))
                            {
                                if (!File.Exists(RplusBackupPath))
                                {
                                    File.Copy(RplusIniPath, RplusBackupPath, false);
                                }

                                UpdateIniFile(RplusIniPath, (ini, newline) =>
                                {
                                    // REMOTEHOST is written in this spelling, so an existing
                                    // RemoteHost line in [ICOM_P] is matched case-insensitively
                                    // and renamed. [Common] RemoteHost receives the same host.
                                    ini = SetIniValue(ini, "ICOM_P", "REMOTEHOST", host, newline);
                                    ini = SetIniValue(ini, "ICOM_P", "Port", "6801", newline);
                                    ini = SetIniValue(ini, "Common", "RemoteHost", host, newline);
                                    ini = SetIniValue(ini, "ICOM_P", "TimeoutConnect", "15000", newline);
                                    ini = SetIniValue(ini, "ICOM_P", "TimeoutReceive", "15000", newline);
                                    ini = SetIniValue(ini, "ICOM_P", "TimeoutFunction", "59000", newline);
                                    return ini;
                                });
                            }

                            UpdateIniFile(EdiabasIniPath, (ini, newline) =>
                            {
                                ini = SetIniValue(ini, "Configuration", "Interface", "REMOTE:OBD_ab625", newline);
                                // Es gibt keine XRemot64.dll: ein vorhandenes LoadWin64 wird auf 0 gestellt.
                                ini = ApplyLoadWin64(ini, newline, RemoteDllName, null);
                                return ini;
                            });

                            activeProfile = "ICOM/REMOTE:OBD_ab625";
                            status = "EDIABAS: REMOTE:OBD_ab625 → " + host + ":6801";

                            if (log != null)
                            {
                                // Reads the written EDIABAS.INI again to decide whether the
                                // LoadWin64=0 note belongs in the log.
                                log("ICOM Legacy: Interface=REMOTE:OBD_ab625" +
                                    (IniHasKey(File.ReadAllText(EdiabasIniPath), "Configuration", "LoadWin64")
                                        ? " • LoadWin64=0 (64-bit Programme wie ISTA laufen über ifhsrv32 – kein XRemot64.dll vorhanden)"
                                        : ""));
                                log("REMOTE.INI [OBD_ab625]: RemoteHost=" + host + " Port=6801");
                                if (File.Exists(RplusIniPath))
                                    log("Rplus.ini [ICOM_P]: RemoteHost=" + host + " Port=6801 (vorbereitet für RPLUS-fähige ICOMs)");
                                log("HINWEIS ISTA: VCI-Konfiguration auf \"Ediabas-Standardeinstellungen (ediabas.ini)\" stellen – \"HO-ICOM/ENET lokal\" sucht den ICOM selbst per RPLUS, das kann ein ICOM mit alter Firmware nicht.");
                            }
                        }
                        else
                        {
                            // ----- RPLUS:ICOM_P (nur wenn ICOM RPLUS spricht) -----
                            if (!File.Exists(RplusIniPath))
                            {
                                throw new FileNotFoundException(
                                    "Rplus.ini nicht gefunden.",
                                    RplusIniPath);
                            }

                            if (!File.Exists(RplusBackupPath))
                            {
                                File.Copy(RplusIniPath, RplusBackupPath, false);
                            }

                            UpdateIniFile(RplusIniPath, (ini, newline) =>
                            {
                                ini = SetIniValue(ini, "ICOM_P", "REMOTEHOST", host, newline);
                                ini = SetIniValue(ini, "ICOM_P", "Port", "6801", newline);
                                ini = SetIniValue(ini, "Common", "RemoteHost", host, newline);
                                ini = SetIniValue(ini, "ICOM_P", "TimeoutConnect", "15000", newline);
                                ini = SetIniValue(ini, "ICOM_P", "TimeoutReceive", "15000", newline);
                                ini = SetIniValue(ini, "ICOM_P", "TimeoutFunction", "59000", newline);
                                return ini;
                            });

                            UpdateIniFile(EdiabasIniPath, (ini, newline) =>
                            {
                                ini = SetIniValue(ini, "Configuration", "Interface", "RPLUS:ICOM_P", newline);
                                // LoadWin64 becomes 1 only if the key already exists and
                                // XRPlus64.dll is in the BIN folder.
                                ini = ApplyLoadWin64(ini, newline, "XRPlus32.dll", "XRPlus64.dll");
                                return ini;
                            });

                            activeProfile = "ICOM/RPLUS:ICOM_P";
                            status = "EDIABAS: RPLUS:ICOM_P → " + host + ":6801";

                            if (log != null)
                            {
                                log("ICOM RPLUS: Interface=RPLUS:ICOM_P");
                                log("Rplus.ini [ICOM_P]: RemoteHost=" + host + " Port=6801");
                            }
                        }

                        activeHost = host;
                    }
                    else
                    {
                        // ENET and DOIP write identical INI values; only the profile label in
                        // memory, status and marker differs.
                        UpdateIniFile(EdiabasIniPath, (ini, newline) =>
                        {
                            ini = SetIniValue(ini, "Configuration", "Interface", "ENET", newline);
                            ini = SetIniValue(
                                ini,
                                "XEthernet",
                                "RemoteHost",
                                host,
                                newline);
                            // LoadWin64 nur auf 1, wenn XEnet64.dll vorhanden ist.
                            ini = ApplyLoadWin64(ini, newline, "XEnet32.dll", "XEnet64.dll");
                            return ini;
                        });

                        activeProfile = (type == "DOIP") ? "DOIP/ENET" : "ENET";
                        activeHost = host;
                        status = "EDIABAS: " + activeProfile + " → " + host;

                        if (log != null)
                        {
                            log("EDIABAS automatisch auf " + activeProfile + " gestellt.");
                            log("EDIABAS.INI: Interface=ENET");
                            log("EDIABAS.INI [XEthernet]: RemoteHost=" + host);
                        }
                    }

                    // Three lines: the UTC time in round-trip format, the profile label and the
                    // host text.
                    File.WriteAllText(
                        MarkerPath,
                        DateTime.UtcNow.ToString("o") + Environment.NewLine +
                        activeProfile + Environment.NewLine +
                        activeHost,
                        Encoding.ASCII);

                    // Set only after the marker is written, so an exception above leaves active
                    // unchanged.
                    active = true;
                    return true;
                }
                catch (Exception ex)
                {
                    // Every failure becomes false plus a status text. Edits and backups made
                    // before the failure stay until Restore.
                    status = "EDIABAS: Fehler • " + ex.Message;

                    if (log != null)
                        log(status);

                    return false;
                }
            }
        }

        /// <summary>
        /// Sets only Interface=STD:OBD in EDIABAS.INI and leaves OBD.INI and the Windows OBD.INI
        /// alone. The host recorded in memory, marker and status is a fixed literal, not an
        /// argument. Pin, backup and marker steps match the other Apply methods.
        /// </summary>
        public static bool ApplyDcanRawTcpProfile(
            Action<string> log,
            out string status)
        {
            lock (Sync)
            {
                status = "";

                try
                {
                    if (!File.Exists(EdiabasIniPath))
                        throw new FileNotFoundException(
                            "EDIABAS.INI nicht gefunden.",
                            EdiabasIniPath);

                    Directory.CreateDirectory(StateDir);
                    PinBinDir(EdiabasBinDir);

                    if (log != null)
                        log(DescribeInstallation());

                    if (!File.Exists(EdiabasBackupPath))
                        File.Copy(EdiabasIniPath, EdiabasBackupPath, false);

                    UpdateIniFile(EdiabasIniPath, (ini, newline) =>
                    {
                        return SetIniValue(
                            ini,
                            "Configuration",
                            "Interface",
                            "STD:OBD",
                            newline);
                    });

                    activeProfile = "DCAN/EDIABASLIB-RAW";
                    activeHost = "192.168.4.1:23";

                    File.WriteAllText(
                        MarkerPath,
                        DateTime.UtcNow.ToString("o") + Environment.NewLine +
                        activeProfile + Environment.NewLine +
                        activeHost,
                        Encoding.ASCII);

                    active = true;
                    status = "EDIABAS: STD:OBD → EdiabasLib RAW TCP 192.168.4.1:23";

                    if (log != null)
                    {
                        log("EDIABAS automatisch auf STD:OBD für EdiabasLib gestellt.");
                        log("EDIABAS.INI: Interface=STD:OBD");
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    status = "EDIABAS RAW D-CAN Fehler • " + ex.Message;
                    if (log != null) log(status);
                    return false;
                }
            }
        }

        /// <summary>
        /// Routes EDIABAS through a virtual COM port. EDIABAS.INI gets STD:OBD, the [OBD] section
        /// of the BIN folder's OBD.INI gets Port, Hardware and RETRY, and the edited OBD.INI is
        /// then copied over the Windows OBD.INI.
        /// </summary>
        public static bool ApplyDcanProfile(
            string exposedComPort,
            Action<string> log,
            out string status)
        {
            lock (Sync)
            {
                status = "";

                try
                {
                    string com = (exposedComPort ?? "").Trim().ToUpperInvariant();

                    // The input is trimmed and upper-cased first, so " com7 " becomes COM7. COM
                    // alone, COM7A or an empty value are rejected before any file is touched.
                    if (!Regex.IsMatch(com, @"^COM\d+$", RegexOptions.IgnoreCase))
                        throw new Exception(
                            "Ungültiger virtueller COM-Port: " + exposedComPort);

                    if (!File.Exists(EdiabasIniPath))
                        throw new FileNotFoundException(
                            "EDIABAS.INI nicht gefunden.",
                            EdiabasIniPath);

                    // OBD.INI must exist, because it is both edited and used as the source of the
                    // Windows copy.
                    if (!File.Exists(ObdIniPath))
                        throw new FileNotFoundException(
                            "OBD.INI nicht gefunden.",
                            ObdIniPath);

                    Directory.CreateDirectory(StateDir);

                    PinBinDir(EdiabasBinDir);

                    if (log != null)
                        log(DescribeInstallation());

                    if (!File.Exists(EdiabasBackupPath))
                        File.Copy(EdiabasIniPath, EdiabasBackupPath, false);

                    if (!File.Exists(ObdBackupPath))
                        File.Copy(ObdIniPath, ObdBackupPath, false);

                    // Either a backup or the "missing" marker must exist before the copy further
                    // down overwrites or creates the Windows OBD.INI. Otherwise restore could not
                    // tell which to do. With the marker there, the file is this program's own copy
                    // from an earlier apply and is not backed up.
                    if (File.Exists(WindowsObdIniPath))
                    {
                        if (!File.Exists(WindowsObdBackupPath) && !File.Exists(WindowsObdMissingMarker))
                            File.Copy(WindowsObdIniPath, WindowsObdBackupPath, false);
                    }
                    else if (!File.Exists(WindowsObdMissingMarker))
                    {
                        File.WriteAllText(WindowsObdMissingMarker, "missing", Encoding.ASCII);
                    }

                    UpdateIniFile(EdiabasIniPath, (ini, newline) =>
                    {
                        return SetIniValue(
                            ini,
                            "Configuration",
                            "Interface",
                            "STD:OBD",
                            newline);
                    });

                    UpdateIniFile(ObdIniPath, (ini, newline) =>
                    {
                        ini = SetIniValue(ini, "OBD", "Port", com, newline);
                        ini = SetIniValue(ini, "OBD", "Hardware", "OBD", newline);
                        ini = SetIniValue(ini, "OBD", "RETRY", "ON", newline);
                        return ini;
                    });

                    // Copied after the edit, so the Windows folder gets the new Port value. The
                    // backup or missing marker written above lets restore undo it.
                    File.Copy(ObdIniPath, WindowsObdIniPath, true);

                    activeProfile = "DCAN/STD:OBD";
                    activeHost = com;

                    File.WriteAllText(
                        MarkerPath,
                        DateTime.UtcNow.ToString("o") + Environment.NewLine +
                        activeProfile + Environment.NewLine +
                        activeHost,
                        Encoding.ASCII);

                    active = true;
                    status =
                        "EDIABAS: STD:OBD → " +
                        com +
                        " • D-CAN 115200";

                    if (log != null)
                    {
                        log("EDIABAS automatisch auf D-CAN / STD:OBD gestellt.");
                        log("EDIABAS.INI: Interface=STD:OBD");
                        log("OBD.INI: Port=" + com + " • Hardware=OBD • RETRY=ON");
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    status = "EDIABAS D-CAN Fehler • " + ex.Message;

                    if (log != null)
                        log(status);

                    return false;
                }
            }
        }

        /// <summary>
        /// Copies each backup over its INI file and deletes it, removes files this class created,
        /// then clears the markers, the pin and the in-memory state. Returns true even when nothing
        /// needed restoring, with a status saying the original configuration is active. A backup
        /// whose target INI is missing throws, which skips that and all later steps, leaves the pin
        /// in place and returns false.
        /// </summary>
        public static bool Restore(Action<string> log, out string status)
        {
            lock (Sync)
            {
                status = "";

                try
                {
                    bool restoredSomething = false;

                    if (File.Exists(EdiabasBackupPath))
                    {
                        if (!File.Exists(EdiabasIniPath))
                            throw new FileNotFoundException(
                                "EDIABAS.INI nicht gefunden.",
                                EdiabasIniPath);

                        File.Copy(
                            EdiabasBackupPath,
                            EdiabasIniPath,
                            true);

                        File.Delete(EdiabasBackupPath);
                        restoredSomething = true;
                    }

                    if (File.Exists(RplusBackupPath))
                    {
                        if (!File.Exists(RplusIniPath))
                            throw new FileNotFoundException(
                                "Rplus.ini nicht gefunden.",
                                RplusIniPath);

                        File.Copy(
                            RplusBackupPath,
                            RplusIniPath,
                            true);

                        File.Delete(RplusBackupPath);
                        restoredSomething = true;
                    }

                    // If both a REMOTE backup and the created marker exist, the backup is restored
                    // and the marker is left in place.
                    if (File.Exists(RemoteBackupPath))
                    {
                        if (!File.Exists(RemoteIniPath))
                            throw new FileNotFoundException(
                                "REMOTE.INI nicht gefunden.",
                                RemoteIniPath);

                        File.Copy(
                            RemoteBackupPath,
                            RemoteIniPath,
                            true);

                        File.Delete(RemoteBackupPath);
                        restoredSomething = true;
                    }
                    else if (File.Exists(RemoteIniCreatedMarker))
                    {
                        try { if (File.Exists(RemoteIniPath)) File.Delete(RemoteIniPath); } catch { }
                        try { File.Delete(RemoteIniCreatedMarker); } catch { }
                        restoredSomething = true;
                    }

                    // Runs after the REMOTE.INI step and before the OBD steps. A DLL still in use
                    // is only logged, and the restore continues.
                    RemoveProvisionedLegacyRemoteHandler(log);

                    if (File.Exists(ObdBackupPath))
                    {
                        File.Copy(
                            ObdBackupPath,
                            ObdIniPath,
                            true);

                        File.Delete(ObdBackupPath);
                        restoredSomething = true;
                    }

                    if (File.Exists(WindowsObdBackupPath))
                    {
                        File.Copy(
                            WindowsObdBackupPath,
                            WindowsObdIniPath,
                            true);

                        File.Delete(WindowsObdBackupPath);
                        restoredSomething = true;
                    }
                    else if (File.Exists(WindowsObdMissingMarker))
                    {
                        try { if (File.Exists(WindowsObdIniPath)) File.Delete(WindowsObdIniPath); } catch { }
                        restoredSomething = true;
                    }

                    try { if (File.Exists(WindowsObdMissingMarker)) File.Delete(WindowsObdMissingMarker); } catch { }
                    try { if (File.Exists(MarkerPath)) File.Delete(MarkerPath); } catch { }
                    UnpinBinDir();

                    active = false;
                    activeProfile = "";
                    activeHost = "";

                    status = restoredSomething
                        ? "EDIABAS: ursprüngliche Konfiguration wiederhergestellt"
                        : "EDIABAS: ursprüngliche Konfiguration aktiv";

                    if (restoredSomething && log != null)
                        log(status + ".");

                    return true;
                }
                catch (Exception ex)
                {
                    status = "EDIABAS Restore fehlgeschlagen • " + ex.Message;

                    if (log != null)
                        log(status);

                    return false;
                }
            }
        }

        /// <summary>
        /// Reflects only Apply and restore calls made in this process. It is read under the lock so
        /// it matches a concurrent Apply.
        /// </summary>
        public static bool IsActive
        {
            get
            {
                lock (Sync)
                {
                    return active;
                }
            }
        }

        /// <summary>
        /// Empty when nothing is active; otherwise a label such as ICOM/RPLUS:ICOM_P,
        /// ICOM/REMOTE:OBD_ab625, ENET, DOIP/ENET, DCAN/STD:OBD or the raw D-CAN label.
        /// </summary>
        public static string ActiveProfile
        {
            get
            {
                lock (Sync)
                {
                    return activeProfile;
                }
            }
        }

        /// <summary>
        /// Pairs the detected encoding with the BOM length, so UpdateIniFile decodes past the BOM
        /// and writes one back only when the file had one.
        /// </summary>
        private sealed class EncodingInfo
        {
            public Encoding Encoding;
            public int PreambleLength;
        }

        /// <summary>
        /// Erkennt die Codierung anhand der BOM; ohne BOM wird die ANSI-Codepage verwendet,
        /// damit Umlaute beim Zurückschreiben erhalten bleiben.
        /// </summary>
        private static EncodingInfo DetectEncoding(byte[] data)
        {
            // Checks for a UTF-8 BOM, then UTF-16 little-endian, then big-endian. Without one,
            // Encoding.Default is used for both reading and writing, so the bytes go back out in
            // that same encoding. Null or short input falls through to that default.
            if (data != null && data.Length >= 3 &&
                data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
                return new EncodingInfo { Encoding = new UTF8Encoding(true), PreambleLength = 3 };

            if (data != null && data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
                return new EncodingInfo { Encoding = Encoding.Unicode, PreambleLength = 2 };

            if (data != null && data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF)
                return new EncodingInfo { Encoding = Encoding.BigEndianUnicode, PreambleLength = 2 };

            return new EncodingInfo { Encoding = Encoding.Default, PreambleLength = 0 };
        }

        /// <summary>
        /// Reads, transforms and writes back one INI file. The updater gets the decoded text
        /// without BOM and the detected newline style, and its result is encoded with the same
        /// encoding. A missing file throws. The updater runs before anything is written, so its
        /// exceptions leave the file untouched.
        /// </summary>
        private static void UpdateIniFile(
            string path,
            Func<string, string, string> updater)
        {
            byte[] bytes = File.ReadAllBytes(path);
            EncodingInfo info = DetectEncoding(bytes);

            string text = info.Encoding.GetString(
                bytes,
                info.PreambleLength,
                bytes.Length - info.PreambleLength);

            // A single CRLF anywhere makes CRLF the style for added lines; otherwise LF is used,
            // even for an empty file.
            string newline = text.Contains("\r\n") ? "\r\n" : "\n";
            string updated = updater(text, newline);

            byte[] outputBytes = info.Encoding.GetBytes(updated);
            byte[] preamble = info.PreambleLength > 0
                ? info.Encoding.GetPreamble()
                : new byte[0];

            byte[] all = new byte[preamble.Length + outputBytes.Length];

            Buffer.BlockCopy(preamble, 0, all, 0, preamble.Length);
            Buffer.BlockCopy(
                outputBytes,
                0,
                all,
                preamble.Length,
                outputBytes.Length);

            // The full content goes to a sibling temp file first and is then copied over the
            // target, so a failed write does not truncate the INI. If the copy fails, the temp
            // file remains.
            string tempPath = path + ".vehiclelink.tmp";
            File.WriteAllBytes(tempPath, all);
            File.Copy(tempPath, path, true);
            File.Delete(tempPath);
        }

        /// <summary>
        /// Sets key to value inside section and returns the new text, changing nothing else. With
        /// CRLF, "[OBD]\r\nPort=COM1\r\n" and Port set to COM5 finds the header, takes the body up
        /// to the next header or end, and yields "[OBD]\r\nPort = COM5\r\n". A missing key goes to
        /// the end of the body, and a missing section with its key to the end of the text. Only the
        /// first matching section and key change.
        /// </summary>
        private static string SetIniValue(
            string text,
            string section,
            string key,
            string value,
            string newline)
        {
            // Null text becomes empty and a null newline becomes CRLF, so an empty file gets a
            // fresh section.
            if (text == null)
                text = "";

            if (newline == null)
                newline = "\r\n";

            string sectionPattern =
                @"(?im)^\s*\[" +
                Regex.Escape(section) +
                @"\]\s*(?:;.*)?$";

            Match sectionMatch = Regex.Match(text, sectionPattern);

            if (!sectionMatch.Success)
            {
                // When the section is missing, a line break ends an unterminated last line, then a
                // blank line, the header and the key follow. For example, "[A]\r\nx=1" with
                // section B, key k and value v gives "[A]\r\nx=1\r\n\r\n[B]\r\nk = v\r\n".
                if (text.Length > 0 &&
                    !text.EndsWith("\r\n") &&
                    !text.EndsWith("\n"))
                {
                    text += newline;
                }

                text += newline +
                        "[" + section + "]" + newline +
                        key + " = " + value + newline;

                return text;
            }

            int sectionEnd = sectionMatch.Index + sectionMatch.Length;

            // The next header is searched only after this section's header. Its leading \s* can
            // begin on a blank line before the header, so blank lines there belong to the text
            // after, and a new key lands above them.
            Match nextSection = Regex.Match(
                text.Substring(sectionEnd),
                @"(?im)^\s*\[[^\]]+\]\s*(?:;.*)?$");

            int bodyEnd = nextSection.Success
                ? sectionEnd + nextSection.Index
                : text.Length;

            string before = text.Substring(0, sectionEnd);
            string body = text.Substring(sectionEnd, bodyEnd - sectionEnd);
            string after = text.Substring(bodyEnd);

            // Skips commented lines. The \s* before the key can span preceding empty lines, and
            // that whitespace is kept as the prefix, so no line break is lost. Matching is
            // case-insensitive and the key is rewritten in the given spelling, so remotehost=1
            // with key RemoteHost becomes RemoteHost = value.
            string keyPattern =
                @"(?im)^(?!\s*;)\s*" +
                Regex.Escape(key) +
                @"\s*=[^\r\n]*";

            Match keyMatch = Regex.Match(body, keyPattern);

            if (keyMatch.Success)
            {
                string originalLine = keyMatch.Value;
                Match indent = Regex.Match(originalLine, @"^\s*");
                string prefix = indent.Success ? indent.Value : "";
                string replacement = prefix + key + " = " + value;

                body = body.Substring(0, keyMatch.Index) +
                       replacement +
                       body.Substring(keyMatch.Index + keyMatch.Length);
            }
            else
            {
                // A line break is added first when the body is empty or its last line is
                // unterminated, so the new key starts on its own line.
                if (body.Length == 0)
                {
                    body = newline;
                }
                else if (!body.EndsWith("\r\n") && !body.EndsWith("\n"))
                {
                    body += newline;
                }

                body += key + " = " + value + newline;
            }

            return before + body + after;
        }
    }
}
