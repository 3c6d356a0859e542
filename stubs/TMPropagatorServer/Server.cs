// Stand-in for the TMPropagator server, which this project cannot have: its control and data ports.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using System.Xml.Linq;

namespace GALNONIX.TMPropagator.StandInServer
{
    /// <summary>
    /// Hosts IServer on net.tcp://localhost:controlPort/ClientManager and accepts data sockets on
    /// the loopback dataPort. A data socket belongs to the oldest logged-in session that has none
    /// yet (the client connects it right after its Login returns Ok).
    /// </summary>
    public class Server
    {
        /// <summary>The length of a history block, as ORSFDataSource.BlockIDFromTime counts them.</summary>
        public const long BlockLengthTicks = 5 * TimeSpan.TicksPerMinute;

        public static Server Instance { get; private set; }

        public DataFile Data { get; }
        public DateTime StartTime { get; }
        public MonitoringSender Monitoring { get; }

        private readonly List<ClientSession> mSessions = new List<ClientSession>();
        private readonly Queue<ClientSession> mAwaitingDataSocket = new Queue<ClientSession>();
        private ServiceHost mHost;
        private TcpListener mDataListener;

        public Server(string dataFile)
        {
            StartTime = DateTime.UtcNow;
            Data = DataFile.Load(dataFile, StartTime);
            Monitoring = new MonitoringSender(this, XDocument.Load(dataFile).Root);
            Instance = this;
        }

        public void Start()
        {
            mHost = new ServiceHost(typeof(ClientManager));
            var binding = new NetTcpBinding(SecurityMode.None, true);
            binding.ReceiveTimeout = TimeSpan.FromDays(1);
            // Under Mono a localhost endpoint listens on every interface; the listen address keeps it on loopback.
            mHost.AddServiceEndpoint(typeof(IServer), binding, new Uri(string.Format("net.tcp://localhost:{0}/ClientManager", Data.ControlPort)),
                new Uri(string.Format("net.tcp://127.0.0.1:{0}/ClientManager", Data.ControlPort)));
            mHost.Open();

            mDataListener = new TcpListener(IPAddress.Loopback, Data.DataPort);
            mDataListener.Start();
            StartThread(AcceptDataSockets);
            StartThread(RunClock);
            StartThread(Monitoring.Run);
        }

        private static void StartThread(ThreadStart start)
        {
            var thread = new Thread(start);
            thread.IsBackground = true;
            thread.Start();
        }

        public int SessionCount
        {
            get { lock (mSessions) return mSessions.Count; }
        }

        public ClientSession[] Sessions
        {
            get { lock (mSessions) return mSessions.ToArray(); }
        }

        public void AddSession(ClientSession session)
        {
            lock (mSessions)
            {
                mSessions.Add(session);
                mAwaitingDataSocket.Enqueue(session);
            }
        }

        public void RemoveSession(ClientSession session)
        {
            lock (mSessions)
            {
                mSessions.Remove(session);
            }
        }

        private void AcceptDataSockets()
        {
            while (true)
            {
                var socket = mDataListener.AcceptSocket();
                ClientSession session = null;
                lock (mSessions)
                {
                    while (session == null && mAwaitingDataSocket.Count > 0)
                    {
                        session = mAwaitingDataSocket.Dequeue();
                        if (session.IsClosed)
                            session = null;
                    }
                }
                if (session == null)
                    socket.Close();
                else
                    session.AttachDataSocket(socket);
            }
        }

        /// <summary>Ticks every session's clock once a second.</summary>
        private void RunClock()
        {
            while (true)
            {
                Thread.Sleep(1000);
                long wall = DateTime.UtcNow.Ticks;
                ClientSession[] sessions;
                lock (mSessions)
                {
                    sessions = mSessions.ToArray();
                }
                foreach (var session in sessions)
                    session.Tick(wall);
            }
        }
    }
}
