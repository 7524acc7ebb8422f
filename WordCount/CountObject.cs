/*
 * Represents one file in the tree, holding its disk metadata and its counting results. The
 * constructor reads the path, size and timestamps from disk and maps the lower-cased extension to
 * a TYPE_ code and an icon. count later passes the object to the counter chosen for that code, and
 * the counter writes the count properties back onto it. compareNode and getFieldStringByType turn
 * a FIELD_ code into a comparison or a display string, and getTypeByLabel turns a column header
 * into such a code.
 */
using System;
using System.IO;
using System.Drawing;
using System.Runtime.InteropServices;
using WordCount.Tools;

namespace WordCount
{
    public class CountObject : AbstractListItem
    {
        /// <summary>
        /// Type codes are chosen from the extension, and 0 means unrecognized. TYPE_GIF is assigned
        /// but makeCounter has no counter for it.
        /// </summary>
        public const int TYPE_PDF = 1;
        public const int TYPE_DOC = 2;
        public const int TYPE_DOCX = 3;
        public const int TYPE_XLS = 4;
        public const int TYPE_XLSX = 5;
        public const int TYPE_PPT = 6;
        public const int TYPE_PPTX = 7;
        public const int TYPE_JPG = 8;
        public const int TYPE_GIF = 9;
        public const int TYPE_TXT = 10;
        public const int TYPE_PNG = 11;

        private String fullPathName;
        private String fileName;
        private String extension;
        private long fileSize;
        private String fileSizeStr;
        private System.Drawing.Image typeImage;
        private int objectType;
        private DateTime fileCreateDatetime;
        private string fileCreateDatetimeStr;
        private DateTime fileRevDatetime;
        private string fileRevDatetimeStr;

        //计数属性
        private String statusText = "未统计";
        private int pageCount;//页数
        private int nonAsianWordCount;
        private int asianWordCount;
        private int totalWordCount;
        private int characterCount;

        private string ocrText = "";
        /// <summary>
        /// Windows natural-order comparison, so names with digits sort numerically: "file2" comes
        /// before "file10", unlike ordinal comparison.
        /// </summary>
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        private static extern int StrCmpLogicalW(String psz1, String psz2);
        public Image TypeImage { get => typeImage; set => typeImage = value; }
        public string FullPathName { get => fullPathName; set => fullPathName = value; }
        public string FileName { get => fileName; set => fileName = value; }
        public long FileSize
        {
            get => fileSize;
            // Setting the size also refreshes FileSizeStr, which keeps the two in step; set the
            // size through this property rather than through the field.
            set
            {
                fileSize = value;
                FileSizeStr = CommonHelper.GetFileSize(fileSize);//同时计算此值
            }
        }

        public string FileSizeStr { get => fileSizeStr; set => fileSizeStr = value; }
        public DateTime FileCreateDatetime { get => fileCreateDatetime; set => fileCreateDatetime = value; }
        public string FileCreateDatetimeStr { get => fileCreateDatetimeStr; set => fileCreateDatetimeStr = value; }
        public int NonAsianWordCount { get => nonAsianWordCount; set => nonAsianWordCount = value; }
        public int AsianWordCount { get => asianWordCount; set => asianWordCount = value; }
        public int TotalWordCount { get => totalWordCount; set => totalWordCount = value; }
        public int CharacterCount { get => characterCount; set => characterCount = value; }
        public int PageCount { get => pageCount; set => pageCount = value; }
        public int ObjectType { get => objectType; set => objectType = value; }
        public DateTime FileRevDatetime { get => fileRevDatetime; set => fileRevDatetime = value; }
        public string FileRevDatetimeStr { get => fileRevDatetimeStr; set => fileRevDatetimeStr = value; }
        public string StatusText { get => statusText; set => statusText = value; }
        public string OcrText { get => ocrText; set => ocrText = value; }

