/*
 * Base class for OCR engines. recognize hands the image and progress watcher straight to the
 * subclass's doRecognize. LastLines is public, so the text boxes from the latest call stay
 * readable after it returns. Each engine carries an availability flag, true unless a subclass or
 * caller clears it, and an integer priority. Engines order by priority, lower numbers first, then
 * by name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using WordCount.Tools;

namespace WordCount
{
    public abstract class AbstractOcr : InterfaceOcr, IComparable
    {
        /// <summary>
        /// 最近一次识别返回的文字框。
        /// </summary>
        public List<OcrLine> LastLines = new List<OcrLine>();

        private bool available = true;
        private int priority;

        /// <summary>
        /// 执行识别
        /// </summary>
        public virtual string recognize(Image pic, Progressor<string> progressWatcher)
        {
            // Adds no step of its own. Subclasses override doRecognize and decide there what to
            // put in LastLines.
            return doRecognize(pic, progressWatcher);
        }

        /// <summary>
        /// 进行识别
        /// </summary>
        /// <param name="pic"></param>
        /// <returns></returns>
        public abstract string doRecognize(Image pic, Progressor<string> progressWatcher);

        /// <summary>
        /// 获取唯一标识ID
        /// </summary>
        /// <returns></returns>
        public abstract string getID();

        /// <summary>
        /// 获取名称
        /// </summary>
        /// <returns></returns>
        public abstract string getName();

        /// <summary>
        /// 是否可用
        /// </summary>
        /// <returns></returns>
        public virtual bool isAvailable
        {
            get { return available; }
            set { available = value; }
        }

        public override string ToString()
        {
            return getName();
        }

        public int getPriority()
        {
            return priority;
        }

        public void setPriority(int priority)
        {
            this.priority = priority;
        }

        public int CompareTo(object obj)
        {
            if (obj != null && obj is AbstractOcr ocr)
            {
                // Equal priorities fall back to comparing names, so the order among engines with
                // the same priority stays stable.
                if (priority - ocr.priority == 0)
                {
                    // Subtraction puts the lower priority first; for example, 2 against 5 gives
                    // -3.
                    return this.getName().CompareTo(ocr.getName());
                }
                else return priority - ocr.priority;
            }
            // A null or a non-engine object compares as larger, so this engine sorts ahead of it.
            return -1;
        }
    }
}
