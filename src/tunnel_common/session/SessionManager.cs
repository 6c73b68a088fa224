using System;
using System.Collections.Generic;

namespace com.branovik.agent.module.tunnel_common.session
{
    /// <summary>
    /// The sessions of this process, by id. LastUpdated is the time of the last Update().
    /// </summary>
    public class SessionManager
    {
        private static readonly SessionManager instance = new SessionManager();

        private readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        private DateTime lastUpdated = DateTime.Now;

        public static SessionManager Instance
        {
            get { return instance; }
        }

        public bool CloseAllSessionsMessageReceived { get; set; }

        public DateTime LastUpdated
        {
            get { lock (sessions) { return lastUpdated; } }
        }

        public void Update()
        {
            lock (sessions)
            {
                lastUpdated = DateTime.Now;
            }
        }

        public Session[] SessionList
        {
            get
            {
                lock (sessions)
                {
                    Session[] list = new Session[sessions.Count];
                    sessions.Values.CopyTo(list, 0);
                    return list;
                }
            }
        }

        public int SessionCount
        {
            get { lock (sessions) { return sessions.Count; } }
        }

        public bool sessionExists(string sessionUUID)
        {
            lock (sessions)
            {
                return sessions.ContainsKey(sessionUUID);
            }
        }

        public Session getSession(string sessionUUID)
        {
            lock (sessions)
            {
                Session session;
                sessions.TryGetValue(sessionUUID, out session);
                return session;
            }
        }

        public void putSession(Session session)
        {
            lock (sessions)
            {
                sessions[session.SessionUUID] = session;
            }
        }

        /// <summary>
        /// Removes the session only if it is the one kept under its id.
        /// </summary>
        public void removeSession(Session session)
        {
            lock (sessions)
            {
                Session kept;
                if (sessions.TryGetValue(session.SessionUUID, out kept) && kept == session)
                    sessions.Remove(session.SessionUUID);
            }
        }
    }
}
