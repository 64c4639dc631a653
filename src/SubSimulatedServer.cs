/*
 * Exposes the simulator as an IOperation plugin exported under the "Simulated" symbol. Connect
 * creates one OperationSimulated per device and keeps it in a list. ReadRun and WriteRun pass
 * items to the first instance whose DeviceName matches, and every instance's OperationComplete is
 * forwarded through this class's own event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using DriverObject;
using Operation;
using System.Timers;

namespace SimulatedView
{
    [Export(typeof(IOperation))]
    [ExportMetadata("Symbol", "Simulated")]
    public class SubSimulatedServer : IOperation
    {
        /// <summary>
        /// Holds one entry per Connect call, including repeated devices; lookups take the first
        /// entry with a matching name.
        /// </summary>
        List<OperationSimulated> ListOfs;
        OperationSimulated of;
        public event Action<bool, List<SubItem>> OperationComplete;

        private string id;
        public string ID { get { return id; } set { id = value; } }

        public SubSimulatedServer()
        {
            this.ID = Guid.NewGuid().ToString();
            this.ListOfs = new List<OperationSimulated>();
        }

        /// <summary>
        /// Always returns 0; the OperationSimulated constructor logs its own failures instead of
        /// throwing.
        /// </summary>
        public int Connect(Device<Group<Item>> ServerItem)
        {
            of = new OperationSimulated(ServerItem);
            of.OperationComplete += new Action<bool, List<SubItem>>(of_OperationComplete);
            ListOfs.Add(of);
            return 0;
        }

        public void ReadRun(string DeviceName, List<SubItem> ItemValues)
        {
            try
            {
                // Unknown device names are ignored without logging.
                OperationSimulated of = this.ListOfs.Where(operation => operation.DeviceName == DeviceName).FirstOrDefault();
                if (of != null)
                {
                    of.ReadRun(ItemValues);
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.High);
            }
        }
        public void WriteRun(string DeviceName, List<SubItem> ItemValues)
        {
            try
            {
                OperationSimulated of = this.ListOfs.Where(operation => operation.DeviceName == DeviceName).FirstOrDefault();
                if (of != null)
                {
                    of.WriteRun(ItemValues);
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.High);
            }
        }

        /// <summary>
        /// Relays each device's event unchanged; the item paths are the only clue to which device
        /// raised it.
        /// </summary>
        void of_OperationComplete(bool brw, List<SubItem> ItemValues)
        {
            if (this.OperationComplete != null)
            {
                OperationComplete(brw, ItemValues);
            }
        }
    }
}
