/*
 * Simulates a device driver by keeping an in-memory copy of a device's configured items and
 * answering read and write cycles from that copy instead of a network. The constructor flattens
 * the device's groups into SubItems. WriteRun stages values on them and ReadRun marks them, both
 * under lockOperation. Each OperationAddress call starts the worker, whose DoWork alternates
 * through isReadOrWrite between reporting all current values and committing staged writes, then
 * raises OperationComplete. Items with SystemFlag act as a status indicator: they go to 1 when a
 * cycle runs and to 0 when the timeout handler runs, with an event only when the value changes,
 * and after each cycle or timeout the base bWork worker is restarted if idle.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Timers;
using DriverObject;
using Operation;
using Operation.NetWork;

namespace SimulatedView
{
    /// <summary>
    /// Fills the SubServer hooks with in-memory behaviour; isReadOrWrite, lockOperation, bWork and
    /// OperationTimerTimeout are not declared here and come from the base class.
    /// </summary>
    public class OperationSimulated : SubServer
    {
        /// <summary>
        /// Flattened items of every group and the only store of values: DoWork reads it, while
        /// WriteRun, DoWork and both timeout handlers change it. It stays null if the constructor
        /// got a null device.
        /// </summary>
        private ConcurrentBag<SubItem> ServerItems;
        /// <summary>
        /// Device configuration passed to the constructor; InitLoadItems overwrites its ID with
        /// this instance's ID.
        /// </summary>
        private Device<Group<Item>> ServerItem;
        /// <summary>
        /// Runs one read or write cycle per OperationAddress call.
        /// </summary>
        protected BackgroundWorker bOperationWork;
        /// <summary>
        /// Built from the device's local and remote endpoint settings in InitLoadItems.
        /// </summary>
        private NetServer netServer;


        /// <summary>
        /// Raised with true and Path/Name/Value snapshots after a read cycle or a status change,
        /// and with false and the Paths and Names of committed items after a write cycle; a cycle
        /// with an empty list raises nothing.
        /// </summary>
        public event Action<bool, List<SubItem>> OperationComplete;

        /// <summary>
        /// A new GUID per instance, also written into the device's ID.
        /// </summary>
        public string ID { get; set; }

        /// <summary>
        /// Copied from the device name; SubSimulatedServer routes ReadRun and WriteRun calls by
        /// this value.
        /// </summary>
        public string DeviceName { get; set; }

        /// <summary>
        /// Guards the worker start in OperationAddress and the whole DoWork cycle; the write branch
        /// takes lockOperation inside it, so this lock is always taken first.
        /// </summary>
        private object lockAOperation = new object();

        /// <summary>
        /// Exceptions are logged, not rethrown, so a failed load still returns an instance,
        /// possibly with ServerItems null.
        /// </summary>
        public OperationSimulated(Device<Group<Item>> ServerItem)
        {
            try
            {
                this.ID = Guid.NewGuid().ToString();
                this.ServerItem = ServerItem;
                this.bOperationWork = new BackgroundWorker();
                this.bOperationWork.DoWork += bOperationWork_DoWork;
                this.bOperationWork.RunWorkerCompleted += bOperationWork_RunWorkerCompleted;
                InitLoadItems();
                LoadTimer();
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.High);
            }
        }

        /// <summary>
        /// Does nothing for a null device, which leaves ServerItems null, so OperationAddress logs
        /// a zero count instead of starting a cycle.
        /// </summary>
        protected override void InitLoadItems()
        {
            try
            {
                if (this.ServerItem != null)
                {
                    ArrayList li_info = new ArrayList();
                    li_info.Add(string.Format("加载Mitsubishi_Q-{0},{1}-{2}", ID, this.ServerItem.ListItems.Count, this.ServerItem.Name));
                    Log.GetIns().WriteReadmeLog(li_info, Log.LogType.Standard);
                    ServerItems = new ConcurrentBag<SubItem>();
                    DeviceName = this.ServerItem.Name;
                    // The device takes this instance's ID so both share one identifier.
                    this.ServerItem.ID = ID;
                    this.netServer = new NetServer
                    {
                        LocalIP = ServerItem.LocalIP,
                        LocalPort = ServerItem.LocalPort,
                        RemoteIP = ServerItem.RemoteIP,
                        RemotePort = ServerItem.RemotePort
                    };
                    // Each Item of each group becomes one SubItem; groups with a null item list
                    // are skipped.
                    foreach (Group<Item> item in this.ServerItem.ListItems)
                    {
                        if (item.ListItems != null)
                        {
                            int pathsort = 0;
                            foreach (Item li in item.ListItems)
                            {
                                pathsort = 0;
                                SubItem subItem = new SubItem();
                                subItem.Address = li.Address;
                                subItem.PathSort = pathsort++;
                                subItem.DataType = li.DataType;
                                // ItemByte is taken from ItemType; WriteRun treats ItemByte 0 as a
                                // single bit value and any other value as word data.
                                subItem.ItemByte = li.ItemType;
                                subItem.ItemType = li.ItemType;
                                subItem.ClientHandle = li.ClientHandle;
                                subItem.DecimalDigit = li.DecimalDigit;
                                subItem.Description = li.Description;
                                subItem.Name = li.Name;
                                subItem.OperationFlag = li.OperationFlag;
                                subItem.OperationLength = li.OperationLength;
                                subItem.Path = li.Path;
                                // ReadFlag starts true for every item whatever the source item
                                // holds.
                                subItem.ReadFlag = true;
                                subItem.ReadValue = li.ReadValue;
                                subItem.ServerHandle = li.ServerHandle;
                                subItem.SystemFlag = li.SystemFlag;
                                subItem.Value = li.Value;
                                subItem.WriteFlag = li.WriteFlag;
                                subItem.DefaultReadFlag = li.DefaultReadFlag;
                                subItem.WriteValue = li.WriteValue;
                                ServerItems.Add(subItem);
                            }
                        }
                    }
                    // Logs one line per item and then the total count to this device's Items log.
                    ArrayList li_infos;
                    foreach (SubItem subItem in ServerItems)
                    {
                        li_infos = new ArrayList();
                        li_infos.Add(string.Format("Path:{0},Name:{1},Address:{2},PathSort:{3},ItemType:{4},ItemByte:{5},AddressType:{6},AddressNumber:{7},DataType:{8},SystemFlag:{9},Description:{10},DefaultReadFlag:{11}", subItem.Path, subItem.Name, subItem.Address,subItem.PathSort, subItem.ItemType, subItem.ItemByte, subItem.AddressType, subItem.AddressNumber, subItem.DataType, subItem.SystemFlag, subItem.Description, subItem.DefaultReadFlag));
                        Log.GetIns().WriteReadmeLog(li_infos, Log.LogType.High, "Items", this.ServerItem.Name);
                    }
                    ArrayList lis_info = new ArrayList();
                    lis_info.Add(string.Format("ServerItems Length:{0}", ServerItems.Count));
                    Log.GetIns().WriteReadmeLog(lis_info, Log.LogType.High, "Items", this.ServerItem.Name);
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.High, "", this.ServerItem.Name);
            }
        }

        /// <summary>
        /// Starts one DoWork cycle; the direction is decided inside DoWork from isReadOrWrite, not
        /// here, so both branches make the same call.
        /// </summary>
        protected override void OperationAddress()
        {
            try
            {
                lock (lockAOperation)
                {
                    if (this.ServerItems != null)
                    {
                        if (this.isReadOrWrite)
                        {
                            // RunWorkerAsync throws if the previous cycle is still running; the
                            // exception is caught and logged and this cycle is skipped.
                            this.bOperationWork.RunWorkerAsync();
                        }
                        else
                        {
                            this.bOperationWork.RunWorkerAsync();
                        }
                    }
                    else
                    {
                        ArrayList li_info = new ArrayList();
                        li_info.Add(string.Format("ServerItems Length:{0}", ServerItems == null ? 0 : ServerItems.Count));
                        Log.GetIns().WriteReadmeLog(li_info, Log.LogType.High, "Items", this.ServerItem.Name);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Standard);
            }
            finally
            {
                // Started in finally so the timer runs whether or not the worker could be started;
                // DoWork stops it once a cycle actually runs.
                this.OperationTimerTimeout.Start();
            }
        }

        /// <summary>
        /// Runs one simulated exchange on the worker thread. A run counts as a reply, so the status
        /// items go to 1 through CancelTimeout and the timeout timer is stopped before any item
        /// data is touched.
        /// </summary>
        void bOperationWork_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                CancelTimeout();
                //计算超时
                this.OperationTimerTimeout.Close();
                this.OperationTimerTimeout.Stop();
                // Waits here until OperationAddress releases the lock, so a cycle never overlaps
                // its own start.
                lock (lockAOperation)
                {
                    if (this.isReadOrWrite)//读取
                    {
                        // Read branch: reports a snapshot of every item, not only those with
                        // ReadFlag set, and sends a null value as "0".
                        List<SubItem> li_r = new List<SubItem>();
                        foreach (SubItem tmpItem in ServerItems)
                        {
                            SubItem subItem = new SubItem();
                            subItem.Path = tmpItem.Path;
                            subItem.Name = tmpItem.Name;
                            subItem.Value = tmpItem.Value ?? "0";
                            subItem.ReadValue = tmpItem.Value ?? "0";
                            li_r.Add(subItem);

                            // Items with a staged write get OperationFlag 0 and all others get 1;
                            // OperationLength is cleared either way.
                            if (!tmpItem.WriteFlag)
                            {
                                tmpItem.OperationFlag = 1;
                            }
                            else
                            {
                                tmpItem.OperationFlag = 0;
                            }
                            tmpItem.OperationLength = 0;
                        }
                        // Flipped so the next cycle commits writes; reads and writes alternate
                        // unless the timeout handler forces a read.
                        isReadOrWrite = !isReadOrWrite;
                        if (this.OperationComplete != null)
                        {
                            if (li_r.Count > 0)
                            {
                                OperationComplete(true, li_r);
                            }
                        }
                    }
                    else
                    {
                        // Also takes lockOperation so WriteRun cannot stage a value while writes
                        // are being committed.
                        lock (this.lockOperation)
                        {
                            List<SubItem> li_w = new List<SubItem>();
                            foreach (SubItem tmpItem in ServerItems)
                            {
                                // Commit: the staged WriteValue becomes the Value the next read
                                // cycle reports, and clearing the flag makes each staged value
                                // commit once. Example: WriteRun stages 1 on a bit item, this
                                // branch sets Value to 1, and the next read sends 1.
                                if (tmpItem.WriteFlag)
                                {
                                    tmpItem.WriteFlag = false;
                                    tmpItem.Value = tmpItem.WriteValue;
                                    SubItem subItem = new SubItem();
                                    subItem.Path = tmpItem.Path;
                                    subItem.Name = tmpItem.Name;
                                    li_w.Add(subItem);
                                }
                                tmpItem.OperationFlag = 0;
                                tmpItem.OperationLength = 0;
                            }
                            this.isReadOrWrite = !this.isReadOrWrite;
                            if (this.OperationComplete != null)
                            {
                                // A write cycle with nothing staged raises no event.
                                if (li_w.Count > 0)
                                {
                                    OperationComplete(false, li_w);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Standard);
            }
        }

        /// <summary>
        /// After each cycle, control goes back to the base bWork worker, which is started only if
        /// idle because starting a busy worker throws.
        /// </summary>
        void bOperationWork_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                if (!this.bWork.IsBusy)
                {
                    this.bWork.RunWorkerAsync();
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Standard);
            }
        }

        /// <summary>
        /// Clears operation flags, drops each status item to 0 with one event per item whose value
        /// was null or 1, and forces the next cycle to be a read.
        /// </summary>
        protected override void OperationAddressTimeout()
        {
            try
            {
                Log.GetIns().WriteErrorLog(new Exception() { Source = "返回超时" }, Log.LogType.High, "", this.ServerItem.Name);
                List<SubItem> li_lrv;
                foreach (var item in ServerItems)
                {
                    item.OperationFlag = 0;
                    item.OperationLength = 0;
                    // Example: a status item at 1 goes to 0 and raises one event; a second timeout
                    // finds 0 and stays silent.
                    if (item.SystemFlag)
                    {
                        if (item.Value == null || item.Value.ToString() == "1")
                        {
                            item.Value = 0;
                            item.ReadValue = 0;
                            li_lrv = new List<SubItem>();
                            li_lrv.Add(new SubItem() { Path = item.Path, ReadValue = 0, Value = 0 });
                            if (this.OperationComplete != null)
                            {
                                OperationComplete(true, li_lrv);
                            }
                        }
                    }
                }
                // Forced to read so the next cycle reports current values even if a write was due.
                this.isReadOrWrite = true;
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.High, "", this.ServerItem.Name);
            }
            finally
            {
                // In finally so bWork is restarted even when the handler above threw.
                if (!this.bWork.IsBusy)
                {
                    this.bWork.RunWorkerAsync();
                }
            }
        }

        /// <summary>
        /// Each status item is set to 1, with an event only when it was null or "0", so repeated
        /// cycles do not announce an unchanged status again. A null ServerItems makes the query
        /// throw, and the exception is logged.
        /// </summary>
        protected override void CancelTimeout()
        {
            try
            {
                IEnumerable<SubItem> statusItems = from sItem in ServerItems where sItem.SystemFlag select sItem;
                List<SubItem> li_lrv;
                foreach (SubItem item in statusItems)
                {
                    if (item.Value == null || item.Value.ToString() == "0")
                    {
                        item.Value = 1;
                        item.ReadValue = 1;
                        li_lrv = new List<SubItem>();
                        li_lrv.Add(new SubItem() { Path = item.Path, ReadValue = 1, Value = 1 });
                        if (this.OperationComplete != null)
                        {
                            OperationComplete(true, li_lrv);
                        }
                    }
                    else
                    {
                        item.Value = 1;
                        item.ReadValue = 1;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.High, "", this.ServerItem.Name);
            }
        }

        /// <summary>
        /// Sets ReadFlag on the first item with each requested Path and ignores unknown paths; the
        /// read cycle in DoWork reports every item regardless.
        /// </summary>
        public override void ReadRun(List<SubItem> ItemValues)
        {
            try
            {
                if (ItemValues != null)
                {
                    lock (lockOperation)
                    {
                        foreach (SubItem item in ItemValues)
                        {
                            foreach (SubItem cItem in this.ServerItems)
                            {
                                if (item.Path == cItem.Path)
                                {
                                    cItem.ReadFlag = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.High, "", this.ServerItem.Name);
            }

        }
        /// <summary>
        /// Stages writes rather than performing them: it sets WriteValue and WriteFlag, and the
        /// next write cycle in DoWork commits them. Each request is matched to the first item with
        /// the same Path and PathSort 0, and unmatched requests are ignored.
        /// </summary>
        public override void WriteRun(List<SubItem> ItemValues)
        {
            try
            {
                if (ItemValues != null)
                {
                    lock (lockOperation)
                    {
                        foreach (SubItem item in ItemValues)
                        {
                            foreach (SubItem cItem in ServerItems)
                            {
                                if (item.Path == cItem.Path && cItem.PathSort == 0)
                                {
                                    // ItemByte 0 is a bit. Integer text gives 1 for non-zero,
                                    // otherwise bool text is tried, and anything else gives 0.
                                    // Examples: "5" gives 1, "0" gives 0, "true" gives 1, "abc"
                                    // gives 0.
                                    if (cItem.ItemByte == 0)
                                    {
                                        int p_int32;
                                        bool isInt = int.TryParse((item.Value ?? "0").ToString(), out p_int32);
                                        bool p_bool;
                                        bool isBool = bool.TryParse((item.Value ?? "false").ToString(), out p_bool);
                                        cItem.WriteValue = isInt ? Convert.ToBoolean(p_int32) ? 1 : 0 : p_bool ? 1 : 0;
                                        cItem.WriteFlag = true;

                                    }
                                    else
                                    {
                                        if (item.Value != null)
                                        {
                                            // Other item kinds are converted by the runtime type
                                            // of the value; a null value or a type other than
                                            // String, Int32 or Int16 stages nothing.
                                            switch (item.Value.GetType().Name.ToUpper())
                                            {
                                                case "STRING":
                                                    {
                                                        string str = (item.Value ?? "0").ToString();
                                                        // String: each ASCII byte becomes two hex digits,
                                                        // and the pattern built below, \w{4}, cuts the text
                                                        // into four-digit chunks of two characters each.
                                                        // Example: "ABC" gives "414243" and one chunk
                                                        // "4142"; a trailing half chunk is not matched.
                                                        byte[] tmpByte = new ASCIIEncoding().GetBytes(str);
                                                        StringBuilder sb = new StringBuilder();
                                                        for (int i = 0; i < tmpByte.Length; i++)
                                                        {
                                                            sb.AppendFormat("{0:X2}", tmpByte[i]);
                                                        }
                                                        Match[] match = (from Match tmpMatch in Regex.Matches(sb.ToString(), string.Format(@"\w{1}{0}{2}", 4, "{", "}")) select tmpMatch).ToArray();
                                                        // Chunk k goes to the k-th item with this Path in
                                                        // ascending PathSort order; surplus items and
                                                        // surplus chunks are left untouched.
                                                        List<SubItem> p_subitem = (from SubItem sItem in ServerItems where (sItem.Path == item.Path) orderby sItem.PathSort select sItem).ToList();
                                                        if (p_subitem != null)
                                                        {
                                                            for (int k = 0; k < p_subitem.Count; k++)
                                                            {
                                                                if (match.Count() > k)
                                                                {
                                                                    p_subitem[k].WriteValue = match[k];
                                                                    p_subitem[k].WriteFlag = true;
                                                                }
                                                            }
                                                        }
                                                    }
                                                    break;
                                                case "INT32":
                                                    {
                                                        int p_int32;
                                                        string strp = (item.Value == null ? "0" : item.Value.ToString());
                                                        // Int32 is written as eight hex digits and split
                                                        // into two chunks. Example: 305419896 gives
                                                        // "12345678", which yields chunks "1234" and "5678";
                                                        // -1 gives "FFFFFFFF".
                                                        string p_val = int.TryParse(strp, out p_int32) ? p_int32.ToString("X8") : "00000000";
                                                        Match[] match = (from Match tmpMatch in Regex.Matches(p_val, string.Format(@"\w{1}{0}{2}", 4, "{", "}")) select tmpMatch).ToArray();
                                                        // Sorted by descending PathSort, so the item with
                                                        // the highest PathSort takes the high chunk, "1234"
                                                        // in the example above.
                                                        List<SubItem> p_subitem = (from SubItem sItem in ServerItems where (sItem.Path == item.Path) orderby sItem.PathSort descending select sItem).ToList();
                                                        if (p_subitem != null)
                                                        {
                                                            for (int k = 0; k < p_subitem.Count; k++)
                                                            {
                                                                if (match.Count() > k)
                                                                {
                                                                    p_subitem[k].WriteValue = match[k];
                                                                    p_subitem[k].WriteFlag = true;
                                                                }
                                                            }
                                                        }
                                                    }
                                                    break;
                                                case "INT16":
                                                    {
                                                        short p_int16;
                                                        string strp = (item.Value == null ? "0" : item.Value.ToString());
                                                        bool isInt16 = short.TryParse(strp, out p_int16);
                                                        // Int16 stays in the single matched item as four hex
                                                        // digits; for example, 255 becomes "00FF".
                                                        cItem.WriteValue = isInt16 ? p_int16.ToString("X4") : "0000";
                                                        cItem.WriteFlag = true;
                                                    }
                                                    break;
                                                default:
                                                    break;
                                            }
                                        }
                                    }
                                    // Stops at the first matching item for this request.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.High, "", this.ServerItem.Name);
            }
        }

        /// <summary>
        /// Network callbacks change nothing here; values come only from ServerItems in DoWork.
        /// </summary>
        protected override void Operation_Complete(object sender, NetCallback netCallback, byte[] data)
        {
        }
    }
}
