// Stand-in for the TMPropagator server, which this project cannot have: what its monitoring tells of a client.
using System;
using System.Net;

namespace GALNONIX.TMPropagator.StandInServer
{
    public partial class ClientSession
    {
        private long mBytesSent;

        public DateTime LoginTime { get; } = DateTime.UtcNow;

        /// <summary>The client's operating system, as it gave it at login.</summary>
        public string OSVersion { get; set; } = string.Empty;

        /// <summary>Bytes written to the data socket so far.</summary>
        public long BytesSent
        {
            get { lock (mLock) return mBytesSent; }
        }

        /// <summary>The address the data socket comes from; empty until it is connected.</summary>
        public string IpAddress
        {
            get
            {
                lock (mLock)
                    return mDataSocket == null || mClosed ? string.Empty : ((IPEndPoint)mDataSocket.RemoteEndPoint).Address.ToString();
            }
        }

        public int RegisteredParamCount
        {
            get { lock (mLock) return mRegistered.Count; }
        }
    }
}
