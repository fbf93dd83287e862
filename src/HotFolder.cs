/*
 * Watches one folder for new JPEG and PNG files, frames each photo with an overlay, saves the
 * result as a JPEG in App.HistoryDir, optionally prints it, and then moves the source into a
 * subfolder. Start resets all session state, creates the watcher and starts one background worker.
 * Watcher events pass through Enqueue, which drops duplicates, into a queue that Work polls. The
 * queue, log, recent list, seen set and counter are shared between watcher callbacks, the worker
 * and Status, so they are only touched under sync. Stop clears the running flag, and Work exits
 * after the file it is handling.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Threading;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

namespace Zalvovan.DnpStudio {
 static class HotFolder {
  public static string Folder;
  static FileSystemWatcher watcher;
  static string printer;
  static string paper;
  static int copies;
  static bool autoPrint;
  static Bitmap overlayL, overlayP;
  static RectangleF rectL, rectP;
  static readonly Queue<string> queue = new Queue<string>();
  static readonly List<string> log = new List<string>();
  static readonly List<string> recent = new List<string>();
  static readonly HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  static readonly object sync = new object();
  static Thread worker;
  static volatile bool running;
  static int done;

  static void AddLog(string s) {
   lock (sync) {
    log.Add(DateTime.Now.ToString("HH:mm:ss") + "  " + s);
    // The log keeps only the newest 200 entries, dropping the oldest first.
    if (log.Count > 200) log.RemoveAt(0);
   }
  }
  static Bitmap FromDataUrl(string d) {
   if (string.IsNullOrEmpty(d)) return null;
   byte[] data = App.DataUrl(d);
   using (var ms = new MemoryStream(data)) using (var img = Image.FromStream(ms)) return new Bitmap(img); // 复制一份，避免被 ms 闭锁
  }
  /// <summary>
  /// Any value that is not a dictionary gives Empty, which Compose treats as having no slot. A
  /// dictionary missing x, y, w or h throws.
  /// </summary>
  static RectangleF Rect(object o) {
   Dictionary<string, object> m = o as Dictionary<string, object>;
   if (m == null) return RectangleF.Empty;
   return new RectangleF(Convert.ToSingle(m["x"]), Convert.ToSingle(m["y"]), Convert.ToSingle(m["w"]), Convert.ToSingle(m["h"]));
  }

  public static object Start(Dictionary<string, object> body) {
   // Shuts down any previous watcher and waits for its worker first, so two watchers never feed
   // the same queue and two workers never draw the shared overlays at once.
   Stop();
   if (worker != null) worker.Join();
   object o;
   string dir = body.TryGetValue("folder", out o) && o != null ? o.ToString() : null;
   if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return App.Err("请先选择一个存在的文件夹");
   Folder = Path.GetFullPath(dir);
   printer = body.TryGetValue("printer", out o) && o != null ? o.ToString() : "";
   paper = "(6x4)";
   // The copy count is clamped to 1 through 20, so 0 becomes 1 and 50 becomes 20.
   copies = body.TryGetValue("copies", out o) && o != null ? Math.Max(1, Math.Min(20, Convert.ToInt32(o))) : 1;
   // Only a real boolean true turns on printing. A string such as "true" leaves it off.
   autoPrint = body.TryGetValue("autoPrint", out o) && o is bool && (bool)o;
   // The old overlays can be disposed here because the previous worker has already been joined.
   if (overlayL != null) overlayL.Dispose();
   if (overlayP != null) overlayP.Dispose();
   overlayL = FromDataUrl(body.TryGetValue("overlayL", out o) && o != null ? o.ToString() : null);
   overlayP = FromDataUrl(body.TryGetValue("overlayP", out o) && o != null ? o.ToString() : null);
   rectL = body.TryGetValue("rectL", out o) ? Rect(o) : RectangleF.Empty;
   rectP = body.TryGetValue("rectP", out o) ? Rect(o) : RectangleF.Empty;
   lock (sync) {
    // Every new session starts with an empty queue, log and dedup set and a zero count.
    queue.Clear(); seen.Clear(); log.Clear(); recent.Clear(); done = 0;
   }
   // The subfolder is created before watching starts. IncludeSubdirectories is false, so files
   // moved into it raise no new events.
   Directory.CreateDirectory(Path.Combine(Folder, "已打印"));
   watcher = new FileSystemWatcher(Folder);
   watcher.IncludeSubdirectories = false;
   // Both Created and Renamed are handled, which also catches files written under a temporary name
   // and renamed later. The seen set removes the double events.
   watcher.Created += delegate (object s, FileSystemEventArgs e) { Enqueue(e.FullPath); };
   watcher.Renamed += delegate (object s, RenamedEventArgs e) { Enqueue(e.FullPath); };
   watcher.EnableRaisingEvents = true;
   // running must be true before the thread starts, or Work would exit at once.
   running = true;
   worker = new Thread(Work);
   worker.IsBackground = true;
   worker.Start();
   AddLog("开始监控：" + Folder + (autoPrint ? "（自动打印）" : "（只套框，不打印）"));
   return App.Ok();
  }
  static void Enqueue(string p) {
   string ext = Path.GetExtension(p).ToLowerInvariant();
   // The extension is compared case-insensitively, so ".JPG" passes.
   if (ext != ".jpg" && ext != ".jpeg" && ext != ".png") return;
   lock (sync) {
    // Paths are deduplicated ignoring case, so each path is processed at most once per session,
    // even if the file appears again.
    if (seen.Add(p)) queue.Enqueue(p);
   }
  }
  public static void Stop() {
   // The worker is not joined here. Start does that before it begins a new session.
   running = false;
   if (watcher != null) {
    try { watcher.EnableRaisingEvents = false; watcher.Dispose(); } catch { }
    watcher = null;
    AddLog("已停止监控");
   }
  }
  // 等文件写完（相机可能还没写完就被我们碰到了）
  static bool WaitReady(string p) {
   // The method tries up to 60 times with 500 ms pauses, about 30 seconds. An exclusive open only
   // succeeds once no other handle is open on the file. If the file vanishes, it gives up early.
   for (int i = 0; i < 60; i++) {
    try { using (File.Open(p, FileMode.Open, FileAccess.Read, FileShare.None)) { return true; } } catch { Thread.Sleep(500); }
    if (!File.Exists(p)) return false;
   }
   return false;
  }
  static void Work() {
   while (running) {
    string f = null;
    lock (sync) { if (queue.Count > 0) f = queue.Dequeue(); }
    // When the queue is empty, the worker sleeps 300 ms between polls.
    if (f == null) { Thread.Sleep(300); continue; }
    try {
     if (!WaitReady(f)) { AddLog("跳过（文件打不开）：" + Path.GetFileName(f)); continue; }
     string outPath, size;
     using (Bitmap photo = Printing.LoadOriented(f))
     using (Bitmap bmp = Compose(photo)) {
      // A canvas whose longer side is over 2000 px goes on 6x8 paper. For example, the default
      // 1844 px canvas stays on 6x4.
      bool big = Math.Max(bmp.Width, bmp.Height) > 2000;
      size = big ? "(6x8)" : paper;
      outPath = Path.Combine(App.HistoryDir, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + (big ? "-68-活动-" : "-64-活动-") + App.SafeName(Path.GetFileNameWithoutExtension(f), 30) + ".jpg");
      Printing.SaveJpeg(bmp, outPath);
     }
     string err = null;
     if (autoPrint) err = Printing.PrintFiles(printer, size, copies, new List<string> { outPath }, "ZALVOVAN 活动");
     string moveTo = Path.Combine(Folder, "已打印", Path.GetFileName(f));
     // If the name is already taken, a time-of-day suffix with milliseconds keeps both files.
     if (File.Exists(moveTo)) moveTo = Path.Combine(Folder, "已打印", Path.GetFileNameWithoutExtension(f) + "-" + DateTime.Now.ToString("HHmmssfff") + Path.GetExtension(f));
     // A failed move is ignored. The source stays in place, but the seen set stops it from being
     // processed again.
     try { File.Move(f, moveTo); } catch { }
     lock (sync) {
      done++;
      recent.Add("/hist/" + Uri.EscapeDataString(Path.GetFileName(outPath)));
      // Only the 24 newest output URLs are kept.
      if (recent.Count > 24) recent.RemoveAt(0);
     }
     AddLog(err == null ? ((autoPrint ? "已打印：" : "已套框：") + Path.GetFileName(f)) : ("打印失败：" + Path.GetFileName(f) + "（" + err + "）"));
    } catch (Exception ex) {
     AddLog("处理失败：" + Path.GetFileName(f) + "（" + ex.Message + "）");
    }
   }
  }

  // 单张套框：竖图优先用竖框，横图优先用横框
  static Bitmap Compose(Bitmap photo) {
   bool portrait = photo.Height > photo.Width;
   // A square photo counts as landscape. If the preferred overlay is missing, the other
   // orientation's overlay is used.
   Bitmap overlay = portrait ? (overlayP ?? overlayL) : (overlayL ?? overlayP);
   // The slot always comes from the same orientation as the chosen overlay.
   RectangleF slot = portrait ? (overlayP != null ? rectP : rectL) : (overlayL != null ? rectL : rectP);
   int W = overlay != null ? overlay.Width : (portrait ? 1240 : 1844); // 没有框时的默认尺寸
   int H = overlay != null ? overlay.Height : (portrait ? 1844 : 1240);
   // When there is no overlay or the slot has no width, the photo fills the whole canvas.
   if (overlay == null || slot.Width <= 0) slot = new RectangleF(0, 0, W, H);
   var outBmp = new Bitmap(W, H, PixelFormat.Format24bppRgb);
   using (var g = Graphics.FromImage(outBmp)) {
    g.Clear(Color.White);
    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
    g.SmoothingMode = SmoothingMode.HighQuality;
    // For example, a 4000x3000 photo in a 1000x1000 slot gets scale max(0.25, 0.333) = 0.333. It
    // is drawn at 1333x1000, offset about -166 px horizontally, and the clip trims the overflow.
    float scale = Math.Max(slot.Width / photo.Width, slot.Height / photo.Height); // cover，铺满框口
    float dw = photo.Width * scale, dh = photo.Height * scale;
    g.SetClip(slot);
    g.DrawImage(photo, new RectangleF(slot.X + (slot.Width - dw) / 2, slot.Y + (slot.Height - dh) / 2, dw, dh));
    g.ResetClip();
    // The overlay is drawn last so the frame sits on top of the photo, stretched to the full
    // canvas.
    if (overlay != null) g.DrawImage(overlay, 0, 0, W, H);
   }
   return outBmp;
  }

  public static object Status() {
   List<string> logLines, recentUrls;
   lock (sync) {
    // The snapshot is copied under the lock and ordered newest first. The log is cut to 40 lines.
    logLines = new List<string>(log); logLines.Reverse(); if (logLines.Count > 40) logLines = logLines.GetRange(0, 40); recentUrls = new List<string>(recent); recentUrls.Reverse();
    // The service reports as running only while a watcher exists, not just while the flag is set.
    return new Dictionary<string, object>() { { "ok", true }, { "running", running && watcher != null }, { "folder", Folder }, { "done", done }, { "queue", queue.Count }, { "autoPrint", autoPrint }, { "log", logLines }, { "recent", recentUrls } };
   }
  }
 }
}
