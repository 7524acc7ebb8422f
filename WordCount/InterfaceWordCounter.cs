using WordCount.Tools;

namespace WordCount
{
    /// <summary>各类文档的字数统计器。</summary>
    public interface InterfaceWordCounter
    {
        void count(CountObject countObject, Progressor<string> progressWatcher);
    }
}
