/*
 * Chooses a counter for each document type and turns extracted text into counts. count clears the
 * item, asks the subclass's extractContent for plain text, and then wordCount writes character,
 * Asian, non-Asian and total counts onto the CountObject and marks it counted. Text that is null
 * or empty leaves the counts at zero and the status empty.
 */
using System;
using System.Text.RegularExpressions;
using WordCount.Tools;

namespace WordCount
{
    abstract class AbstractWordCounter : InterfaceWordCounter
    {
        /// <summary>
        /// Returns null for types that have no counter, such as TYPE_GIF or the 0 given to unknown
        /// extensions, so callers must handle a null result.
        /// </summary>
        public static InterfaceWordCounter makeCounter(int objectType)
        {
            switch (objectType)
            {
                case CountObject.TYPE_DOC: case CountObject.TYPE_DOCX: return new DocWordCounter();
                case CountObject.TYPE_PDF: return new PdfWordCounter();
                case CountObject.TYPE_XLS: case CountObject.TYPE_XLSX: return new XlsWordCounter();
                case CountObject.TYPE_PPT: case CountObject.TYPE_PPTX: return new PptWordCounter();
                case CountObject.TYPE_TXT: return new TxtWordCounter();
                case CountObject.TYPE_JPG:case CountObject.TYPE_PNG: return new ImageWordCounter(); 
                default: return null;
            }
        }
        public virtual void wordCount(CountObject countObject, String extractedText, Progressor<string> progressWatcher)
        {
            #region "统计字数"
            //针对util里的extract抽取出的字符串进行字数统计
            countObject.StatusText = "正在计算字数";
            progressWatcher.Report("正在计算字数");
            int asianCount = 0;
            int nonAsianCount = 0;
            int characterCount = 0;
            #region 计算字符数(统计不计空格的所有字符)
            // Counts every UTF-16 code unit from '!' upward, which leaves out spaces, tabs and
            // line breaks; for example "ab 中文" gives 4.
            string characterPattern = @"[\u0021-\uFFFF]";
            characterCount = Regex.Matches(extractedText, characterPattern).Count;
            countObject.CharacterCount = characterCount;

            #endregion

            #region 计算中朝文字字数
            //Match属于中日韩文字
            string asianPattern = @"[\u3000-\uD7FF\uF900-\uFAFF]";
            asianCount = Regex.Matches(extractedText, asianPattern).Count;
            countObject.AsianWordCount = asianCount;
            #endregion
            #region 计算其余字数
            //计算\S字母数
            string nonAsianPattern = @"[^\s\u3000-\uD7FF\uF900-\uFAFF]+";
            // Each run of non-space characters outside the CJK ranges counts as one word, so "ab
            // 中文" gives 1 here and 2 Asian, for a total of 3.
            nonAsianCount = Regex.Matches(extractedText, nonAsianPattern).Count;
            countObject.NonAsianWordCount = nonAsianCount;
            #endregion
            countObject.TotalWordCount = asianCount + nonAsianCount;//总和
            #endregion


        }


        public virtual void count(CountObject countObject, Progressor<string> progressWatcher)
        {
            // Skips items already marked with the counted status, so running the count again does
            // not repeat extraction.
            if (!countObject.StatusText.Equals("已统计"))//如果没被统计过，则统计内容字数
            {
                countObject.clearState();
                string extractedText = extractContent(countObject,progressWatcher);
                if (extractedText != null && !extractedText.Equals(""))
                {
                    wordCount(countObject, extractedText, progressWatcher);
                    countObject.StatusText = "已统计";
                    progressWatcher.Report("已统计");
                }
            }
        }


        public abstract string extractContent(CountObject countObject,Progressor<string> progressWatcher);

    }
}
