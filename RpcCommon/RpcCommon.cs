using System.Runtime.InteropServices;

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

    /// <summary>
    /// Process architectures that select a native library build; any other falls back to X86.
    /// </summary>
    public enum Arch
    {
        X86,
        X64,
        Arm64
    }

    public static class ProcessInfo
    {
        public static Arch ProcessArchitecture => RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X64 => Arch.X64,
            Architecture.Arm64 => Arch.Arm64,
            _ => Arch.X86
        };
    }
}
