namespace DriverObject
{
    /// <summary>
    /// The driver's copy of a point; also what hosts pass to ReadRun/WriteRun and receive in
    /// OperationComplete.
    /// </summary>
    public class SubItem : Item
    {
        public int PathSort { get; set; }
        public int ItemByte { get; set; }
        public string AddressType { get; set; }
        public int AddressNumber { get; set; }
    }
}
