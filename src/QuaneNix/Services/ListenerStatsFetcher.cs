/*
 * Works out a stream's current listener count by trying several stats endpoints on a host and
 * returning the first count any of them gives. QueryListenersAsync picks a port and runs
 * TryQueryPortAsync on it. If that fails, it may look up the port through the panel's get_info.php
 * by DJ username, and then it probes neighbouring ports. It returns the port that worked so a
 * caller can pass it back in next time. Every probe goes through one shared HttpClient and catches
 * its own errors, so a failed probe only shows up as null or 0.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using QuaneNix.Models;

namespace QuaneNix.Services
{
    public static class ListenerStatsFetcher
    {
        /// <summary>
        /// One client serves every request in the class. Its 3.5-second timeout limits each single
        /// request, not a whole query. Cookies are off, so no server state carries over between
        /// probes.
        /// </summary>
        private static readonly HttpClient SharedClient = CreateClient();

        private static HttpClient CreateClient()
        {
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.All,
                UseCookies = false
            };
            var client = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(3.5)
            };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) QuaneNix/1.1");
            client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
            return client;
        }

        /// <summary>
        /// The port is chosen from StatsPort first, then currentDiscoveredPort, then Port. For
        /// example, StatsPort 0, discovered 0 and Port 8002 probes 8002 first. The returned port is
        /// currentDiscoveredPort unchanged, unless the panel lookup or a neighbour probe succeeded;
        /// then it is that port, so a caller that feeds it back aims straight at it.
        /// </summary>
        public static async Task<(int? Listeners, int DiscoveredPort)> QueryListenersAsync(EncoderSlotConfig cfg, int currentDiscoveredPort)
        {
            var host = CleanHost(cfg.Host);
            // CleanHost has already removed any scheme, path and port. A blank result or a
            // non-positive Port gives up before any request is made.
            if (string.IsNullOrWhiteSpace(host) || cfg.Port <= 0) return (null, currentDiscoveredPort);

            int targetPort = cfg.StatsPort > 0 ? cfg.StatsPort : (currentDiscoveredPort > 0 ? currentDiscoveredPort : cfg.Port);

            // 1. Önce elimizdeki geçerli portu doğrudan sorgula
            var direct = await TryQueryPortAsync(host, targetPort, cfg);
            // A hit on the chosen port leaves the remembered port as it was, even when targetPort
            // came from cfg.Port.
            if (direct.HasValue) return (direct.Value, currentDiscoveredPort);

            // 2. Port bilinmiyorsa SonicPanel üzerinden yayıncının (DJ) kullanıcı adıyla radyo portunu bul
            if (cfg.StatsPort <= 0 && currentDiscoveredPort <= 0 && !string.IsNullOrWhiteSpace(cfg.Username))
            {
                // The lookup runs only when no port is configured or remembered. It can cost up to
                // 11 batches of 15 parallel requests before returning 0.
                int foundPort = await TryDiscoverSonicPanelRadioPortAsync(host, cfg.Username.Trim());
                if (foundPort > 0)
                {
                    // The found port is read only through the panel endpoint; the other stats
                    // formats are not tried on it.
                    var spRes = await TryQuerySonicPanelApiAsync(host, foundPort);
                    if (spRes.HasValue)
                    {
                        return (spRes.Value, foundPort);
                    }
                }
            }

            // 3. Eğer port saptanamadıysa veya SonicPanel üzerinden çekilemediyse komşu portları tara (-2, -1, 2)
            int[] fallbackOffsets = { -2, -1, 2 };
            // Neighbours are taken around cfg.Port even when it was StatsPort or a remembered port
            // that failed. Each candidate gets the full probe chain of TryQueryPortAsync.
            foreach (var offset in fallbackOffsets)
            {
                int candidatePort = cfg.Port + offset;
                // With Port 8002 the candidates are 8000, 8001 and 8004. With Port 1025, the
                // candidates 1023 and 1024 fail this range check and are skipped.
                if (candidatePort <= 1024 || candidatePort >= 65536) continue;

                var res = await TryQueryPortAsync(host, candidatePort, cfg);
                if (res.HasValue)
                {
                    return (res.Value, candidatePort);
                }
            }

            return (null, currentDiscoveredPort);
        }

        /// <summary>
        /// Probes run in a fixed order and the first non-null count wins. If every request times
        /// out, one port costs 2 panel requests plus 5 others, so 7 × 3.5 s = 24.5 s.
        /// </summary>
        private static async Task<int?> TryQueryPortAsync(string host, int port, EncoderSlotConfig cfg)
        {
            // 1. SonicPanel API check
            var spRes = await TryQuerySonicPanelApiAsync(host, port);
            if (spRes.HasValue) return spRes.Value;

            string scheme = cfg.UseSsl ? "https" : "http";
            // A StreamId below 1 becomes sid 1.
            int sid = Math.Max(1, cfg.StreamId);

            // 2. Shoutcast v2 JSON /stats
            var sc2 = await TryQueryShoutcastJsonAsync($"{scheme}://{host}:{port}/stats?sid={sid}&json=1");
            if (sc2.HasValue) return sc2.Value;

            // 3. Icecast statistics JSON /status-json.xsl
            var ic2 = await TryQueryIcecastJsonAsync($"{scheme}://{host}:{port}/status-json.xsl", cfg.Mountpoint);
            if (ic2.HasValue) return ic2.Value;

            // 4. Shoutcast v1 CSV /7.html
            var sc1 = await TryQuerySevenHtmlAsync($"{scheme}://{host}:{port}/7.html");
            if (sc1.HasValue) return sc1.Value;

            // 5. Shoutcast v2 XML /stats?sid=sid
            var scXml = await TryQueryShoutcastXmlAsync($"{scheme}://{host}:{port}/stats?sid={sid}");
            if (scXml.HasValue) return scXml.Value;

            // 6. Icecast statistics HTML /status.xsl
            var icHtml = await TryQueryIcecastHtmlAsync($"{scheme}://{host}:{port}/status.xsl");
            if (icHtml.HasValue) return icHtml.Value;

            return null;
        }

        /// <summary>
        /// Calls the panel endpoint on the bare host; the stream port goes only in the p query.
        /// listeners and ulistener may be numbers or numeric strings, and -1 marks a missing one.
        /// The larger value wins: listeners "12" with ulistener 9 gives 12, and ulistener 4 alone
        /// gives 4. If neither gives 0 or more, the next scheme is tried.
        /// </summary>
        private static async Task<int?> TryQuerySonicPanelApiAsync(string host, int port)
        {
            // Önce HTTPS, sonra HTTP dener
            var schemes = new[] { "https", "http" };
            foreach (var s in schemes)
            {
                try
                {
                    string url = $"{s}://{host}/cp/get_info.php?p={port}";
                    using var resp = await SharedClient.GetAsync(url);
                    if (!resp.IsSuccessStatusCode) continue;
                    string raw = (await resp.Content.ReadAsStringAsync()).Trim();
                    // Bodies that don't start with '{', such as an HTML error page, skip parsing
                    // and move on to the next scheme.
                    if (string.IsNullOrWhiteSpace(raw) || !raw.StartsWith('{')) continue;

                    using var doc = JsonDocument.Parse(raw);
                    var root = doc.RootElement;

                    int listeners = -1;
                    int ulisteners = -1;

                    if (root.TryGetProperty("listeners", out var l1))
                    {
                        if (l1.ValueKind == JsonValueKind.Number && l1.TryGetInt32(out int i)) listeners = i;
                        else if (l1.ValueKind == JsonValueKind.String && int.TryParse(l1.GetString(), out int i2)) listeners = i2;
                    }

                    if (root.TryGetProperty("ulistener", out var l2))
                    {
                        if (l2.ValueKind == JsonValueKind.Number && l2.TryGetInt32(out int i)) ulisteners = i;
                        else if (l2.ValueKind == JsonValueKind.String && int.TryParse(l2.GetString(), out int i2)) ulisteners = i2;
                    }

                    int maxListeners = Math.Max(listeners, ulisteners);
                    if (maxListeners >= 0) return maxListeners;
                }
                catch { }
            }
            return null;
        }

        private static async Task<int> TryDiscoverSonicPanelRadioPortAsync(string host, string djUsername)
        {
            // The username "source" is never looked up and gives 0 at once.
            if (string.IsNullOrWhiteSpace(djUsername) || djUsername.Equals("source", StringComparison.OrdinalIgnoreCase)) return 0;

            try
            {
                // 8000 - 8329 arası çift portlar 30'arlık partiler halinde paralel sorgulanır
                for (int startPort = 8000; startPort <= 8300; startPort += 30)
                {
                    var batchTasks = new System.Collections.Generic.List<Task<int>>();
                    // Each batch covers 15 even ports, from 8000–8028 up to 8300–8328.
                    // Task.WhenAll keeps task order, so FirstOrDefault returns the lowest matching
                    // port in the first batch that has a match. Later batches are not started.
                    for (int p = startPort; p < startPort + 30; p += 2)
                    {
                        batchTasks.Add(CheckSingleSonicPanelPortForDjAsync(host, p, djUsername));
                    }

                    var results = await Task.WhenAll(batchTasks);
                    int foundPort = results.FirstOrDefault(r => r > 0);
                    if (foundPort > 0) return foundPort;
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Only https is tried here. A quick substring check on the raw body rejects most replies
        /// before parsing. The djusername field must then equal the name after trimming, ignoring
        /// case. A match returns the port; anything else returns 0.
        /// </summary>
        private static async Task<int> CheckSingleSonicPanelPortForDjAsync(string host, int port, string djUsername)
        {
            try
            {
                string url = $"https://{host}/cp/get_info.php?p={port}";
                using var resp = await SharedClient.GetAsync(url);
                if (!resp.IsSuccessStatusCode) return 0;

                string raw = await resp.Content.ReadAsStringAsync();
                if (string.IsNullOrWhiteSpace(raw) || !raw.Contains(djUsername, StringComparison.OrdinalIgnoreCase)) return 0;

                using var doc = JsonDocument.Parse(raw);
                if (doc.RootElement.TryGetProperty("djusername", out var djName))
                {
                    if (string.Equals(djName.GetString()?.Trim(), djUsername, StringComparison.OrdinalIgnoreCase))
                    {
                        return port;
                    }
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// currentlisteners is preferred. uniquelisteners is used only when currentlisteners is
        /// missing or not an integer. The body must start with '{' after trimming.
        /// </summary>
        private static async Task<int?> TryQueryShoutcastJsonAsync(string url)
        {
            try
            {
                using var resp = await SharedClient.GetAsync(url);
                if (!resp.IsSuccessStatusCode) return null;

                string raw = (await resp.Content.ReadAsStringAsync()).Trim();
                if (!raw.StartsWith('{')) return null;

                using var doc = JsonDocument.Parse(raw);
                var root = doc.RootElement;

                if (root.TryGetProperty("currentlisteners", out var curr))
                {
                    if (curr.ValueKind == JsonValueKind.Number && curr.TryGetInt32(out int val1)) return val1;
                    if (curr.ValueKind == JsonValueKind.String && int.TryParse(curr.GetString(), out int val2)) return val2;
                }
                if (root.TryGetProperty("uniquelisteners", out var uniq))
                {
                    if (uniq.ValueKind == JsonValueKind.Number && uniq.TryGetInt32(out int val3)) return val3;
                    if (uniq.ValueKind == JsonValueKind.String && int.TryParse(uniq.GetString(), out int val4)) return val4;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// icestats.source is either one object or an array. For an array with a mountpoint, the
        /// first counted source whose listenurl ends with it returns its own count; otherwise all
        /// counts are summed. With counts 3 and 5 and "/live" matching the second, the result is 5;
        /// with no mountpoint it is 8.
        /// </summary>
        private static async Task<int?> TryQueryIcecastJsonAsync(string url, string mountpoint)
        {
            try
            {
                using var resp = await SharedClient.GetAsync(url);
                if (!resp.IsSuccessStatusCode) return null;

                string raw = (await resp.Content.ReadAsStringAsync()).Trim();
                if (!raw.StartsWith('{')) return null;

                using var doc = JsonDocument.Parse(raw);
                var root = doc.RootElement;

                if (!root.TryGetProperty("icestats", out var stats)) return null;
                if (!stats.TryGetProperty("source", out var src)) return null;

                if (src.ValueKind == JsonValueKind.Object)
                {
                    return ReadListenersProperty(src);
                }
                else if (src.ValueKind == JsonValueKind.Array)
                {
                    int totalListeners = 0;
                    bool hasAnyListenerValue = false;
                    string targetMount = string.IsNullOrWhiteSpace(mountpoint) ? "" : mountpoint.Trim();

                    foreach (var sourceItem in src.EnumerateArray())
                    {
                        // Sources without a readable listeners value are skipped, also for mount
                        // matching. An array where none has one gives null.
                        var sourceListeners = ReadListenersProperty(sourceItem);
                        if (sourceListeners.HasValue)
                        {
                            hasAnyListenerValue = true;
                            totalListeners += sourceListeners.Value;

                            if (!string.IsNullOrEmpty(targetMount))
                            {
                                if (sourceItem.TryGetProperty("listenurl", out var listenUrlProp))
                                {
                                    string listenUrl = listenUrlProp.GetString();
                                    if (listenUrl != null && listenUrl.EndsWith(targetMount, StringComparison.OrdinalIgnoreCase))
                                    {
                                        return sourceListeners.Value;
                                    }
                                }
                            }
                        }
                    }

                    if (hasAnyListenerValue) return totalListeners;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Accepts a JSON integer or a string that parses as one. Anything else, including a
        /// missing property, gives null.
        /// </summary>
        private static int? ReadListenersProperty(JsonElement obj)
        {
            if (obj.TryGetProperty("listeners", out var lst))
            {
                if (lst.ValueKind == JsonValueKind.Number && lst.TryGetInt32(out int v)) return v;
                if (lst.ValueKind == JsonValueKind.String && int.TryParse(lst.GetString(), out int v2)) return v2;
            }
            return null;
        }

        /// <summary>
        /// Strips tags and splits on commas, needing at least five fields; the first field is the
        /// listener count. For example, "&lt;body&gt;12,1,30,100,10,128,Title&lt;/body&gt;" gives
        /// 12.
        /// </summary>
        private static async Task<int?> TryQuerySevenHtmlAsync(string url)
        {
            try
            {
                using var resp = await SharedClient.GetAsync(url);
                if (!resp.IsSuccessStatusCode) return null;

                string raw = await resp.Content.ReadAsStringAsync();
                // A body containing this marker counts as no answer, so the later probes still
                // run.
                if (raw.Contains("Liquidsoap", StringComparison.OrdinalIgnoreCase)) return null;

                string clean = Regex.Replace(raw, @"<.*?>", "").Trim();
                string[] parts = clean.Split(',');
                if (parts.Length >= 5 && int.TryParse(parts[0].Trim(), out int currentListeners))
                {
                    return currentListeners;
                }
            }
            catch { }
            return null;
        }

        private static async Task<int?> TryQueryShoutcastXmlAsync(string url)
        {
            try
            {
                using var resp = await SharedClient.GetAsync(url);
                if (!resp.IsSuccessStatusCode) return null;

                string raw = await resp.Content.ReadAsStringAsync();
                // Pulls the digits inside a CURRENTLISTENERS element with a regex, ignoring case
                // and surrounding whitespace.
                var match = Regex.Match(raw, @"<CURRENTLISTENERS>\s*(\d+)\s*</CURRENTLISTENERS>", RegexOptions.IgnoreCase);
                if (match.Success && int.TryParse(match.Groups[1].Value, out int val))
                {
                    return val;
                }
            }
            catch { }
            return null;
        }

        private static async Task<int?> TryQueryIcecastHtmlAsync(string url)
        {
            try
            {
                using var resp = await SharedClient.GetAsync(url);
                if (!resp.IsSuccessStatusCode) return null;

                string raw = await resp.Content.ReadAsStringAsync();
                // Matches a table cell ending in "Listeners (current):" and takes the digits in
                // the next cell.
                var match = Regex.Match(raw, @"Listeners\s*\(current\)\s*:\s*</td>\s*<td[^>]*>\s*(\d+)\s*</td>", RegexOptions.IgnoreCase);
                if (match.Success && int.TryParse(match.Groups[1].Value, out int val))
                {
                    return val;
                }
            }
            catch { }
            return null;
        }

        private static string CleanHost(string rawHost)
        {
            if (string.IsNullOrWhiteSpace(rawHost)) return "";
            string val = rawHost.Trim();
            if (val.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) val = val.Substring(7);
            else if (val.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) val = val.Substring(8);

            int slash = val.IndexOf('/');
            if (slash >= 0) val = val.Substring(0, slash);

            int colon = val.IndexOf(':');
            if (colon >= 0) val = val.Substring(0, colon);

            return val.Trim();
        }
    }
}
