using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using CommonTools;
using WordCount.Tools;

namespace WordCount
{
    /// <summary>
    /// OCR 统一入口：各计数器都从这里识别图片里的文字。
    /// 按厂商设置选引擎，结果按文档缓存，表格图另走表格识别。
    /// </summary>
    public class OcrManager
    {
        private static readonly object InstanceLock = new object();
        private static OcrManager instance;
        private List<AbstractOcr> ocrs;

        private OcrManager() { }

        public static OcrManager getInstance()
        {
            lock (InstanceLock)
            {
                if (instance == null) instance = new OcrManager();
                return instance;
            }
        }

        /// <summary>
        /// 识别图片里的文字：没有文字返回 ""，识别失败返回 null。
        /// 只有高级专业版并且填好了所选厂商的凭据才会识别。
        /// </summary>
        public string doOCR(Image img, Progressor<string> progressor, string sourcePath)
        {
            if (img == null || !LicenseService.HasSenior() || !OcrSettings.HasSelectedVendor) return "";
            return Recognize(img, progressor, sourcePath);
        }

        internal string Recognize(Image img, Progressor<string> progressor, string sourcePath)
        {
            try
            {
                //同一份文档里识别过的图直接用缓存，不再请求。
                OcrImageKey key = OcrResultStore.KeyOf(img);
                OcrStoredImage stored = OcrResultStore.Find(sourcePath, key == null ? null : key.Hash);
                bool wantTable = OcrSettings.TableEnabled && OcrTableDetector.LooksLikeTable(img);
                string engine = OcrSettings.TextEnabled ? OcrStructured.CurrentTextId() : OcrStructured.CurrentTableId();
                if (stored != null && stored.Engine == engine && (stored.Table != null || !wantTable)) return stored.Text;
                if (progressor.NeedStop) return "";

                string text = "";
                List<OcrLine> lines = null;
                if (OcrSettings.TextEnabled)
                {
                    AbstractOcr ocr = Pick();
                    text = ocr == null ? null : ocr.recognize(img, progressor);
                    if (text == null) return null;
                    lines = new List<OcrLine>(ocr.LastLines);
                }
                OcrTableResult table = null;
                if (wantTable && !progressor.NeedStop)
                {
                    string error;
                    table = OcrStructured.RecognizeTable(img, out error);
                    if (table == null) CommonHelper.AddLog("表格识别失败：" + error);
                    else if (!OcrSettings.TextEnabled) text = TableText(table);
                    if (table == null && !OcrSettings.TextEnabled) return null;
                }
                if (key != null && (lines != null || table != null)) OcrResultStore.Append(sourcePath, key, text, lines, table);
                return text;
            }
            catch (Exception e)
            {
                Log.getInstance().record("OCR:" + e.Message, Log.LEVEL.ERROR);
                return null;
            }
        }

        //引擎用到时才创建（百度引擎一创建就会去换 token）；所选厂商的优先级最高，演示引擎默认不可用。
        private AbstractOcr Pick()
        {
            if (ocrs == null) ocrs = new List<AbstractOcr> { new BaiduAcurRealOcr(), new YoudaoRealOcr(), new BaiduAcurDemoOcr(), new YoudaoDemoOcr() };
            foreach (AbstractOcr ocr in ocrs)
            {
                if (ocr is BaiduAcurRealOcr) ocr.setPriority(OcrSettings.IsBaidu ? 2 : 1);
                else if (ocr is YoudaoRealOcr) ocr.setPriority(OcrSettings.IsYoudao ? 2 : 1);
            }
            ocrs.Sort();
            for (int i = ocrs.Count - 1; i >= 0; i--)
                if (ocrs[i].isAvailable) return ocrs[i];
            return null;
        }

        //只开了表格识别时，表格里的文字就是这张图的文字。
        private static string TableText(OcrTableResult table)
        {
            StringBuilder sb = new StringBuilder();
            foreach (OcrLine h in table.Header) sb.Append(h.Text).Append(' ');
            foreach (OcrCell c in table.Cells) sb.Append(c.Text).Append(' ');
            return sb.ToString();
        }
    }
}
