/*
 * Starts the installer and obtains the setup executable that it runs or hands over. Startup picks
 * one of four paths from the command line. Silent keys run the setup directly and return its exit
 * code, /PCBFETCH only saves the setup to a file, /PCBSHOT renders screenshots and exits, and
 * anything else shows the window. Payload supplies the setup from an embedded resource, from a
 * matching local file, or by downloading it from ranked addresses with resume and a SHA-256 check
 * against assembly metadata. Each source yields a fresh file in %TEMP% that the caller owns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace PcbInstaller
{
    public partial class App : Application
    {
        // Версия сетапа — зашивается в сборку перед сборкой (Assembly metadata).
        public static string SetupVersion =>
            typeof(App).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                       .FirstOrDefault(a => a.Key == "SetupVersion")?.Value ?? "";

        /// <summary>
        /// The order of these checks matters: passthrough and fetch exit before any window exists.
        /// Example: "/PCBUPDATE" alone makes viaUpdate true, so it skips passthrough and opens the
        /// window with AutoStart. "/PCBUPDATE /PCBSILENT" makes viaUpdate false and goes to
        /// passthrough.
        /// </summary>
        private void App_Startup(object sender, StartupEventArgs e)
        {
            // /PCBUPDATE без /PCBSILENT идёт в окно с автозапуском; тихие ключи — в passthrough.
            bool viaUpdate = e.Args.Any(a => a.Equals("/PCBUPDATE", StringComparison.OrdinalIgnoreCase))
                          && !e.Args.Any(a => a.Equals("/PCBSILENT", StringComparison.OrdinalIgnoreCase));
            if (!viaUpdate && e.Args.Any(a =>
                    a.StartsWith("/SILENT", StringComparison.OrdinalIgnoreCase) ||
                    a.StartsWith("/VERYSILENT", StringComparison.OrdinalIgnoreCase) ||
                    a.Equals("/PCBUPDATE", StringComparison.OrdinalIgnoreCase) ||
                    a.Equals("/PCBSILENT", StringComparison.OrdinalIgnoreCase)))
            {
                // The process exits with the setup's own exit code, so a silent caller sees the
                // same result as running the setup itself.
                Shutdown(RunPassthrough(e.Args));
                return;
            }
            // /PCBFETCH=<файл> — только докачать сетап установленной версии в указанный файл и выйти.
            string fetch = e.Args.FirstOrDefault(a => a.StartsWith("/PCBFETCH=", StringComparison.OrdinalIgnoreCase));
            if (fetch != null)
            {
                // Starts at 1 so that a failure in fetching, deleting or moving ends the process
                // with 1; only a completed move sets 0.
                int code = 1;
                // Quotes around the path are trimmed, e.g. /PCBFETCH="C:\a b\s.exe" gives C:\a
                // b\s.exe.
                string dest = fetch.Substring("/PCBFETCH=".Length).Trim('"');
                // On failure the message goes next to the destination as <dest>.err, and an error
                // while writing that file is ignored.
                try
                {
                    // No progress is reported; the call blocks until the setup is extracted, found
                    // locally or downloaded.
                    string got = Payload.FetchAsync(null).GetAwaiter().GetResult();
                    // An existing destination is removed first because File.Move does not
                    // overwrite.
                    if (File.Exists(dest)) File.Delete(dest);
                    File.Move(got, dest);
                    code = 0;
                }
                catch (Exception ex) { try { File.WriteAllText(dest + ".err", ex.Message); } catch { } }
                Shutdown(code);
                return;
            }
            string shotArg = e.Args.FirstOrDefault(a => a.StartsWith("/PCBSHOT=", StringComparison.OrdinalIgnoreCase));
            // ShotMode and AutoStart are static, so they are assigned before the window is
            // constructed.
            PcbInstaller.MainWindow.ShotMode = shotArg != null;
            PcbInstaller.MainWindow.AutoStart = viaUpdate || e.Args.Any(a => a.Equals("/PCBAUTO", StringComparison.OrdinalIgnoreCase));
            var win = new MainWindow();
            MainWindow = win;
            // In auto mode the process exit code reports whether the window finished installing: 0
            // if Installed, otherwise 1.
            if (PcbInstaller.MainWindow.AutoStart)
                Exit += (_, ex) => ex.ApplicationExitCode = win.Installed ? 0 : 1;
            // Screenshot mode renders into the given path and exits without showing the window or
            // raising priority.
            if (shotArg != null) { win.RenderShots(shotArg.Substring("/PCBSHOT=".Length).Trim('"')); Shutdown(0); return; }
            // Окошко установщика — на полную мощность.
            try { Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.AboveNormal; }
            catch { }
            win.Show();
        }

        // В авто-режиме сетап запускается с теми же аргументами, наш процесс ждёт и отдаёт его код.
        // Ошибка пишется в файл /LOG, если он задан.
        private static int RunPassthrough(string[] args)
        {
            // exe stays null when the fetch throws, and Delete returns on null, so the finally
            // block then does nothing.
            string exe = null;
            try
            {
                exe = Payload.FetchAsync(null).GetAwaiter().GetResult();
                // Arguments are rejoined through Quote so values with spaces stay single
                // arguments, e.g. /DIR=C:\Program Files becomes "/DIR=C:\Program Files".
                var psi = new ProcessStartInfo(exe, string.Join(" ", args.Select(Quote))) { UseShellExecute = false };
                // The process waits for the setup to finish; only after that can finally delete
                // its temp file.
                using (var p = Process.Start(psi)) { p.WaitForExit(); return p.ExitCode; }
            }
            catch (Exception ex)
            {
                // Substring(5) skips the five characters of /LOG=, and quotes around the path are
                // trimmed.
                string logArg = args.FirstOrDefault(a => a.StartsWith("/LOG=", StringComparison.OrdinalIgnoreCase));
                if (logArg != null)
                    try { File.AppendAllText(logArg.Substring(5).Trim('"'), "PCB-INSTALLER: " + ex.Message + Environment.NewLine); } catch { }
                return 1;
            }
            finally { Payload.Delete(exe); }
        }

        /// <summary>
        /// An argument that already contains a quote is left as it is, and one without spaces needs
        /// no quoting.
        /// </summary>
        private static string Quote(string a) => a.Contains(" ") && !a.Contains("\"") ? "\"" + a + "\"" : a;
    }

    /// <summary>
    /// Keeps no state between calls; each FetchAsync creates its own temp file and HttpClient.
    /// </summary>
    internal static class Payload
    {
        /// <summary>
        /// True for the offline build, which carries the setup as the manifest resource
        /// payload.exe.
        /// </summary>
        public static bool Exists =>
            typeof(Payload).Assembly.GetManifestResourceInfo("payload.exe") != null;

        /// <summary>
        /// Yields an empty string for an absent key, which FetchAsync treats as missing
        /// configuration.
        /// </summary>
        private static string Meta(string key) =>
            typeof(Payload).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                                    .FirstOrDefault(a => a.Key == key)?.Value ?? "";

        // ===== Источник сетапа =====
        // Онлайн-сетап невеликий -> скачивается в %TEMP%; офлайн зашивает его в установщик.
        private const int StallMs = 15000;       // столько сервер молчит -> загрузка с адреса считается оборванной
        /// <summary>
        /// Bounds both the wait for headers and the read loop of one probe in ProbeAsync.
        /// </summary>
        private const int ProbeMs = 5000;        // время замера скорости одного адреса
        private const int ProbeBytes = 1 << 20;  // 1 МБ хватает, чтобы скорость успела стабилизироваться

        /// <summary>
        /// Sources are tried in order: embedded resource, then local file, then network; for the
        /// first two, progress jumps straight to 1.0. Progress values are fractions from 0 to 1.
        /// </summary>
        public static async Task<string> FetchAsync(IProgress<double> progress)
        {
            if (Exists)
            {
                string f = await Task.Run(() => Extract()).ConfigureAwait(false);
                progress?.Report(1.0);
                return f;
            }
            // PayloadUrls is separated by '|'. Without at least one URL, a 64-character hash and a
            // positive size, no download is attempted.
            string[] urls = Meta("PayloadUrls").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            string sha = Meta("PayloadSha256").Trim().ToLowerInvariant();
            long.TryParse(Meta("PayloadSize"), out long size);
            if (urls.Length == 0 || sha.Length != 64 || size <= 0)
                throw new InvalidOperationException("В установщике нет адреса загрузки. Скачай его заново с сайта.");
            // The local lookup needs the size and hash, so it runs only after they are validated.
            string local = await Task.Run(() => FindLocalSetup(size, sha)).ConfigureAwait(false);
            if (local != null) { progress?.Report(1.0); return local; }
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // A GUID in the name keeps concurrent runs from sharing one temp file.
            string path = Path.Combine(Path.GetTempPath(), "HATER-PCBOOST-setup-" + Guid.NewGuid().ToString("N") + ".exe");
            string last = null;
            // The client has no overall timeout because stalls are detected per request and per
            // read with StallMs; a fixed limit would cut off slow downloads that are still
            // progressing.
            using (var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan })
            {
                http.DefaultRequestHeaders.UserAgent.ParseAdd("HATER-PCBOOST-Installer/" + App.SetupVersion);
                string[] live = await MirrorListAsync(http, sha).ConfigureAwait(false);
                // Mirror-list addresses come first, then the metadata URLs, with duplicates
                // removed ignoring case. Ranking keeps this order among equal speeds.
                string[] ranked = await RankAsync(http, live.Concat(urls).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()).ConfigureAwait(false);
                // Битый сетап (sha не сошлась) или недокачанный идёт на второй круг заново.
                for (int pass = 0; pass < 2; pass++)
                {
                    // Each pass recreates and truncates the file and starts a new hash, so the
                    // second pass begins from byte zero.
                    using (var st = new DownloadState(path, size))
                    {
                        // A failing address leaves st.Got where it stopped, so the next address
                        // resumes from that byte instead of restarting.
                        foreach (string u in ranked)
                        {
                            if (st.Got >= size) break;
                            try { await PumpAsync(http, u, st, progress).ConfigureAwait(false); }
                            catch (Exception e) { last = e.Message; }
                        }
                        // A short download skips hashing; a complete one with a mismatched hash
                        // also falls through to Delete and the next pass.
                        if (st.Got == size)
                        {
                            // Returning inside using disposes the state, which closes the file
                            // before the caller runs it.
                            if (st.FinishHash() == sha) return path;
                            last = "файл повреждён при загрузке";
                        }
                    }
                    Delete(path);
                }
            }
            // Reached after both passes fail; last carries the most recent error text.
            throw new InvalidOperationException("Не получилось скачать файлы программы (" + last + "). Проверь интернет (или выключи VPN) и нажми «Попробовать снова».");
        }

        // Списки зеркал со всех адресов из MirrorListUrls читаются разом и сливаются в один.
        private static async Task<string[]> MirrorListAsync(HttpClient http, string sha)
        {
            // All lists are fetched concurrently; a list that fails contributes nothing because
            // ReadMirrorListAsync swallows its errors.
            var lists = await Task.WhenAll(Meta("MirrorListUrls").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
                              .Select(l => ReadMirrorListAsync(http, l, sha))).ConfigureAwait(false);
            return lists.SelectMany(x => x).ToArray();
        }

        // Строка списка: sha256 и https-адрес; берутся только адреса с нужной суммой.
        private static async Task<List<string>> ReadMirrorListAsync(HttpClient http, string list, string sha)
        {
            var found = new List<string>();
            try
            {
                // A four-second limit per list keeps an unreachable list from holding up the
                // download.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(4)))
                using (HttpResponseMessage resp = await http.GetAsync(list, cts.Token).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode) return found;
                    string[] rows = (await resp.Content.ReadAsStringAsync().ConfigureAwait(false)).Split('\n');
                    foreach (string raw in rows)
                    {
                        string[] cols = raw.Trim().TrimStart('\uFEFF').Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                        if (cols.Length != 2 || !cols[0].Equals(sha, StringComparison.OrdinalIgnoreCase)) continue;
                        string u = cols[1].Trim();
                        if (u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) found.Add(u);
                    }
                }
            }
            catch { }
            return found;
        }

        // Адреса замеряются кусочком и идут быстрые вперёд, медленные остаются в запасе.
        private static async Task<string[]> RankAsync(HttpClient http, string[] urls)
        {
            // With zero or one address there is nothing to compare, so no probe traffic is spent.
            if (urls.Length < 2) return urls;
            // Probes run in parallel, so the slowest probe, not the sum of all of them, bounds the
            // ranking time.
            double[] speeds = await Task.WhenAll(urls.Select(u => ProbeAsync(http, u))).ConfigureAwait(false);
            return urls.Select((u, i) => new { u, i, s = speeds[i] })
                       .OrderByDescending(x => x.s).ThenBy(x => x.i).Select(x => x.u).ToArray();
        }

        // Замер скорости: сколько адрес отдаст за ровно ProbeMs. Молчащий не набирает ничего.
        private static async Task<double> ProbeAsync(HttpClient http, string url)
        {
            var watch = Stopwatch.StartNew();
            long got = 0;
            using (var cts = new CancellationTokenSource(ProbeMs))
            {
                try
                {
                    using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        // The range covers bytes 0 to 1048575, so a probe never pulls the whole
                        // file.
                        req.Headers.Range = new RangeHeaderValue(0, ProbeBytes - 1);
                        Task<HttpResponseMessage> send = http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                        // Task.Delay races the request, so a server that never sends headers
                        // scores 0 after ProbeMs.
                        if (await Task.WhenAny(send, Task.Delay(ProbeMs)).ConfigureAwait(false) != send)
                        { cts.Cancel(); return 0; }
                        using (HttpResponseMessage resp = await send.ConfigureAwait(false))
                        {
                            if (!resp.IsSuccessStatusCode) return 0;
                            using (Stream src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                            {
                                byte[] buf = new byte[64 * 1024];
                                while (got < ProbeBytes)
                                {
                                    Task<int> read = src.ReadAsync(buf, 0, buf.Length, cts.Token);
                                    // A read that hangs ends the probe with whatever was counted
                                    // so far.
                                    if (await Task.WhenAny(read, Task.Delay(ProbeMs)).ConfigureAwait(false) != read) break;
                                    int n = await read.ConfigureAwait(false);
                                    if (n == 0) break;
                                    got += n;
                                    // The elapsed-time cap stops the probe after ProbeMs even
                                    // while data keeps flowing.
                                    if (watch.ElapsedMilliseconds > ProbeMs) break;
                                }
                            }
                        }
                    }
                }
                catch { }
                try { cts.Cancel(); } catch { }
            }
            // Less than 128 KB counts as too little to measure and scores 0; otherwise the score
            // is bytes per second. Example: 1048576 bytes in 2.0 s gives 524288. The 0.05 s floor
            // keeps a near-zero elapsed time from inflating the score.
            return got < (1 << 17) ? 0 : got / Math.Max(0.05, watch.Elapsed.TotalSeconds);
        }

        // Один адрес, сколько продержится: живой поток копится в файле и хэше, оборванный
        // возобновляется с метки.
        private static async Task PumpAsync(HttpClient http, string url, DownloadState st, IProgress<double> progress)
        {
            // Returns once st.Got reaches st.Size; throwing tells FetchAsync to move on to the
            // next address.
            var buf = new byte[256 * 1024];
            // Counts consecutive attempts that added no bytes.
            int idle = 0;
            Exception last = null;
            while (st.Got < st.Size)
            {
                long before = st.Got;
                // An IOException in an attempt that added no bytes leaves at once. Other errors,
                // and errors after progress, are kept and retried.
                try
                {
                    using (var cts = new CancellationTokenSource())
                    using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        // A resumed request asks for everything from the current byte count; a
                        // fresh start sends no Range.
                        if (st.Got > 0) req.Headers.Range = new RangeHeaderValue(st.Got, null);
                        Task<HttpResponseMessage> send = http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                        if (await Task.WhenAny(send, Task.Delay(StallMs)).ConfigureAwait(false) != send)
                        { cts.Cancel(); throw new TimeoutException("сервер перестал отвечать"); }
                        using (HttpResponseMessage resp = await send.ConfigureAwait(false))
                        {
                            if (!resp.IsSuccessStatusCode) throw new IOException("сервер ответил " + (int)resp.StatusCode);
                            // A 200 reply to a range request would restart the body at byte 0 and
                            // duplicate data in the file and hash, so only 206 is accepted when
                            // resuming.
                            if (st.Got > 0 && resp.StatusCode != HttpStatusCode.PartialContent) throw new IOException("сервер не умеет докачку");
                            using (Stream src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                            {
                                for (;;)
                                {
                                    Task<int> read = src.ReadAsync(buf, 0, buf.Length, cts.Token);
                                    if (await Task.WhenAny(read, Task.Delay(StallMs)).ConfigureAwait(false) != read)
                                    { cts.Cancel(); throw new TimeoutException("сервер перестал отвечать"); }
                                    int n = await read.ConfigureAwait(false);
                                    // If the server closes the stream early, this attempt ends and
                                    // the outer loop reconnects with a Range from st.Got.
                                    if (n == 0) break;
                                    // Rejects a server file larger than expected before any of the
                                    // excess is written.
                                    if (st.Got + n > st.Size) throw new IOException("файл на сервере другого размера");
                                    // The hash gets the same bytes in the same order as the file,
                                    // so FinishHash matches the written content.
                                    st.Hash.TransformBlock(buf, 0, n, null, 0);
                                    await st.File.WriteAsync(buf, 0, n).ConfigureAwait(false);
                                    st.Got += n;
                                    progress?.Report((double)st.Got / st.Size);
                                }
                            }
                        }
                    }
                }
                catch (IOException) when (st.Got == before) { throw; }    // ошибка без прогресса — сразу к следующему адресу
                catch (Exception e) { last = e; }
                // Any progress resets the counter; two attempts in a row without new bytes give up
                // on this address.
                idle = st.Got > before ? 0 : idle + 1;
                if (st.Got >= st.Size) return;
                if (idle >= 2) throw last ?? new IOException("загрузка прервалась");
                // A short pause before reconnecting to the same address.
                await Task.Delay(800).ConfigureAwait(false);
            }
        }

        // Сетап нужной версии, уже лежащий рядом с установщиком или в ~/Downloads, с тем же размером
        // и sha256 копируется в %TEMP% и ставится без сети.
        private static string FindLocalSetup(long size, string sha)
        {
            // Only a file with this exact versioned name is considered.
            string file = "PCBoosterSetup-" + App.SetupVersion + ".exe";
            string[] places = { AppDomain.CurrentDomain.BaseDirectory,
                                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads") };
            foreach (string dir in places)
            {
                // An error in one folder, such as denied access, just moves on to the next place.
                try
                {
                    string src = Path.Combine(dir, file);
                    // The size is compared first so that hashing runs only on a plausible
                    // candidate.
                    if (!File.Exists(src) || new FileInfo(src).Length != size) continue;
                    using (var fs = File.OpenRead(src))
                    using (var h = SHA256.Create())
                        if (BitConverter.ToString(h.ComputeHash(fs)).Replace("-", "").ToLowerInvariant() != sha) continue;
                    // The file is copied rather than returned in place because callers delete or
                    // move the returned file.
                    string dest = Path.Combine(Path.GetTempPath(), "HATER-PCBOOST-setup-" + Guid.NewGuid().ToString("N") + ".exe");
                    File.Copy(src, dest);
                    return dest;
                }
                catch { }
            }
            return null;
        }

        // Офлайн-установщик несёт готовый сетап прямо в себе — обычный ресурс сборки.
        public static string Extract()
        {
            string path = Path.Combine(Path.GetTempPath(), "HATER-PCBOOST-setup-" + Guid.NewGuid().ToString("N") + ".exe");
            using (Stream src = typeof(Payload).Assembly.GetManifestResourceStream("payload.exe"))
            {
                // A missing resource is reported with a message for the user instead of a null
                // stream error.
                if (src == null) throw new InvalidOperationException("В установщике нет файлов программы. Скачай его заново с сайта.");
                using (var dst = File.Create(path))
                    src.CopyTo(dst, 1 << 20);
            }
            return path;
        }

        // Удаление с несколькими попытками: файл может ещё быть занят.
        public static void Delete(string path)
        {
            // Null or empty means nothing was created, as when the fetch failed before returning a
            // path.
            if (string.IsNullOrEmpty(path)) return;
            // Up to 10 attempts 300 ms apart, about 3 s, while the file is still held; after that
            // it gives up silently.
            for (int i = 0; i < 10; i++)
            {
                try { if (File.Exists(path)) File.Delete(path); }
                catch { Thread.Sleep(300); continue; }
                break;
            }
        }

        // Поток + хэш + докачка: после обрыва дальше качается с метки, а не с нуля.
        private sealed class DownloadState : IDisposable
        {
            public readonly FileStream File;
            public readonly SHA256 Hash = SHA256.Create();
            public readonly long Size;
            /// <summary>
            /// Bytes written and hashed so far; this is also the offset for resuming.
            /// </summary>
            public long Got;
            /// <summary>
            /// File.Create truncates any existing file at the path.
            /// </summary>
            public DownloadState(string path, long size) { File = System.IO.File.Create(path); Size = size; }
            /// <summary>
            /// Finalizes the incremental hash and returns it as lowercase hex, the same form as the
            /// metadata sha.
            /// </summary>
            public string FinishHash()
            {
                Hash.TransformFinalBlock(new byte[0], 0, 0);
                return BitConverter.ToString(Hash.Hash).Replace("-", "").ToLowerInvariant();
            }
            public void Dispose() { File.Dispose(); Hash.Dispose(); }
        }
    }
}
