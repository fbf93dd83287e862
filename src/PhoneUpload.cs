/*
 * Runs a second HTTP listener for phones on the local network. Start picks a port, creates the
 * upload folder and starts an accept thread, and App.Handle with the phone flag brings each
 * request back into Route. Route serves the page and settings, stores accepted photos, and records
 * them in the shared list and per-address counts. The desktop side reads and changes that shared
 * state through Status, Delete, SetTitle, Config, Block and Unblock, all under the same lock.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text;
using System.Collections.Generic;
using System.Threading;

namespace Zalvovan.DnpStudio {
 /// <summary>
 /// The phone channel: a second listener on all interfaces whose clients go through
 /// App.Handle(client, true) to Route; sync guards the list, the counts, the blocks, title and limit.
 /// </summary>
 static class PhoneUpload {
  /// <summary>
  /// Null whenever the channel is stopped, and Status uses that to report running and to drop the
  /// url.
  /// </summary>
  static TcpListener listener;
  static int port;
  static string dir;
  static string title = "上传照片";
  /// <summary>
  /// The per-address upload cap, where 0 (the starting value) means no cap.
  /// </summary>
  static int limit;
  static readonly List<Dictionary<string, object>> items = new List<Dictionary<string, object>>();
  /// <summary>
  /// Successful uploads per client address. Only Start clears it, so deleting a photo does not give
  /// the address its slot back.
  /// </summary>
  static readonly Dictionary<string, int> counts = new Dictionary<string, int>();
  /// <summary>
  /// Exact address strings that Route refuses. Unlike items and counts, Start does not clear it, so
  /// it survives a restart.
  /// </summary>
  static readonly HashSet<string> blocked = new HashSet<string>();
  static readonly object sync = new object();

  public static object Start(Dictionary<string, object> body) {
   // Stopping first means a second Start replaces the listener instead of leaving the old port
   // open.
   Stop();
   dir = Path.Combine(App.PicturesDir, "手机上传");
   Directory.CreateDirectory(dir);
   // Title, limit and the block list are kept, and only the list and the counts start over.
   lock (sync) { items.Clear(); counts.Clear(); }
   // Same order as App.StartServer: three fixed ports, then any free one.
   foreach (int p in new[] { 47830, 47831, 47832, 0 }) {
    try {
     var l = new TcpListener(IPAddress.Any, p);
     l.Start();
     listener = l;
     // Read back from the endpoint because with port 0 the system picks the number, so p alone
     // would be wrong.
     port = ((IPEndPoint)l.LocalEndpoint).Port;
     // The loop is bound to l itself, and the Stop at the next Start stops that same object, which
     // ends this thread.
     new Thread(delegate () { Accept(l); }) { IsBackground = true }.Start();
     App.Log("手机上传 端口 " + port);
     break;
    } catch { }
   }
   // If every bind failed, listener stays null and the returned status shows running false with a
   // null url.
   return Status();
  }
  static void Accept(TcpListener l) {
   while (true) {
    TcpClient c;
    // Accept throws once the listener is stopped, which ends this loop.
    try { c = l.AcceptTcpClient(); } catch { break; }
    // Each client runs on the thread pool, so a slow upload does not hold up the next accept.
    ThreadPool.QueueUserWorkItem(delegate { App.Handle(c, true); });
   }
  }
  public static void Stop() {
   if (listener == null) return;
   try { listener.Stop(); } catch { }
   listener = null;
  }

  /// <summary>
  /// Takes the first non-loopback IPv4 address in interface enumeration order. With none, the url
  /// falls back to loopback.
  /// </summary>
  static string LanIp() {
   foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
    foreach (UnicastIPAddressInformation a in ni.GetIPProperties().UnicastAddresses)
     if (a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address)) return a.Address.ToString();
   return "127.0.0.1";
  }

  public static object Status() {
   var list = new List<object>();
   lock (sync) {
    // Copied newest first, so items[0] in the answer is the latest upload.
    for (int i = items.Count - 1; i >= 0; i--) list.Add(items[i]);
    return new Dictionary<string, object>() { { "ok", true }, { "running", listener != null }, { "url", listener != null ? "http://" + LanIp() + ":" + port + "/" : null },
     { "title", title }, { "limit", limit }, { "blocked", new List<string>(blocked) }, { "items", list } };
   }
  }

  public static void Route(Stream s, string method, string path, string query, Dictionary<string, string> headers, byte[] body, string ip) {
   lock (sync) {
    // Checked before any route, so a blocked address is refused even the page itself.
    if (blocked.Contains(ip)) { App.Send(s, 403, "text/plain", Encoding.UTF8.GetBytes("forbidden")); return; }
   }
   if (method == "GET" && path == "/") { App.Send(s, 200, "text/html; charset=utf-8", App.Resource("m/index.html")); return; }
   if (method == "GET" && path == "/info") {
    lock (sync) App.SendJson(s, new Dictionary<string, object>() { { "ok", true }, { "title", title }, { "limit", limit } });
    return;
   }
   if (method != "POST" || path != "/upload") { App.Send(s, 404, "text/plain", new byte[0]); return; }
   Dictionary<string, object> p;
   try { p = App.Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body)); } catch { App.SendJson(s, App.Err("数据格式错误")); return; }
   string name = App.Str(p, "name", "");
   string ext = Path.GetExtension(name).ToLowerInvariant();
   // Only the extension of the name decides the type, case-insensitively: "A.JPG" passes as ".jpg"
   // and "x.gif" is refused.
   if (ext != ".jpg" && ext != ".jpeg" && ext != ".png") { App.SendJson(s, App.Err("只能上传 jpg / png 照片")); return; }
   try {
    // Any exception from decoding or from the write below is answered by the catch with its
    // message.
    byte[] data = App.DataUrl(App.Str(p, "data", ""));
    lock (sync) {
     int n;
     counts.TryGetValue(ip, out n);
     // With limit 1 and one stored photo from this address, n is 1 and the upload is refused.
     // Limit 0 skips the check.
     if (limit > 0 && n >= limit) { App.SendJson(s, App.Err("每台手机最多上传 " + limit + " 张")); return; }
     // A timestamp prefix down to milliseconds comes first, then the cleaned base name and the
     // original extension, giving names of the form yyyyMMdd-HHmmss-fff-客人.jpg.
     string file = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + App.SafeName(Path.GetFileNameWithoutExtension(name), 30) + ext;
     // The count check, the write and the record all happen inside the lock, so two concurrent
     // uploads from one address cannot both pass a limit of 1.
     File.WriteAllBytes(Path.Combine(dir, file), data);
     // The count grows only after the write succeeded.
     counts[ip] = n + 1;
     items.Add(new Dictionary<string, object>() { { "name", file }, { "url", "/up/" + Uri.EscapeDataString(file) }, { "ip", ip }, { "time", DateTime.Now.ToString("yyyy-MM-dd HH:mm") } });
    }
   } catch (Exception e) { App.SendJson(s, App.Err(e.Message)); return; }
   App.SendJson(s, App.Ok());
  }

  public static string FilePath(string name) {
   if (dir == null) return null;
   // GetFileName drops any directory part of name, so only files directly in the upload folder are
   // found. Returns null before the first Start or when the file is gone.
   string f = Path.Combine(dir, Path.GetFileName(name));
   return File.Exists(f) ? f : null;
  }

  public static object Delete(Dictionary<string, object> body) {
   int c = 0;
   foreach (object x in App.List(body, "names")) {
    string name = Path.GetFileName(x.ToString()), f = FilePath(name);
    // c counts only files that really existed, while the list entry is removed either way.
    if (f != null) { File.Delete(f); c++; }
    lock (sync) items.RemoveAll(delegate (Dictionary<string, object> i) { return (string)i["name"] == name; });
   }
   var r = App.Ok(); r["deleted"] = c; return r;
  }

  public static void SetTitle(string t) {
   lock (sync) title = t;
  }

  public static object Config(Dictionary<string, object> body) {
   object o;
   // A non-numeric value throws, and App.Route answers the error; 2.5 is rounded to 2.
   int l = body.TryGetValue("limit", out o) && o != null ? Convert.ToInt32(o) : 0;
   lock (sync) limit = l;
   return App.Ok();
  }

  public static object Block(Dictionary<string, object> body) {
   // Compared as an exact string with the address Route receives, and adding the same address
   // twice has no further effect.
   string ip = App.Str(body, "ip", "").Trim();
   if (ip.Length == 0) return App.Err("没有要拉黑的地址");
   lock (sync) blocked.Add(ip);
   return App.Ok();
  }

  public static object Unblock() {
   // Lifts every block at once.
   lock (sync) blocked.Clear();
   return App.Ok();
  }
 }
}
