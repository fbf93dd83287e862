/*
 * Loads photos upright according to their EXIF orientation, saves bitmaps as 300 DPI JPEGs at
 * quality 95, and prints lists of image files. PrintFiles runs PrintNow on a new STA thread and
 * blocks until it ends. printLock keeps print jobs from overlapping. Paper names are looked up
 * through an alias table because drivers name them differently. Each page's orientation follows
 * its image, and the image is fitted inside the page.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;

namespace Zalvovan.DnpStudio {
 static class Printing {
  static readonly object printLock = new object();

  // 纸张名在不同驱动里叫法不同，逐个别名去找
  static PaperSize FindPaper(PrinterSettings ps, string name) {
   var aliases = new Dictionary<string, string[]>() {
    { "(6x4)", new string[] { "(6x4)", "PR (4x6)", "PC 6x4", "6x4" } },
    { "(6x4) x 2", new string[] { "(6x4) x 2", "PR (4x6) x 2", "(6x4)x2" } },
    { "(6x8)", new string[] { "(6x8)", "PR (6x8)", "6x8", "(8x6)" } }
   };
   string[] names;
   // Unknown paper names are tried literally. If nothing matches, the method returns null and the
   // driver's default paper is kept.
   if (!aliases.TryGetValue(name, out names)) names = new string[] { name };
   // The first alias, in list order, that the driver offers wins.
   foreach (string n in names)
    foreach (PaperSize s in ps.PaperSizes)
     if (s.PaperName == n) return s;
   return null;
  }

  // 打印要在 STA 线程里跑，等它打完再返回错误信息（null 表示成功）
  public static string PrintFiles(string printer, string paper, int copies, List<string> files, string docName) {
   // The thread writes err through the closure. Join ensures it is set before it is returned.
   string err = null;
   var t = new Thread(delegate () { err = PrintNow(printer, paper, copies, files, docName); });
   t.SetApartmentState(ApartmentState.STA);
   t.Start();
   t.Join();
   return err;
  }
  static string PrintNow(string printer, string paper, int copies, List<string> files, string docName) {
   lock (printLock) {
    try {
     var doc = new PrintDocument();
     doc.DocumentName = docName;
     if (!string.IsNullOrEmpty(printer)) doc.PrinterSettings.PrinterName = printer;
     // With an empty printer name, the system default printer is checked.
     if (!doc.PrinterSettings.IsValid) return "找不到打印机：" + printer;
     PaperSize size = FindPaper(doc.PrinterSettings, paper);
     if (size != null) doc.DefaultPageSettings.PaperSize = size;
     doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
     doc.OriginAtMargins = false;
     doc.PrintController = new StandardPrintController();
     var pages = new List<string>();
     // Each file is repeated copies times in a row, so files A and B with 3 copies print
     // A,A,A,B,B,B.
     foreach (string f in files) for (int i = 0; i < copies; i++) pages.Add(f);
     // Both handlers share idx. QueryPageSettings runs before each PrintPage for the same page, so
     // both read the same file, and only PrintPage advances it.
     int idx = 0;
     // 纸的方向跟着图片走
     doc.QueryPageSettings += delegate (object s, QueryPageSettingsEventArgs e) {
      using (Image img = Image.FromFile(pages[idx])) {
       PaperSize ps = e.PageSettings.PaperSize;
       bool paperTall = ps.Height > ps.Width;
       bool imgTall = img.Height > img.Width;
       // The page is switched to landscape when the image's shape differs from the paper's. For
       // example, a wide image on tall 4x6 paper is printed landscape.
       e.PageSettings.Landscape = imgTall != paperTall;
      }
     };
     doc.PrintPage += delegate (object s, PrintPageEventArgs e) {
      using (Image img = Image.FromFile(pages[idx])) {
       Graphics g = e.Graphics;
       g.InterpolationMode = InterpolationMode.HighQualityBicubic;
       g.PixelOffsetMode = PixelOffsetMode.HighQuality;
       Rectangle b = e.PageBounds;
       // The image is fitted, not cropped. A 1844x1240 image in 600x400 bounds gets min(0.325,
       // 0.3226) and prints at 595x400, centred 2.5 units in.
       float scale = Math.Min((float)b.Width / img.Width, (float)b.Height / img.Height);
       float w = img.Width * scale, h = img.Height * scale;
       g.DrawImage(img, new RectangleF((b.Width - w) / 2f, (b.Height - h) / 2f, w, h));
      }
      idx++;
      e.HasMorePages = idx < pages.Count;
     };
     doc.Print();
    } catch (Exception ex) {
     return ex.Message;
    }
   }
   return null;
  }

  // 按 EXIF 方向把照片转正
  public static Bitmap LoadOriented(string path) {
   // The whole file is read into memory, so no file handle stays open and the caller can move the
   // file afterwards.
   byte[] data = File.ReadAllBytes(path);
   using (var ms = new MemoryStream(data))
   using (Image img = Image.FromStream(ms)) {
    var bmp = new Bitmap(img);
    try {
     // Tag 274 is the EXIF orientation tag. Only the first byte of its value is read.
     if (Array.IndexOf(img.PropertyIdList, 274) >= 0) {
      int orientation = img.GetPropertyItem(274).Value[0];
      RotateFlipType rf = RotateFlipType.RotateNoneFlipNone;
      // Value 1 or any unlisted value leaves the image unchanged.
      switch (orientation) {
       case 2: rf = RotateFlipType.RotateNoneFlipX; break;
       case 3: rf = RotateFlipType.Rotate180FlipNone; break;
       case 4: rf = RotateFlipType.Rotate180FlipX; break;
       case 5: rf = RotateFlipType.Rotate90FlipX; break;
       case 6: rf = RotateFlipType.Rotate90FlipNone; break;
       case 7: rf = RotateFlipType.Rotate270FlipX; break;
       case 8: rf = RotateFlipType.Rotate270FlipNone; break;
      }
      bmp.RotateFlip(rf);
     }
    } catch { }
    return bmp;
   }
  }

  public static void SaveJpeg(Bitmap bmp, string path) {
   // The 300 DPI setting is written into the saved JPEG's metadata.
   bmp.SetResolution(300f, 300f);
   ImageCodecInfo codec = null;
   // The loop keeps the last encoder whose MIME type is JPEG.
   foreach (ImageCodecInfo c in ImageCodecInfo.GetImageEncoders()) if (c.MimeType == "image/jpeg") codec = c;
   using (var ep = new EncoderParameters(1)) {
    ep.Param[0] = new EncoderParameter(Encoder.Quality, 95L);
    bmp.Save(path, codec, ep);
   }
  }
 }
}
