/*
 * Checks at startup for a newer signed build of this program, downloads and verifies it, and hands
 * the file swap to a detached PowerShell process. StartupCheckAndApply first handles the
 * --post-update and --update-failed arguments that the helper passes back when it restarts the
 * program. It then secures the shared updates folder, removes stale files and shows
 * UpdateProgressForm, which calls CheckAndDownload. CheckAndDownload verifies the manifest
 * signature before parsing, reads this component's entry and streams the file into a per-version
 * folder while hashing it. StartHelper launches the script and returns true so the caller exits;
 * the script and the program then coordinate only through the health file, the blocked list and
 * the shared log in the updates folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Drawing;

namespace VelriNia
{
    // Auto-update for the AGENT program.
    //
    // Only a manifest with a valid RSA/SHA256 signature is used, and the
    // downloaded file must match the SHA-256 listed in it. A detached helper
    // script swaps the executable, starts the new version and waits for its
    // health file; without it the previous version is restored and the failed
    // version is blocked.
    public static class VehicleLinkUpdater
    {
        public const int UpdatePort = 7444;
        const string DefaultChannel = "stable";
        const string ManifestFormat = "VL-UPDATE-1";
        /// <summary>
        /// HttpGetBytes enforces this cap on the manifest; the signature uses its own 8 KiB cap,
        /// passed inline.
        /// </summary>
        const int ManifestMaxBytes = 64 * 1024;
        /// <summary>
        /// Absolute bound, checked twice: ReadComponent checks it against the declared SIZE, and
        /// the download loop checks it against the bytes actually received.
        /// </summary>
        const long FileMaxBytes = 300L * 1024 * 1024;
        /// <summary>
        /// Must parse as a System.Version, because CheckAndDownload and CleanupStaleFiles both call
        /// new Version(CurrentVersion).
        /// </summary>
        const string CurrentVersion = VehicleLinkProduct.Version;
        /// <summary>
        /// The primary host is always tried first; the secondary one is used only when the manifest
        /// request fails at the network level.
        /// </summary>
        const string PrimaryUpdateHost = "update1.example";
        const string SecondaryUpdateHost = "update2.example";

        // Component name of this program in the update manifest.
        public const string Component = "AGENT";

        // Manifest signature public key (matches the signing key on the server).
        const string UpdatePublicKeyXml = "<RSAKeyValue><Modulus>t8xMQKZrtsOtdCLcPUWjhDA52ixfS9hkgBR05R+rGypcfppS3fyUgukDeX6BvNlxhvTJwrkLy7pbok3Zb+kSn/woJtLEWho6HM6/20MIYKzoXDFfjO7Thbqn813aySbFeANJ38MQxiFWtlEb6yxv5i0BG0xup4L5b1PLYM71IRmqaKD4+RjXBQH02o4ivRSulfOC8UML8FG+0WKTrLW4nPGYNh3nzDvJ7qUrolt4BywOjRcfOLon9FH0wKwbVwpLF7OYuCjC+JjCXtCS91R3TFlHgKPurLEzkOJbqh4ItLQAFPIsRQt5fbPGklzlqwxIIjMU7NU2dYjt3cpzkgZZrgxu13wK0vpBio8fRFQzdGKAtdfIn3rxO1twsrJxHCUFp0jLcpBx3gjuEkQkvNRhisLnCS+qLQ9htwE2js9lgdf6ozxIKWYmHyU7qeo5Wl4CixHyBpia5ucZ/D9Djx5jacq5yTxwtsq7zd7EkUHHxdCZBE0LKhlPtpV+eVF7Ti5h</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        // PowerShell helper: verifies the file again, swaps the executable,
        // waits for the health file and rolls back on failure.
        const string HelperScript =
            "param(\n" +
            "  [int]$OldPid, [string]$Target, [string]$NewFile, [string]$Sha256,\n" +
            "  [string]$Health, [string]$Version, [string]$Component,\n" +
            "  [string]$LogFile, [string]$BlockFile\n" +
            ")\n" +
            "$ErrorActionPreference = 'Stop'\n" +
            "function L([string]$m) {\n" +
            "  try { Add-Content -LiteralPath $LogFile -Value ((Get-Date -Format 'yyyy-MM-dd HH:mm:ss') + ' [Helper] ' + $m) -Encoding UTF8 } catch {}\n" +
            "}\n" +
            "L \"Start $Component -> $Version • Ziel $Target\"\n" +
            "try { Wait-Process -Id $OldPid -Timeout 120 -ErrorAction SilentlyContinue } catch {}\n" +
            "Start-Sleep -Milliseconds 500\n" +
            "\n" +
            "# Re-check the downloaded file right before it replaces the program.\n" +
            "$h = ''\n" +
            "try {\n" +
            "  $fs = [IO.File]::OpenRead($NewFile)\n" +
            "  try { $h = [BitConverter]::ToString([Security.Cryptography.SHA256]::Create().ComputeHash($fs)).Replace('-', '') }\n" +
            "  finally { $fs.Close() }\n" +
            "} catch { L (\"Hash-Fehler: \" + $_.Exception.Message) }\n" +
            "if ($h -ne $Sha256.ToUpperInvariant()) {\n" +
            "  L \"ABBRUCH: SHA-256 der Update-Datei stimmt nicht ($h)\"\n" +
            "  Start-Process -FilePath $Target\n" +
            "  exit 2\n" +
            "}\n" +
            "\n" +
            "$old = $Target + '.old'\n" +
            "$swapped = $false\n" +
            "for ($i = 1; $i -le 30 -and -not $swapped; $i++) {\n" +
            "  try {\n" +
            "    if (Test-Path -LiteralPath $old) { Remove-Item -LiteralPath $old -Force }\n" +
            "    Move-Item -LiteralPath $Target -Destination $old -Force\n" +
            "    try { Copy-Item -LiteralPath $NewFile -Destination $Target -Force }\n" +
            "    catch { Move-Item -LiteralPath $old -Destination $Target -Force; throw }\n" +
            "    $swapped = $true\n" +
            "  } catch {\n" +
            "    L (\"Tausch Versuch $i : \" + $_.Exception.Message)\n" +
            "    Start-Sleep -Seconds 1\n" +
            "  }\n" +
            "}\n" +
            "if (-not $swapped) {\n" +
            "  L 'Tausch fehlgeschlagen - bisherige Version wird wieder gestartet.'\n" +
            "  Start-Process -FilePath $Target\n" +
            "  exit 1\n" +
            "}\n" +
            "\n" +
            "if (Test-Path -LiteralPath $Health) { Remove-Item -LiteralPath $Health -Force }\n" +
            "$p = Start-Process -FilePath $Target -ArgumentList @('--post-update', $Version) -PassThru\n" +
            "$ok = $false\n" +
            "for ($i = 0; $i -lt 90; $i++) {\n" +
            "  Start-Sleep -Seconds 1\n" +
            "  if (Test-Path -LiteralPath $Health) { $ok = $true; break }\n" +
            "  if ($p.HasExited) { break }\n" +
            "}\n" +
            "\n" +
            "if ($ok) {\n" +
            "  L \"OK: Version $Version läuft.\"\n" +
            "  try { Remove-Item -LiteralPath $old -Force } catch { L ('Alte Datei bleibt liegen: ' + $_.Exception.Message) }\n" +
            "  exit 0\n" +
            "}\n" +
            "\n" +
            "L \"FEHLER: Version $Version meldet sich nicht - Rollback.\"\n" +
            "try { if (-not $p.HasExited) { Stop-Process -Id $p.Id -Force } } catch {}\n" +
            "Start-Sleep -Seconds 1\n" +
            "$restored = $false\n" +
            "for ($i = 1; $i -le 20 -and -not $restored; $i++) {\n" +
            "  try { Copy-Item -LiteralPath $old -Destination $Target -Force; $restored = $true }\n" +
            "  catch { Start-Sleep -Seconds 1 }\n" +
            "}\n" +
            "if ($restored) {\n" +
            "  try { Remove-Item -LiteralPath $old -Force } catch {}\n" +
            "  try { Add-Content -LiteralPath $BlockFile -Value ($Component + ' ' + $Version) -Encoding ASCII } catch {}\n" +
            "  L 'Rollback OK.'\n" +
            "  Start-Process -FilePath $Target -ArgumentList @('--update-failed', $Version)\n" +
            "  exit 3\n" +
            "}\n" +
            "L \"Rollback fehlgeschlagen - alte Version liegt unter $old\"\n" +
            "exit 4\n";

        /// <summary>
        /// Recomputed on each access. It holds the log, blocked.txt, channel.txt, the optional
        /// 'disabled' marker, health files, per-version download folders and the helper script.
        /// </summary>
        static string UpdatesDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VehicleLink", "Updates"); }
        }
        /// <summary>
        /// Rotated by Log to update.log.1 once it exceeds 512 KiB; the helper script appends to the
        /// same file.
        /// </summary>
        static string LogPath { get { return Path.Combine(UpdatesDir, "update.log"); } }
        /// <summary>
        /// The helper appends one line such as "AGENT 1.5.0" here after a successful rollback, and
        /// IsBlocked reads these lines back.
        /// </summary>
        static string BlockedPath { get { return Path.Combine(UpdatesDir, "blocked.txt"); } }

        public static bool Enabled
        {
            get
            {
                // Only checks that a key with a <Modulus> element is compiled in; a malformed key
                // is not caught here but makes VerifySignature return false.
                return Component.Length > 0 && !string.IsNullOrWhiteSpace(UpdatePublicKeyXml) &&
                       UpdatePublicKeyXml.IndexOf("<Modulus>", StringComparison.Ordinal) >= 0;
            }
        }

        static string HealthPath(string version)
        {
            // For example, version "1.5.0" gives health-AGENT-1.5.0.ok. Both sides build the name
            // from Version.ToString(): StartHelper through info.Version and ArgValue through its
            // normalized value, so the names match.
            return Path.Combine(UpdatesDir, "health-" + Component + "-" + version + ".ok");
        }

        // Call once at program startup, before the UI is shown.
        // Return true means: an update helper was started (detached process);
        // the caller has to Application.Exit() so the helper can replace the program.
        public static bool StartupCheckAndApply()
        {
            // Declared outside the try so the finally block can still show the rollback message
            // when preparation throws or returns early.
            string failedVersion = null;
            try
            {
                // ArgValue yields a normalized version string or null, so an unparsable value is
                // treated as if the flag were absent.
                string postUpdateVersion = ArgValue("--post-update");
                failedVersion = ArgValue("--update-failed");
                // Component is a non-empty constant, so this guard does not return for this
                // program.
                if (Component.Length == 0) return false;

                // Must run before anything else writes to the folder; Log does nothing until the
                // folder exists. If it throws, the catch below logs the error and the program
                // starts without updating.
                EnsureSecureDir(UpdatesDir);

                if (postUpdateVersion != null)
                {
                    // This has to happen early in startup: the helper polls for this file for at
                    // most about 90 seconds, then kills this process and rolls back.
                    WriteHealth(postUpdateVersion); // tells the helper that the new version actually started
                    Log("Neue Version " + postUpdateVersion + " gestartet • Health gemeldet.");
                }
                if (failedVersion != null)
                {
                    Log("Update auf " + failedVersion + " wurde zurückgerollt.");
                    // the user is notified in the finally block below.
                }

                // On the first start after an update, the .old backup is kept and only removed on
                // a later start.
                CleanupStaleFiles(justUpdated: postUpdateVersion != null);

                // Checked after the health and cleanup steps, so post-update reporting and
                // rollback notices still work in a build without a key.
                if (!Enabled)
                {
                    Log("Auto-Update inaktiv: kein Update-Signaturschlüssel im Build.");
                    return false;
                }
                // Only the existence of a file named 'disabled' in the updates folder matters; its
                // content is ignored.
                if (File.Exists(Path.Combine(UpdatesDir, "disabled")))
                {
                    Log("Auto-Update per Datei 'disabled' abgeschaltet.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any failure during preparation ends in false, so the caller starts the program
                // normally.
                Log("Update-Vorbereitung: " + ex.Message);
                return false;
            }
            finally
            {
                // The finally block runs on every exit path of the try above, including the early
                // returns, so the warning appears once for each start with --update-failed.
                if (failedVersion != null)
                {
                    try
                    {
                        // Lang.T is given German, English and Turkish versions of the same
                        // message.
                        MessageBox.Show(Lang.T(
                            "Das Update auf Version " + failedVersion + " konnte nicht gestartet werden." + "\r\n" + "Die vorherige Version wurde automatisch wiederhergestellt.",
                            "The update to version " + failedVersion + " could not be started." + "\r\n" + "The previous version was restored automatically.",
                            "Sürüm " + failedVersion + " güncellemesi başlatılamadı." + "\r\n" + "Önceki sürüm otomatik olarak geri yüklendi."),
                            "VehicleLink", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    catch { }
                }
            }

            // check with a small progress window (blocks the startup until done/cancelled/failed).
            UpdateInfo info = null;
            try
            {
                // ShowDialog blocks until the form closes, so the UI does not appear before the
                // check has finished, been cancelled or failed.
                using (var f = new UpdateProgressForm())
                {
                    f.ShowDialog();
                    info = f.Result; // null -> no update (or cancelled/failed -> started anyway)
                }
            }
            catch (Exception ex)
            {
                Log("Update-Prüfung: " + ex.Message);
                info = null;
            }
            // No verified download means a normal start.
            if (info == null) return false;

            try
            {
                // After a true result the caller must exit. The helper waits up to 120 seconds for
                // this process id before it swaps the file.
                if (StartHelper(info))
                {
                    Log("Update-Helfer gestartet • " + CurrentVersion + " → " + info.Version + " • Programm wird beendet.");
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log("Update-Helfer konnte nicht gestartet werden: " + ex.Message);
            }
            // A failed helper start is logged and the program keeps running the current version.
            return false;
        }

        // ----- methods called by UpdateProgressForm (UI thread) -------------

        // Manifest signature check, then download with size and SHA-256 check.
        internal static UpdateInfo CheckAndDownload(Func<bool> cancelled, Action<string, int> progress, Action<HttpWebRequest> trackRequest)
        {
            // The channel becomes a URL path segment, and the signed manifest must name the same
            // channel.
            string channel = ReadChannel();
            string baseUrl = UpdateBaseUrl(PrimaryUpdateHost, channel);
            byte[] manifest;
            try
            {
                manifest = HttpGetBytes(baseUrl + "manifest.txt", ManifestMaxBytes, 6000, trackRequest);
            }
            catch (WebException ex)
            {
                // Cancellation, an aborted request (RequestCanceled) and an HTTP error status from
                // the server (ProtocolError) are rethrown. Only other failures, such as DNS,
                // connect or timeout errors, switch to the secondary host.
                if (cancelled() || ex.Status == WebExceptionStatus.RequestCanceled || ex.Status == WebExceptionStatus.ProtocolError)
                    throw;
                Log("Update-Server " + PrimaryUpdateHost + " nicht erreichbar (" + ex.Status + ") - versuche " + SecondaryUpdateHost);
                // Because baseUrl is replaced, the signature and the file are then fetched from
                // the same host as the manifest.
                baseUrl = UpdateBaseUrl(SecondaryUpdateHost, channel);
                manifest = HttpGetBytes(baseUrl + "manifest.txt", ManifestMaxBytes, 6000, trackRequest);
            }
            // No host fallback applies here; if this request fails, the WebException goes to the
            // caller.
            byte[] sig = HttpGetBytes(baseUrl + "manifest.sig", 8 * 1024, 6000, trackRequest);
            if (cancelled()) return null;

            // Signature first – the manifest is only parsed as data if it is authentic.
            byte[] signature;
            // The .sig file holds Base64 text; surrounding whitespace and line endings are trimmed
            // before decoding.
            try { signature = Convert.FromBase64String(Encoding.ASCII.GetString(sig).Trim()); }
            catch { throw new InvalidDataException("Update-Signatur ist kein Base64."); }
            // The signature covers the raw bytes exactly as downloaded, before any UTF-8 decoding,
            // so even whitespace changes make it fail.
            if (!VerifySignature(manifest, signature))
                throw new InvalidDataException("Update-Manifest: Signatur ungültig - Update wird ignoriert.");

            Dictionary<string, string> m = ParseManifest(manifest);
            string fmt;
            // FORMAT must equal VL-UPDATE-1 exactly (ordinal comparison), while CHANNEL is
            // compared case-insensitively. A validly signed manifest of another channel is
            // therefore refused.
            if (!m.TryGetValue("FORMAT", out fmt) || fmt != ManifestFormat)
                throw new InvalidDataException("Update-Manifest: unbekanntes Format.");
            string mchannel;
            if (!m.TryGetValue("CHANNEL", out mchannel) || !string.Equals(mchannel, channel, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Update-Manifest gehört nicht zum Kanal " + channel + ".");

            // Null means the manifest lacks at least one of VERSION, FILE, SIZE or SHA256 for this
            // component.
            UpdateInfo info = ReadComponent(m, Component);
            if (info == null) { Log("Kein Update-Eintrag für " + Component + " im Kanal " + channel + "."); return null; }

            Version current = new Version(CurrentVersion);
            // For example, current 1.4.0 and server 1.4.0 means no update, while server 1.5.0 is
            // newer.
            if (info.Version <= current) { Log("Aktuell: " + current + " • Server: " + info.Version + " • kein Update nötig."); return null; }
            // A version that was rolled back once is skipped, even if it is still the newest on
            // the server.
            if (IsBlocked(info.Version)) { Log("Version " + info.Version + " ist nach einem Rollback gesperrt • übersprungen."); return null; }

            Log("Update verfügbar: " + current + " → " + info.Version + (info.Mandatory ? " (Pflicht)" : "") + " • Kanal " + channel);

            // For example, Updates\AGENT-1.5.0. This folder gets the same locked-down ACL, and
            // CleanupStaleFiles removes it once the running version reaches 1.5.0.
            string verDir = Path.Combine(UpdatesDir, Component + "-" + info.Version);
            EnsureSecureDir(verDir);
            string target = Path.Combine(verDir, info.FileName);
            // A file from an earlier check is reused only when both its size and its full SHA-256
            // still match the signed manifest.
            if (File.Exists(target) && new FileInfo(target).Length == info.Size &&
                string.Equals(Sha256File(target), info.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                info.LocalFile = target;
                return info; // already downloaded and verified in an earlier check
            }

            // The download lands under a .part name, so an incomplete file never carries the final
            // name. A leftover .part is deleted first because FileMode.CreateNew fails if the file
            // exists.
            string part = target + ".part";
            try { if (File.Exists(part)) File.Delete(part); } catch { }
            // ReadComponent already restricted the file name to safe characters; escaping keeps
            // the URL well formed. The timeout is 15 seconds.
            HttpWebRequest req = CreateRequest(baseUrl + "files/" + Uri.EscapeDataString(info.FileName), 15000);
            // Lets the progress form get hold of the request so it can abort it.
            if (trackRequest != null) trackRequest(req);
            using (SHA256 sha = SHA256.Create())
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream stream = resp.GetResponseStream())
            using (FileStream fs = new FileStream(part, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                byte[] buf = new byte[81920];
                long total = 0;
                int n;
                while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                {
                    // Returning inside the using blocks closes both streams; the partial .part
                    // file is removed by the next attempt.
                    if (cancelled()) return null;
                    total += n;
                    // Stops as soon as the received data exceeds the declared size, without
                    // reading the rest of the response.
                    if (total > info.Size || total > FileMaxBytes)
                        throw new InvalidDataException("Update-Datei größer als im Manifest angegeben.");
                    sha.TransformBlock(buf, 0, n, null, 0);
                    fs.Write(buf, 0, n);
                    // For example, 30,000,000 of 120,000,000 bytes reports 25. The multiplication
                    // is done in long, so it cannot overflow for files up to 300 MiB.
                    if (progress != null && info.Size > 0)
                        progress(null, (int)(total * 100 / info.Size));
                }
                // Completes the incremental hash so that sha.Hash becomes available.
                sha.TransformFinalBlock(new byte[0], 0, 0);
                // A response that ends early is rejected, even if it is otherwise well formed.
                if (total != info.Size)
                    throw new InvalidDataException("Update-Datei unvollständig (" + total + " von " + info.Size + " Bytes).");
                // Hex produces lowercase text, and ReadComponent stored the manifest value in
                // lowercase, so the two normally match exactly.
                string hash = Hex(sha.Hash);
                if (!string.Equals(hash, info.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Update-Datei: SHA-256 stimmt nicht mit dem signierten Manifest überein.");
            }
            // This runs after the using block has closed the .part file. File.Move fails if the
            // destination exists, so an old target is deleted first.
            if (File.Exists(target)) File.Delete(target);
            File.Move(part, target);
            info.LocalFile = target;
            Log("Update " + info.Version + " geladen und geprüft • " + info.Size + " Bytes • SHA-256 OK.");
            return info;
        }

        /// <summary>
        /// Builds this component's entry from keys such as AGENT.VERSION, AGENT.FILE, AGENT.SIZE,
        /// AGENT.SHA256 and the optional AGENT.MANDATORY and AGENT.NOTES.
        /// </summary>
        static UpdateInfo ReadComponent(Dictionary<string, string> m, string component)
        {
            string ver, fileName, size, sha, mandatory;
            if (!m.TryGetValue(component + ".VERSION", out ver) ||
                !m.TryGetValue(component + ".FILE", out fileName) ||
                !m.TryGetValue(component + ".SIZE", out size) ||
                !m.TryGetValue(component + ".SHA256", out sha))
                return null;
            // Allows 1 to 128 characters of letters, digits, dot, underscore or dash, ending in
            // .exe. With no path separators, Path.Combine keeps the file inside the version
            // folder.
            if (!Regex.IsMatch(fileName, @"^[A-Za-z0-9._-]{1,128}$") ||
                !fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Update-Manifest: ungültiger Dateiname.");
            // Exactly 64 hex characters, the length of a SHA-256 digest.
            if (!Regex.IsMatch(sha, @"^[0-9a-fA-F]{64}$"))
                throw new InvalidDataException("Update-Manifest: ungültiger SHA-256.");
            UpdateInfo info = new UpdateInfo();
            info.Component = component;
            // new Version and long.Parse throw on malformed values; the exception reaches the
            // progress form.
            info.Version = new Version(ver);
            info.FileName = fileName;
            info.Size = long.Parse(size);
            info.Sha256 = sha.ToLowerInvariant();
            // Only the exact value "1" marks the update as mandatory.
            info.Mandatory = m.TryGetValue(component + ".MANDATORY", out mandatory) && mandatory == "1";
            info.Notes = "";
            string b64;
            if (m.TryGetValue(component + ".NOTES", out b64) && b64.Length > 0)
            {
                // NOTES is Base64-encoded UTF-8 text. Invalid Base64 gives empty notes instead of
                // rejecting the manifest.
                try { info.Notes = Encoding.UTF8.GetString(Convert.FromBase64String(b64)); }
                catch { info.Notes = ""; }
            }
            // A size of zero is rejected here, which also keeps the percentage calculation in the
            // download loop from dividing by zero.
            if (info.Size <= 0 || info.Size > FileMaxBytes)
                throw new InvalidDataException("Update-Manifest: ungültige Dateigröße.");
            return info;
        }

        /// <summary>
        /// Reads key=value lines. Lines are split on LF with a trailing CR removed, blank lines and
        /// lines starting with # are skipped, and keys compare case-insensitively. Only the first
        /// '=' splits, so "AGENT.NOTES = YWI=" gives the key AGENT.NOTES and the value YWI=. Lines
        /// without '=' or with an empty key are ignored, and a repeated key keeps its last value.
        /// </summary>
        static Dictionary<string, string> ParseManifest(byte[] data)
        {
            Dictionary<string, string> m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string text = Encoding.UTF8.GetString(data);
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                m[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return m;
        }

        /// <summary>
        /// Returns false instead of throwing on any failure, including a malformed key, so every
        /// error reads as an invalid signature.
        /// </summary>
        static bool VerifySignature(byte[] data, byte[] signature)
        {
            try
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24 /*PROV_RSA_AES*/)))
                {
                    // The imported public key is used only for this check and is not stored in a
                    // key container.
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(UpdatePublicKeyXml); // public key only - no private material in any binary
                    // Checks a PKCS#1 v1.5 RSA signature over the SHA-256 hash of the manifest
                    // bytes.
                    return rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), signature);
                }
            }
            catch (Exception ex)
            {
                Log("Signaturprüfung: " + ex.Message);
                return false;
            }
        }

        // ----- helper process -----------------------------------------------

        static bool StartHelper(UpdateInfo info)
        {
            // The path of the running executable is the file the helper replaces and restarts. The
            // helper waits for this process to end, checks the SHA-256 again and tries the swap up
            // to 30 times. It then waits up to 90 seconds for the health file; if the file does
            // not appear, it restores the .old copy, blocks the version and restarts with
            // --update-failed.
            string exe = Application.ExecutablePath;
            string script = Path.Combine(UpdatesDir, "VehicleLink_UpdateHelper.ps1");
            // Written with a UTF-8 byte order mark so Windows PowerShell reads the script's
            // non-ASCII characters as UTF-8. The file is rewritten on every update.
            File.WriteAllText(script, HelperScript, new UTF8Encoding(true));
            string health = HealthPath(info.Version.ToString());
            // Removes an old health file so the helper cannot mistake it for a fresh report; the
            // script also deletes it before starting the new version.
            try { if (File.Exists(health)) File.Delete(health); } catch { }

            // Prefers Windows PowerShell from the system folder and falls back to resolving
            // powershell.exe through PATH.
            string ps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe");
            if (!File.Exists(ps)) ps = "powershell.exe";
            // Paths go through Q. The hash and version are passed unquoted because they have
            // already been restricted to hex digits and Version format.
            string args =
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -File " + Q(script) +
                " -OldPid " + Process.GetCurrentProcess().Id +
                " -Target " + Q(exe) +
                " -NewFile " + Q(info.LocalFile) +
                " -Sha256 " + info.Sha256 +
                " -Health " + Q(health) +
                " -Version " + info.Version +
                " -Component " + Component +
                " -LogFile " + Q(LogPath) +
                " -BlockFile " + Q(BlockedPath);
            // With UseShellExecute false and CreateNoWindow true, no console window appears, and
            // the helper runs from the updates folder.
            Process p = Process.Start(new ProcessStartInfo(ps, args) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = UpdatesDir });
            // True means only that the process was created; the outcome of the swap is reported
            // through the log, the health file and the blocked list.
            return p != null; // the helper outlives us; no further supervision needed
        }

        /// <summary>
        /// A double quote inside a path would end the quoted argument early, so such paths are
        /// refused. StartupCheckAndApply catches this exception and logs it.
        /// </summary>
        static string Q(string s)
        {
            if (s.IndexOf('"') >= 0) throw new ArgumentException("Pfad enthält Anführungszeichen: " + s);
            return "\"" + s + "\"";
        }

        /// <summary>
        /// The channel has already been limited by ReadChannel to characters that are safe in a URL
        /// path.
        /// </summary>
        static string UpdateBaseUrl(string host, string channel)
        {
            return "https://" + host + ":" + UpdatePort + "/vehiclelink/" + channel + "/";
        }

        static HttpWebRequest CreateRequest(string url, int timeoutMs)
        {
            // Adds TLS 1.2 to the process-wide allowed protocols without removing the others;
            // failures are ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = 20000;
            // Redirects are not followed, so every file must come from the configured host itself.
            req.AllowAutoRedirect = false;
            req.UserAgent = "VehicleLink/" + CurrentVersion + " (" + Component + ")";
            // NoCacheNoStore bypasses any local cache, so each check sees the server's current
            // manifest.
            req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            return req;
        }

        /// <summary>
        /// Buffers the whole body in memory. The size is checked after each chunk of up to 8192
        /// bytes, so a 64 KiB cap fails as soon as more than 65,536 bytes have arrived.
        /// </summary>
        static byte[] HttpGetBytes(string url, int maxBytes, int timeoutMs, Action<HttpWebRequest> trackRequest)
        {
            HttpWebRequest req = CreateRequest(url, timeoutMs);
            if (trackRequest != null) trackRequest(req);
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream stream = resp.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] buf = new byte[8192];
                int n;
                while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                {
                    ms.Write(buf, 0, n);
                    if (ms.Length > maxBytes) throw new InvalidDataException("Antwort zu groß: " + url);
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// The channel.txt content is trimmed and lowercased, so " Beta\r\n" becomes "beta".
        /// Anything other than 1 to 32 characters of a-z, 0-9, underscore or dash, or any read
        /// error, falls back to "stable".
        /// </summary>
        static string ReadChannel()
        {
            try
            {
                string f = Path.Combine(UpdatesDir, "channel.txt");
                if (File.Exists(f))
                {
                    string c = File.ReadAllText(f).Trim().ToLowerInvariant();
                    if (Regex.IsMatch(c, @"^[a-z0-9_-]{1,32}$")) return c;
                }
            }
            catch { }
            return DefaultChannel;
        }

        /// <summary>
        /// Compares each trimmed line with "AGENT &lt;version&gt;", ignoring case, the same format
        /// the helper appends. A read error counts as not blocked.
        /// </summary>
        static bool IsBlocked(Version v)
        {
            try
            {
                if (!File.Exists(BlockedPath)) return false;
                string key = Component + " " + v;
                foreach (string line in File.ReadAllLines(BlockedPath))
                    if (string.Equals(line.Trim(), key, StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { }
            return false;
        }

        static void WriteHealth(string version)
        {
            // The content is a UTC timestamp; the helper only checks whether the file exists.
            try { File.WriteAllText(HealthPath(version), DateTime.UtcNow.ToString("o"), Encoding.ASCII); }
            catch (Exception ex) { Log("Health-Datei: " + ex.Message); }
        }

        static void CleanupStaleFiles(bool justUpdated)
        {
            // Leave the rollback backup for one more start after an update; after
            // that it has served its purpose.
            if (justUpdated) return;
            try
            {
                // The .old file next to the executable is the backup copy left by the helper's
                // swap.
                string old = Application.ExecutablePath + ".old";
                if (File.Exists(old)) File.Delete(old);
            }
            catch { }
            try
            {
                // Health files older than one day are removed.
                foreach (string f in Directory.GetFiles(UpdatesDir, "health-*.ok"))
                    if (File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddDays(-1)) File.Delete(f);
                // Removes download folders named "AGENT-<version>" for versions up to the current
                // one. With 1.5.0 running, for example, AGENT-1.4.0 and AGENT-1.5.0 are deleted,
                // while names that do not parse as a version are kept. One failure stops the rest
                // of this block silently.
                foreach (string d in Directory.GetDirectories(UpdatesDir, Component + "-*"))
                {
                    string ver = Path.GetFileName(d).Substring(Component.Length + 1);
                    Version vd; // old version dir from a finished update
                    if (Version.TryParse(ver, out vd) && vd <= new Version(CurrentVersion))
                        Directory.Delete(d, true);
                }
            }
            catch { }
        }

        // Only administrators and SYSTEM get full control; a link or a folder with
        // a foreign owner is deleted and recreated with a fresh ACL.
        static void EnsureSecureDir(string path)
        {
            // Well-known SIDs, so the check does not depend on localized group names.
            SecurityIdentifier admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            SecurityIdentifier system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            if (Directory.Exists(path))
            {
                // A junction or symbolic link is treated like a folder with a wrong owner.
                bool bad = (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; // link instead of directory
                if (!bad)
                {
                    try
                    {
                        // If the owner cannot be read, the folder is also treated as unsafe.
                        IdentityReference owner = Directory.GetAccessControl(path).GetOwner(typeof(SecurityIdentifier));
                        bad = !admins.Equals(owner) && !system.Equals(owner);
                    }
                    catch { bad = true; }
                }
                if (bad)
                {
                    Log("Update-Ordner hatte unsicheren Besitzer/Link • wird neu angelegt: " + path);
                    Directory.Delete(path, true);
                }
            }
            // A linked parent folder cannot be fixed here, so the method throws and
            // StartupCheckAndApply skips updating.
            string parent = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(parent) && Directory.Exists(parent) &&
                (File.GetAttributes(parent) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Übergeordneter Ordner ist ein Link - Auto-Update deaktiviert: " + parent);
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            const InheritanceFlags inh = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            DirectorySecurity ds = new DirectorySecurity();
            // Turns off inheritance and drops inherited rules, leaving only the two rules below.
            ds.SetAccessRuleProtection(true, false);
            // The inheritance flags pass the same rules to all files and subfolders, including
            // version folders, health files and the helper script.
            ds.AddAccessRule(new FileSystemAccessRule(admins, FileSystemRights.FullControl, inh, PropagationFlags.None, AccessControlType.Allow));
            ds.AddAccessRule(new FileSystemAccessRule(system, FileSystemRights.FullControl, inh, PropagationFlags.None, AccessControlType.Allow));
            try
            {
                ds.SetOwner(admins);
                Directory.SetAccessControl(path, ds);
            }
            catch
            {
                // Setting the owner may fail without the needed privilege; the ACL alone suffices.
                DirectorySecurity aclOnly = new DirectorySecurity();
                aclOnly.SetAccessRuleProtection(true, false);
                aclOnly.AddAccessRule(new FileSystemAccessRule(admins, FileSystemRights.FullControl, inh, PropagationFlags.None, AccessControlType.Allow));
                aclOnly.AddAccessRule(new FileSystemAccessRule(system, FileSystemRights.FullControl, inh, PropagationFlags.None, AccessControlType.Allow));
                Directory.SetAccessControl(path, aclOnly);
            }
        }

        /// <summary>
        /// Returns the SHA-256 hash as lowercase hex, in the same form the download loop produces.
        /// </summary>
        static string Sha256File(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
                return Hex(sha.ComputeHash(fs));
        }

        static string Hex(byte[] b)
        {
            StringBuilder sb = new StringBuilder(b.Length * 2);
            // The "x2" format gives two lowercase digits for each byte, so 0x0A becomes "0a".
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Skips args[0], the program path, and needs a value after the flag. Only the first match
        /// counts, and the value is normalized, so "--post-update 01.5.0" returns "1.5.0", while an
        /// invalid value returns null.
        /// </summary>
        static string ArgValue(string name)
        {
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 1; i < args.Length - 1; i++)
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                {
                    string version = args[i + 1];
                    Version parsed;
                    return Version.TryParse(version, out parsed) ? parsed.ToString() : null;
                }
            return null;
        }

        internal static void Log(string text)
        {
            try
            {
                // Serializes writers inside this process; the helper appends to the same file from
                // outside.
                lock (LogSync)
                {
                    if (!Directory.Exists(UpdatesDir)) return; // the directory is only created by EnsureSecureDir
                    // The log is rotated at 512 KiB and any older .1 backup is replaced, so at
                    // most two log files exist.
                    if (File.Exists(LogPath) && new FileInfo(LogPath).Length > 512 * 1024)
                    {
                        string backup = LogPath + ".1";
                        if (File.Exists(backup)) File.Delete(backup);
                        File.Move(LogPath, backup);
                    }
                    // Uses local time and an [AGENT <version>] tag; the helper's lines carry
                    // [Helper]. All errors are swallowed so logging can never break the update
                    // flow.
                    File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [AGENT " + CurrentVersion + "] " + text + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch { }
        }
        static readonly object LogSync = new object();

        /// <summary>
        /// Filled by ReadComponent from the verified manifest. Sha256 is stored in lowercase, and
        /// LocalFile becomes the helper's -NewFile argument.
        /// </summary>
        public sealed class UpdateInfo
        {
            public string Component;
            public Version Version;
            public string FileName;
            public long Size;
            public string Sha256;
            public bool Mandatory;
            public string Notes;
            public string LocalFile; // set once downloaded and verified
        }
    }
}
