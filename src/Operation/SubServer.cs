using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using DriverObject;
using Operation.NetWork;

namespace Operation
{
    /// <summary>
    /// Base of a driver's cycle: bWork waits one scan interval, then calls OperationAddress, which
    /// starts the one-shot OperationTimerTimeout; a cycle that gets no reply in time ends in
    /// OperationAddressTimeout.
    /// </summary>
    public abstract class SubServer
    {
        protected const int ScanInterval = 200;
        protected const int TimeoutInterval = 1000;

        protected BackgroundWorker bWork;
        protected System.Timers.Timer OperationTimerTimeout;
        protected bool isReadOrWrite = true;
        protected object lockOperation = new object();

        protected abstract void InitLoadItems();
        protected abstract void OperationAddress();
        protected abstract void OperationAddressTimeout();
        protected abstract void CancelTimeout();
        protected abstract void Operation_Complete(object sender, NetCallback netCallback, byte[] data);
        public abstract void ReadRun(List<SubItem> ItemValues);
        public abstract void WriteRun(List<SubItem> ItemValues);

        /// <summary>
        /// OperationAddress runs once bWork has completed, so that callers can restart bWork
        /// (they do so only when it is not busy).
        /// </summary>
        protected void LoadTimer()
        {
            this.OperationTimerTimeout = new System.Timers.Timer(TimeoutInterval) { AutoReset = false };
            this.OperationTimerTimeout.Elapsed += (sender, e) => OperationAddressTimeout();
            this.bWork = new BackgroundWorker();
            this.bWork.DoWork += (sender, e) => Thread.Sleep(ScanInterval);
            this.bWork.RunWorkerCompleted += (sender, e) => OperationAddress();
            this.bWork.RunWorkerAsync();
        }
    }
}
