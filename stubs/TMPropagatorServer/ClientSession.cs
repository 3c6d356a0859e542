// Stand-in for the TMPropagator server, which this project cannot have: the state of one logged-in client.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

namespace GALNONIX.TMPropagator.StandInServer
{
    /// <summary>
    /// One client: its login, its clock, its registered parameters and its data socket. Frames
    /// made before the data socket is connected wait until it is.
    /// </summary>
    public partial class ClientSession
    {
        private readonly Server mServer;
        private readonly object mLock = new object();
        private Socket mDataSocket;
        private NetworkStream mDataStream;
        private readonly List<byte[]> mPendingFrames = new List<byte[]>();
        private bool mClosed;

        // Clock: in Pause the clock stands at mClockBase, in PlayBack it runs from mClockBase
        // (at wall time mWallBase) at mSpeed; in RealTime it is the wall time.
        private UpdateMode mMode = UpdateMode.RealTime;
        private double mSpeed = 1;
        private long mClockBase;
        private long mWallBase;
        private long mLastClock;
        private long mLastWall;
        private bool mClockJumped;

        private readonly Dictionary<int, ParamDef> mRegistered = new Dictionary<int, ParamDef>();

        public UserInfo User { get; }
        public EntityDef Entity { get; }

        public ClientSession(Server server, UserInfo user, EntityDef entity)
        {
            mServer = server;
            User = user;
            Entity = entity;
            long now = DateTime.UtcNow.Ticks;
            mClockBase = mWallBase = mLastClock = mLastWall = now;
        }

        public bool IsClosed
        {
            get { lock (mLock) return mClosed; }
        }

        /// <summary>Connects the data socket and sends what waited for it.</summary>
        public void AttachDataSocket(Socket socket)
        {
            lock (mLock)
            {
                if (mClosed)
                {
                    socket.Close();
                    return;
                }
                mDataSocket = socket;
                mDataStream = new NetworkStream(socket, true);
                foreach (var frame in mPendingFrames)
                    Write(frame);
                mPendingFrames.Clear();
            }
            // The client never writes to the data socket: a read that ends means it has gone.
            var reader = new Thread(() =>
            {
                try
                {
                    var buffer = new byte[256];
                    while (socket.Receive(buffer) > 0)
                    { }
                }
                catch (Exception)
                { }
                Close();
            });
            reader.IsBackground = true;
            reader.Start();
        }

        public void Send(byte[] frame)
        {
            lock (mLock)
            {
                if (mClosed)
                    return;
                if (mDataStream == null)
                    mPendingFrames.Add(frame);
                else
                    Write(frame);
            }
        }

        private void Write(byte[] frame)
        {
            try
            {
                mDataStream.Write(frame, 0, frame.Length);
                mBytesSent += frame.Length;
            }
            catch (Exception)
            {
                // The reader thread sees the closed socket and ends the session.
                mDataSocket.Close();
            }
        }

        /// <summary>Ends the session (logout, lost connection): the data socket is closed.</summary>
        public void Close()
        {
            lock (mLock)
            {
                if (mClosed)
                    return;
                mClosed = true;
                if (mDataSocket != null)
                    mDataSocket.Close();
            }
            mServer.RemoveSession(this);
            ServerLog.Add("Info", "ClientManager", string.Format("{0} logged out of {1}", User.Name, Entity.Name));
        }

        private long ClockAt(long wall)
        {
            switch (mMode)
            {
                case UpdateMode.Pause:
                    return mClockBase;
                case UpdateMode.PlayBack:
                    return mClockBase + (long)((wall - mWallBase) * mSpeed);
                default:
                    return wall;
            }
        }

        /// <summary>Makes the clock's current time its new base, before its mode or speed change.</summary>
        private void Rebase(long wall)
        {
            mClockBase = ClockAt(wall);
            mWallBase = wall;
        }

        public UpdateMode Mode
        {
            get { lock (mLock) return mMode; }
            set
            {
                lock (mLock)
                {
                    Rebase(DateTime.UtcNow.Ticks);
                    // Pause and PlayBack go on from where the clock stands; RealTime jumps to now.
                    if (value == UpdateMode.RealTime && mMode != UpdateMode.RealTime)
                        mClockJumped = true;
                    mMode = value;
                }
            }
        }

        public double Speed
        {
            get { lock (mLock) return mSpeed; }
            set
            {
                lock (mLock)
                {
                    Rebase(DateTime.UtcNow.Ticks);
                    mSpeed = value;
                }
            }
        }

