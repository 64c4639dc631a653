namespace DriverObject
{
    /// <summary>
    /// A configured point of a device. Value, ReadValue and WriteValue hold strings, ints or regex
    /// Match objects.
    /// </summary>
    public class Item
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public string Address { get; set; }
        public string Description { get; set; }
        public string DataType { get; set; }
        public int ItemType { get; set; }
        public int ClientHandle { get; set; }
        public int ServerHandle { get; set; }
        public int DecimalDigit { get; set; }
        public int OperationFlag { get; set; }
        public int OperationLength { get; set; }
        public bool ReadFlag { get; set; }
        public bool WriteFlag { get; set; }
        public bool DefaultReadFlag { get; set; }
        public bool SystemFlag { get; set; }
        public object Value { get; set; }
        public object ReadValue { get; set; }
        public object WriteValue { get; set; }
    }
}
