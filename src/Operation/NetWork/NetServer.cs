namespace Operation.NetWork
{
    /// <summary>
    /// A device's network endpoints; the simulated driver only sets them and opens no connection.
    /// </summary>
    public class NetServer
    {
        public string LocalIP { get; set; }
        public int LocalPort { get; set; }
        public string RemoteIP { get; set; }
        public int RemotePort { get; set; }
    }
}
