/*
 * Plain settings of one device, read from JSON by the host, with its groups of points in
 * ListItems.
 */
using System.Collections.Generic;

namespace DriverObject
{
    public class Device<T>
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string LocalIP { get; set; }
        public int LocalPort { get; set; }
        public string RemoteIP { get; set; }
        public int RemotePort { get; set; }
        public List<T> ListItems { get; set; }
    }
}
