/*
 * End-to-end tests that launch the built program as a separate mono process and talk to it with
 * raw HTTP over TCP. One Running fixture is shared by every test in ProgramTests, so state builds
 * up across tests, and each test finds its own files through distinct labels or names. Call builds
 * a request, reads until the server closes, and splits the reply into status code, Content-Type
 * and body bytes. Get and Post wrap Call for the main port, and Json parses the body into the
 * dictionaries and ArrayLists that D and L cast.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace Tests
{
    // The built program, started as users start it: server only, HOME a temp folder, stubs/ first on PATH.
    public sealed class Running : IDisposable
    {
        /// <summary>
        /// A fresh folder for each fixture, so files from earlier runs never meet these tests.
        /// </summary>
        public readonly string Home = Path.Combine(Path.GetTempPath(), "workbench-test-" + Guid.NewGuid().ToString("N"));
        public readonly StringBuilder Output = new StringBuilder();
        public readonly int Port;
        readonly Process proc;

        public Running()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory, root = bin;
            while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root);
            var si = new ProcessStartInfo("mono", "\"" + Path.Combine(bin, "Program.exe") + "\" --server-only")
            { UseShellExecute = false, RedirectStandardOutput = true };
            si.EnvironmentVariables["HOME"] = Home;
            // Removed so the child cannot take a data folder from the calling environment.
            si.EnvironmentVariables.Remove("XDG_DATA_HOME");
            // Joined with ":" as on Unix. The stubs folder comes first, so its programs are found
            // before any others of the same name.
            si.EnvironmentVariables["PATH"] = Path.Combine(root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            Directory.CreateDirectory(Home);
            proc = Process.Start(si);
            // Output events arrive on another thread, so the handler's writes and the tests' reads
            // lock the same builder. The handler is attached before reading starts.
            proc.OutputDataReceived += (s, e) => { lock (Output) Output.AppendLine(e.Data); };
            proc.BeginOutputReadLine();
            // Polls every 200 ms for up to 150 rounds (about 30 seconds) for a port.txt anywhere
            // under Home. If none appears, Port stays 0 and every call fails to connect.
            for (int i = 0; i < 150 && Port == 0; i++)
            {
                Thread.Sleep(200);
                foreach (string f in Directory.GetFiles(Home, "port.txt", SearchOption.AllDirectories)) int.TryParse(File.ReadAllText(f), out Port);
            }
        }

        public void Dispose()
        {
            // Each step ignores its own errors, such as a process that already exited, so disposal
            // always reaches the folder cleanup.
            try { proc.Kill(); } catch { }
            try { Directory.Delete(Home, true); } catch { }
        }
    }

    public sealed class Reply
    {
        public int Code;
        public string Type;
        public byte[] Body;
        /// <summary>
        /// Parsed anew on each access. The raised MaxJsonLength lets large bodies parse.
        /// </summary>
        public Dictionary<string, object> Json { get { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Body)); } }
        /// <summary>
        /// Throws if the reply has no ok field or if that field is not a boolean.
        /// </summary>
        public bool Ok { get { return (bool)Json["ok"]; } }
    }

    public class ProgramTests : IClassFixture<Running>
    {
        const string Dnp = "DNP-DS-RX1";
        readonly Running app;
        public ProgramTests(Running app) { this.app = app; }

        static Reply Call(int port, string method, string path, string body, string headers = "")
        {
            byte[] b = Encoding.UTF8.GetBytes(body ?? "");
            using (var c = new TcpClient("127.0.0.1", port))
            {
                var s = c.GetStream();
                // Later headers win in the program, so the extra ones can replace Host and Content-Length.
                byte[] h = Encoding.UTF8.GetBytes(method + " " + path + " HTTP/1.1\r\nHost: 127.0.0.1:" + port + "\r\nContent-Length: " + b.Length + "\r\n" + headers + "Connection: close\r\n\r\n");
                s.Write(h, 0, h.Length);
                s.Write(b, 0, b.Length);
                var ms = new MemoryStream();
                // Connection: close makes the server end the stream after its reply, so CopyTo
                // returns with the full response.
                s.CopyTo(ms);
                byte[] all = ms.ToArray();
                // ASCII is used only to find the header end. The body is cut from the raw bytes,
                // so UTF-8 text in it stays intact.
                string text = Encoding.ASCII.GetString(all);
                int end = text.IndexOf("\r\n\r\n") + 4;
                // The code is the second space-separated token, so "HTTP/1.1 413 …" gives 413.
                var r = new Reply { Code = int.Parse(text.Split(' ')[1]), Body = new byte[all.Length - end] };
                Array.Copy(all, end, r.Body, 0, r.Body.Length);
                foreach (string line in text.Substring(0, end).Split('\n'))
                    if (line.StartsWith("Content-Type:")) r.Type = line.Substring(13).Trim();
                return r;
            }
        }
        Reply Get(string path) { return Call(app.Port, "GET", path, null); }
        Dictionary<string, object> Post(string path, object o) { return Call(app.Port, "POST", path, new JavaScriptSerializer().Serialize(o)).Json; }
        /// <summary>
        /// JavaScriptSerializer yields ArrayList for JSON arrays and Dictionary&lt;string,
        /// object&gt; for JSON objects, and these casts rely on that.
        /// </summary>
        static ArrayList L(object o) { return (ArrayList)o; }
        static Dictionary<string, object> D(object o) { return (Dictionary<string, object>)o; }

        static byte[] Picture(int w, int h, ImageFormat f)
        {
            using (var b = new Bitmap(w, h))
            using (var g = Graphics.FromImage(b))
            using (var ms = new MemoryStream())
            {
                // A single flat colour keeps the content predictable at any size.
                g.Clear(Color.SteelBlue);
                b.Save(ms, f);
                return ms.ToArray();
            }
        }
        /// <summary>
        /// The prefix always says jpeg. The PNG overlay below builds its own prefix.
        /// </summary>
        static string DataUrl(byte[] d) { return "data:image/jpeg;base64," + Convert.ToBase64String(d); }
        static string Jpeg(int w, int h) { return DataUrl(Picture(w, h, ImageFormat.Jpeg)); }

        /// <summary>
        /// Folder paths come from the running program's /api/info, fetched on every call.
        /// </summary>
        string Dir(string which) { return (string)D(Get("/api/info").Json["dirs"])[which]; }
        string[] HistoryFiles(string part) { return Directory.GetFiles(Dir("history"), "*" + part + "*"); }

        static void WaitFor(Func<bool> cond)
        {
            // Up to 100 checks 300 ms apart (about 30 seconds). A timeout returns quietly, and the
            // assertions after it report the failure.
            for (int i = 0; i < 100 && !cond(); i++) Thread.Sleep(300);
        }

        [Fact]
        public void StartWritesPortAndListsTheStandInPrinter()
        {
            var info = Get("/api/info").Json;
            Assert.True(File.Exists(Path.Combine((string)D(info["dirs"])["data"], "log.txt")));
            Assert.True(Directory.Exists(Dir("works")) && Directory.Exists(Dir("history")));
            Dictionary<string, object> dnp = null;
            // dnp stays null if the printer is missing, and the next line then fails with an
            // exception instead of an assertion.
            foreach (object p in L(info["printers"])) if ((string)D(p)["name"] == Dnp) dnp = D(p);
            Assert.True((bool)dnp["dnp"]);
            Assert.Equal("(6x4)|(6x4) x 2|(6x8)", string.Join("|", L(dnp["papers"]).ToArray()));
            Assert.True((bool)Post("/api/ping", new { })["ok"]);
        }

        [Fact]
        public void PagesAreServedFromTheEmbeddedResources()
        {
            foreach (string path in new[] { "/", "/m" })
            {
                var r = Get(path);
                Assert.Equal(200, r.Code);
                Assert.StartsWith("text/html", r.Type);
                Assert.Contains("<html", Encoding.UTF8.GetString(r.Body));
            }
        }

        [Fact]
        public void PrintKeepsTaggedPicturesInHistoryAndCountsPages()
        {
            var r = Post("/api/print", new { printer = Dnp, paper = "(6x4) x 2", copies = 2, label = "双张", images = new[] { Jpeg(600, 400), Jpeg(400, 600) } });
            Assert.True((bool)r["ok"]);
            // Two images printed twice on "(6x4) x 2" count as 4 pages.
            Assert.Equal(4, r["pages"]);
            // History keeps one file per image, not per copy, tagged with x2 and the label.
            Assert.Equal(2, HistoryFiles("-x2-双张-").Length);

            Assert.False((bool)Post("/api/print", new { printer = Dnp, images = new string[0] })["ok"]);
            Assert.False((bool)Post("/api/print", new { printer = "没有这台打印机", label = "无机", images = new[] { Jpeg(60, 40) } })["ok"]);
            // A failed print on an unknown printer still leaves exactly one history file tagged
            // with its label.
            Assert.Single(HistoryFiles("-64-无机-"));
        }

        [Fact]
        public void HistoryListsServesReprintsAndDeletes()
        {
            Assert.True((bool)Post("/api/print", new { printer = Dnp, paper = "(6x8)", label = "大图", images = new[] { Jpeg(400, 600) } })["ok"]);
            Assert.True((bool)Post("/api/print", new { printer = Dnp, paper = "(6x4)", label = "小图", images = new[] { Jpeg(600, 400) } })["ok"]);
            var h = Get("/api/history").Json;
            var names = new List<string>();
            foreach (object i in L(h["items"])) names.Add((string)D(i)["name"]);
            string big = names.Find(n => n.Contains("-68-大图-")), small = names.Find(n => n.Contains("-64-小图-"));
            // The print made second comes first, so history lists newest first.
            Assert.True(names.IndexOf(small) < names.IndexOf(big));
            Assert.Equal(names.Count, h["total"]);
            Assert.Equal(File.ReadAllBytes(Path.Combine(Dir("history"), big)), Get("/hist/" + Uri.EscapeDataString(big)).Body);

            var r = Post("/api/reprint", new { printer = Dnp, copies = 2, names = new[] { big, small, "早就没了.jpg" } });
            Assert.True((bool)r["ok"]);
            // The missing name is skipped, and two found pictures times two copies give 4 pages.
            Assert.Equal(4, r["pages"]);

            Assert.Equal(2, Post("/api/history/delete", new { names = new[] { big, small } })["deleted"]);
            Assert.Empty(HistoryFiles("大图"));
            // With every name gone, the reprint fails.
            Assert.False((bool)Post("/api/reprint", new { printer = Dnp, names = new[] { big, small } })["ok"]);
        }

        [Fact]
        public void SaveWritesObjectEntriesIntoADatedWorksFolder()
        {
            // The string entry is skipped and the nameless entry gets a numbered default name, so
            // 2 files are written.
            var r = Post("/api/save", new { folder = "婚礼", files = new object[] { new { name = "a.jpg", data = Jpeg(30, 20) }, "不是对象", new { data = Jpeg(20, 30) } } });
            Assert.Equal(2, r["count"]);
            string dir = (string)r["dir"];
            // The folder sits inside a works subfolder named by today's date in yyyy-MM-dd form.
            Assert.Equal(Path.Combine(Dir("works"), DateTime.Now.ToString("yyyy-MM-dd")), Path.GetDirectoryName(dir));
            Assert.StartsWith("婚礼-", Path.GetFileName(dir));
            Assert.True(File.Exists(Path.Combine(dir, "a.jpg")) && File.Exists(Path.Combine(dir, "图片2.jpg")));
        }

        [Fact]
        public void OpenShowsOnlyTheProgramsFolders()
        {
            string works = Dir("works");
            Assert.True((bool)Post("/api/open", new { which = "works" })["ok"]);
            // The explorer program from stubs prints "explorer: " and its argument, which reaches
            // Output through the redirected stdout.
            WaitFor(() => { lock (app.Output) return app.Output.ToString().Contains("explorer: " + works); });
            lock (app.Output) Assert.Contains("explorer: " + works, app.Output.ToString());
            // A folder outside the program's own folders is refused, and so is a path that climbs
            // out of works with "..".
            Assert.False((bool)Post("/api/open", new { path = Path.GetTempPath() })["ok"]);
            Assert.False((bool)Post("/api/open", new { path = works + "/../../.." })["ok"]);
        }

        [Fact]
        public async Task PickFolderAnswersNullOnCancel()
        {
            var t = Task.Run(() => Post("/api/pick-folder", new { }));
            // Sends Escape each second, up to 60 times, until the call returns, which closes the
            // dialog the request opened.
            for (int i = 0; i < 60 && await Task.WhenAny(t, Task.Delay(1000)) != t; i++) Process.Start("xdotool", "key Escape").WaitForExit();
            Assert.True(t.IsCompleted);
            var r = await t;
            Assert.True((bool)r["ok"]);
            Assert.True(r.ContainsKey("path"));
            // Cancel is reported as ok, with a path key present whose value is null.
            Assert.Null(r["path"]);
        }

        [Fact]
        public void HotFolderFramesNewPhotosWithTheOverlay()
        {
            string dir = Path.Combine(app.Home, "相机");
            // Starting on a folder that does not exist yet fails.
            Assert.False((bool)Post("/api/hotfolder/start", new { folder = dir })["ok"]);
            Directory.CreateDirectory(dir);
            var overlay = "data:image/png;base64," + Convert.ToBase64String(Picture(1000, 700, ImageFormat.Png));
            // The overlay is 1000×700, with the photo area rectL set inside it.
            Assert.True((bool)Post("/api/hotfolder/start", new { folder = dir, overlayL = overlay, rectL = new { x = 100, y = 100, w = 800, h = 500 } })["ok"]);
            File.WriteAllText(Path.Combine(dir, "说明.txt"), "不是照片");
            File.WriteAllBytes(Path.Combine(dir, "客人.jpg"), Picture(900, 600, ImageFormat.Jpeg));

            Dictionary<string, object> st = null;
            // st keeps the last status fetched by the wait, and the assertions below check it.
            WaitFor(() => (int)(st = Get("/api/hotfolder/status").Json)["done"] == 1);
            Assert.True((bool)st["running"]);
            Assert.Equal(1, st["done"]);
            string recent = (string)L(st["recent"])[0];
            Assert.StartsWith("/hist/", recent);
            // The framed result has the overlay's size, not the photo's 900×600.
            using (var img = Image.FromStream(new MemoryStream(Get(recent).Body))) Assert.Equal(new Size(1000, 700), img.Size);
            // The processed photo is moved into 已打印, while the text file stays in place because it
            // is not a photo.
            Assert.True(File.Exists(Path.Combine(dir, "已打印", "客人.jpg")));
            Assert.False(File.Exists(Path.Combine(dir, "客人.jpg")));
            Assert.True(File.Exists(Path.Combine(dir, "说明.txt")));
            Post("/api/hotfolder/stop", new { });
            Assert.False((bool)Get("/api/hotfolder/status").Json["running"]);
        }

        [Fact]
        public void PhoneUploadTakesPhotosOnTheLanChannel()
        {
            var st = Post("/api/upload/start", new { });
            // Reached at 127.0.0.1 on the port of the printed address, never at the LAN address itself.
            int lan = new Uri((string)st["url"]).Port;
            Assert.Equal(200, Call(lan, "GET", "/", null).Code);
            Post("/api/upload/title", new { title = "欢迎" });
            Assert.Equal("欢迎", Call(lan, "GET", "/info", null).Json["title"]);
            Func<string, Dictionary<string, object>> upload = name => Call(lan, "POST", "/upload", new JavaScriptSerializer().Serialize(new { name, data = Jpeg(60, 40) })).Json;

            Assert.True((bool)upload("客人.jpg")["ok"]);
            // items[0] is the newest upload. Its ip is loopback because the test connects from
            // 127.0.0.1.
            var item = D(L(Get("/api/upload/status").Json["items"])[0]);
            Assert.Equal("127.0.0.1", item["ip"]);
            Assert.EndsWith("-客人.jpg", (string)item["name"]);
            // The upload folder 手机上传 lies beside works, and the /up url serves exactly the stored
            // bytes.
            Assert.Equal(File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(Dir("works")), "手机上传", (string)item["name"])), Get((string)item["url"]).Body);

            Post("/api/upload/config", new { limit = 1 });
            // With the cap at 1, this address has already used its one upload.
            Assert.False((bool)upload("第二张.jpg")["ok"]);
            Post("/api/upload/config", new { limit = 0 });
            // The cap is lifted again, so this refusal comes only from the .gif extension.
            Assert.False((bool)upload("动图.gif")["ok"]);
            // The declared length alone brings 413, and no body is sent.
            Assert.Equal(413, Call(lan, "POST", "/upload", null, "Content-Length: 40000000\r\n").Code);

            Assert.False((bool)Post("/api/upload/block", new { ip = "" })["ok"]);
            Post("/api/upload/block", new { ip = "127.0.0.1" });
            // Blocking loopback shuts the test out even from /info.
            Assert.Equal(403, Call(lan, "GET", "/info", null).Code);
            Post("/api/upload/unblock", new { });
            Assert.Equal(200, Call(lan, "GET", "/info", null).Code);

            // deleted is 1 because the file existed, and afterwards its url gives 404.
            Assert.Equal(1, Post("/api/upload/delete", new { names = new[] { item["name"] } })["deleted"]);
            Assert.Equal(404, Get((string)item["url"]).Code);
            Post("/api/upload/stop", new { });
            // After stop, the status has no url.
            Assert.Null(Get("/api/upload/status").Json["url"]);
        }

        [Fact]
        public void GuardsRefuseForeignPagesLargeBodiesAndBadJson()
        {
            // A foreign Host header is refused on the main port.
            Assert.Equal(403, Call(app.Port, "GET", "/api/info", null, "Host: example.com\r\n").Code);
            Assert.Equal(403, Call(app.Port, "POST", "/api/ping", "{}", "Origin: http://example.com\r\n").Code);
            // An Origin of "null" is refused just like a foreign origin.
            Assert.Equal(403, Call(app.Port, "POST", "/api/ping", "{}", "Origin: null\r\n").Code);
            // A declared length of 500000000 is refused with 413 before any body arrives.
            Assert.Equal(413, Call(app.Port, "POST", "/api/ping", null, "Content-Length: 500000000\r\n").Code);
            var r = Call(app.Port, "POST", "/api/print", "{不是").Json;
            Assert.False((bool)r["ok"]);
            // Malformed JSON comes back as ok false with the fixed error text, not as a failed
            // status code.
            Assert.Equal("数据格式错误", r["error"]);
        }
    }
}