        public void SetPlaybackTime(long ticks)
        {
            lock (mLock)
            {
                mClockBase = ticks;
                mWallBase = DateTime.UtcNow.Ticks;
                mClockJumped = true;
            }
        }

        /// <summary>
        /// Answers each name with its id (negative for a name the server does not know or the
        /// user may not see), its database info and its value at the client's clock.
        /// </summary>
        public void RegisterParams(string[] names, bool sendDbInfo)
        {
            var current = new List<KeyValuePair<int, SampleDef>>();
            lock (mLock)
            {
                foreach (var name in names)
                {
                    var param = mServer.Data.FindParam(name);
                    if (param == null || !User.IsTmParamAuthorised(Entity.Name, param.Name))
                    {
                        Send(Frames.RegistrationResponse(name, -1));
                        continue;
                    }
                    mRegistered[param.ID] = param;
                    Send(Frames.RegistrationResponse(name, param.ID));
                    if (sendDbInfo)
                        Send(Frames.DbInfo(name, param.Info));
                    var sample = param.LatestKnown(mLastClock, mLastWall);
                    if (sample != null)
                        current.Add(new KeyValuePair<int, SampleDef>(param.ID, sample));
                }
                if (current.Count > 0)
                    Send(Frames.Updates(DataMessageType.RealtimeUpdates, current));
            }
        }

        public void UnregisterParams(int[] ids)
        {
            lock (mLock)
            {
                foreach (int id in ids)
                    mRegistered.Remove(id);
            }
        }

        /// <summary>One TLMHistoryBlock per block and parameter, with the samples the server holds now.</summary>
        public void SendHistories(int[] blockIds, int[] paramIds)
        {
            long wall = DateTime.UtcNow.Ticks;
            foreach (int paramId in paramIds)
            {
                var param = mServer.Data.FindParam(paramId);
                foreach (int blockId in blockIds)
                {
                    List<SampleDef> samples = null;
                    if (param != null && User.IsTmParamAuthorised(Entity.Name, param.Name))
                    {
                        long start = (long)blockId * Server.BlockLengthTicks;
                        samples = param.InBlock(start, start + Server.BlockLengthTicks)
                            .Where(s => s.IsKnownAt(wall)).ToList();
                    }
                    Send(Frames.HistoryBlock(paramId, blockId, samples));
                }
            }
        }

        /// <summary>
        /// Once a second: the samples the client's clock has passed go out as RealtimeUpdates (after
        /// a jump of the clock only each parameter's value at the new time), samples that reach the
        /// server after the clock has passed their time go out as TLMHistoryUpdates, then the Clock.
        /// </summary>
        public void Tick(long wall)
        {
            lock (mLock)
            {
                if (mClosed)
                    return;
                long clock = ClockAt(wall);
                bool jumped = mClockJumped || clock < mLastClock;
                var realtime = new List<KeyValuePair<int, SampleDef>>();
                var late = new List<KeyValuePair<int, SampleDef>>();
                foreach (var param in mRegistered.Values)
                {
                    if (jumped)
                    {
                        var sample = param.LatestKnown(clock, wall);
                        if (sample != null)
                            realtime.Add(new KeyValuePair<int, SampleDef>(param.ID, sample));
                        foreach (var s in param.ArrivedBetween(mLastWall, wall, clock))
                        {
                            if (sample == null || s.Time != sample.Time)
                                late.Add(new KeyValuePair<int, SampleDef>(param.ID, s));
                        }
                    }
                    else
                    {
                        foreach (var s in param.Between(mLastClock, clock).Where(s => s.IsKnownAt(wall)))
                            realtime.Add(new KeyValuePair<int, SampleDef>(param.ID, s));
                        foreach (var s in param.ArrivedBetween(mLastWall, wall, mLastClock))
                            late.Add(new KeyValuePair<int, SampleDef>(param.ID, s));
                    }
                }
                if (realtime.Count > 0)
                    Send(Frames.Updates(DataMessageType.RealtimeUpdates, realtime));
                if (late.Count > 0)
                    Send(Frames.Updates(DataMessageType.TLMHistoryUpdates, late));
                TickPackets(clock, wall, jumped);
                Send(Frames.Clock(clock));

                mLastClock = clock;
                mLastWall = wall;
                mClockJumped = false;
            }
        }
    }
}
