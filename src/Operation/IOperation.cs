using System;
using System.Collections.Generic;
using DriverObject;

namespace Operation
{
    /// <summary>
    /// What a driver plug-in exports to a host: OperationComplete reports read (true) or write
    /// (false) results.
    /// </summary>
    public interface IOperation
    {
        event Action<bool, List<SubItem>> OperationComplete;
        int Connect(Device<Group<Item>> ServerItem);
        void ReadRun(string DeviceName, List<SubItem> ItemValues);
        void WriteRun(string DeviceName, List<SubItem> ItemValues);
    }
}
