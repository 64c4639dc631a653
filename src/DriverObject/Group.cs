/*
 * One group of a device's points; its ListItems may be null.
 */
using System.Collections.Generic;

namespace DriverObject
{
    public class Group<T>
    {
        public List<T> ListItems { get; set; }
    }
}
