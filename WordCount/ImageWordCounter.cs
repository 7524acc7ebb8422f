/*
 * Counts text in image files by running the whole image through OcrManager. This happens only when
 * the senior license, a selected OCR vendor and the doOCR setting are all present; otherwise no
 * text is counted. Every image counts as one page, and a file that can't be read gives empty text
 * instead of an error.
 */
using CommonTools;
using System;
using System.Drawing;
using System.IO;
using WordCount.Tools;

namespace WordCount
{
    class ImageWordCounter: AbstractWordCounter
    {

        public override String extractContent(CountObject countObject, Progressor<String> progressWatcher)
        {
            // All three conditions must hold. If any fails, an empty string is returned, so the
            // image adds no words while still counting as one page.
            if (!LicenseService.HasSenior() || !OcrSettings.HasSelectedVendor || !IniHelper.GetValue("COUNT_TYPE", "doOCR").Equals("yes"))
            {
                countObject.StatusText = "OCR 接口未开启，图片文字不计入统计";
                progressWatcher.Report("OCR 接口未开启，图片文字不计入统计");
                countObject.PageCount = 1;
                return "";
            }
            String content = "";
            FileStream fileStream=null;
            try
            {
                countObject.StatusText = "正在识别图片中的文字";
                progressWatcher.Report("正在识别图片中的文字");               
                fileStream = new FileStream(countObject.FullPathName, FileMode.Open, FileAccess.Read);
                Image img = Image.FromStream(fileStream);
                content = OcrManager.getInstance().doOCR(img, progressWatcher, countObject.FullPathName);
                img.Dispose();
                if (content!=null&&!content.Equals(""))
                {
                    countObject.OcrText = countObject.OcrText + content + "\n";
                }
                else
                {
                    countObject.StatusText = "图片中未扫描到文字";
                    progressWatcher.Report("图片中未扫描到文字");
                    System.Threading.Thread.Sleep(2000);
                }
                // The stream is closed only after the image is disposed, because an image from
                // Image.FromStream needs its stream open for as long as the image lives.
                if (fileStream != null)
                {
                    fileStream.Close();
                }                
            }
            catch (Exception)
            {
                if (fileStream != null)
                {
                    fileStream.Close();
                }
                // Any failure, whether in reading or in OCR, is reported as the file being busy.
                // The result is reset to empty after a 2-second pause.
                countObject.StatusText = "文件可能正被别的程序编辑,已跳过";
                progressWatcher.Report("文件可能正被别的程序编辑,已跳过");
                content = "";
                System.Threading.Thread.Sleep(2000);
            }
            countObject.PageCount = 1;
            return content;
        }
    }
}
