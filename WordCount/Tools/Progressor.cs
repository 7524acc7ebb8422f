/*
 * Carries progress values from a worker thread to the SynchronizationContext that was current when
 * the Progressor was built, and carries a stop flag back the other way. Report posts without
 * waiting for the handler to run.
 */
using System;
using System.Threading;

namespace WordCount.Tools
{
    /// <summary>
    /// 进度汇报：Report 在创建它的线程上执行回调（统计在后台线程里汇报，界面在主线程里更新）；
    /// NeedStop 由界面置位，统计过程轮询它来中止。
    /// </summary>
    public class Progressor<T>
    {
        private readonly Action<T> handler;
        private readonly SynchronizationContext context;
        private volatile bool needStop;

        public Progressor(Action<T> handler)
        {
            this.handler = handler;
            context = SynchronizationContext.Current;
        }

        public bool NeedStop
        {
            get { return needStop; }
            set { needStop = value; }
        }

        public void Report(T value)
        {
            if (handler == null) return;
            // With no context, for example when the Progressor is built off the UI thread, the
            // handler runs on the thread that reports.
            if (context == null) handler(value);
            else context.Post(delegate { handler(value); }, null);
        }
    }
}
