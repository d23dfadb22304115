namespace Evritra.Vantage.RpcCommon
{
    /// <summary>
    /// What a client's progress or heartbeat callback answers the server. The native libraries pass
    /// it on as an int, so the numbers are part of the wire contract.
    /// </summary>
    public enum RpcCallbackResult
    {
        /// <summary>The callback handled the call; also what a client without a callback answers.</summary>
        Success = 0,
        Error = 1,
        BindingDisconnected = 2
    }
}