        public CountObject(String wholeFilePathName)
        {
            // The extension is lower-cased so that "REPORT.DOCX" still matches the ".docx" branch
            // below.
            fullPathName = Path.GetFullPath(wholeFilePathName);
            extension = Path.GetExtension(wholeFilePathName).ToLower();
            fileName = Path.GetFileName(wholeFilePathName);




            // FileInfo.Length throws if the path does not exist or is a directory, so the
            // constructor requires an existing file.
            FileInfo fileInfo = new FileInfo(wholeFilePathName);
            FileSize = fileInfo.Length;
            fileCreateDatetime = fileInfo.CreationTime;
            // The text copies of the dates use a fixed 24-hour format, which the list shows
            // directly.
            fileCreateDatetimeStr = FileCreateDatetime.ToString("yyyy-MM-dd HH:mm:ss");

            fileRevDatetime = fileInfo.LastWriteTime;
            fileRevDatetimeStr = FileRevDatetime.ToString("yyyy-MM-dd HH:mm:ss");
            statusText = "未统计";
            ocrText = "";

            if (extension.Equals(".doc"))
            { ObjectType = TYPE_DOC; TypeImage = WordCount.Properties.Resources.doc; }
            else if (extension.Equals(".docx"))
            {
                ObjectType = TYPE_DOCX; TypeImage = WordCount.Properties.Resources.docx;
            }
            else if (extension.Equals(".pdf"))
            {
                ObjectType = TYPE_PDF; TypeImage = WordCount.Properties.Resources.pdf;
            }
            else if (extension.Equals(".xls"))
            {
                ObjectType = TYPE_XLS; TypeImage = WordCount.Properties.Resources.xls;
            }
            else if (extension.Equals(".xlsx"))
            {
                ObjectType = TYPE_XLSX; TypeImage = WordCount.Properties.Resources.xlsx;
            }
            else if (extension.Equals(".ppt"))
            {
                ObjectType = TYPE_PPT; TypeImage = WordCount.Properties.Resources.ppt;
            }
            else if (extension.Equals(".pptx"))
            {
                ObjectType = TYPE_PPTX; TypeImage = WordCount.Properties.Resources.pptx;
            }
            else if (extension.Equals(".txt"))
            {
                ObjectType = TYPE_TXT; TypeImage = WordCount.Properties.Resources.txt;
            }
            else if (extension.Equals(".jpg") || extension.Equals(".jpeg"))
            {
                // Both .jpg and .jpeg share TYPE_JPG and its icon.
                ObjectType = TYPE_JPG; TypeImage = WordCount.Properties.Resources.jpeg;
            }
            else if (extension.Equals(".gif"))
            {
                ObjectType = TYPE_GIF; TypeImage = WordCount.Properties.Resources.gif;
            }
            else if (extension.Equals(".png"))
            {
                ObjectType = TYPE_PNG; TypeImage = WordCount.Properties.Resources.png;
            }
            else
            {
                // Unknown extensions get type 0 and no icon; counting such an object finds no
                // counter and ends in the error status.
                ObjectType = 0; TypeImage = null;
            }
        }


        /// <summary>
        /// Resets the status to an empty string, not the initial not-counted text.
        /// CountObject.count relies on that empty status to mark a file that yielded no text as
        /// counted.
        /// </summary>
        public override void clearState()
        {
            StatusText = "";
            AsianWordCount = NonAsianWordCount = CharacterCount
                = PageCount = TotalWordCount = 0;
            ocrText = "";
        }

