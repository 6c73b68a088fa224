using System;

namespace com.branovik.agent.module.tunnel_common.interfaces
{
    /// <summary>
    /// Told by its subject when the subject's state changes; the subject is read back for details.
    /// </summary>
    public interface IObserver
    {
        void update();

        void update(Object object_Renamed);
    }
}
