/*
 * Talks to a vehicle interface device on the local network over several channels: service-location
 * (SLP) queries on UDP port 427 for live status, SOAP calls on port 5302 to reserve and release
 * it, multipart nVm commands on the same port for forced release, legacy allocation and reboot,
 * and raw HTTP against its embedded web pages as reboot fallbacks. No mutable state is shared
 * between calls; each call opens its own sockets or requests. The device calls report failure
 * through a returned status object, or through a false result with an error or detail string,
 * instead of throwing. Reserve returns the handle that Release later needs, so Release in this
 * form only follows a successful Reserve. Reboot tries the nVm command, then web form and link
 * probing, then direct CGI paths, and stops at the first route that is accepted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace VelriNia
{
    public static class IcomControlProtocol
    {
        /// <summary>
        /// Sends an attribute request for each of two service types to the device and merges the
        /// attribute lists it answers with, separated by newlines, before handing them to
        /// IcomLiveStatus.FromAttributes. A null local address or an unparsable device address
        /// returns a status carrying only an error. Any unexpected exception is caught, logged if
        /// log is given, and likewise returned as the status error.
        /// </summary>
        public static IcomLiveStatus QueryStatus(IPAddress localIp, string icomIp, Action<string> log)
        {
            // Errors are reported in this object; on success a new object from FromAttributes is
            // returned instead.
            var status = new IcomLiveStatus();
            try
            {
                IPAddress target;
                if (localIp == null || !IPAddress.TryParse(icomIp, out target))
                {
                    status.Error = "Ungültige ICOM-Adresse.";
                    return status;
                }

                var merged = "";
                foreach (var serviceUrl in new[] { "service:bmw-vci", "service:ivm.connector" })
                {
                    var packet = BuildAttrRequest(serviceUrl);
                    // A fresh client per service is bound to the chosen local interface on an
                    // ephemeral port, so the request leaves from that interface and the reply
                    // comes back to this socket.
                    using (var client = new UdpClient(new IPEndPoint(localIp, 0)))
                    {
                        // Waits at most one second per service; a timeout only means that service
                        // did not answer.
                        client.Client.ReceiveTimeout = 1000;
                        // Best effort: if the option cannot be set, the unicast send below still
                        // goes out, so the failure is ignored.
                        try { client.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, localIp.GetAddressBytes()); }
                        catch { }
                        client.Send(packet, packet.Length, new IPEndPoint(target, 427));
                        try
                        {
                            var remote = new IPEndPoint(IPAddress.Any, 0);
                            // Only one datagram is read per service; a second reply to the same
                            // request is not collected.
                            var reply = client.Receive(ref remote);
                            // A datagram from any other host is dropped; continue leaves the using
                            // block, disposing the client, and moves on to the next service
                            // without waiting further.
                            if (!remote.Address.Equals(target)) continue;
                            var attrs = ParseAttrReply(reply);
                            // Each non-empty list is appended after a newline, so merged starts
                            // with a newline once anything was received, e.g. "\n(a=1)\n(b=2)"
                            // after both services answer.
                            if (!string.IsNullOrWhiteSpace(attrs)) merged = merged + "\n" + attrs;
                        }
                        catch (SocketException ex)
                        {
                            // Timeouts are swallowed so the second service is still asked; any
                            // other socket error escapes to the outer catch and becomes the status
                            // error.
                            if (ex.SocketErrorCode != SocketError.TimedOut) throw;
                        }
                    }
                }
                // Both services silent, both replies unusable, or replies only from other hosts
                // all end here.
                if (string.IsNullOrWhiteSpace(merged))
                {
                    status.Error = "Keine ICOM-Statusantwort.";
                    return status;
                }
                return IcomLiveStatus.FromAttributes(merged);
            }
            catch (Exception ex)
            {
                status.Error = ex.Message;
                if (log != null) log("ICOM Status: " + ex.Message);
                return status;
            }
        }

        /// <summary>
        /// Reserves the device through the SOAP connector service and returns true with the handle
        /// the device assigned. A missing device ID fails before any network traffic. A non-zero
        /// error element, a missing handle, or any exception, including a SOAP fault body re-raised
        /// by PostSoap, yields false with the reason in error. owner is escaped but not checked, so
        /// an empty owner is sent as an empty element.
        /// </summary>
        public static bool Reserve(string icomIp, string deviceId, string owner, out string handle, out string error)
        {
            handle = "";
            error = "";
            try
            {
                if (string.IsNullOrWhiteSpace(deviceId))
                {
                    error = "ICOM Device-ID fehlt.";
                    return false;
                }
                // Values pass through XmlEscape so an ID or owner containing markup characters
                // cannot break the envelope.
                var body = "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\">" +
                    "<s:Body><reserveDevice xmlns=\"http://www.bmw.com/services/ivm/Connector/v1\">" +
                    "<deviceId>" + XmlEscape(deviceId) + "</deviceId><owner>" + XmlEscape(owner) + "</owner><hostLock>0</hostLock>" +
                    "</reserveDevice></s:Body></s:Envelope>";
                var response = PostSoap(icomIp, "http://www.bmw.com/services/ivm/Connector/v1/IVMConnector/reserveDevice", body);
                var result = ExtractXmlValue(response, "error");
                // An absent or empty error element counts as success; only a value other than "0"
                // is a refusal, reported with the device's code.
                if (!string.IsNullOrWhiteSpace(result) && result != "0")
                {
                    error = "ICOM reserveDevice Fehler " + result + ".";
                    return false;
                }
                // Even with no error code the call fails unless a handle is present, since Release
                // needs it.
                handle = ExtractXmlValue(response, "handle");
                if (string.IsNullOrWhiteSpace(handle))
                {
                    error = "ICOM hat keinen Reservierungs-Handle geliefert.";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Releases a reservation using the device ID and the handle Reserve returned. Both must be
        /// non-blank. The reply is judged as in Reserve, so an absent error element counts as
        /// success.
        /// </summary>
        public static bool Release(string icomIp, string deviceId, string handle, out string error)
        {
            error = "";
            try
            {
                if (string.IsNullOrWhiteSpace(deviceId) || string.IsNullOrWhiteSpace(handle))
                {
                    error = "ICOM Device-ID oder Reservierungs-Handle fehlt.";
                    return false;
                }
                var body = "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\">" +
                    "<s:Body><releaseDevice xmlns=\"http://www.bmw.com/services/ivm/Connector/v1\">" +
                    "<deviceId>" + XmlEscape(deviceId) + "</deviceId><handle>" + XmlEscape(handle) + "</handle>" +
                    "</releaseDevice></s:Body></s:Envelope>";
                var response = PostSoap(icomIp, "http://www.bmw.com/services/ivm/Connector/v1/IVMConnector/releaseDevice", body);
                var result = ExtractXmlValue(response, "error");
                if (!string.IsNullOrWhiteSpace(result) && result != "0")
                {
                    error = "ICOM releaseDevice Fehler " + result + ".";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        // GET/POST requests are sent as raw HTTP/1.0 over a plain TcpClient, one request per connection.
        // Responses are read to EOF / timeout and the body is returned.
        private static string RawHttp(string method, string url, string body, int timeoutMs, out int status)
        {
            // status stays 0 if the connect or send throws before any response is parsed.
            status = 0;
            var uri = new Uri(url);
            var path = uri.PathAndQuery;
            if (string.IsNullOrEmpty(path)) path = "/";
            var request = new StringBuilder();
            request.Append(method).Append(' ').Append(path).Append(" HTTP/1.0\r\n");
            // The port is always written, even the default, e.g. "Host: host:80".
            request.Append("Host: ").Append(uri.Host).Append(':').Append(uri.Port).Append("\r\n");
            request.Append("User-Agent: Mozilla/5.0 VehicleLink\r\n");
            request.Append("Accept: */*\r\n");
            request.Append("Connection: close\r\n");
            // Bodies are encoded as ASCII, so any non-ASCII character would become '?'; form
            // bodies from TrySubmitRebootForm are already percent-escaped.
            var bytes = body != null ? Encoding.ASCII.GetBytes(body) : new byte[0];
            // Only POST carries Content-Type and Content-Length; GET callers pass null, so no body
            // is sent.
            if (method == "POST")
            {
                request.Append("Content-Type: application/x-www-form-urlencoded\r\n");
                request.Append("Content-Length: ").Append(bytes.Length).Append("\r\n");
            }
            request.Append("\r\n");
            var headerBytes = Encoding.ASCII.GetBytes(request.ToString());

            using (var client = new TcpClient())
            {
                var async = client.BeginConnect(uri.Host, uri.Port, null, null);
                // Connecting gets at most three seconds even when timeoutMs is larger, e.g. 6000
                // still waits only 3000 ms. A miss is raised as a ConnectFailure WebException,
                // which ConnectionDropped does not count as a reboot sign.
                if (!async.AsyncWaitHandle.WaitOne(Math.Min(timeoutMs, 3000))) throw new WebException("connect timeout", WebExceptionStatus.ConnectFailure);
                client.EndConnect(async);
                // Read and write timeouts use the full timeoutMs and apply to each blocking call,
                // not to the whole exchange.
                client.ReceiveTimeout = timeoutMs;
                client.SendTimeout = timeoutMs;
                var stream = client.GetStream();
                stream.Write(headerBytes, 0, headerBytes.Length);
                if (bytes.Length > 0) stream.Write(bytes, 0, bytes.Length);
                stream.Flush();

                var ms = new MemoryStream();
                var buf = new byte[8192];
                // The overall deadline is checked only between reads, so a slow trickle can run up
                // to one extra read timeout past it.
                var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                try
                {
                    while (DateTime.UtcNow < deadline)
                    {
                        var n = stream.Read(buf, 0, buf.Length);
                        // A zero-byte read means the server closed the connection, which with
                        // Connection: close marks the end of the response.
                        if (n <= 0) break;
                        ms.Write(buf, 0, n);
                        // Reading stops after more than 512 KiB to bound memory, and the response
                        // is then truncated.
                        if (ms.Length > 512 * 1024) break;
                    }
                }
                catch (IOException) { /* connection closed mid-read / no keep-alive -> treat as EOF */ }

                // An empty response is raised as ConnectionClosed so ConnectionDropped can treat
                // it as the device going down.
                if (ms.Length == 0)
                {
                    throw new WebException("no data (connection closed)", WebExceptionStatus.ConnectionClosed);
                }

                // Decode response latin-1 so the status line, headers and body bytes round-trip without mangling.
                var raw = Encoding.GetEncoding(28591).GetString(ms.ToArray());
                // Only a status line at the very start is recognised; anything else falls through
                // to the raw return below.
                var statusMatch = Regex.Match(raw, @"^HTTP/\d\.\d\s+(\d{3})", RegexOptions.IgnoreCase);
                if (statusMatch.Success)
                {
                    status = int.Parse(statusMatch.Groups[1].Value);
                    // The body starts after the first blank line; bare LF separators are accepted
                    // as a fallback.
                    var bodyIdx = raw.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                    if (bodyIdx < 0) bodyIdx = raw.IndexOf("\n\n", StringComparison.Ordinal);

                    // Follow HTTP redirects for GET requests.
                    if (status == 301 || status == 302 || status == 303)
                    {
                        // POST redirects are not followed: the redirect's own body is returned
                        // with its 3xx status, which callers count as success.
                        if (method == "GET")
                        {
                            var locMatch = Regex.Match(raw, @"(?im)^Location:\s*(\S+)");
                            if (locMatch.Success)
                            {
                                // A relative Location is resolved against the current URL; an
                                // unparsable one gives "" and ends the following.
                                var nextUrl = ResolveUrl(url, locMatch.Groups[1].Value);
                                // Stops on a redirect to the same URL, which would otherwise
                                // recurse straight back; status is overwritten with the final
                                // response's code.
                                if (nextUrl.Length > 0 && nextUrl != url)
                                {
                                    return RawHttp("GET", nextUrl, null, timeoutMs, out status);
                                }
                            }
                        }
                    }

                    // TrimStart drops the separator itself, so the body begins at its first
                    // non-newline character; with no separator found the body is empty.
                    return bodyIdx >= 0 ? raw.Substring(bodyIdx).TrimStart('\r', '\n') : "";
                }

                // A reply without an HTTP status line is treated as a plain 200 and returned
                // whole.
                status = 200;
                return raw;
            }
        }

        /// <summary>
        /// Callers of this wrapper rely on RawHttp following GET redirects.
        /// </summary>
        private static string HttpGetText(string url, int timeoutMs, out int status)
        {
            return RawHttp("GET", url, null, timeoutMs, out status);
        }

        private static string HttpPostForm(string url, string body, int timeoutMs, out int status)
        {
            // A null body becomes "" so a POST still sends Content-Length: 0.
            return RawHttp("POST", url, body ?? "", timeoutMs, out status);
        }

        private static string ResolveUrl(string baseUrl, string href)
        {
            try
            {
                var baseUri = new Uri(baseUrl);
                Uri resolved;
                if (Uri.TryCreate(baseUri, href, out resolved)) return resolved.ToString();
            }
            catch { }
            return "";
        }

        // A reboot usually drops the TCP connection (ECONNRESET / no response); treat that as evidence the ICOM received it.
        private static bool ConnectionDropped(Exception ex)
        {
            // Only WebException statuses count. Any other exception type returns false, as do
            // other WebException statuses such as the ConnectFailure raised on a connect timeout.
            var we = ex as WebException;
            if (we == null) return false;
            return we.Status == WebExceptionStatus.ConnectionClosed
                || we.Status == WebExceptionStatus.ReceiveFailure
                || we.Status == WebExceptionStatus.KeepAliveFailure;
        }

        // True if the form looks like a reboot/restart action.
        // The result code of an nVm command reply ("0" = accepted).
        private static readonly Regex NvmResultCode = new Regex(@"<var\s+name=[""']code[""'][^>]*>\s*<number>(-?\d+)</number>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        /// <summary>
        /// Matches reboot wording in English or German anywhere in a string, case-insensitively,
        /// even inside longer words; it picks forms, buttons, links and CGI replies.
        /// </summary>
        private static readonly Regex RebootWord = new Regex(@"reboot|restart|neustart|neu\s*starten", RegexOptions.IgnoreCase);

        /// <summary>
        /// Scans html for forms whose attributes or contents mention a reboot and submits each in
        /// turn. Returns true on the first HTTP 2xx or 3xx reply or on a dropped connection. A form
        /// without a closing tag is not matched. When no form succeeds, detail holds the outcome of
        /// the last form tried, or stays "" if no form matched, which callers use to decide whether
        /// to record an attempt.
        /// </summary>
        private static bool TrySubmitRebootForm(string pageUrl, string html, Action<string> log, out string detail)
        {
            detail = "";
            foreach (Match form in Regex.Matches(html ?? "", @"<form\b([^>]*)>(.*?)</form>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                var attrs = form.Groups[1].Value;
                var body = form.Groups[2].Value;
                if (!(RebootWord.IsMatch(body) || RebootWord.IsMatch(attrs))) continue;
                var actionMatch = Regex.Match(attrs, @"action\s*=\s*[""']?([^""'\s>]*)", RegexOptions.IgnoreCase);
                var action = actionMatch.Success ? actionMatch.Groups[1].Value : "";
                // Without an action attribute the form is sent back to the page it came from.
                var targetUrl = action.Length > 0 ? ResolveUrl(pageUrl, action) : pageUrl;
                var methodMatch = Regex.Match(attrs, @"method\s*=\s*[""']?(\w+)", RegexOptions.IgnoreCase);
                // A form with no method attribute is submitted as POST.
                var isPost = !methodMatch.Success || methodMatch.Groups[1].Value.ToUpperInvariant() == "POST";
                var pairs = new List<string>();
                // Only input and button tags are collected; select and textarea elements are not
                // seen, so their values are left out of the submission.
                foreach (Match field in Regex.Matches(body, @"<(input|button)\b([^>]*)>", RegexOptions.IgnoreCase))
                {
                    var fieldAttrs = field.Groups[2].Value;
                    var typeMatch = Regex.Match(fieldAttrs, @"type\s*=\s*[""']?(\w+)", RegexOptions.IgnoreCase);
                    var nameMatch = Regex.Match(fieldAttrs, @"name\s*=\s*[""']?([^""'\s>]+)", RegexOptions.IgnoreCase);
                    var valueMatch = Regex.Match(fieldAttrs, @"value\s*=\s*[""']?([^""'>]*)", RegexOptions.IgnoreCase);
                    // A field without a type is treated as text, so it is always submitted.
                    var type = typeMatch.Success ? typeMatch.Groups[1].Value.ToLowerInvariant() : "text";
                    var name = nameMatch.Success ? nameMatch.Groups[1].Value : "";
                    var value = valueMatch.Success ? valueMatch.Groups[1].Value : "";
                    // Nameless fields cannot be submitted and are skipped.
                    if (name.Length == 0) continue;
                    if (type == "hidden" || type == "text" || type == "select")
                    {
                        pairs.Add(Uri.EscapeDataString(name) + "=" + Uri.EscapeDataString(value));
                    }
                    else if (type == "submit" || type == "button" || type == "image")
                    {
                        // Of the submit-like controls only those naming a reboot are included, so
                        // other buttons in the same form are not sent along.
                        if (RebootWord.IsMatch(value) || RebootWord.IsMatch(name))
                        {
                            pairs.Add(Uri.EscapeDataString(name) + "=" + Uri.EscapeDataString(value));
                        }
                    }
                }
                // Pairs are already percent-escaped, e.g. name "do it" with value "1" becomes
                // "do%20it=1".
                var query = string.Join("&", pairs.ToArray());
                if (log != null) log("ICOM Neustart: Web-Formular " + targetUrl + (isPost ? " (POST " : " (GET ") + query + ")");
                try
                {
                    int code;
                    if (!isPost)
                    {
                        // For GET the query is appended with '&' if the action already has a query
                        // string, otherwise with '?'.
                        var sep = targetUrl.Contains("?") ? "&" : "?";
                        HttpGetText(targetUrl + sep + query, 6000, out code);
                    }
                    else
                    {
                        HttpPostForm(targetUrl, query, 6000, out code);
                    }
                    // A 3xx counts as accepted, because POST redirects come back unfollowed from
                    // RawHttp.
                    if (code >= 200 && code < 400) { detail = "Web-Formular " + targetUrl + " → HTTP " + code; return true; }
                    // A 4xx or 5xx reply is recorded and the next matching form is tried.
                    detail = "Web-Formular " + targetUrl + " → HTTP " + code;
                }
                catch (Exception ex)
                {
                    // A dropped connection during submission is taken as the reboot starting.
                    if (ConnectionDropped(ex)) { detail = "Web-Formular " + targetUrl + " → Verbindung vom ICOM getrennt (Neustart läuft)"; return true; }
                    detail = "Web-Formular " + targetUrl + " → " + ex.Message;
                }
            }
            return false;
        }

        // Tries several interfaces of the ICOM to restart it. Returns true as soon as one is accepted.
        public static bool Reboot(string icomIp, Action<string> log, out string detail)
        {
            // attempts collects one short reason per failed route; it is only returned, in detail,
            // when every route fails.
            detail = "";
            var attempts = new List<string>();

            // 1) nVm command (port 5302) — nvmRebootDevice.
            try
            {
                // The reboot command takes an empty parameter struct.
                var xml = "<?xml version='1.0'?>" +
                    "<!DOCTYPE wddxPacket SYSTEM 'http://www.openwddx.org/downloads/dtd/wddx_dtd_10.txt'>" +
                    "<wddxPacket version='1.0'><header/><data><struct></struct></data></wddxPacket>";
                var response = PostNvm(icomIp, "nvmRebootDevice", "com.nubix.nvm.commands.Reboot", xml);
                var codeMatch = NvmResultCode.Match(response ?? "");
                // The reply must echo the function name to count as an nVm answer. Within such a
                // reply a missing code or code 0 means accepted, while e.g. code -1 falls through
                // to the attempts list.
                if (!string.IsNullOrWhiteSpace(response) && response.IndexOf("nvmRebootDevice", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (!codeMatch.Success || codeMatch.Groups[1].Value == "0") { detail = "nVm nvmRebootDevice akzeptiert"; return true; }
                }
                attempts.Add("nVm: " + (codeMatch.Success ? "code " + codeMatch.Groups[1].Value : "keine gültige Antwort"));
            }
            catch (Exception ex)
            {
                // The device may drop the connection as it goes down, so that counts as success
                // too.
                if (ConnectionDropped(ex)) { detail = "nVm nvmRebootDevice → Verbindung vom ICOM getrennt (Neustart läuft)"; return true; }
                attempts.Add("nVm: " + ex.Message);
            }

            // 2) Embedded web server — probe the start page and follow a reboot form or link if one is offered.
            foreach (var port in new[] { 58000, 60080, 80 })
            {
                // Each port is probed on its own; a failure on one, e.g. nothing listening on
                // 58000, is recorded and the next port is tried.
                var baseUrl = "http://" + icomIp + ":" + port + "/";
                try
                {
                    int status;
                    var html = HttpGetText(baseUrl, 5000, out status);
                    // Everything in this block is diagnostic logging and does not affect which
                    // request is sent next.
                    if (log != null)
                    {
                        // Groups[1] of a failed match is empty, so a page without a title logs an
                        // empty title.
                        var title = Regex.Match(html ?? "", @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline).Groups[1].Value.Trim();
                        log("ICOM Neustart: Web-UI :" + port + " HTTP " + status + " • Titel \"" + title + "\" • " + (html ?? "").Length + " Zeichen");
                        var snippet = Regex.Replace(html ?? "", @"\s+", " ").Trim();
                        // Whitespace runs are collapsed and the page is cut to 300 characters for
                        // the log line.
                        if (snippet.Length > 0) log("ICOM Neustart: Antwort :" + port + " beginnt mit → " + (snippet.Length > 300 ? snippet.Substring(0, 300) + " …" : snippet));
                        var linksList = new List<string>();
                        foreach (Match lm in Regex.Matches(html ?? "", @"<(?:a|form)\b[^>]*(?:href|action)\s*=\s*[""']?([^""'\s>]+)", RegexOptions.IgnoreCase))
                        {
                            var lv = lm.Groups[1].Value;
                            if (!linksList.Contains(lv)) linksList.Add(lv);
                            // At most 25 distinct link and form targets are logged per page.
                            if (linksList.Count >= 25) break;
                        }
                        if (linksList.Count > 0) log("ICOM Neustart: Links/Formulare auf :" + port + " → " + string.Join(" ", linksList.ToArray()));
                        foreach (Match bm in Regex.Matches(html ?? "", @"<(?:input|button)\b[^>]*(?:value|name)\s*=\s*[""']?([^""'>]+)", RegexOptions.IgnoreCase))
                        {
                            var bv = bm.Groups[1].Value;
                            // Only values or names that mention a reboot are logged.
                            if (RebootWord.IsMatch(bv)) log("ICOM Neustart: Schaltfläche gefunden → " + bv);
                        }
                    }
                    // Try a matching HTML form on the page first (e.g. maintenance page with a reboot button).
                    string detailForm;
                    // Forms on the start page are tried before any links are followed.
                    if (TrySubmitRebootForm(baseUrl, html, log, out detailForm)) { detail = detailForm; return true; }
                    // An empty detailForm means no reboot form was on the page, so nothing is
                    // recorded.
                    if (detailForm.Length > 0) attempts.Add(detailForm);

                    // Collect links that look like reboot or maintenance controls; reboot links go first.
                    var linkCandidates = new List<string>();
                    foreach (Match m in Regex.Matches(html ?? "", @"<a\b[^>]*href\s*=\s*[""']?([^""'\s>]+)[^>]*>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
                    {
                        var href = m.Groups[1].Value;
                        var text = Regex.Replace(m.Groups[2].Value, @"<[^>]+>", "");
                        // In-page anchors and script links cannot be fetched and are skipped.
                        if (href.StartsWith("#") || href.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase)) continue;
                        var full = ResolveUrl(baseUrl, href);
                        if (full.Length == 0) continue;
                        var reboot = RebootWord.IsMatch(href) || RebootWord.IsMatch(text);
                        var maint = Regex.IsMatch(href + " " + text, @"control|system|device|update|firmware|admin|maint|tools|status", RegexOptions.IgnoreCase);
                        // Reboot links are inserted at the front and maintenance-looking links
                        // appended, so reboot links end up in reverse page order ahead of all
                        // others; a link matching neither is dropped.
                        if (reboot) linkCandidates.Insert(0, full);
                        else if (maint) linkCandidates.Add(full);
                    }
                    // Call candidates whose URL names a reboot directly.
                    foreach (var candidate in linkCandidates.ToArray())
                    {
                        // Iterating over a copy lets matched candidates be removed from the list.
                        // A link chosen only for its reboot text, not its URL, is skipped here and
                        // stays for the page stage below.
                        if (!RebootWord.IsMatch(candidate)) continue;
                        if (log != null) log("ICOM Neustart: Web-Link " + candidate);
                        // Any 2xx or 3xx reply to the GET is taken as the reboot being accepted.
                        try { HttpGetText(candidate, 6000, out status); if (status >= 200 && status < 400) { detail = "Web-Link " + candidate + " → HTTP " + status; return true; } attempts.Add("Web-Link " + candidate + " → HTTP " + status); }
                        catch (Exception lex) { if (ConnectionDropped(lex)) { detail = "Web-Link " + candidate + " → Verbindung getrennt (Neustart läuft)"; return true; } attempts.Add("Web-Link " + candidate + " → " + lex.Message); }
                        // Removed whether it succeeded or failed, so the page stage does not fetch
                        // it again.
                        linkCandidates.Remove(candidate);
                    }
                    // Fetch up to eight remaining pages and submit their reboot forms.
                    int attemptedPages = 0;
                    // Remaining candidates are maintenance pages and reboot-text links; each is
                    // fetched and its forms tried.
                    foreach (var candidate in linkCandidates)
                    {
                        // The post-increment lets pages 0 to 7 through, so at most eight pages are
                        // fetched per port, failed fetches included.
                        if (attemptedPages++ >= 8) break;
                        try
                        {
                            var pageHtml = HttpGetText(candidate, 5000, out status);
                            // Forms found on a fetched page resolve their actions against that
                            // page's URL.
                            if (TrySubmitRebootForm(candidate, pageHtml, log, out detailForm)) { detail = detailForm; return true; }
                            if (detailForm.Length > 0) attempts.Add(detailForm);
                        }
                        catch (Exception ex) { attempts.Add("Seite " + candidate + " → " + ex.Message); }
                    }
                }
                catch (Exception ex)
                {
                    // Failure to load the start page skips all link and form handling for this
                    // port.
                    attempts.Add("Web-UI :" + port + " → " + ex.Message);
                }
            }

            // 3) Direct CGI reboot commands — last resort.
            var rootUrl = "http://" + icomIp + ":60080/";
            // Each path is fetched from port 60080 whatever the web ports above returned.
            foreach (var path in new[] { "cgi-bin/reboot.cgi", "cgi-bin/reboot", "reboot.cgi", "reboot", "cgi-bin/sysreboot.cgi", "cgi-bin/system.cgi?action=reboot", "cgi-bin/control.cgi?cmd=reboot", "cgi-bin/device.cgi?reboot=1" })
            {
                var url = rootUrl + path;
                try
                {
                    int status;
                    var html = HttpGetText(url, 4000, out status);
                    // HTTP success alone is not enough here: the reply body must also mention a
                    // reboot, so a generic 200 page does not count.
                    if (status >= 200 && status < 300)
                    {
                        if (RebootWord.IsMatch(html ?? "")) { detail = "CGI " + url + " → HTTP " + status; return true; }
                    }
                    // 404s are expected for most guessed paths and are left out of the report.
                    if (status != 404) attempts.Add("CGI " + path + " → HTTP " + status);
                }
                catch (Exception cex)
                {
                    // Unlike the other routes, a dropped connection here is not counted as
                    // success, only noted as unconfirmed; every other exception is ignored without
                    // a record.
                    if (ConnectionDropped(cex)) attempts.Add("CGI " + path + " → Verbindung getrennt (unbestätigt)");
                }
            }

            // Joins every recorded failure, e.g. "nVm: code 5 | Web-UI :80 → connect timeout".
            detail = "Kein Neustart-Befehl wurde vom ICOM angenommen. Versucht: " + string.Join(" | ", attempts.ToArray());
            return false;
        }

        // Releases the device for the given owner via the nVm command interface.
        public static bool ForceRelease(string icomIp, string owner, out string error)
        {
            error = "";
            try
            {
                // The owner is trimmed before the blank check, so a whitespace-only owner is
                // refused without contacting the device.
                owner = (owner ?? "").Trim();
                if (string.IsNullOrWhiteSpace(owner))
                {
                    error = "ICOM-Besitzer ist unbekannt.";
                    return false;
                }
                var xml = "<?xml version='1.0'?>" +
                    "<!DOCTYPE wddxPacket SYSTEM 'http://www.openwddx.org/downloads/dtd/wddx_dtd_10.txt'>" +
                    "<wddxPacket version='1.0'><header/><data><struct>" +
                    "<var name='DeviceOwner'><string>" + XmlEscape(owner) + "</string></var>" +
                    "</struct></data></wddxPacket>";
                var response = PostNvm(icomIp, "nvmReleaseDevice", "com.nubix.nvm.commands.Release", xml);
                // A reply that does not echo the function name is treated as invalid, not as
                // success.
                if (string.IsNullOrWhiteSpace(response) || response.IndexOf("nvmReleaseDevice", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    error = "ICOM Force-Release hat keine gültige Antwort geliefert.";
                    return false;
                }
                // As for the reservation: a non-zero code, e.g. another owner, is a refusal.
                var codeMatch = NvmResultCode.Match(response);
                // A reply without any code element counts as success.
                if (codeMatch.Success && codeMatch.Groups[1].Value != "0")
                {
                    error = "ICOM Force-Release Fehler " + codeMatch.Groups[1].Value + ".";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        // Allocates the device under an explicit owner via the nVm command interface.
        public static bool AllocateLegacy(string icomIp, string owner, out string error)
        {
            error = "";
            try
            {
                owner = (owner ?? "").Trim();
                // Unlike ForceRelease, a blank owner is replaced by a fixed default instead of
                // being rejected.
                if (string.IsNullOrWhiteSpace(owner)) owner = "VehicleLink";
                var xml = "<?xml version='1.0'?>" +
                    "<!DOCTYPE wddxPacket SYSTEM 'http://www.openwddx.org/downloads/dtd/wddx_dtd_10.txt'>" +
                    "<wddxPacket version='1.0'><header/><data><struct>" +
                    "<var name='DeviceOwner'><string>" + XmlEscape(owner) + "</string></var>" +
                    "<var name='IfhClientIpAddr'><string>ANY_HOST</string></var>" +
                    "<var name='IfhClientTcpPorts'><string>IP_PORT_ANY</string></var>" +
                    "</struct></data></wddxPacket>";
                var response = PostNvm(icomIp, "nvmAllocateDevice", "com.nubix.nvm.commands.Allocate", xml);
                // Validation mirrors ForceRelease: the reply must echo the function name, and a
                // present non-zero code is a refusal.
                if (string.IsNullOrWhiteSpace(response) || response.IndexOf("nvmAllocateDevice", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    error = "ICOM Legacy-Reservierung hat keine gültige Antwort geliefert.";
                    return false;
                }
                var codeMatch = NvmResultCode.Match(response);
                if (codeMatch.Success && codeMatch.Groups[1].Value != "0")
                {
                    error = "ICOM Legacy-Reservierung Fehler " + codeMatch.Groups[1].Value + ".";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Posts an nVm command to port 5302 as multipart form data with two parts: a text part
        /// naming the function, and a file-style part named after the command that carries the XML
        /// parameters. The reply body is returned as text. An HTTP error status surfaces as a
        /// WebException to the caller, where ConnectionDropped is applied.
        /// </summary>
        private static string PostNvm(string ip, string functionName, string commandName, string xml)
        {
            // A GUID in "N" format adds 32 hex digits, so the boundary is unique per request.
            var boundary = "VL" + Guid.NewGuid().ToString("N");
            var nl = "\r\n";
            var body =
                "--" + boundary + nl +
                "Content-Disposition: form-data; name=\"FunctionName\"" + nl +
                "Content-Type: text/plain; charset=US-ASCII" + nl +
                "Content-Transfer-Encoding: 8bit" + nl + nl +
                functionName + nl +
                "--" + boundary + nl +
                "Content-Disposition: form-data; name=\"" + commandName + "\"; filename=\"" + commandName + "\"" + nl +
                "Content-Type: application/octet-stream; charset=ISO-8859-1" + nl +
                "Content-Transfer-Encoding: binary" + nl + nl +
                xml + nl +
                "--" + boundary + "--" + nl;
            // Code page 28591 is Latin-1, so characters up to U+00FF map to single bytes and
            // ContentLength equals the byte count; others become '?'.
            var data = Encoding.GetEncoding(28591).GetBytes(body);
            var request = (HttpWebRequest)WebRequest.Create("http://" + ip + ":5302/nVm");
            request.Method = "POST";
            request.Proxy = null;
            request.Timeout = 4500;
            request.ReadWriteTimeout = 4500;
            // One connection per command; nothing is reused between calls.
            request.KeepAlive = false;
            request.UserAgent = "Jakarta Commons-HttpClient/3.1";
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.ContentLength = data.Length;
            using (var stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Finds "(name=value)" entries in an attribute list, case-insensitively, and returns the
        /// first non-blank trimmed value. Example: for "(Level=)(level=12400)" and name "LEVEL" the
        /// first entry is empty, so the second gives "12400". If every entry is blank, the first
        /// empty value is returned; no match or blank input gives "".
        /// </summary>
        public static string ExtractAttr(string attrs, string name)
        {
            if (string.IsNullOrWhiteSpace(attrs)) return "";
            var matches = System.Text.RegularExpressions.Regex.Matches(attrs, @"\(" + System.Text.RegularExpressions.Regex.Escape(name) + @"=([^\)]*)\)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            string firstValue = "";
            foreach (System.Text.RegularExpressions.Match m in matches)
            {
                if (!m.Success) continue;
                var v = m.Groups[1].Value.Trim();
                if (string.IsNullOrWhiteSpace(firstValue)) firstValue = v;
                if (!string.IsNullOrWhiteSpace(v)) return v;
            }
            return firstValue;
        }

        /// <summary>
        /// Takes the first number in the text, accepting a comma or dot as decimal mark, and
        /// divides by 1000, turning a millivolt reading into volts: "12400 mV" gives 12.4 and
        /// "-850,5" gives -0.8505. Blank input, "--", or text with no digits returns null.
        /// </summary>
        public static double? ParseMillivolts(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Trim() == "--") return null;
            var match = System.Text.RegularExpressions.Regex.Match(value, @"-?\d+(?:[\.,]\d+)?");
            if (!match.Success) return null;
            double parsed;
            // The comma is swapped for a dot so parsing under the invariant culture accepts both
            // forms.
            var normalized = match.Value.Replace(',', '.');
            if (!double.TryParse(normalized, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out parsed)) return null;
            return parsed / 1000.0;
        }

        /// <summary>
        /// Builds an attribute request for one service URL in the DEFAULT scope, with empty
        /// previous-responder, tag and SPI lists around the URL and scope, and wraps it via
        /// NetUtil.BuildSlp with function 6 and language "en". ParseAttrReply expects reply type 7
        /// in return.
        /// </summary>
        private static byte[] BuildAttrRequest(string serviceUrl)
        {
            var serviceBytes = Encoding.ASCII.GetBytes(serviceUrl);
            var scopeBytes = Encoding.ASCII.GetBytes("DEFAULT");
            var buffer = new List<byte>();
            NetUtil.PutU16(buffer, 0);
            NetUtil.PutU16(buffer, serviceBytes.Length);
            buffer.AddRange(serviceBytes);
            NetUtil.PutU16(buffer, scopeBytes.Length);
            buffer.AddRange(scopeBytes);
            NetUtil.PutU16(buffer, 0);
            NetUtil.PutU16(buffer, 0);
            // A random transaction ID per request; Random's upper bound is exclusive, so it lies
            // between 1 and 65534.
            var xid = (ushort)new Random().Next(1, 65535);
            return NetUtil.BuildSlp(6, xid, "en", buffer.ToArray());
        }

        /// <summary>
        /// Extracts the attribute list string from a reply. Returns "" for anything that is not a
        /// version-2 type-7 reply, carries a non-zero error code, or claims more bytes than the
        /// packet holds. The fixed header is 14 bytes plus the language tag whose length sits at
        /// offset 12, so with the two-byte tag "en" the error code is read at offset 16 and the
        /// list length at 18.
        /// </summary>
        private static string ParseAttrReply(byte[] packet)
        {
            try
            {
                // 18 bytes is the shortest packet that can hold the header with an empty language
                // tag plus the error and length fields.
                if (packet == null || packet.Length < 18 || packet[0] != 2 || packet[1] != 7) return "";
                var langLen = NetUtil.U16(packet, 12);
                var offset = 14 + langLen;
                if (offset + 4 > packet.Length) return "";
                var error = NetUtil.U16(packet, offset); offset += 2;
                if (error != 0) return "";
                var attrLen = NetUtil.U16(packet, offset); offset += 2;
                if (attrLen < 0 || offset + attrLen > packet.Length) return "";
                return Encoding.ASCII.GetString(packet, offset, attrLen);
            }
            catch
            {
                // Any parse failure yields "", which QueryStatus treats as no answer.
                return "";
            }
        }

        /// <summary>
        /// Posts a SOAP envelope to the connector service on port 5302 and returns the response
        /// text. When the server answers with an error status and a non-blank body, such as a SOAP
        /// fault, that body is thrown as the exception message so Reserve and Release report it;
        /// otherwise the original WebException is rethrown.
        /// </summary>
        private static string PostSoap(string ip, string soapAction, string body)
        {
            var data = Encoding.UTF8.GetBytes(body);
            var request = (HttpWebRequest)WebRequest.Create("http://" + ip + ":5302/ivm/services/ConnectorService");
            request.Method = "POST";
            request.Proxy = null;
            request.Timeout = 4500;
            request.ReadWriteTimeout = 4500;
            request.KeepAlive = true;
            request.ContentType = "text/xml; charset=utf-8";
            request.Headers["SOAPAction"] = "\"" + soapAction + "\"";
            request.ContentLength = data.Length;
            // Both settings are best effort; a failure to apply one is ignored and the request
            // still goes out.
            try { request.ServicePoint.Expect100Continue = true; } catch { }
            try { request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate; } catch { }
            using (var stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                {
                    using (var response = ex.Response)
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        var text = reader.ReadToEnd();
                        if (!string.IsNullOrWhiteSpace(text)) throw new Exception(text);
                    }
                }
                throw;
            }
        }

        /// <summary>
        /// Returns the trimmed, entity-decoded text of the first element with the given local name,
        /// with or without a namespace prefix. Example:
        /// "&lt;ns:handle&gt;a&amp;amp;b&lt;/ns:handle&gt;" gives "a&amp;b". The \b keeps "error"
        /// from matching "&lt;errorCode&gt;", and an element with child elements does not match
        /// because its content may not contain '&lt;'.
        /// </summary>
        private static string ExtractXmlValue(string xml, string localName)
        {
            if (string.IsNullOrWhiteSpace(xml)) return "";
            var match = System.Text.RegularExpressions.Regex.Match(xml, @"<(?:[A-Za-z0-9_]+:)?" + System.Text.RegularExpressions.Regex.Escape(localName) + @"\b[^>]*>([^<]*)</(?:[A-Za-z0-9_]+:)?" + System.Text.RegularExpressions.Regex.Escape(localName) + @">", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
            return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value.Trim()) : "";
        }

        /// <summary>
        /// Ampersands are replaced first so the entities added afterwards are not escaped again;
        /// null becomes "".
        /// </summary>
        private static string XmlEscape(string value)
        {
            if (value == null) return "";
            return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
        }
    }
}
