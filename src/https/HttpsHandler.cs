using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Text;
using System.Runtime.CompilerServices;

using log4net;

using com.branovik.agent.module.tunnel_common.http;
using com.branovik.agent.module.tunnel_common.session;
using com.branovik.agent.module.tunnel_common.util;
using com.branovik.agent.module.tunnel_common.interfaces;
using com.branovik.agent.module.tunnel_common.io;
using com.branovik.agent.module.tunnel_target.common;

namespace com.branovik.agent.module.tunnel_target.https
{
	/// <summary>
	/// <p>Handles the HTTP communication to the target location (such as HTTP VNC session)
	/// <p>Represents one transaction request and response </p>
	/// </summary>
	class HttpsHandler : IHandler , ITargetHttps, ITargetCommon, IImplCommon
	{
		/// <summary>
		/// Connection attempts per handler; retryCount is never reset, so a handler gets five tries
		/// over its whole life.
		/// </summary>
		public static readonly int MAX_CONNECT_RETRY = 5;
        /// <summary>
        /// Delay between failed connect attempts; five failures block init for about 5 x 35 s = 175
        /// s before giving up.
        /// </summary>
        public static readonly int CONNECT_RETRY_DELAY = 35000;//35 sec
        /// <summary>
        /// Used both as the socket receive timeout and as the idle sleep when no data is waiting,
        /// so the loop polls about every 50 ms.
        /// </summary>
        public static readonly int READ_TIMEOUT = 50;//milliseconds
		private volatile bool stopping = false;
		/// <summary>
		/// Shared by all handlers and only used to number thread names; wraps back to 1 after
		/// Int16.MaxValue.
		/// </summary>
		private static short handlerCount=0;
		private int retryCount = 0;
		private String logPrefix;
		private Thread thread;
		private Session session;
		private static TunnelLogger logger;
		private HttpResponseQueue queue;
		private volatile bool started = false;
		private volatile bool stopped = false;
		private SessionManager sessionManager;
		private TunnelProperties tunnelProperties;
		private Object writeLocker=new Object();
		private Object responseProcessingLocker=new Object();
		/// <summary>
		/// False for the "Web" remote-control type, in which case the loop blocks in Read instead
		/// of polling DataAvailable.
		/// </summary>
		private bool checkDataAvailabilityBeforeRead = true;
		private TcpClient socket = null;
		private NetworkStream ns = null;
		private TunnelDataUtil tunnelDataUtil;
		private volatile bool shutdownStarted = false;
		private Object shutdownLocker=new Object();
		private bool shutdownFromUI = false;
		
		/// <summary>
		/// The thread is created here but only runs after start(); the response queue's worker
		/// thread starts at once in its constructor.
		/// </summary>
		public HttpsHandler(Session s, SessionManager sm , TunnelProperties hp)
		{
			if(handlerCount==Int16.MaxValue)
				handlerCount=0;
			handlerCount++;
			session = s;
			sessionManager = sm;
			tunnelProperties = hp;
			logPrefix = "";
			thread = new Thread(new ThreadStart(work));
			thread.Name="TunnelHttpsHandler:" + handlerCount;
			tunnelDataUtil = new TunnelDataUtil();
			// logger is static, so every new handler replaces the logger instance seen by all
			// handlers.
			logger = new TunnelLogger(LogManager.GetLogger(typeof(HttpsHandler)));
			queue = new HttpResponseQueue(logger,s);
			checkDataAvailabilityBeforeRead = !hp.RemoteControlType.Equals("Web");
		}
		
		public virtual TargetIdentification TargetIdentification {
			get { return new TargetIdentification(tunnelProperties.getTARGET_UUID());  }
		}
		public virtual ClientIdentification ClientIdentification {
			get { return new ClientIdentification(tunnelProperties.getCLIENT_UUID());  }
		}

		public virtual TunnelProperties PropertiesLoader {
			get { return tunnelProperties; }
		}

		/// <summary>
		/// Stops at the first successful connect; otherwise sleeps and retries until retryCount
		/// reaches MAX_CONNECT_RETRY.
		/// </summary>
		private bool init()
		{
			bool flag = false;
			for(;retryCount<HttpsHandler.MAX_CONNECT_RETRY;retryCount++)
			{
				if(connect())
				{
					flag=true;
					break;
				}
				else
				{
					try
					{
						Thread.Sleep(CONNECT_RETRY_DELAY);
					}
					catch (Exception) { }
				}
				logger.Debug(logPrefix+"   retrying connect, attempt:" + retryCount);
			}
			if(logger.IsDebugEnabled) logger.Debug(logPrefix+"   connected?:" + flag);
			return flag;
		}
		
