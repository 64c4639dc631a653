namespace Operation.NetWork
{
    /// <summary>
    /// Passed to SubServer.Operation_Complete when a network driver gets a reply; the simulated
    /// driver gets none.
    /// </summary>
    public class NetCallback
    {
    }
}
