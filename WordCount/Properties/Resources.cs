/*
 * Loads the bitmaps shown as icons for document, image and folder entries from the assembly's
 * embedded resources. All of them go through one shared resource manager.
 */
namespace WordCount.Properties
{
    using System.Drawing;
    using System.Resources;

    /// <summary>列表中各类文件与文件夹的图标。</summary>
    internal class Resources
    {
        /// <summary>
        /// Built the first time ResourceManager is read and then reused for every later icon
        /// lookup.
        /// </summary>
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                // The check-then-assign is not locked, so two threads arriving together could each
                // build a manager; either one serves the same resources.
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("WordCount.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        /// <summary>
        /// Each property fetches a fresh object on every access, so callers that need the same
        /// image repeatedly should keep it. A missing resource name yields null.
        /// </summary>
        internal static Bitmap doc => (Bitmap)ResourceManager.GetObject("doc");
        internal static Bitmap docx => (Bitmap)ResourceManager.GetObject("docx");
        internal static Bitmap pdf => (Bitmap)ResourceManager.GetObject("pdf");
        internal static Bitmap xls => (Bitmap)ResourceManager.GetObject("xls");
        internal static Bitmap xlsx => (Bitmap)ResourceManager.GetObject("xlsx");
        internal static Bitmap ppt => (Bitmap)ResourceManager.GetObject("ppt");
        internal static Bitmap pptx => (Bitmap)ResourceManager.GetObject("pptx");
        internal static Bitmap txt => (Bitmap)ResourceManager.GetObject("txt");
        internal static Bitmap jpeg => (Bitmap)ResourceManager.GetObject("jpeg");
        internal static Bitmap gif => (Bitmap)ResourceManager.GetObject("gif");
        internal static Bitmap png => (Bitmap)ResourceManager.GetObject("png");
        internal static Bitmap folder => (Bitmap)ResourceManager.GetObject("folder");
    }
}