		private bool connect()
		{
            try
			{
                if (logger.IsDebugEnabled) logger.Debug(logPrefix + "   Attempting connect to:" + tunnelProperties.TargetHost + ":" + tunnelProperties.TargetPort);
                // Connects synchronously; any failure, including name resolution, is caught below
                // and counted as one failed attempt.
                socket = new TcpClient(tunnelProperties.TargetHost,tunnelProperties.TargetPort);
                socket.ReceiveTimeout = READ_TIMEOUT;
                if (logger.IsDebugEnabled) logger.Debug(logPrefix + "   Successfully opened socket(" + socket.Client.LocalEndPoint + ") to:" + tunnelProperties.TargetHost + ":" + tunnelProperties.TargetPort);
                ns = this.socket.GetStream();
                // The session keeps the socket so endLocalSession can close it later.
                session.Socket = socket;
				
			}
			catch(Exception ex)
			{
				logger.Info(logPrefix + ex.Message);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Main loop: forwards one queued server packet to the application, then reads whatever the
		/// application sent and submits it to the server. A write failure, a CLOSE, or end of
		/// stream returns; work() then shuts everything down.
		/// </summary>
		private void execute()
		{
			byte[] recvBuffer = new byte[TunnelConstants.BUFSIZE_HTTP];
			while(!stopping)
			{	
				try
				{
					// While the session is busy, nothing new is written; sendToApplication clears
					// the flag after a successful write.
					if(!session.Busy)
					{
					    if(session.hasNextTunnelData())
						{
							try
							{
								if(logger.IsDebugEnabled) logger.Debug(logPrefix+"About to query session for data.");
								TunnelData nextTunnelData = session.NextTunnelData;
								
								if(nextTunnelData==null)
								{
									//do nothing . we have already sent first packet only. stay in loop
								}
								else if(nextTunnelData.Method==TunnelData.SEND)
								{
									try
									{
										sendToApplication(nextTunnelData);
									}
									catch(Exception ex)
									{
										if(logger.IsDebugEnabled) logger.Debug(logPrefix+"Exiting- write failed.");
										return;
									}
								}
								else if(nextTunnelData.Method==TunnelData.CLOSE)
								{
									if(logger.IsDebugEnabled) logger.Debug(logPrefix+"Received CLOSE.");
									// The server has already closed this session, so endAllSession
									// skips sending a CLOSE back.
									shutdownFromUI = true;
									return;
								}
								else
								{
									if(logger.IsDebugEnabled) logger.Debug(logPrefix+"Received unexpected packet:." + nextTunnelData.GetMethodNameToString());
								}
							}
							catch(IOException e)
							{
								logger.Error(logPrefix+" *** ERROR: Exception when processing session data:"+e.Message);
							}
						}
					}
				}
				catch(Exception e)
				{
					logger.Error(logPrefix+" *** ERROR: Exception:" + e.Message);
				}
				int n_byte = 0;
				System.Array.Clear(recvBuffer, 0, recvBuffer.Length);
                try
				{
					if(checkDataAvailabilityBeforeRead)
					{
                        if (ns.DataAvailable)
                            n_byte = ns.Read(recvBuffer, 0, recvBuffer.Length);
                        else
                        {
                            try
                            {
                                Thread.Sleep(READ_TIMEOUT);
                            }
                            catch (Exception) { }
                        }
						// Read never returns -1 here, so on this path the loop ends only through
						// stopping or an exception.
						if(n_byte==-1)
						{
						    if(logger.IsDebugEnabled) logger.Debug(logPrefix+"Exiting -Read received:" + n_byte);
						    return;
						}
					}
					else
					{
                        n_byte = ns.Read(recvBuffer, 0, recvBuffer.Length);
						// Zero bytes from a blocking Read means the application closed the
						// connection.
						if(n_byte<=0)
						{
						    if(logger.IsDebugEnabled) logger.Debug(logPrefix+"Exiting -Read received:" + n_byte);
						    return;
						}
					}                    
				}
                catch (IOException e)
                {
                    bool rethrow = true;
                    System.Net.Sockets.SocketException socketExp = e.InnerException as System.Net.Sockets.SocketException;
                    if (socketExp != null)
                    {
                        // TimedOut and WouldBlock come from the 50 ms receive timeout or a
                        // non-blocking read with no data (10060/10035 on Windows, errno values on
                        // Linux); the loop keeps polling instead of ending.
                        if (socketExp.SocketErrorCode == System.Net.Sockets.SocketError.TimedOut || socketExp.SocketErrorCode == System.Net.Sockets.SocketError.WouldBlock)//Known Socket exceptions keep waiting
                        {
                            rethrow = false;
                        }
                    }
                    if (rethrow)
                    {
                        logger.Error("*** Error: Code:" + (socketExp != null ? socketExp.ErrorCode.ToString() : "") + " Message:" + e.Message);
					    throw e;
                    }
				}
				if(n_byte>0)
				{	
					if(logger.IsDebugEnabled) logger.Debug(logPrefix+"*** READ data of size:"+n_byte);
					// Copies only the n_byte bytes that were read, so the submitted packet never
					// carries buffer padding.
					sbyte[] data = new sbyte[n_byte];
					Buffer.BlockCopy(recvBuffer,0,data,0,n_byte);
                    createResponse(data, n_byte, session);
				}
			}
		}

		/// <summary>
		/// Thread body. Whether init fails, the loop ends or an exception occurs, stopped is set;
		/// in the last two cases shutdown() also runs.
		/// </summary>
		private void work()
		{
			started=true;
			try
			{
				if(!init())
				{
					endAllSession(session);
					stopped=true;
					return;
				}
				if(logger.IsDebugEnabled) logger.Debug(logPrefix+" init completed.");
				execute();
				if(logger.IsDebugEnabled) logger.Debug(logPrefix+" main loop exited.");
			}
			catch(ThreadAbortException)
			{
				// Cancels the abort so the cleanup below still runs.
				Thread.ResetAbort();
			}
			catch(Exception e)
			{
				logger.Error(logPrefix+" *** ERROR: Main Loop Warning:" + e.Message);
			}
			stopped=true;
			shutdown();
		}

		public void add(TunnelData s)
		{
			if(logger.IsDebugEnabled) logger.Debug(logPrefix+"HttpResponseQueue:Adding new data to queue..");
			// KEEPALIVE packets are dropped here and never reach the session or the application.
			if(s.Method!=TunnelData.KEEPALIVE)
				queue.enqueue(s);
		}
	
		public void sendToApplication(TunnelData tunnelData)
		{
			// The server can ask for a write from another thread at the same time as this one, for
			// example CLOSE and SEND together.
			lock(writeLocker)//prevent concurrent write from different thread- eg.CLOSE & SEND
			{
				try
				{
					if(tunnelData!=null)
					{
						if(tunnelData.Method==TunnelData.SEND)
						{
							string w = logPrefix+"*** WRITING:["+tunnelData.Buffer.Length+"]Sequence:" +tunnelData.Sequence;
							try
							{
								if(logger.IsDebugEnabled) logger.Debug(w);
								byte[] dataToSend = new byte[tunnelData.Buffer.Length];
								Buffer.BlockCopy(tunnelData.Buffer, 0, dataToSend, 0, tunnelData.Buffer.Length);
								ns.Write(dataToSend, 0, dataToSend.Length);		
								ns.Flush();
								session.clearBusy();
							}
							catch(Exception e)
							{
								logger.Error(logPrefix+" *** ERROR: Error Message:" + e.Message);
								throw e;
							}
						}//end if tunnelData.Method==TunnelData.SEND
					}//end if tunnelData!=null
				}
				catch(Exception e)
				{
					logger.Error(logPrefix+" *** ERROR: sendToApplication failed:" + e.Message);
					throw e;
				}
			}
		}
		/// <summary>
		/// A response can carry packets for several sessions; the lock handles one response at a
		/// time, so packets from two responses never interleave.
		/// </summary>
		public virtual void processResponse(Object response)
		{
			lock(responseProcessingLocker)
			{
				ArrayList tunnelDataList = ((HttpResponseWrapper)response).TunnelDataList;
				foreach(Object o in tunnelDataList)
				{
					if(o!=null)
					{
						TunnelData tunnelData = (TunnelData)o;
						process(tunnelData);
					}
				}
			}
		}
		private void process(TunnelData tunnelData)
		{
			int m = tunnelData.Method;
			if(logger.IsDebugEnabled) logger.Debug("processResponse: tunnelData.Method=" + tunnelData.GetMethodNameToString());
			String s = tunnelData.CompleteSessionUUID;
			if (s == null)
			{
			    if(logger.IsDebugEnabled) logger.Debug(" **** ERROR: Received CompleteSessionUUID as null for method-" + tunnelData.Method);
			    return;
			}
			
			//handle global data 
			if(m==TunnelData.CLOSE_ALL_SESSIONS)
			{
				sessionManager.CloseAllSessionsMessageReceived=true;
				logger.Info("Close all session being called...");
				Session[] list= sessionManager.SessionList;
				for(int i=0;i<list.Length;i++)
				{
					Session sess=list[i];
					try
					{
						if(sess!=null)
							sess.Handler.shutdown();
					}
					catch(Exception e)
					{
						logger.Error(" *** ERROR: Failed to shutdown session:" + e.Message);
					}
				}
			}

			// Packets for this handler's own session are queued; any other session ID is routed or
			// creates a session.
			if (session.SessionUUID.CompareTo(s) == 0)//same session
			{
			    sessionManager.Update();	//update timestamp	
				/// add packet to the session queue for forwarding to application
				add(tunnelData);
			}
			else	//not same session
			{
				if(logger.IsDebugEnabled) logger.Debug(logPrefix+" **** Data received is for another session: expected:" + session.SessionUUID + " got:" + s);
				
				/// Handle cases when new session is started by server
				/// create new Session object and store it in SessionManager
				/// create HttpHandler & start it
				sessionManager.Update();	//update the timestamp
				Session sess = sessionManager.getSession(s);
				
				if(sess != null)
				{
					sess.Handler.add(tunnelData);
					// The packet is queued before the check, so a session created by an early SEND
					// starts its thread once a later packet for it arrives.
					if(!sess.Handler.isStarted())
					{
                        if (logger.IsDebugEnabled) logger.Debug(logPrefix + "SEND is received prior to OPEN case - starting handler thread.");
						sess.Handler.start();
					}
				}
				else
				{
				    if(logger.IsDebugEnabled) logger.Debug(logPrefix+":" + s +" doesn't exist in session manager.");
					/// OPEN OPEN OPEN OPEN special case 
					if(m==TunnelData.OPEN)
					{
						if(logger.IsDebugEnabled) logger.Debug(logPrefix+"Open received for session:"+s);
						Session newSession = new Session(s);
						sessionManager.putSession(newSession);
						
						newSession.Handler = new HttpsHandler(newSession, sessionManager, PropertiesLoader);
						newSession.Handler.start();
						if(logger.IsDebugEnabled) logger.Debug(logPrefix+"Session:"+s+" started.");
					}
					else if(m==TunnelData.SEND)
					{
						// The session is registered and its packet queued, but the handler is not
						// started until a later packet for the same session arrives.
						if(logger.IsDebugEnabled) logger.Debug(logPrefix+"Null session case - SEND is received prior to OPEN");
						
						/// Handle case where SEND received prior to OPEN
						Session newSession = new Session(s);
						sessionManager.putSession(newSession);
						
						newSession.Handler = new HttpsHandler(newSession, sessionManager , PropertiesLoader);
						newSession.Handler.add(tunnelData);
					}
					else
					{
					    if(logger.IsDebugEnabled) logger.Debug(logPrefix+"Unexpected packet - session doesn't exist & packet is of type:"+ tunnelData.GetMethodNameToString());
					}
				}	
			}
		}
	
		public bool isStarted()
		{
			lock(this)
			{
				return started;
			}
		}
		public bool isStopped()
		{
			lock(this)
			{
				return stopped;
			}
		}

		public virtual void stop()
		{
			shutdown();
		}

		public virtual TunnelLogger getLogger()
		{
			return logger;
		}

		/// <summary>
		/// Sends application bytes to the server as a SEND, then handles the packets in the
		/// server's reply. When the send fails, the data is dropped after logging.
		/// </summary>
		public virtual void createResponse(sbyte[] buffer, int dataSize, Session session)
		{
			TunnelData td = tunnelDataUtil.createSendTunnelData(buffer, dataSize, session);
			TargetDataSubmitter communicator = new TargetDataSubmitter(td, this);
			communicator.execute();//result-IN_PROGRESS
			if(communicator.State == DataSubmitter.FAILED)
			{
				logger.Error(logPrefix+"createResponse failed to send data:" + session.SessionUUID);
				return;
			}
		    processResponse(communicator.HttpResponse);
		}
		public virtual void endAllSession(Session session)
		{
			try
			{
				endLocalSession(session);
				// No CLOSE is sent to the server if the server itself asked for this close.
				if(!shutdownFromUI)
					endRemoteSession(session);
			}
			catch(Exception e)
			{
				logger.Info(logPrefix+"Failed when calling endAllSession:" + e.Message);
			}
		}

		public virtual void endRemoteSession(Session session)
		{
			try
			{
				logger.Debug(logPrefix+"Closing session:" + session.SessionUUID);	
				TunnelData td = tunnelDataUtil.createCloseTunnelData(session);
				TargetDataSubmitter communicator = new TargetDataSubmitter(td, this);
				communicator.execute();
				if(communicator.State == DataSubmitter.FAILED)
				{
					logger.Error(logPrefix+"endRemoteSession failed for:" + session.SessionUUID);
					return;
				}
				processResponse(communicator.HttpResponse);
			}
			catch(Exception e)
			{
				logger.Info(logPrefix+"Failed when calling endRemoteSession:" + e.Message);
			}
		}
		
		public virtual void endLocalSession(Session session)
		{
	       try
			{	     
				   TcpClient socket = session.Socket;
	       		    if (ns != null)
		 		{
		 		    try
		 		    {
						ns.Close();
		 		    }
		 		    catch(Exception e)
		 		    {
						logger.Error(logPrefix+"endLocalSession failed when calling stream close:" + e.Message);
		 		    }
		 		}
		 		if ( socket != null)
		 		{
		 		    try {
						socket.Close();
		 		    } catch(IOException e) {
						logger.Error(logPrefix+"endLocalSession failed when calling socket close:" + e.Message);
		 		    }
		 		}
				// Runs after the stream and socket are closed; removal from the session manager
				// follows a 100 ms pause.
				session.close();//shutdown output 
				try
				{
					Thread.Sleep(100);
				}
				catch(Exception e){}
                sessionManager.removeSession(session);
                if (logger.IsDebugEnabled) logger.Debug(logPrefix + " Removed session from session manager.");
			}
			catch(Exception e)
			{
				logger.Error(logPrefix+"endLocalSession failed:" + e.Message);
			}		
		}

		public void start() 
		{
			if(logger.IsDebugEnabled) logger.Debug(logPrefix+"starting HttpHandler..");
		    if (!thread.IsAlive)
		    {
		    	thread.Start();
		    }
		    else
		    {
		        logger.Info(logPrefix+"HttpHandler already started..");
		    }
		}

		/// <summary>
		/// Can be called from the handler thread, from another session's handler, or from the
		/// interrupt handler; the flag makes sure cleanup runs only once. The fields are cleared on
		/// every call, so later use of queue, socket or ns throws.
		/// </summary>
		public void shutdown()
		{
			lock (shutdownLocker)
			{
				if (!shutdownStarted)
				{
					//CLOSE all resources
					if(logger.IsDebugEnabled) logger.Debug("IN shutdown() Entring if (shutdownStarted != true) for queue: " + queue.worker.Name);
					stopping=true;
					shutdownStarted = true;
					queue.shutdown();
					endAllSession(session);
					if(logger.IsDebugEnabled) logger.Debug("IN shutdown() Exited if (shutdownStarted != true)  for queue: " + queue.worker.Name);
				}
				else
				{
					if (logger.IsDebugEnabled) logger.Debug("Shutdown already in progress for session:" + session.SessionUUID);
				}
				queue=null;
				socket = null;
				ns = null;
				if (logger.IsDebugEnabled) logger.Debug(logPrefix +" Shuting down handler.");
			}
		}

		public virtual void startReceivingHTTPSPackets()
		{
		}
		
		public virtual void setRegisteredWithServer(bool registrationWithServer)
		{
		}
		
		public virtual void checkNextData(Session session)
		{
		}
		
		public virtual void startSessionWithApplication(Session session)
		{
		}
		public virtual void submitDataToApplication(Session session)
		{
		}
		private void startConnectToApplication()
		{
		}
		
		private void startReceiver(Session session)
		{
		}

		private void WriteToLog(int size, String name)
		{
			try
		    {
                FileStream fs = File.Open(@"c:\Temp\" + name, FileMode.Append, FileAccess.Write);
		        Byte[] info = new UTF8Encoding(true).GetBytes(size + Environment.NewLine);
		        fs.Write(info, 0, info.Length);
		        fs.Close();
		    }
		    catch (Exception e)
		    {
                logger.Error(" *** ERROR: Failed to write log: " + e.Message);
		    }
		}

		public class HttpResponseQueue
		{
			private static short httpResponseQueueCount=0;
			private Queue<TunnelData> queue = new Queue<TunnelData>();
			public Thread worker;
			private volatile bool stopping = false;
			private TunnelLogger logger;
			private Session session;
			public HttpResponseQueue(TunnelLogger logger,Session session)
			{
				this.logger = logger;
				this.session = session;
				worker = new Thread(new ThreadStart(Work));				
				HttpResponseQueue.httpResponseQueueCount++;
				worker.Name = "HttpResponseQueue: " + HttpResponseQueue.httpResponseQueueCount;
				worker.Start();
			}
			
			private void Work()
			{
				// After any other exception the loop goes back into dequeue; only a normal stop or
				// an abort ends the thread.
				while (true)
				{
					try
					{
						while (!stopping)
						{
							dequeue();
						}
					}
					catch (ThreadAbortException)
					{
						shutdown();
						Thread.ResetAbort();
					}
					catch (Exception)
					{
						continue;
					}
					break;
				}
				// Nulling the queue makes any later enqueue or shutdown throw or skip the lock.
				queue=null;
			}
			
			/// <summary>
			/// The Pulse wakes a dequeue that is waiting on an empty queue. stopping is set after
			/// the lock is released, so a waiter that wakes before that can go back to waiting.
			/// </summary>
			public void shutdown()
			{
				if(queue != null)
				{
					lock(queue)
					{
						if(logger.IsDebugEnabled) logger.Debug("HttpResponseQueue: " + HttpResponseQueue.httpResponseQueueCount + "  IN HttpResponseQueue: Before Pulse in shutdown().");
						Monitor.Pulse(queue);
						if(logger.IsDebugEnabled) logger.Debug("HttpResponseQueue: " + HttpResponseQueue.httpResponseQueueCount + "  IN HttpResponseQueue: After Pulse in shutdown().");
					}
				}
				stopping=true;
			}
			private void dequeue()
			{
				lock(queue)
				{
					// Waits while the queue is empty and leaves without a packet when stopping is
					// set.
					while(queue.Count==0)
					{
						if(logger.IsDebugEnabled) logger.Debug("HttpResponseQueue: " + HttpResponseQueue.httpResponseQueueCount + "  IN HttpResponseQueue: Before Wait in dequeue().");                        
						if (stopping)
						{
						    if (logger.IsDebugEnabled) logger.Debug("HttpResponseQueue: " + HttpResponseQueue.httpResponseQueueCount + "  IN HttpResponseQueue: Breaking out of dequeue loop"); 
							break;
						}
                        Monitor.Wait(queue);
						if(logger.IsDebugEnabled) logger.Debug("HttpResponseQueue: " + HttpResponseQueue.httpResponseQueueCount + "  IN HttpResponseQueue: After Wait in dequeue().");
					}
					if(queue.Count>0)
					{
						try
						{
							TunnelData data = queue.Dequeue();
							session.putData(data);
							logger.Debug("HttpResponseQueue: " + HttpResponseQueue.httpResponseQueueCount + "HttpResponseQueue:Added data to session:Seq#" + data.Sequence);
						}
						catch(Exception e)
						{
							logger.Error("HttpResponseQueue: " + HttpResponseQueue.httpResponseQueueCount + "HttpResponseQueue:error:" + e.Message);
						}
					}
					if(logger.IsDebugEnabled) logger.Debug("HttpResponseQueue: " + HttpResponseQueue.httpResponseQueueCount + "  IN HttpResponseQueue: Before Pulse in dequeue().");
                    // Wakes another waiter; the queue has only one consumer thread, so this is
                    // otherwise harmless.
                    Monitor.Pulse(queue);
					if(logger.IsDebugEnabled) logger.Debug("HttpResponseQueue: " + HttpResponseQueue.httpResponseQueueCount + "  IN HttpResponseQueue: After Pulse in dequeue().");
				}
			}
			public void enqueue(TunnelData s)
			{
				lock(queue)
				{
					queue.Enqueue(s);
					Monitor.Pulse(queue);
				}
			}
		}//end HttpResponseQueue
   }//end HttpsHandler
}//end namespace
