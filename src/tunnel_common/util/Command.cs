namespace com.branovik.agent.module.tunnel_common.util
{
    /// <summary>
    /// A long-running piece of work that ThreadPool runs on one of its threads. breakCommand asks it
    /// to end; execute checks Broken between its steps.
    /// </summary>
    public abstract class Command
    {
        private volatile bool broken = false;

        public bool Broken
        {
            get { return broken; }
        }

        public abstract void execute();

        public virtual void breakCommand()
        {
            broken = true;
        }
    }
}
