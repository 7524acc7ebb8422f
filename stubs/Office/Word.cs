// 替身：Microsoft.Office.Interop.Word（Word 的 COM 互操作类型）。Word 是宿主程序，此处只有 DocWordCounter 用到的类型声明；
// Mono 下 Marshal.GetTypeFromCLSID 抛出异常，native 路径以计数器自己的提示结束。
namespace Microsoft.Office.Interop.Word
{
    /// <summary>
    /// Only three of Word's WdStatistic members are declared, and their numbers match Word's.
    /// </summary>
    public enum WdStatistic { wdStatisticWords = 0, wdStatisticCharacters = 3, wdStatisticFarEastCharacters = 6 }

    public interface Application { Documents Documents { get; } }

    public interface Documents
    {
        _Document Add(ref object Template, ref object NewTemplate, ref object DocumentType, ref object Visible);
        _Document Open(ref object FileName, ref object ConfirmConversions, ref object ReadOnly, ref object AddToRecentFiles,
            ref object PasswordDocument, ref object PasswordTemplate, ref object Revert, ref object WritePasswordDocument,
            ref object WritePasswordTemplate, ref object Format, ref object Encoding, ref object Visible, ref object OpenAndRepair,
            ref object DocumentDirection, ref object NoEncodingDialog, ref object XMLTransform);
    }

    public interface _Document
    {
        int ComputeStatistics(WdStatistic statistic, object withNotes);
        void Close(ref object save, ref object format, ref object route);
    }
}
