/*
 * Keeps OCR results on disk for each source document, one folder per document under a root folder.
 * Each folder holds meta.json and numbered img-NNNN.png/img-NNNN.json pairs. Callers build an
 * image key with KeyOf (a downscaled PNG plus a shortened SHA1), look it up with Find, and store
 * results with Append. Append first calls EnsureDocument, which clears the folder's images when
 * the document's current stamp (path, name, size, write time, content hash) no longer matches the
 * stamp in meta.json. Load, Has and Find return nothing once the document has changed. A
 * lock-guarded static dictionary reuses content hashes for a few seconds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using CommonTools;
using Newtonsoft.Json.Linq;
using WordCount.Tools;

namespace WordCount
{
    /// <summary>把每一份已识别的图片及其结果保存为独立文件</summary>
    public static class OcrResultStore
    {
        /// <summary>
        /// Longest side of a stored PNG; larger images are scaled down, e.g. 3200x2000 gets scale
        /// 0.5 and becomes 1600x1000, and their OCR coordinates are scaled by the same factor.
        /// </summary>
        private const int MaxSide = 1600;
        /// <summary>
        /// Files above 20 MiB (20,971,520 bytes) are not content-hashed, so their stamp ends in an
        /// empty hash, which SameStamp accepts against any hash with the same prefix.
        /// </summary>
        private const long HashLimit = 20L * 1024 * 1024;
        /// <summary>
        /// A content hash computed less than this many seconds ago is reused instead of rereading
        /// the file.
        /// </summary>
        private const int MemoSeconds = 5;
        private static readonly object StampLock = new object();
        /// <summary>
        /// Keyed by the full path|name|size|ticks prefix, so a change in size or write time misses
        /// the cache instead of reusing an old hash.
        /// </summary>
        private static readonly Dictionary<string, StampMemo> ContentHashes = new Dictionary<string, StampMemo>();

        /// <summary>
        /// One memoized content hash with the UTC time it was computed, used to expire it after
        /// MemoSeconds.
        /// </summary>
        private class StampMemo
        {
            public string Hash;
            public DateTime At;
        }

        /// <summary>
        /// The probe file is written and deleted because CreateDirectory succeeds on an existing
        /// folder even when files cannot be written there. DocDir calls this, so every lookup
        /// repeats the probe.
        /// </summary>
        public static string RootDir()
        {
            string baseDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OCRResult");
            try
            {
                // 优先放在程序目录下的 OCRResult 目录，不可写时改用本地应用数据目录
                Directory.CreateDirectory(baseDir);
                string probe = Path.Combine(baseDir, ".probe");
                File.WriteAllText(probe, "1");
                File.Delete(probe);
                return baseDir;
            }
            catch
            {
                string fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElmetecCount", "OCRResult");
                // Creation errors are ignored, so the returned fallback path may not exist.
                try { Directory.CreateDirectory(fallback); } catch { }
                return fallback;
            }
        }

        /// <summary>
        /// Older-style folder name: the first 8 bytes of SHA1 over the path, plus size and write
        /// ticks when the file exists, as 16 hex chars. DocDir uses it only to find folders in that
        /// older layout. Null or empty input gives an empty key.
        /// </summary>
        public static string KeyFor(string sourcePath)
        {
            if (string.IsNullOrEmpty(sourcePath)) return "";
            string key = sourcePath;
            try
            {
                FileInfo fi = new FileInfo(sourcePath);
                if (fi.Exists) key += "|" + fi.Length.ToString() + "|" + fi.LastWriteTimeUtc.Ticks.ToString();
            }
            catch { }
            using (SHA1 sha = SHA1.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
                StringBuilder sb = new StringBuilder(16);
                for (int i = 0; i < 8; i++) sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Six hex chars from the path alone, added to a folder name so that two documents with the
        /// same file name in different places get separate folders. Null hashes as an empty string.
        /// </summary>
        private static string PathToken(string sourcePath)
        {
            using (SHA1 sha = SHA1.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(sourcePath ?? ""));
                StringBuilder sb = new StringBuilder(6);
                for (int i = 0; i < 3; i++) sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Invalid file-name chars become '_', then spaces and trailing dots are trimmed. A name
        /// left empty gets the default name, and names are cut to 60 chars, so long names that
        /// differ only after that point share a folder unless meta.json ownership splits them.
        /// </summary>
        private static string SafeName(string name)
        {
            if (string.IsNullOrEmpty(name)) name = "文档";
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            name = name.Trim().TrimEnd('.');
            if (name.Length == 0) name = "文档";
            if (name.Length > 60) name = name.Substring(0, 60);
            return name;
        }

        /// <summary>
        /// Picks the folder named after the document; the folder is not created here. If that
        /// folder's meta.json names a different source, the name gets a path token instead:
        /// C:\a\Report.docx claims "Report" and D:\b\Report.docx then gets "Report_" plus six hex
        /// chars. When neither meta.json nor the folder exists, a hash-named folder owned by this
        /// path is moved into place. Any error leaves the plain name.
        /// </summary>
        public static string DocDir(string sourcePath)
        {
            if (string.IsNullOrEmpty(sourcePath)) return "";
            string root = RootDir();
            string baseName = SafeName(Path.GetFileNameWithoutExtension(sourcePath));
            string dir = Path.Combine(root, baseName);
            try
            {
                string metaPath = Path.Combine(dir, "meta.json");
                if (File.Exists(metaPath))
                {
                    JObject meta = JObject.Parse(File.ReadAllText(metaPath, Encoding.UTF8));
                    string owner = meta["source"] == null ? "" : meta["source"].ToString();
                    // An empty source field counts as owned by the caller, so the plain folder is
                    // kept.
                    if (owner.Length > 0 && !SamePath(owner, sourcePath))
                        dir = Path.Combine(root, baseName + "_" + PathToken(sourcePath));
                }
                else if (!Directory.Exists(dir))
                {
                    // The inequality check keeps a folder from being moved onto itself.
                    string legacy = Path.Combine(root, KeyFor(sourcePath));
                    if (legacy != dir && Directory.Exists(legacy)) MoveLegacy(legacy, dir, sourcePath);
                }
            }
            catch { }
            return dir;
        }

        /// <summary>
        /// Compares normalized full paths case-insensitively. If normalizing throws, the raw
        /// strings are compared the same way.
        /// </summary>
        private static bool SamePath(string a, string b)
        {
            try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
            catch { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Moves only when the old folder's meta.json names this same source. A missing or
        /// unreadable meta.json, or another owner, leaves it in place, and move failures are
        /// ignored.
        /// </summary>
        private static void MoveLegacy(string legacy, string dir, string sourcePath)
        {
            try
            {
                JObject meta = JObject.Parse(File.ReadAllText(Path.Combine(legacy, "meta.json"), Encoding.UTF8));
                string owner = meta["source"] == null ? "" : meta["source"].ToString();
                if (owner.Length == 0 || !SamePath(owner, sourcePath)) return;
                Directory.Move(legacy, dir);
            }
            catch { }
        }

        /// <summary>
        /// True only when the document is unchanged and at least one img-*.json exists.
        /// DocumentChanged resolves the folder too, so DocDir runs twice here.
        /// </summary>
        public static bool Has(string sourcePath)
        {
            try
            {
                if (DocumentChanged(sourcePath)) return false;
                string dir = DocDir(sourcePath);
                return dir.Length > 0 && Directory.Exists(dir) && Directory.GetFiles(dir, "img-*.json").Length > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds "fullpath|name|size|ticks#contenthash" with path and name lowercased. For a
        /// missing file, size and ticks stay -1, the name is empty, and ContentHash returns ""
        /// because size is negative.
        /// </summary>
        public static string DocStamp(string sourcePath)
        {
            if (string.IsNullOrEmpty(sourcePath)) return "";
            string path = sourcePath;
            long size = -1;
            long ticks = -1;
            string name = "";
            try
            {
                FileInfo fi = new FileInfo(sourcePath);
                // FullName normalizes the path even when the file does not exist, so relative and
                // absolute forms give the same stamp.
                path = fi.FullName;
                if (fi.Exists)
                {
                    size = fi.Length;
                    ticks = fi.LastWriteTimeUtc.Ticks;
                    name = fi.Name.ToLowerInvariant();
                }
            }
            catch { }
            // 路径 / 文件名 / 大小 / 修改时间共同决定当前文档所属缓存
            string memo = path.ToLowerInvariant() + "|" + name + "|" + size.ToString() + "|" + ticks.ToString();
            // 追加文件内容的 SHA1 哈希
            return memo + "#" + ContentHash(sourcePath, size, ticks, memo);
        }

        // 前缀相同且任一方内容哈希为空时仍视为同一份文件
        private static bool SameStamp(string a, string b)
        {
            if (a == b) return true;
            // LastIndexOf is used because the path part may itself contain '#'. For example
            // "p|n|10|5#abc" matches "p|n|10|5#" but not "p|n|10|5#def", and strings without any
            // '#' match only when identical.
            int ia = a.LastIndexOf('#');
            int ib = b.LastIndexOf('#');
            if (ia < 0 || ib < 0) return false;
            if (a.Substring(0, ia) != b.Substring(0, ib)) return false;
            string ha = a.Substring(ia + 1);
            string hb = b.Substring(ib + 1);
            return ha.Length == 0 || hb.Length == 0;
        }

        private static string ContentHash(string path, long size, long ticks, string memo)
        {
            // memo 已与大小及时间绑定，元数据变动时会自然换键
            if (size < 0 || size > HashLimit) return "";
            // The lock covers only dictionary access, not the file read, so two threads can hash
            // the same file at once. Both results are stored, and the later one replaces the
            // earlier.
            lock (StampLock)
            {
                StampMemo cached;
                if (ContentHashes.TryGetValue(memo, out cached) &&
                    (DateTime.UtcNow - cached.At).TotalSeconds < MemoSeconds)
                    return cached.Hash;
            }
            string hash = "";
            try
            {
                using (SHA1 sha = SHA1.Create())
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    byte[] buf = new byte[81920];
                    int n;
                    while ((n = fs.Read(buf, 0, buf.Length)) > 0) sha.TransformBlock(buf, 0, n, null, 0);
                    // Finishing with zero bytes completes the hash so sha.Hash can be read after
                    // the streamed TransformBlock calls.
                    sha.TransformFinalBlock(buf, 0, 0);
                    StringBuilder sb = new StringBuilder(40);
                    foreach (byte b in sha.Hash) sb.Append(b.ToString("x2"));
                    hash = sb.ToString();
                }
            }
            catch { hash = ""; }
            lock (StampLock)
            {
                // Above 512 entries the whole cache is cleared rather than evicting single
                // entries, which bounds memory at the cost of rehashing.
                if (ContentHashes.Count > 512) ContentHashes.Clear();
                ContentHashes[memo] = new StampMemo { Hash = hash, At = DateTime.UtcNow };
            }
            return hash;
        }

        /// <summary>
        /// Reports a change only when a non-empty saved stamp exists and differs. No folder, no
        /// meta.json, no stamp or any error counts as unchanged.
        /// </summary>
        public static bool DocumentChanged(string sourcePath)
        {
            try
            {
                string dir = DocDir(sourcePath);
                if (dir.Length == 0) return false;
                string metaPath = Path.Combine(dir, "meta.json");
                if (!File.Exists(metaPath)) return false;
                JObject meta = JObject.Parse(File.ReadAllText(metaPath, Encoding.UTF8));
                if (meta["stamp"] == null) return false;
                string saved = meta["stamp"].ToString();
                if (saved.Length == 0) return false;
                return !SameStamp(saved, DocStamp(sourcePath));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes the img-* PNG/JSON pairs and *_OCR*.docx outputs but keeps the folder and other
        /// files. It then rewrites meta.json with the current stamp, so DocumentChanged returns
        /// false afterwards.
        /// </summary>
        public static void Reset(string sourcePath)
        {
            try
            {
                string dir = DocDir(sourcePath);
                if (dir.Length == 0) return;
                if (Directory.Exists(dir))
                {
                    foreach (string file in Directory.GetFiles(dir, "img-*")) { try { File.Delete(file); } catch { } }
                    foreach (string file in Directory.GetFiles(dir, "*_OCR*.docx")) { try { File.Delete(file); } catch { } }
                }
                Directory.CreateDirectory(dir);
                WriteMeta(dir, sourcePath);
            }
            catch (Exception ex)
            {
                CommonHelper.AddLog("重置 OCR 缓存失败：" + ex.Message);
            }
        }

        public static void EnsureDocument(string sourcePath)
        {
            if (string.IsNullOrEmpty(sourcePath)) return;
            try
            {
                // Resetting only on a detected change keeps cached results while the document
                // stays the same.
                if (DocumentChanged(sourcePath)) Reset(sourcePath);
            }
            catch { }
        }

        public static bool Append(string sourcePath, Image img, string text, List<OcrLine> lines, OcrTableResult table)
        {
            // Convenience overload: encodes and hashes the image first, and a null key still
            // stores the text without an image or hash.
            return Append(sourcePath, KeyOf(img), text, lines, table);
        }

        // 计算图片的缩放 PNG 与哈希键
        public static OcrImageKey KeyOf(Image img)
        {
            // Returns null for a null image, a zero-sized image or a failed encode, and Append
            // then stores the result without a PNG or hash.
            if (img == null) return null;
            try
            {
                OcrImageKey key = new OcrImageKey();
                key.Png = EncodePng(img, out key.Scale);
                if (key.Png == null) return null;
                key.Hash = HashHex(key.Png);
                return key;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Scans every img-*.json in turn and returns the first whose hash matches. Unreadable
        /// files are skipped, and a changed document returns null before any scan.
        /// </summary>
        public static OcrStoredImage Find(string sourcePath, string hash)
        {
            if (string.IsNullOrEmpty(hash)) return null;
            try
            {
                if (DocumentChanged(sourcePath)) return null;
                string dir = DocDir(sourcePath);
                if (dir.Length == 0 || !Directory.Exists(dir)) return null;
                foreach (string jsonPath in Directory.GetFiles(dir, "img-*.json"))
                {
                    try
                    {
                        JObject obj = JObject.Parse(File.ReadAllText(jsonPath, Encoding.UTF8));
                        if (obj["hash"] != null && obj["hash"].ToString() == hash) return FromJson(obj);
                    }
                    catch { }
                }
            }
            catch { }
            return null;
        }

        public static bool Append(string sourcePath, OcrImageKey key, string text, List<OcrLine> lines, OcrTableResult table)
        {
            try
            {
                // EnsureDocument must run before DocDir and the hash check, so a changed
                // document's old images are cleared before matching or numbering.
                EnsureDocument(sourcePath);
                string dir = DocDir(sourcePath);
                if (dir.Length == 0) return false;
                Directory.CreateDirectory(dir);
                double scale = key == null ? 1 : key.Scale;
                byte[] png = key == null ? null : key.Png;
                string hash = key == null ? "" : key.Hash;
                // An image already stored is updated in place instead of duplicated. An empty hash
                // skips this check, so keyless results always add a new entry.
                if (hash.Length > 0 && HasHash(dir, hash))
                {
                    RefreshExisting(dir, hash, text, lines, table, scale);
                    WriteMeta(dir, sourcePath);
                    return true;
                }

                // Numbers continue after the highest existing one, and gaps are not reused, so
                // img-0001 and img-0003 lead to img-0004.
                int index = NextIndex(dir);
                string stem = string.Format("img-{0:0000}", index);
                // The PNG is written before its JSON; Load, Find and HasHash read only the JSON
                // files.
                if (png != null) File.WriteAllBytes(Path.Combine(dir, stem + ".png"), png);

                JObject obj = new JObject();
                obj["hash"] = hash;
                obj["engine"] = CurrentEngineId();
                obj["text"] = text ?? "";
                // Coordinates are stored in the downscaled PNG's pixel space, not the original
                // image's.
                obj["lines"] = LinesToJson(lines, scale);
                if (table != null) obj["table"] = TableToJson(table, scale);
                File.WriteAllText(Path.Combine(dir, stem + ".json"), obj.ToString(), Encoding.UTF8);
                // meta.json is rewritten on every store, so its stamp tracks the document's
                // current state.
                WriteMeta(dir, sourcePath);
                return true;
            }
            catch (Exception ex)
            {
                CommonHelper.AddLog("OCR 结果缓存失败：" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Records the owning source path, the current stamp that DocumentChanged compares against,
        /// and the text and table engine ids. Write failures are ignored.
        /// </summary>
        private static void WriteMeta(string dir, string sourcePath)
        {
            try
            {
                JObject meta = new JObject();
                meta["source"] = sourcePath ?? "";
                try { meta["name"] = Path.GetFileName(sourcePath); } catch { meta["name"] = ""; }
                meta["time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                meta["stamp"] = DocStamp(sourcePath);
                meta["text"] = OcrStructured.CurrentTextId();
                meta["table"] = OcrStructured.CurrentTableId();
                File.WriteAllText(Path.Combine(dir, "meta.json"), meta.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Scale is min(1, 1600 / longest side), so 4000x1000 gets 0.4 and becomes 1600x400, while
        /// smaller images keep scale 1. The white clear flattens transparent areas before drawing.
        /// Null or zero-sized images and drawing errors give null, and scale stays 1.
        /// </summary>
        private static byte[] EncodePng(Image img, out double scale)
        {
            scale = 1;
            if (img == null) return null;
            try
            {
                int width = img.Width;
                int height = img.Height;
                if (width <= 0 || height <= 0) return null;
                scale = Math.Min(1.0, (double)MaxSide / Math.Max(width, height));
                int w = Math.Max(1, (int)Math.Round(width * scale));
                int h = Math.Max(1, (int)Math.Round(height * scale));
                using (Bitmap bmp = new Bitmap(w, h))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.Clear(Color.White);
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.DrawImage(img, 0, 0, w, h);
                    }
                    using (MemoryStream ms = new MemoryStream())
                    {
                        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        return ms.ToArray();
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The first 12 bytes of SHA1 over the PNG bytes, as 24 hex chars, identify an image within
        /// a document folder.
        /// </summary>
        private static string HashHex(byte[] data)
        {
            using (SHA1 sha = SHA1.Create())
            {
                byte[] hash = sha.ComputeHash(data);
                StringBuilder sb = new StringBuilder(24);
                for (int i = 0; i < 12; i++) sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Linear scan of the stored JSON files; unreadable files are skipped rather than failing
        /// the check.
        /// </summary>
        private static bool HasHash(string dir, string hash)
        {
            foreach (string jsonPath in Directory.GetFiles(dir, "img-*.json"))
            {
                try
                {
                    JObject obj = JObject.Parse(File.ReadAllText(jsonPath, Encoding.UTF8));
                    if (obj["hash"] != null && obj["hash"].ToString() == hash) return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Uses the text engine id when text recognition is enabled and the table engine id
        /// otherwise. Any exception gives "".
        /// </summary>
        private static string CurrentEngineId()
        {
            try { return OcrSettings.TextEnabled ? OcrStructured.CurrentTextId() : OcrStructured.CurrentTableId(); }
            catch { return ""; }
        }

        /// <summary>
        /// Updates only the first readable entry with the hash. A different engine replaces text
        /// and lines, and a table is written when the engine changed or none was stored. Otherwise
        /// the file is rewritten unchanged. Read errors move on to the next file, and the break
        /// stops after the first successful write.
        /// </summary>
        private static void RefreshExisting(string dir, string hash, string text, List<OcrLine> lines, OcrTableResult table, double scale)
        {
            string engine = CurrentEngineId();
            foreach (string jsonPath in Directory.GetFiles(dir, "img-*.json"))
            {
                try
                {
                    JObject obj = JObject.Parse(File.ReadAllText(jsonPath, Encoding.UTF8));
                    if (obj["hash"] == null || obj["hash"].ToString() != hash) continue;
                    bool engineChanged = obj["engine"] == null || obj["engine"].ToString() != engine;
                    if (engineChanged)
                    {
                        obj["engine"] = engine;
                        obj["text"] = text ?? "";
                        obj["lines"] = LinesToJson(lines, scale);
                    }
                    if (table != null && (engineChanged || obj["table"] == null)) obj["table"] = TableToJson(table, scale);
                    File.WriteAllText(jsonPath, obj.ToString(), Encoding.UTF8);
                }
                catch { continue; }
                break;
            }
        }

        /// <summary>
        /// Stems that do not parse as numbers after "img-" are ignored, and an empty folder gives
        /// 1.
        /// </summary>
        private static int NextIndex(string dir)
        {
            int max = 0;
            foreach (string jsonPath in Directory.GetFiles(dir, "img-*.json"))
            {
                string stem = Path.GetFileNameWithoutExtension(jsonPath);
                int n;
                if (stem.StartsWith("img-") && int.TryParse(stem.Substring(4), out n) && n > max) max = n;
            }
            return max + 1;
        }

        public static List<OcrStoredImage> Load(string sourcePath)
        {
            List<OcrStoredImage> list = new List<OcrStoredImage>();
            try
            {
                if (DocumentChanged(sourcePath)) return list;
                string dir = DocDir(sourcePath);
                if (dir.Length == 0 || !Directory.Exists(dir)) return list;
                string[] files = Directory.GetFiles(dir, "img-*.json");
                // Ordinal sort of the zero-padded names puts entries in the order they were
                // numbered, as long as the numbers stay within four digits.
                Array.Sort(files, StringComparer.Ordinal);
                foreach (string jsonPath in files)
                {
                    try
                    {
                        JObject obj = JObject.Parse(File.ReadAllText(jsonPath, Encoding.UTF8));
                        list.Add(FromJson(obj));
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                CommonHelper.AddLog("读取 OCR 缓存失败：" + ex.Message);
            }
            return list;
        }

        /// <summary>
        /// Finds the PNG whose sibling JSON has the stored hash. A PNG without its JSON, or a null
        /// stored image, throws and ends the search with "".
        /// </summary>
        public static string ImagePath(string sourcePath, OcrStoredImage stored)
        {
            try
            {
                string dir = DocDir(sourcePath);
                if (dir.Length == 0) return "";
                foreach (string pngPath in Directory.GetFiles(dir, "img-*.png"))
                {
                    string stem = Path.GetFileNameWithoutExtension(pngPath);
                    JObject obj = JObject.Parse(File.ReadAllText(Path.Combine(dir, stem + ".json"), Encoding.UTF8));
                    if (obj["hash"] != null && obj["hash"].ToString() == stored.Hash) return pngPath;
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Deletes a folder only when its source file is gone and the folder's last write time is
        /// older than the given number of days. Folders whose source still exists are kept at any
        /// age, and folders without readable meta.json are skipped.
        /// </summary>
        public static void Prune(int days)
        {
            try
            {
                string root = RootDir();
                if (!Directory.Exists(root)) return;
                DateTime limit = DateTime.Now.AddDays(-days);
                foreach (string dir in Directory.GetDirectories(root))
                {
                    try
                    {
                        JObject meta = JObject.Parse(File.ReadAllText(Path.Combine(dir, "meta.json"), Encoding.UTF8));
                        string src = meta["source"] == null ? "" : meta["source"].ToString();
                        if (src.Length > 0 && File.Exists(src)) continue;
                        if (Directory.GetLastWriteTime(dir) < limit) Directory.Delete(dir, true);
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                CommonHelper.AddLog("清理 OCR 缓存失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Short keys keep the files small: t text, l left, o top, w width, h height. A null list
        /// gives an empty array.
        /// </summary>
        private static JArray LinesToJson(List<OcrLine> lines, double scale)
        {
            JArray arr = new JArray();
            if (lines == null) return arr;
            foreach (OcrLine line in lines)
            {
                JObject o = new JObject();
                o["t"] = line.Text ?? "";
                o["l"] = Scale(line.Left, scale);
                o["o"] = Scale(line.Top, scale);
                o["w"] = Scale(line.Width, scale);
                o["h"] = Scale(line.Height, scale);
                arr.Add(o);
            }
            return arr;
        }

        /// <summary>
        /// Header lines use the same keys as LinesToJson. Cell row and column spans are grid
        /// indices and stay unscaled, while cell polygon points are scaled.
        /// </summary>
        private static JObject TableToJson(OcrTableResult table, double scale)
        {
            JObject obj = new JObject();
            JArray header = new JArray();
            foreach (OcrLine h in table.Header)
            {
                JObject o = new JObject();
                o["t"] = h.Text ?? "";
                o["l"] = Scale(h.Left, scale);
                o["o"] = Scale(h.Top, scale);
                o["w"] = Scale(h.Width, scale);
                o["h"] = Scale(h.Height, scale);
                header.Add(o);
            }
            obj["header"] = header;
            JArray cells = new JArray();
            foreach (OcrCell c in table.Cells)
            {
                JObject o = new JObject();
                o["t"] = c.Text ?? "";
                o["r1"] = c.RowStart;
                o["r2"] = c.RowEnd;
                o["c1"] = c.ColStart;
                o["c2"] = c.ColEnd;
                JArray pts = new JArray();
                foreach (Point p in c.Points)
                {
                    JObject q = new JObject();
                    q["x"] = Scale(p.X, scale);
                    q["y"] = Scale(p.Y, scale);
                    pts.Add(q);
                }
                o["p"] = pts;
                cells.Add(o);
            }
            obj["cells"] = cells;
            return obj;
        }

        /// <summary>
        /// Missing strings read as "" and missing numbers as 0. A table is built only when "table"
        /// is an object. Values come back in the stored PNG's pixel space and are not scaled back
        /// up.
        /// </summary>
        private static OcrStoredImage FromJson(JObject obj)
        {
            OcrStoredImage img = new OcrStoredImage();
            img.Hash = obj["hash"] == null ? "" : obj["hash"].ToString();
            img.Engine = obj["engine"] == null ? "" : obj["engine"].ToString();
            img.Text = obj["text"] == null ? "" : obj["text"].ToString();
            JArray lines = obj["lines"] as JArray;
            if (lines != null)
            {
                foreach (JToken t in lines)
                {
                    OcrLine line = new OcrLine();
                    line.Text = Text(t, "t");
                    line.Left = Int(t, "l");
                    line.Top = Int(t, "o");
                    line.Width = Int(t, "w");
                    line.Height = Int(t, "h");
                    img.Lines.Add(line);
                }
            }
            JObject table = obj["table"] as JObject;
            if (table != null)
            {
                OcrTableResult tr = new OcrTableResult();
                JArray header = table["header"] as JArray;
                if (header != null)
                {
                    foreach (JToken t in header)
                    {
                        OcrLine h = new OcrLine();
                        h.Text = Text(t, "t");
                        h.Left = Int(t, "l");
                        h.Top = Int(t, "o");
                        h.Width = Int(t, "w");
                        h.Height = Int(t, "h");
                        tr.Header.Add(h);
                    }
                }
                JArray cells = table["cells"] as JArray;
                if (cells != null)
                {
                    foreach (JToken t in cells)
                    {
                        OcrCell c = new OcrCell();
                        c.Text = Text(t, "t");
                        c.RowStart = Int(t, "r1");
                        c.RowEnd = Int(t, "r2");
                        c.ColStart = Int(t, "c1");
                        c.ColEnd = Int(t, "c2");
                        JArray pts = t["p"] as JArray;
                        if (pts != null)
                        {
                            foreach (JToken q in pts)
                                c.Points.Add(new Point(Int(q, "x"), Int(q, "y")));
                        }
                        tr.Cells.Add(c);
                    }
                }
                img.Table = tr;
            }
            return img;
        }

        /// <summary>
        /// Only shrinks, so a scale of 1 leaves values alone; 250 at scale 0.4 gives 100.
        /// </summary>
        private static int Scale(int value, double scale)
        {
            return scale < 1 ? (int)Math.Round(value * scale) : value;
        }

        private static string Text(JToken token, string name)
        {
            return token[name] == null ? "" : token[name].ToString();
        }

        /// <summary>
        /// Parses the token's string form, so a missing or non-integer value such as "12.5" gives
        /// 0.
        /// </summary>
        private static int Int(JToken token, string name)
        {
            JToken t = token[name];
            if (t == null) return 0;
            int n;
            return int.TryParse(t.ToString(), out n) ? n : 0;
        }
    }

    /// <summary>
    /// One recognized text line with its bounding box; Right and Bottom are derived from the box's
    /// position and size.
    /// </summary>
    public class OcrLine
    {
        public string Text = "";
        public int Left;
        public int Top;
        public int Width;
        public int Height;
        public int Right { get { return Left + Width; } }
        public int Bottom { get { return Top + Height; } }
    }

    public class OcrCell
    {
        public int RowStart;
        public int RowEnd;
        public int ColStart;
        public int ColEnd;
        public string Text = "";
        public List<Point> Points = new List<Point>();
    }

    public class OcrTableResult
    {
        public List<OcrLine> Header = new List<OcrLine>();
        public List<OcrCell> Cells = new List<OcrCell>();

        /// <summary>
        /// The largest RowEnd over all cells, so RowEnd works as an exclusive end: a cell with rows
        /// 0 to 2 covers rows 0 and 1.
        /// </summary>
        public int RowCount
        {
            get
            {
                int n = 0;
                foreach (OcrCell c in Cells) if (c.RowEnd > n) n = c.RowEnd;
                return n;
            }
        }

        public int ColCount
        {
            get
            {
                int n = 0;
                foreach (OcrCell c in Cells) if (c.ColEnd > n) n = c.ColEnd;
                return n;
            }
        }

        /// <summary>
        /// Each cell's text goes only into its top-left slot, and other slots it spans stay null.
        /// With no cells the grid is 0x0.
        /// </summary>
        public string[,] ToGrid()
        {
            string[,] grid = new string[RowCount, ColCount];
            foreach (OcrCell c in Cells)
            {
                // Skips cells whose start lies at or beyond the computed size, which would
                // otherwise index outside the grid.
                if (c.RowStart < RowCount && c.ColStart < ColCount)
                    grid[c.RowStart, c.ColStart] = c.Text;
            }
            return grid;
        }
    }

    /// <summary>识别接口信息</summary>
    public class OcrInterfaceInfo
    {
        public string Id = "";
        public string Vendor = "";
        public string Name = "";
        public string Capability = "";
        public bool HasPosition;
        public bool HasTable;
        public string ConsoleHint = "";
        public string Endpoint = "";
        public string Price = "";

        /// <summary>
        /// Shows vendor, name and capability on one line, e.g. "V · N  [C]".
        /// </summary>
        public override string ToString()
        {
            return Vendor + " · " + Name + "  [" + Capability + "]";
        }
    }
}
