using System.Net.Sockets;
using com.branovik.agent.module.tunnel_common.interfaces;
using com.branovik.agent.module.tunnel_common.util;

namespace com.branovik.agent.module.tunnel_common.io
{
    /// <summary>
    /// Reads a session's application stream block by block. After each block its observer is told
    /// (Data, Size); at end of stream or on a read error Ended is set and the observer told once
    /// more, and the command ends.
    /// </summary>
    public class ByteReceiver : Command
    {
        private readonly NetworkStream stream;
        private readonly byte[] readBuffer = new byte[TunnelConstants.BUFSIZE_HTTP];
        private IObserver observer;

        public ByteReceiver(NetworkStream stream)
        {
            this.stream = stream;
        }

        public sbyte[] Data { get; private set; }

        public int Size { get; private set; }

        public bool Ended { get; private set; }

        public void register1(IObserver observer)
        {
            this.observer = observer;
        }

        /// <summary>
        /// Called before each read; a subclass may hold the reading back here.
        /// </summary>
        protected virtual void beforeRead()
        {
        }

        public override void execute()
        {
            try
            {
                while (!Broken)
                {
                    beforeRead();
                    int size = stream.Read(readBuffer, 0, readBuffer.Length);
                    if (size <= 0 || Broken)
                        break;
                    sbyte[] data = new sbyte[size];
                    System.Buffer.BlockCopy(readBuffer, 0, data, 0, size);
                    Data = data;
                    Size = size;
                    observer.update();
                }
            }
            catch (System.Exception)
            {
                // a closed or failed stream ends the session like end of stream
            }
            Ended = true;
            observer.update();
        }

        public override void breakCommand()
        {
            base.breakCommand();
            stream.Close();
        }
    }
}