        public override int compareNode(AbstractListItem listNode, int sortColumnType)
        {
            // Any other node type compares as equal (0), and so does any unrecognized sort code.
            if (listNode is CountObject)
            {
                CountObject countObject = (CountObject)listNode;
                switch (sortColumnType)
                {
                    case FIELD_FILE_NAME: return StrCmpLogicalW(fileName, countObject.fileName);
                    case FIELD_EXTENSION: return extension.CompareTo(countObject.extension);
                    case FIELD_FILE_SIZE: return fileSize.CompareTo(countObject.fileSize);
                    // The display size string is sorted by the byte count, so the order follows
                    // real size rather than text.
                    case FIELD_FILE_SIZE_STR: return fileSize.CompareTo(countObject.fileSize);//(int)指数型 跨度不均匀  字符串型为阶段不均 
                    // The icon column sorts by extension because the image itself has no order.
                    case FIELD_TYPE_IMAGE: return extension.CompareTo(countObject.extension);
                    case FIELD_OBJECT_TYPE: return objectType.CompareTo(countObject.objectType);
                    case FIELD_FILE_CREATE_DATETIME: return fileCreateDatetime.CompareTo(countObject.fileCreateDatetime);
                    case FIELD_FILE_REV_DATETIME: return fileRevDatetime.CompareTo(countObject.fileRevDatetime);
                    // Status uses culture-sensitive string comparison, which groups the counted,
                    // not-counted, blank and error rows together.
                    case FIELD_STATUS_TEXT: return statusText.CompareTo(countObject.statusText);
                    case FIELD_PAGE_COUNT: return pageCount.CompareTo(countObject.pageCount);
                    case FIELD_NON_ASIAN_COUNT: return nonAsianWordCount.CompareTo(countObject.nonAsianWordCount);
                    case FIELD_ASIAN_COUNT: return asianWordCount.CompareTo(countObject.asianWordCount);
                    case FIELD_TOTAL_COUNT: return totalWordCount.CompareTo(countObject.totalWordCount);
                    case FIELD_CHAR_COUNT: return characterCount.CompareTo(countObject.characterCount);
                    default: return 0;//不排
                }


            }
            return 0;
        }
        public override void count(Tools.Progressor<string> progressWatcher)
        {
            // makeCounter returns null for GIF and for type 0, so the call below throws and the
            // catch records the skipped-with-error status.
            InterfaceWordCounter wordCounter = AbstractWordCounter.makeCounter(ObjectType);
            try
            {
                wordCounter.count(this, progressWatcher);
                // An extractor that returned null or empty text leaves the status blank after
                // clearState; this case is still recorded as counted, with zero counts.
                if (statusText == null || statusText.Equals(""))
                {
                    statusText = "已统计";
                }
            }
            catch (Exception)
            {
                // Any exception from extraction or counting wipes the partial counts before
                // setting the error-skip status, so no half-filled numbers remain.
                clearState();
                statusText = "出错跳过";
            }
        }
        public override string ToString()
        {
            // Builds one tab-separated line in a fixed order: path, size text, total, characters,
            // non-Asian, Asian, pages, status and modification time.
            return FullPathName + "\t" + fileSizeStr + "\t" + TotalWordCount.ToString() + "\t" + CharacterCount.ToString() + "\t"
                + NonAsianWordCount.ToString() + "\t" + AsianWordCount.ToString() + "\t" + PageCount.ToString() + "\t"
                + StatusText + "\t" + FileRevDatetimeStr;

        }

        /// <summary>
        /// Maps a column header caption to a FIELD_ code. Any other caption yields 0, which
        /// FileListModel.SortColumn treats as not sortable.
        /// </summary>
        public static int getTypeByLabel(String label)
        {
            if (label.Equals("文件名")) return FIELD_FILE_NAME;
            else if (label.Equals("文件大小")) return FIELD_FILE_SIZE;
            else if (label.Equals("状态")) return FIELD_STATUS_TEXT;
            else if (label.Equals("最后修改时间")) return FIELD_FILE_REV_DATETIME;
            else if (label.Equals("创建时间")) return FIELD_FILE_CREATE_DATETIME;
            else if (label.Equals("字数")) return FIELD_TOTAL_COUNT;
            else if (label.Equals("字符数(不计空格)")) return FIELD_CHAR_COUNT;
            else if (label.Equals("英文字数")) return FIELD_NON_ASIAN_COUNT;
            else if (label.Equals("中朝")) return FIELD_ASIAN_COUNT;
            else if (label.Equals("页数")) return FIELD_PAGE_COUNT;
            else return 0;

        }

        /// <summary>
        /// Returns null for unrecognized codes. Dates here use DateTime's default culture format
        /// rather than the fixed-format strings kept in the Str fields.
        /// </summary>
        public override string getFieldStringByType(int fieldType)
        {
            switch (fieldType)
            {
                case FIELD_FILE_NAME: return fileName;
                case FIELD_EXTENSION: return extension;
                case FIELD_FILE_SIZE: return fileSize.ToString();
                case FIELD_FILE_SIZE_STR: return FileSizeStr;
                case FIELD_TYPE_IMAGE: return extension;
                case FIELD_OBJECT_TYPE: return objectType.ToString();
                case FIELD_FILE_CREATE_DATETIME: return fileCreateDatetime.ToString();
                case FIELD_FILE_REV_DATETIME: return fileRevDatetime.ToString();
                case FIELD_STATUS_TEXT: return statusText;
                case FIELD_PAGE_COUNT: return pageCount.ToString();
                case FIELD_NON_ASIAN_COUNT: return nonAsianWordCount.ToString();
                case FIELD_ASIAN_COUNT: return asianWordCount.ToString();
                case FIELD_TOTAL_COUNT: return totalWordCount.ToString();
                case FIELD_CHAR_COUNT: return characterCount.ToString();
                default:return null;
            }
        }
    }
}
