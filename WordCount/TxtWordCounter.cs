/*
 * Reads a plain-text file whole and returns it for counting as one page. A read failure gives
 * empty text after a busy-file message.
 */
using System;
using System.IO;
using System.Text;
using WordCount.Tools;

namespace WordCount
{
    class TxtWordCounter: AbstractWordCounter
    {
        public override String extractContent(CountObject countObject, Progressor<String> progressWatcher)
        {
            String content = null;
            try
            {
                countObject.StatusText = "正在读取文档中的文字";
                progressWatcher.Report("正在读取文档中的文字");
                // Bytes are decoded with Encoding.Default unless a byte order mark names another
                // encoding.
                content = File.ReadAllText(countObject.FullPathName, Encoding.Default);
            }
            catch (Exception)
            {
                countObject.StatusText = "正被别的程序编辑,已跳过";
                progressWatcher.Report("正被别的程序编辑,已跳过");
                System.Threading.Thread.Sleep(3000);
                content = "";
            }
            countObject.PageCount = 1;
            return content;
        }
    }
}
