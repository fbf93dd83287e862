/*
 * Runs a single-instance local HTTP server on the loopback interface, opens a browser window in
 * app mode pointed at it, and keeps the process alive only while the UI keeps sending pings. Main
 * prepares the folders, takes a named mutex and starts the listener through StartServer, which
 * records the bound port in port.txt so a second launch can reopen the window on it. AcceptLoop
 * hands each connection to Handle on the thread pool. Handle parses the request head, reads the
 * body, checks Host and Origin, and passes the request to Route, which serves embedded web files,
 * history images and JSON APIs. The shared lastPing timestamp, updated only by /api/ping, decides
 * when Main's loop ends.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Drawing.Printing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace Zalvovan.DnpStudio
{
    // ZALVOVAN DNP Studio —— 单文件本地程序
    // 常驻浏览器里的作品工作台（Edge/Chrome --app），关闭窗口即退出
    internal static class App
    {
        public const string Version = "1.3.0";
        /// <summary>
        /// First port tried; StartServer falls back to 47822, 47823 and then a port chosen by the
        /// OS.
        /// </summary>
        const int PreferredPort = 47821;
        /// <summary>
        /// Shared by StartServer and AcceptLoop; StartServer assigns and starts it before it
        /// launches the accept thread that reads it.
        /// </summary>
        static TcpListener listener;
        /// <summary>
        /// Written by request threads in Route and read by Main's loop without a lock; it starts at
        /// type initialisation, so ping age counts from launch.
        /// </summary>
        static DateTime lastPing = DateTime.Now;
        /// <summary>
        /// Assigned once at the top of Main before the server starts; every handler assumes they
        /// are already set.
        /// </summary>
        public static string DataDir, PicturesDir, HistoryDir, WorksDir;
        /// <summary>
        /// The length cap is raised to int.MaxValue so request bodies carrying base64 images, up to
        /// the 400 MB local limit, are not rejected by the serializer's default cap.
        /// </summary>
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 64 };
        /// <summary>
        /// Serialises appends to log.txt, because Log is called from concurrent request threads.
        /// </summary>
        static readonly object logLock = new object();

        [STAThread]
        static void Main(string[] args)
        {
            // DataDir holds port.txt, log.txt and the browser profile; PicturesDir is the root of
            // history and works, and ApiOpen only opens folders under it or under the hot folder.
            DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalvovanDnpStudio");
            PicturesDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "ZALVOVAN DNP Studio");
            HistoryDir = Path.Combine(PicturesDir, "打印记录");
            WorksDir = Path.Combine(PicturesDir, "作品");
            // Creating HistoryDir and WorksDir also creates PicturesDir as their parent.
            Directory.CreateDirectory(DataDir);
            Directory.CreateDirectory(HistoryDir);
            Directory.CreateDirectory(WorksDir);
            // With --server-only no browser is launched and the exit check relies on ping age
            // alone.
            bool serverOnly = Array.IndexOf(args, "--server-only") >= 0;

            bool first;
            // The using block wraps the whole run, so the mutex stays owned until the loop ends;
            // first is false when another process already holds the name.
            using (var mutex = new Mutex(true, "ZalvovanDnpStudio_SingleInstance_v1", out first))
            {
                if (!first)
                {
                    // 已在运行：让已有实例重新弹出窗口
                    int port = PreferredPort;
                    // A missing or unreadable port.txt leaves PreferredPort; this second process
                    // only opens a window and returns, without starting a server.
                    try { port = int.Parse(File.ReadAllText(Path.Combine(DataDir, "port.txt")).Trim()); } catch { }
                    LaunchUi(port);
                    return;
                }

                // Zero means all four candidate ports, including the OS-assigned one, failed to
                // bind.
                int p = StartServer();
                if (p == 0) { MessageBox.Show("无法启动本机服务（端口被占用）。", "ZALVOVAN DNP Studio"); return; }
                Log("启动 v" + Version + " 端口 " + p);

                // ui is null when no candidate browser started; uiAlive is then false and the
                // 10-second ping rule decides the exit.
                Process ui = serverOnly ? null : LaunchUi(p);
                var bootStart = DateTime.Now;

                // Example: the window closes at boot = 100 s with the last ping at 95 s; since
                // passes 10 at about 106 s and the loop breaks. In server-only mode the loop needs
                // boot > 60 and since > 600.
                while (true)
                {
                    Thread.Sleep(1000);
                    double since = (DateTime.Now - lastPing).TotalSeconds;
                    double boot = (DateTime.Now - bootStart).TotalSeconds;
                    bool uiAlive = ui != null && !SafeExited(ui);
                    if (serverOnly)
                    {
                        // 仅服务模式：长时间无心跳才退出
                        if (boot > 60 && since > 600) break;
                        continue;
                    }
                    // No exit in the first 25 seconds, even though lastPing has aged since launch,
                    // because the page has not yet had time to ping.
                    if (boot < 25) continue;           // 刚启动，给浏览器时间连上
                    if (!uiAlive && since > 10) break;  // 窗口关掉就退出
                    // Covers a window process that is still alive but whose page has stopped
                    // pinging.
                    if (since > 180) break;             // 标签页挂起太久，兜底退出
                }
                // 退出前先把监控文件夹和手机上传停掉
                HotFolder.Stop();
                PhoneUpload.Stop();
                Log("退出");
            }
        }

        /// <summary>
        /// Any exception from HasExited is treated as exited, so the loop counts the window as
        /// gone.
        /// </summary>
        static bool SafeExited(Process p)
        {
            try { return p.HasExited; } catch { return true; }
        }

        public static void Log(string s)
        {
            // Each line gets a local timestamp prefix; write failures are swallowed so logging
            // cannot break a request.
            try { lock (logLock) File.AppendAllText(Path.Combine(DataDir, "log.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + s + "\r\n"); }
            catch { }
        }

        // ---------- 浏览器 ----------
        static string FindBrowser()
        {
            // Returns the first existing path in the fixed order below; null makes LaunchUi fall
            // back to the default browser.
            string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string lad = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string[] cands = new[] {
                Path.Combine(pf86, @"Microsoft\Edge\Application\msedge.exe"),
                Path.Combine(pf, @"Microsoft\Edge\Application\msedge.exe"),
                Path.Combine(pf, @"Google\Chrome\Application\chrome.exe"),
                Path.Combine(pf86, @"Google\Chrome\Application\chrome.exe"),
                Path.Combine(lad, @"Google\Chrome\Application\chrome.exe")
            };
            foreach (string c in cands) if (File.Exists(c)) return c;
            return null;
        }

        /// <summary>
        /// Returns the started browser process, or null when it fell back to the default browser or
        /// nothing could be started.
        /// </summary>
        static Process LaunchUi(int port)
        {
            string url = "http://127.0.0.1:" + port + "/", exe = FindBrowser();
            if (exe != null)
            {
                // A separate user-data-dir keeps the app window in its own profile under DataDir;
                // the background flags keep page timers running at full rate when the window is
                // hidden, which matters because Main exits once pings stop.
                string profile = Path.Combine(DataDir, "ui-profile");
                string args = "--app=" + url + " --user-data-dir=\"" + profile + "\" --no-first-run --no-default-browser-check "
                    + "--disable-background-timer-throttling --disable-renderer-backgrounding --disable-backgrounding-occluded-windows "
                    + "--window-size=1480,940 --disable-features=Translate,msEdgeSidebarV2 --lang=zh-CN";
                try { return Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = true }); } catch (Exception e) { Log("启动浏览器失败 " + e.Message); }
            }
            // The default browser is opened with the URL, and null is returned so Main has no
            // process to watch.
            try { Process.Start(url); } catch { }   // 退回默认浏览器标签页
            return null;
        }

        static int StartServer()
        {
            // Port 0 asks the OS for any free port; a bind failure resets listener to null and
            // tries the next entry.
            foreach (int p in new[] { PreferredPort, 47822, 47823, 0 })
            {
                try
                {
                    listener = new TcpListener(IPAddress.Loopback, p);
                    listener.Start();
                    // The real port is read back because with 0 it is only known after Start.
                    int actual = ((IPEndPoint)listener.LocalEndpoint).Port;
                    // A background thread, so it does not keep the process alive after Main
                    // returns.
                    new Thread(AcceptLoop) { IsBackground = true }.Start();
                    // Written only after a successful bind; a later second launch reads it to
                    // reopen the window.
                    try { File.WriteAllText(Path.Combine(DataDir, "port.txt"), actual.ToString()); } catch { }
                    return actual;
                }
                catch { listener = null; }
            }
            return 0;
        }

        /// <summary>
        /// Runs until AcceptTcpClient throws, then ends; every client is handled on a pool thread
        /// with lan set to false.
        /// </summary>
        static void AcceptLoop()
        {
            while (true)
            {
                TcpClient c;
                try { c = listener.AcceptTcpClient(); } catch { break; }
                // c is declared inside the loop, so each delegate captures its own client.
                ThreadPool.QueueUserWorkItem(delegate { Handle(c); });
            }
        }

        /// <summary>
        /// Reads one byte at a time so no body bytes are taken past the blank line. st tracks
        /// progress through CR LF CR LF (0→1 on CR, 1→2 on LF, 2→3 on CR, 3→4 on LF and stop).
        /// Returns null if the stream ends first; after 64 KiB it returns what it has without a
        /// terminator.
        /// </summary>
        static string ReadHeader(NetworkStream ns)
        {
            var ms = new MemoryStream();
            int st = 0;
            while (ms.Length < 65536)
            {
                int b = ns.ReadByte();
                if (b < 0) return null;
                ms.WriteByte((byte)b);
                if ((st == 0 || st == 2) && b == '\r') { st++; continue; }
                if ((st == 1 || st == 3) && b == '\n') { st++; if (st == 4) break; continue; }
                // Any other byte resets the count, but a CR restarts it at 1, so the sequence CR
                // CR LF CR LF still ends the head.
                st = b == '\r' ? 1 : 0;
            }
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        public static void Handle(TcpClient client)
        {
            Handle(client, false);
        }

        /// <summary>
        /// lan true skips the Host and Origin checks and caps the body at 30 MB; local requests may
        /// send up to 400 MB.
        /// </summary>
        public static void Handle(TcpClient client, bool lan)
        {
            try
            {
                using (client)
                {
                    var ns = client.GetStream();
                    // A read that stalls 60 seconds throws, and the outer catch logs it.
                    ns.ReadTimeout = 60000;
                    string head = ReadHeader(ns);
                    if (string.IsNullOrEmpty(head)) return;
                    var lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
                    // For "POST /api/print HTTP/1.1" this gives method POST and target /api/print;
                    // fewer than two parts drops the connection without a reply.
                    var reqLine = lines[0].Split(' ');
                    if (reqLine.Length < 2) return;
                    string method = reqLine[0], rawTarget = reqLine[1];
                    long clen = 0;
                    string host = null, origin = null;
                    var headers = new Dictionary<string, string>();
                    for (int i = 1; i < lines.Length; i++)
                    {
                        int k = lines[i].IndexOf(':');
                        if (k < 0) continue;
                        string name = lines[i].Substring(0, k).Trim().ToLowerInvariant();
                        string val = lines[i].Substring(k + 1).Trim();
                        // Names are lowercased and a repeated header keeps its last value.
                        headers[name] = val;
                        // An unparsable Content-Length makes TryParse set clen to 0, so no body is
                        // read.
                        if (name == "content-length") long.TryParse(val, out clen);
                        else if (name == "host") host = val;
                        else if (name == "origin") origin = val;
                    }
                    long maxBody = lan ? 30L * 1024 * 1024 : 400L * 1024 * 1024;
                    // Negative lengths are refused as well; Send labels 413 with the reason
                    // "Error".
                    if (clen > maxBody || clen < 0) { Send(ns, 413, "text/plain", Encoding.UTF8.GetBytes("too large")); return; }
                    if (lan)
                    {
                        // 手机上传通道：校验在 PhoneUpload 里做，且不套用仅限本机的 Host 校验
                        byte[] lanBody = new byte[clen];
                        int lgot = 0;
                        // Reads in pieces of at most 1 MiB; if the peer closes early the loop
                        // stops and the rest of the array stays zero.
                        while (lgot < clen) { int n2 = ns.Read(lanBody, lgot, (int)Math.Min(clen - lgot, 1048576)); if (n2 <= 0) break; lgot += n2; }
                        string lanPath = rawTarget, lanQuery = ""; int lq = lanPath.IndexOf('?');
                        if (lq >= 0) { lanQuery = lanPath.Substring(lq + 1); lanPath = lanPath.Substring(0, lq); }
                        string remoteIp = "";
                        try { remoteIp = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString(); } catch { }
                        // Only the path is percent-decoded; the query goes on raw, along with the
                        // remote IP, which stays empty if it cannot be read.
                        PhoneUpload.Route(ns, method, Uri.UnescapeDataString(lanPath), lanQuery, headers, lanBody, remoteIp);
                        return;
                    }
                    byte[] body = new byte[clen];
                    int got = 0;
                    while (got < clen) { int n = ns.Read(body, got, (int)Math.Min(clen - got, 1048576)); if (n <= 0) break; got += n; }
                    if (host == null || (!host.StartsWith("127.0.0.1:") && !host.StartsWith("localhost:")))
                    { Send(ns, 403, "text/plain", Encoding.UTF8.GetBytes("forbidden")); return; }
                    // Requests from other web origins, the opaque "null" included, are refused. A
                    // missing Origin is let through.
                    if (origin != null && !origin.StartsWith("http://127.0.0.1:") && !origin.StartsWith("http://localhost:"))
                    { Send(ns, 403, "text/plain", Encoding.UTF8.GetBytes("forbidden")); return; }
                    // Splits at the first '?' and decodes only the path: "/hist/a%20b.jpg?x=1"
                    // gives path "/hist/a b.jpg" and query "x=1".
                    string path = rawTarget, query = "";
                    int q = rawTarget.IndexOf('?');
                    if (q >= 0) { path = rawTarget.Substring(0, q); query = rawTarget.Substring(q + 1); }
                    path = Uri.UnescapeDataString(path);
                    Route(ns, method, path, query, body);
                }
            }
            catch (Exception e) { Log("HTTP 错误 " + e.Message); }
        }

        /// <summary>
        /// Only 200, 404 and 403 get their own reason phrase; every reply carries an exact
        /// Content-Length and Connection: close, matching the one request per connection that
        /// Handle serves.
        /// </summary>
        public static void Send(Stream s, int code, string type, byte[] data)
        {
            string reason = code == 200 ? "OK" : code == 404 ? "Not Found" : code == 403 ? "Forbidden" : "Error";
            var head = "HTTP/1.1 " + code + " " + reason + "\r\nContent-Type: " + type
                + "\r\nContent-Length: " + data.Length + "\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nConnection: close\r\n\r\n";
            var hb = Encoding.ASCII.GetBytes(head);
            s.Write(hb, 0, hb.Length);
            s.Write(data, 0, data.Length);
            s.Flush();
        }

        /// <summary>
        /// Always status 200, even for Err results; clients tell success from the "ok" field.
        /// </summary>
        public static void SendJson(Stream s, object o)
        {
            Send(s, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(Json.Serialize(o)));
        }

        /// <summary>
        /// Used both for embedded resources and for files on disk; unknown extensions get
        /// application/octet-stream.
        /// </summary>
        public static string Mime(string p)
        {
            switch (Path.GetExtension(p).ToLowerInvariant())
            {
                case ".html": return "text/html; charset=utf-8";
                case ".js": return "application/javascript; charset=utf-8";
                case ".css": return "text/css; charset=utf-8";
                case ".webp": return "image/webp";
                case ".png": return "image/png";
                case ".jpg": case ".jpeg": return "image/jpeg";
                case ".svg": return "image/svg+xml";
                case ".ico": return "image/x-icon";
                case ".json": return "application/json";
                default: return "application/octet-stream";
            }
        }

        /// <summary>
        /// Looks up the manifest name "web/" + name, so "index.html" reads "web/index.html";
        /// returns null when no such resource exists.
        /// </summary>
        public static byte[] Resource(string name)
        {
            var asm = Assembly.GetExecutingAssembly();
            using (var st = asm.GetManifestResourceStream("web/" + name))
            {
                if (st == null) return null;
                var ms = new MemoryStream();
                st.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// GET serves history files, status JSON, uploaded files and embedded web files; POST
        /// parses a JSON object body and dispatches by path; any other method gets 404.
        /// </summary>
        static void Route(Stream s, string method, string path, string query, byte[] body)
        {
            if (method == "GET")
            {
                if (path.StartsWith("/hist/"))
                {
                    // Path.GetFileName keeps only the last segment, so "/hist/sub/x.jpg" resolves
                    // to x.jpg inside HistoryDir.
                    string f = Path.Combine(HistoryDir, Path.GetFileName(path.Substring(6)));
                    if (File.Exists(f)) Send(s, 200, Mime(f), File.ReadAllBytes(f));
                    else Send(s, 404, "text/plain", new byte[0]);
                    return;
                }
                if (path == "/api/info") { SendJson(s, Info()); return; }
                if (path == "/api/history") { SendJson(s, History()); return; }
                if (path == "/api/hotfolder/status") { SendJson(s, HotFolder.Status()); return; }
                if (path == "/api/upload/status") { SendJson(s, PhoneUpload.Status()); return; }
                if (path.StartsWith("/up/"))
                {
                    // A null from PhoneUpload.FilePath becomes a 404.
                    string f = PhoneUpload.FilePath(path.Substring(4));
                    if (f != null) Send(s, 200, Mime(f), File.ReadAllBytes(f));
                    else Send(s, 404, "text/plain", new byte[0]);
                    return;
                }
                if (path == "/m" || path == "/m/") path = "/m/index.html";
                // "/" maps to index.html, and other paths lose their leading slashes, so "/app.js"
                // reads the resource "web/app.js".
                string res = path == "/" ? "index.html" : path.TrimStart('/');
                byte[] data = Resource(res);
                if (data == null) { Send(s, 404, "text/plain", Encoding.UTF8.GetBytes("not found")); return; }
                Send(s, 200, Mime(res), data);
                return;
            }
            if (method != "POST") { Send(s, 404, "text/plain", new byte[0]); return; }
            Dictionary<string, object> p = null;
            // An empty body becomes an empty dictionary; a body that is not valid JSON for an
            // object returns an error reply without dispatching.
            try { p = body.Length > 0 ? Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body)) : new Dictionary<string, object>(); }
            catch { SendJson(s, Err("数据格式错误")); return; }
            object r;
            try
            {
                switch (path)
                {
                    // Only this endpoint refreshes lastPing, which Main's loop reads.
                    case "/api/ping": lastPing = DateTime.Now; r = Ok(); break;
                    case "/api/print": r = ApiPrint(p); break;
                    case "/api/reprint": r = ApiReprint(p); break;
                    case "/api/save": r = ApiSave(p); break;
                    case "/api/open": r = ApiOpen(p); break;
                    case "/api/pick-folder": r = PickFolder(); break;
                    case "/api/hotfolder/start": r = HotFolder.Start(p); break;
                    case "/api/hotfolder/stop": HotFolder.Stop(); r = Ok(); break;
                    case "/api/history/delete": r = ApiHistoryDelete(p); break;
                    case "/api/upload/start": r = PhoneUpload.Start(p); break;
                    case "/api/upload/stop": PhoneUpload.Stop(); r = Ok(); break;
                    case "/api/upload/delete": r = PhoneUpload.Delete(p); break;
                    case "/api/upload/title": PhoneUpload.SetTitle(Str(p, "title", "")); r = Ok(); break;
                    case "/api/upload/config": r = PhoneUpload.Config(p); break;
                    case "/api/upload/block": r = PhoneUpload.Block(p); break;
                    case "/api/upload/unblock": r = PhoneUpload.Unblock(); break;
                    // Unknown POST paths reply 404 and return early, so SendJson below is not
                    // reached a second time.
                    default: Send(s, 404, "text/plain", new byte[0]); return;
                }
            }
            catch (Exception e) { Log(path + " 出错 " + e); r = Err(e.Message); }
            SendJson(s, r);
        }

        /// <summary>
        /// Every JSON reply carries "ok"; Err adds "error" with the message.
        /// </summary>
        public static Dictionary<string, object> Ok() { return new Dictionary<string, object> { { "ok", true } }; }
        public static Dictionary<string, object> Err(string m) { return new Dictionary<string, object> { { "ok", false }, { "error", m } }; }

        public static string Str(Dictionary<string, object> o, string k, string d)
        {
            // A missing key or a null value gives the default; other values go through ToString,
            // so the number 3 becomes "3".
            object v; if (o == null || !o.TryGetValue(k, out v) || v == null) return d; return v.ToString();
        }
        static int Int(Dictionary<string, object> o, string k, int d)
        {
            // Accepts JSON numbers or numeric strings; "2.5" or "abc" fail TryParse and give the
            // default.
            object v; int r; if (o == null || !o.TryGetValue(k, out v) || v == null || !int.TryParse(v.ToString(), out r)) return d; return r;
        }
        static bool Bool(Dictionary<string, object> o, string k, bool d)
        {
            // Only a real JSON boolean counts; the string "true" gives the default.
            object v; if (o == null || !o.TryGetValue(k, out v) || !(v is bool)) return d; return (bool)v;
        }
        public static List<object> List(Dictionary<string, object> o, string k)
        {
            object v;
            var ls = new List<object>();
            // Strings and missing keys give an empty list; an array is copied element by element.
            if (o != null && o.TryGetValue(k, out v) && v is System.Collections.IEnumerable && !(v is string))
                foreach (object x in (System.Collections.IEnumerable)v) ls.Add(x);
            return ls;
        }
        public static byte[] DataUrl(string d)
        {
            // Drops everything through "base64,", so "data:image/jpeg;base64,AAAA" decodes "AAAA";
            // without the marker the whole string is decoded, and bad base64 throws for Route to
            // turn into an error reply.
            int i = d.IndexOf("base64,");
            return Convert.FromBase64String(i >= 0 ? d.Substring(i + 7) : d);
        }
        public static string SafeName(string s, int max)
        {
            var sb = new StringBuilder();
            string src = s ?? "";
            // Each character invalid in a file name becomes '_', so on Windows "a/b:c" becomes
            // "a_b_c"; the result is trimmed, cut to max characters, and replaced by the default
            // name when empty.
            for (int i = 0; i < src.Length; i++) { char c = src[i]; sb.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? '_' : c); }
            string r = sb.ToString().Trim();
            if (r.Length > max) r = r.Substring(0, max);
            return r.Length == 0 ? "作品" : r;
        }

        // ---------- API 实现 ----------
        static object Info()
        {
            // If reading the default printer fails, def stays null and no printer is marked
            // default.
            string def = null;
            try { def = new PrinterSettings().PrinterName; } catch { }
            var prs = new List<object>();
            foreach (string n in PrinterSettings.InstalledPrinters)
            {
                string upper = n.ToUpperInvariant();
                // Printers are matched by substrings of the upper-cased name; only matched
                // printers have their paper names listed.
                bool dnp = upper.Contains("DS-") || upper.Contains("DNP") || upper.Contains("DS40") || upper.Contains("DS80") || upper.Contains("RX1") || upper.Contains("DS620") || upper.Contains("DS820") || upper.Contains("QW410");
                var papers = new List<string>();
                if (dnp)
                {
                    try { var ps = new PrinterSettings { PrinterName = n }; foreach (PaperSize f in ps.PaperSizes) papers.Add(f.PaperName); } catch { }
                }
                prs.Add(new Dictionary<string, object> { { "name", n }, { "dnp", dnp }, { "papers", papers }, { "isDefault", n == def } });
            }
            return new Dictionary<string, object> { { "ok", true }, { "version", Version }, { "printers", prs },
                { "dirs", new Dictionary<string, object> { { "works", WorksDir }, { "history", HistoryDir }, { "data", DataDir } } } };
        }

        static object ApiPrint(Dictionary<string, object> p)
        {
            // Paper defaults to "(6x4)"; copies are clamped to 1..50, so 0 becomes 1 and 80
            // becomes 50.
            string printer = Str(p, "printer", ""), size = Str(p, "paper", "(6x4)");
            int copies = Math.Max(1, Math.Min(50, Int(p, "copies", 1)));
            string label = SafeName(Str(p, "label", "作品"), 24);
            var images = List(p, "images");
            if (images.Count == 0) return Err("没有要打印的图片");
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
            // The tag records the size in the file name: any paper containing "x 2" gives "x2",
            // exactly "(6x8)" gives "68", and anything else gives "64"; ApiReprint and History
            // read these tags back.
            string tag = size.Contains("x 2") ? "x2" : size == "(6x8)" ? "68" : "64";
            var files = new List<string>();
            for (int i = 0; i < images.Count; i++)
            {
                // Names follow stamp-tag-label-NN.jpg, so the second image of a 6x8 job labelled
                // Card ends in "-68-Card-02.jpg"; the millisecond stamp keeps batches apart.
                string f = Path.Combine(HistoryDir, stamp + "-" + tag + "-" + label + "-" + (i + 1).ToString("00") + ".jpg");
                File.WriteAllBytes(f, DataUrl(images[i].ToString()));
                files.Add(f);
            }
            // The images are already saved, so they stay in history even when PrintFiles returns
            // an error.
            string err = Printing.PrintFiles(printer, size, copies, files, "ZALVOVAN " + label);
            if (err != null) return Err(err);
            Log("打印 " + files.Count + " 张 × " + copies + " 份 → " + printer + " " + size);
            // Pages equal images times copies: 3 images at 2 copies report 6.
            var r = Ok(); r["pages"] = files.Count * copies;
            return r;
        }

        static object ApiReprint(Dictionary<string, object> p)
        {
            string printer = Str(p, "printer", "");
            int copies = Math.Max(1, Math.Min(50, Int(p, "copies", 1)));
            var names = List(p, "names");
            var files = new List<string>();
            var f64 = new List<string>();
            var f64x2 = new List<string>();
            var f68 = new List<string>();
            foreach (object o in names)
            {
                // GetFileName confines each name to HistoryDir; names with no matching file are
                // skipped without error.
                string f = Path.Combine(HistoryDir, Path.GetFileName(o.ToString()));
                if (File.Exists(f))
                {
                    string nm = Path.GetFileName(f);
                    // Checks "-x2-" before "-68-" and treats everything else as 6x4, reading back
                    // the tags ApiPrint wrote.
                    if (nm.Contains("-x2-")) f64x2.Add(f); else if (nm.Contains("-68-")) f68.Add(f); else f64.Add(f);
                    files.Add(f);
                }
            }
            if (files.Count == 0) return Err("找不到所选的记录");
            // 6×4 / 6×4x2 / 6×8 按尺寸分开打印
            string err = null;
            // Up to three print jobs are sent, one per size group; the first error stops the
            // remaining groups, while earlier groups may already have printed.
            if (f64.Count > 0) err = Printing.PrintFiles(printer, "(6x4)", copies, f64, "ZALVOVAN 补印");
            if (err == null && f64x2.Count > 0) err = Printing.PrintFiles(printer, "(6x4) x 2", copies, f64x2, "ZALVOVAN 补印");
            if (err == null && f68.Count > 0) err = Printing.PrintFiles(printer, "(6x8)", copies, f68, "ZALVOVAN 补印");
            if (err != null) return Err(err);
            var r = Ok(); r["pages"] = files.Count * copies;
            return r;
        }

        /// <summary>
        /// Missing names are ignored; "deleted" counts only files actually removed.
        /// </summary>
        static object ApiHistoryDelete(Dictionary<string, object> p)
        {
            int c = 0;
            foreach (object o in List(p, "names"))
            {
                string f = Path.Combine(HistoryDir, Path.GetFileName(o.ToString()));
                if (File.Exists(f)) { File.Delete(f); c++; }
            }
            var r = Ok(); r["deleted"] = c; return r;
        }

        static object ApiSave(Dictionary<string, object> p)
        {
            string folder = SafeName(Str(p, "folder", "作品"), 40);
            // Each save gets WorksDir\date\folder-HHmmss, so two saves with the same folder name
            // in the same second share one directory.
            string dir = Path.Combine(WorksDir, DateTime.Now.ToString("yyyy-MM-dd"), folder + "-" + DateTime.Now.ToString("HHmmss"));
            Directory.CreateDirectory(dir);
            int n = 0;
            foreach (object o in List(p, "files"))
            {
                // Entries that are not JSON objects are skipped and not counted, and the default
                // name uses the running count.
                var f = o as Dictionary<string, object>; if (f == null) continue;
                string name = SafeName(Str(f, "name", "图片" + (n + 1) + ".jpg"), 80);
                // A repeated name in one request overwrites the earlier file; a missing data field
                // decodes to an empty file.
                File.WriteAllBytes(Path.Combine(dir, name), DataUrl(Str(f, "data", "")));
                n++;
            }
            var r = Ok(); r["dir"] = dir; r["count"] = n;
            return r;
        }

        static object ApiOpen(Dictionary<string, object> p)
        {
            string which = Str(p, "which", "");
            // "works" and "history" pick fixed folders; any other value uses the path given in the
            // body.
            string target = which == "works" ? WorksDir : which == "history" ? HistoryDir : Str(p, "path", "");
            // An empty path makes GetFullPath throw, which Route returns as an error reply.
            string full = Path.GetFullPath(target);
            // Case-insensitive prefix match against PicturesDir or the current hot folder.
            bool allowed = full.StartsWith(PicturesDir, StringComparison.OrdinalIgnoreCase)
                || (HotFolder.Folder != null && full.StartsWith(HotFolder.Folder, StringComparison.OrdinalIgnoreCase));
            if (!allowed || !Directory.Exists(full))
                return Err("文件夹不存在");
            Process.Start("explorer.exe", "\"" + full + "\"");
            return Ok();
        }

        /// <summary>
        /// The dialog runs on a new STA thread because pool threads are not STA; a tiny topmost
        /// owner form brings it in front of the browser. The request thread waits on Join, and path
        /// stays null on cancel.
        /// </summary>
        static object PickFolder()
        {
            string chosen = null;
            var th = new Thread(delegate ()
            {
                using (var owner = new Form { TopMost = true, ShowInTaskbar = false, Width = 1, Height = 1, StartPosition = FormStartPosition.CenterScreen })
                using (var dlg = new FolderBrowserDialog { Description = "选择要监控的照片文件夹（新照片放进来就自动套框打印）", ShowNewFolderButton = true })
                {
                    owner.Show();
                    owner.Activate();
                    if (dlg.ShowDialog(owner) == DialogResult.OK) chosen = dlg.SelectedPath;
                }
            });
            th.SetApartmentState(ApartmentState.STA);
            th.Start(); th.Join();
            var r = Ok(); r["path"] = chosen; return r;
        }

        /// <summary>
        /// Lists the newest 300 .jpg files by last write time, while "total" gives the full count;
        /// each url escapes the name, and Handle decodes it again before /hist/ looks the file up.
        /// </summary>
        static object History()
        {
            var di = new DirectoryInfo(HistoryDir);
            var files = new List<FileInfo>(di.GetFiles("*.jpg"));
            // Comparing y to x sorts newest first.
            files.Sort(delegate (FileInfo x, FileInfo y) { return y.LastWriteTime.CompareTo(x.LastWriteTime); });
            var items = new List<object>();
            for (int i = 0; i < files.Count && i < 300; i++)
            {
                items.Add(new Dictionary<string, object>
                {
                    { "name", files[i].Name }, { "url", "/hist/" + Uri.EscapeDataString(files[i].Name) },
                    { "time", files[i].LastWriteTime.ToString("yyyy-MM-dd HH:mm") }, { "x2", files[i].Name.Contains("-x2-") }
                });
            }
            var r = Ok(); r["items"] = items; r["total"] = files.Count;
            return r;
        }
    }
}
