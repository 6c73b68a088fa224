namespace com.branovik.agent.module.tunnel_common.interfaces
{
    /// <summary>
    /// A running tunnel, as TunnelManager keeps it.
    /// </summary>
    public interface ITunnel
    {
    }
}
