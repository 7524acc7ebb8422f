// 替身：Microsoft.Office.Interop.Word（Word 的 COM 互操作类型）。Word 是宿主程序，此处只有 DocWordCounter 用到的类型声明；
// Mono 下 Marshal.GetTypeFromCLSID 抛出异常，native 路径以计数器自己的提示结束。
namespace Microsoft.Office.Interop.Word
{
    public enum WdStatistic { wdStatisticWords = 0, wdStatisticCharacters = 3, wdStatisticFarEastCharacters = 6 }

    public interface Application { Documents Documents { get; } }

    public interface Documents
    {
        _Document Add(ref object a1, ref object a2, ref object a3, ref object a4);
        _Document Open(ref object path, ref object a2, ref object a3, ref object a4, ref object a5, ref object a6, ref object a7, ref object a8,
            ref object a9, ref object a10, ref object a11, ref object a12, ref object a13, ref object a14, ref object a15, ref object a16);
    }

    public interface _Document
    {
        int ComputeStatistics(WdStatistic statistic, object withNotes);
        void Close(ref object save, ref object format, ref object route);
    }
}
