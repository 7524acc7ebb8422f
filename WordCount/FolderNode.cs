/*
 * Represents one folder row in the sortable list: the folder image, the byte size with its cached
 * display string, two dates, a status text and five count totals. compareNode orders two folder
 * rows by a numeric column code. The name column uses the shell's natural string order, and the
 * other listed columns compare their raw fields. getFieldStringByType gives a column's text, and
 * for a folder only the name and size-string columns have any. FileSizeStr follows FileSize only
 * when the size is set through the property.
 */
using System;
using System.Runtime.InteropServices;
namespace WordCount
{
	public class FolderNode : AbstractListItem
	{
        /// <summary>
        /// StrCmpLogicalW compares the way Explorer sorts names and treats runs of digits as
        /// numbers, so "dir2" sorts before "dir10".
        /// </summary>
        [DllImport("shlwapi.dll",CharSet=CharSet.Unicode)]
        static extern int StrCmpLogicalW(string psz1, string psz2);


        private string fullPathName;
		private long fileSize;
		private string fileSizeStr;
		private DateTime fileCreateDatetime;
		private DateTime fileRevDatetime;
		private string statusText = "";
		private System.Drawing.Image typeImage;
        private int nonAsianWordCount;
        private int asianWordCount;
        private int totalWordCount;
        private int characterCount;
        private int pageCount;

        /// <summary>
        /// The create date starts at MaxValue and the revised date at MinValue. A row whose dates
        /// were never set therefore sorts after every real date on the create column and before
        /// every real date on the revised column.
        /// </summary>
        public FolderNode(string subdir) {
			TypeImage = WordCount.Properties.Resources.folder;
			fileCreateDatetime=DateTime.MaxValue;
			fileRevDatetime=DateTime.MinValue;
		}

		public override string ToString() {
			return FullPathName;
		}
        public System.Drawing.Image TypeImage
        {
            get
            {
                return typeImage;
            }
            set
            {
                typeImage = value;
            }
        }
        public string FullPathName
		{
			get
			{
				return fullPathName;
			}
			set
			{
				fullPathName = value;
			}
		}
		public long FileSize
		{
			get
			{
				return fileSize;
			}

			set
			{
				fileSize = value;
				// The display string is rebuilt from the new byte count on every assignment, so
				// the two size columns cannot drift apart.
				FileSizeStr = Tools.CommonHelper.GetFileSize(fileSize);
			}
		}

		public  DateTime FileCreateDatetime
		{
			get
			{
				return fileCreateDatetime;
			}
			set
			{
				fileCreateDatetime=value;
			}
		}
        public int NonAsianWordCount
        {
            get { return nonAsianWordCount; }
            set { nonAsianWordCount = value; }
        }

        public int AsianWordCount
        {
            get { return asianWordCount; }
            set { asianWordCount = value; }
        }

        public int TotalWordCount
        {
            get { return totalWordCount; }
            set { totalWordCount = value; }
        }

        public int CharacterCount
        {
            get { return characterCount; }
            set { characterCount = value; }
        }

        public int PageCount
        {
            get { return pageCount; }
            set { pageCount = value; }
        }
		public  DateTime FileRevDatetime
		{
			get
			{
				return fileRevDatetime;
			}
			set
			{
				fileRevDatetime=value;
			}
		}
		public string StatusText
		{
			get
			{
				return statusText;
			}
			set
			{
				statusText=value;
			}
		}

		public  string FileSizeStr
		{
			get
			{
				return fileSizeStr;
			}
			set
			{
				fileSizeStr=value;
			}
		}

		/// <summary>
		/// A negative result means this row sorts first. An argument that is not a FolderNode, or a
		/// column code not listed, returns 0, which means equal.
		/// </summary>
		public override int compareNode(AbstractListItem listNode, int sortColumnType)
		{
			if (listNode is FolderNode)
			{
				FolderNode folderNode = (FolderNode)listNode;
				switch(sortColumnType)
				{
					case FIELD_FILE_NAME:			// File name
						return StrCmpLogicalW(this.FullPathName , folderNode.FullPathName);
                    case 3:			// Description
						return 0;
					case FIELD_FILE_SIZE:			// Size bytes
						return fileSize.CompareTo(folderNode.fileSize);
					// Column 5 shows the formatted string but sorts by the byte count, so sizes
					// order numerically, not alphabetically by their text.
					case FIELD_FILE_SIZE_STR:			// Size string
						return fileSize.CompareTo(folderNode.fileSize);
					case 6:			// Create time
						return 0;
					case 7:			// Create Date
						return 0;
					case FIELD_FILE_CREATE_DATETIME:			// Create DateTime
						return this.fileCreateDatetime.CompareTo(folderNode.fileCreateDatetime);
					case FIELD_FILE_REV_DATETIME:		// Revised Date
						return fileRevDatetime.CompareTo(folderNode.fileRevDatetime);
					case FIELD_STATUS_TEXT:		// Status
						return statusText.CompareTo(folderNode.statusText);
					case FIELD_PAGE_COUNT:		// page
						return pageCount.CompareTo(folderNode.pageCount);
					case FIELD_NON_ASIAN_COUNT:		// en
						return nonAsianWordCount.CompareTo(folderNode.nonAsianWordCount);
					case FIELD_ASIAN_COUNT:		// zh
						return asianWordCount.CompareTo(folderNode.asianWordCount);
					case FIELD_TOTAL_COUNT:		// 总字数
						return totalWordCount.CompareTo(folderNode.totalWordCount);
					case FIELD_CHAR_COUNT:		// 字符
						return characterCount.CompareTo(folderNode.characterCount);
				}
			}
			return 0;
		}
        /// <summary>
        /// Empties the status and sets the character, Asian, page and total counts to zero before a
        /// new count.
        /// The rows under the folder, in folders inside it too, are cleared the same way.
        /// </summary>
        public override void clearState()
        {
            StatusText = "";
            CharacterCount = AsianWordCount = PageCount = TotalWordCount = 0;
            foreach (Aga.Controls.Tree.Node n in Nodes)
                if (n is IClearableNode)
                    ((IClearableNode)n).clearState();
        }

        /// <summary>
        /// Empty for folders: it accepts the progress watcher but counts and reports nothing.
        /// </summary>
        public override void count(WordCount.Tools.Progressor<string> progressWatcher)
        {
        }
		/// <summary>
		/// Only code 2 (name) and code 5 (size string) return text. Every other code, the count
		/// columns included, returns null.
		/// </summary>
		public override string getFieldStringByType(int fieldType)
		{
			switch(fieldType)
			{
				case FIELD_FILE_NAME: return FullPathName;
				case 3: return null;
				case FIELD_FILE_SIZE: return  null;
				case FIELD_FILE_SIZE_STR: return  FileSizeStr;
				case 6: return  null;
				case 7: return  null;
				case FIELD_FILE_CREATE_DATETIME: return  null;
				case FIELD_FILE_REV_DATETIME: return  null;
				case FIELD_STATUS_TEXT: return  null;
                case FIELD_PAGE_COUNT: return null;
                case FIELD_NON_ASIAN_COUNT: return null;
                case FIELD_ASIAN_COUNT: return null;
                case FIELD_TOTAL_COUNT: return null;
                case FIELD_CHAR_COUNT: return null;
				default: return null;
			}
		}

	}
}
