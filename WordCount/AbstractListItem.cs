/*
 * Defines the shared contract for rows in the file tree. A row can reset its counting state,
 * compare itself with another row by a FIELD_ code, run its own count while reporting progress,
 * and render one field as text. The FIELD_ codes serve as the sort and display keys throughout the
 * listing.
 */
using Aga.Controls.Tree;

namespace WordCount
{
    public interface IClearableNode
    {
        void clearState();
    }




    public abstract class AbstractListItem : Node,IClearableNode
    {
        public const int FIELD_FULL_PATH_NAME = 1;
        public const int FIELD_FILE_NAME = 2;
        public const int FIELD_EXTENSION = 3;
        public const int FIELD_FILE_SIZE = 4;
        public const int FIELD_FILE_SIZE_STR = 5;
        public const int FIELD_TYPE_IMAGE = 6;
        public const int FIELD_OBJECT_TYPE = 7;
        public const int FIELD_FILE_CREATE_DATETIME = 8;
        public const int FIELD_FILE_REV_DATETIME = 10;
        public const int FIELD_STATUS_TEXT = 11;
        public const int FIELD_PAGE_COUNT = 12;
        public const int FIELD_NON_ASIAN_COUNT = 13;
        public const int FIELD_ASIAN_COUNT = 14;
        public const int FIELD_TOTAL_COUNT = 15;
        public const int FIELD_CHAR_COUNT = 16;



        public abstract void clearState();
        public abstract int compareNode(AbstractListItem listNode, int sortColumnType);
        public abstract void count(Tools.Progressor<string> progressWatcher);
        public abstract string getFieldStringByType(int fieldType);

    }
}
