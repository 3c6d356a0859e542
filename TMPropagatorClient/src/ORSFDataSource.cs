/*
 * Connects the client to one of several servers defined in an XML configuration, logs in over a
 * WCF channel, and then reads a binary message stream from a separate TCP data socket on a
 * background task. The receive task queues each framed message under a lock. A 100 ms Windows
 * Forms timer drains the queue and dispatches each message by type to handlers that update
 * parameters, history blocks, telecommand history, roles, stream status and monitoring values.
 * Parameters are cached by lowercase path; a telemetry parameter is queued for server registration
 * when its first handler is added and for unregistration when its last is removed, and the queue
 * is sent by Login or ResumeRegistrations. InitFromXML must run first because it creates the src/
 * status parameters and the timer; Connect and then Login (normally through AttemptLogin) open a
 * session, and Logout or a failed server call tears it down and requeues registrations.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using GALNONIX.Satmon.CoreLib;
using GALNONIX.TMPropagator.Authorisation;
using GALNONIX.TMPropagator.Monitoring;
using GALNONIX.TMPropagator.TcHistory;
using static GALNONIX.LinePlot.Defaults;
using Parameter = GALNONIX.Satmon.CoreLib.Parameter;

namespace GALNONIX.TMPropagator
{
    /// <summary>
    /// One instance owns the server channel, the data socket, the parameter caches and the dispatch
    /// timer; the receive task and the timer handler hand messages over through mMessageQueue.
    /// </summary>
    public class ORSFDataSource : IDataSource, IDisposable
    {
     
        /// <summary>
        /// One framed message from the data socket: the type taken from the low five bits of the
        /// header byte and the body without its header, queued by the receive task for the timer to
        /// dispatch.
        /// </summary>
        private class DataMessage
        {
            public DataMessageType MsgType;
            public byte[] MsgBody;

            public DataMessage(DataMessageType mType, byte[] mBody)
            {
                this.MsgType = mType;
                this.MsgBody = mBody;
            }
        }

        /// <summary>
        /// Colors and tail text for one style id of a StyleTable; InitFromXML fills it (White on
        /// Black when the colors are absent) and copies it into each entity project that names the
        /// table.
        /// </summary>
        private class StyleTableEntry
        {
            public Color foreColor;
            public Color backColor;
            public string tail;
        };

        // Constants
        public const long BLOCK_LENGTH_TICKS = 5 * TimeSpan.TicksPerMinute; // the length of one parameter history block in ticks

        /// <summary>
        /// Native Win32 Beep, used by HandleSystemAlert to sound a tone before an alert is shown.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "Beep", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool Beep(int freq, int duration);

        /// <summary>
        /// Telecommand history for open pages, capped at 1000 commands by the constructor; fed by
        /// TcHistoryUpdate and TcHistoryBlockResponse messages, cleared on re-login while pages
        /// still hold references, and purged by the timer together with the history blocks.
        /// </summary>
        public TcHistoryCache CommandHistoryCache { get; private set; }

        // Properties
        public ISatmonKernel SatmonKernel { get; set; }

        /// <summary>
        /// Monitoring state; HandleMonitoringUpdate passes it the rest of each monitoring message
        /// before copying selected values into tmprop/ parameters.
        /// </summary>
        public MonitoringData MonitoringData { get; set; } = new MonitoringData();

        /// <summary>
        /// Stream name to StreamInfo, cleared by Connect and filled or updated by each Streams2
        /// message, which also sets DefaultStreamName.
        /// </summary>
        public Dictionary<string, StreamInfo> StreamInfos { get; private set; }
        public string DefaultStreamName { get; private set; }

        // Private: Server
        private ServerDef mServerDef;
        /// <summary>
        /// WCF channel to the chosen server; it is null while no session is open and is set to null
        /// by OnClientManagerError, by a failed login and by Logout(false), so many callers test it
        /// before use.
        /// </summary>
        private IServer _server;

        // Private: General
        private Hashtable mdicParams = new Hashtable();
        /// <summary>
        /// Server-assigned parameter ID to EpochParam, filled by registration responses and used to
        /// route real-time, history and block messages; its Count is published as
        /// src/RegisteredParamCount. mdicParams above maps the lowercase path of every parameter
        /// this source hands out.
        /// </summary>
        private Hashtable mdicParamsByID = new Hashtable();
        /// <summary>
        /// Number of telecommand history users; the server subscription follows its transitions
        /// between 0 and 1.
        /// </summary>
        private int _TcHistoryRefCount = 0;

        // Private: Parameter registration
        private ArrayList mPendingRegistrations = new ArrayList();
        /// <summary>
        /// Parameters waiting to be unregistered by ID; SendPendingRequests empties this list
        /// together with mPendingRegistrations, whose entries are registered by name.
        /// </summary>
        private ArrayList mPendingUnregistrations = new ArrayList();
        /// <summary>
        /// Keys of history blocks that were requested and not yet answered, formed as paramID +
        /// blockID * 0x7FFFFFFF in a long; the values are null and only the Count is read, for
        /// src/HistoryQueueSize.
        /// </summary>
        private Hashtable mdicOutstandingHistoryRequests = new Hashtable();
        /// <summary>
        /// Roles from the last Roles message, replaced whole each time; GetUserAccessToPacket
        /// combines them.
        /// </summary>
        private List<Role> _roles = new List<Role>();

        // Private: Statistics
        private int mMaxInputQueueCount = 0;

        // Private: Time
        private DateTime _currentSampleTime = DateTime.UtcNow;
        /// <summary>
        /// Starts at NoConnection; Login reads the server's mode and Logout(false) resets it.
        /// </summary>
        private UpdateMode mMode = UpdateMode.NoConnection;
        /// <summary>
        /// Zero means the speed is not yet known, which makes the PlaybackSpeed getter ask the
        /// server.
        /// </summary>
        private double mPlaybackSpeed;

        // Private: Connection
        private TimeSpan mConnectionTestPingInterval = new TimeSpan(0, 0, 5); // ping server every 5 s (to make sure that we are not timed out)
        /// <summary>
        /// Overridden by the serverConnectTimeout attribute in InitFromXML.
        /// </summary>
        private int mServerTimeout = 5000; // timeout used for server connection
        /// <summary>
        /// Filled by the receive task and drained by the timer handler; every Enqueue and Dequeue
        /// takes a lock on this queue.
        /// </summary>
        private Queue mMessageQueue = new Queue();
        private DateTime mConnectionTime;
        private DateTime mLastDataReceptionTime;
        /// <summary>
        /// Time of the last successful GetUpdateMode ping; the timer pings when this is more than a
        /// minute old, and its default of DateTime.MinValue makes the first logged-in second ping
        /// at once.
        /// </summary>
        private DateTime _lastWcfPingTime;
        private bool mDisposed = false;
        private Uri mDirectoryPageURI = null;
        private Uri mDumpPathURI;
        /// <summary>
        /// Holds the status byte of the latest GatewayStatus message, starting at ShuttingDown.
        /// </summary>
        private Parameter mGatewayStatus;
        private string _expectedSatmonVersion = string.Empty;
        private string _tmpropagatorWebsite = string.Empty;

        // Private: Entities and modules
        private List<EntityDef> _entityDefs = new List<EntityDef>();
        /// <summary>
        /// Entity whose project the Project property exposes; InitFromXML selects the first entity
        /// and ChangeEntity selects the logged-in one.
        /// </summary>
        private EntityDef mSelectedEntity = null;
        /// <summary>
        /// Second-of-minute value seen on the previous timer tick; the once-a-second work runs when
        /// the current second differs from it.
        /// </summary>
        private int _timer_Elapsed_OldSeconds;

        // Private: Orbit parameters
        private class OrbitParamDef
        {
            public string name;
            /// <summary>
            /// Numeric satellite id placed into the orbit element request.
            /// </summary>
            public int satid;
            /// <summary>
            /// Parameter, cached under its lowercase name, that receives the orbit element lines.
            /// </summary>
            public Parameter param;
        }

        /// <summary>
        /// One entry per OrbitParam element; CheckOrbits issues one request per entry.
        /// </summary>
        private List<OrbitParamDef> mOrbitParamDefs = new List<OrbitParamDef>();
        private TimeSpan mOrbitCheckInterval = new TimeSpan(6, 0, 0);
        /// <summary>
        /// Sample time of the last CheckOrbits call; HandleTime compares new times against it, and
        /// MinValue makes the first clock message after the connection settles trigger a check.
        /// </summary>
        private DateTime mLastOrbitRequestEpoch = DateTime.MinValue;
        private DateTime mLastOrbitRequestTime = DateTime.MinValue;
        /// <summary>
        /// HandleTime checks orbits again only when the sample time has moved more than this away
        /// from mLastOrbitRequestEpoch, in either direction.
        /// </summary>
        private TimeSpan mOrbitEpochDelta = new TimeSpan(5,0,0, 0); // minimum time delta between orbit requests

        // Private: Parameter Database Access
        private Parameter mConnState;
        private Parameter mServerName;
        private Parameter mUserName;
        private Parameter mEntityName;
        private Parameter mLoggedIn;
        private Parameter mRegisteredParamCount;
        private Parameter mLastMsg;
        private Parameter mDatabase;
        private Parameter mMaxParamCount;
        private Parameter mMaxParamCountExceeded;
        private Parameter mStreamActivity;
        private Parameter mPlaybackSpeedParam;
        private Parameter mCurrentTime;
        private Parameter mModeParam;
        private Parameter mHistoryQueueSize;
        private Parameter mInputQueueCount;
        private Parameter mMaxInputQueueCountParam;
        private Parameter mByteRate;
        /// <summary>
        /// TCP socket for the binary data stream, opened by Login to the server's DataPort and
        /// closed by Logout.
        /// </summary>
        private Socket mDataSocket;
        private NetworkStream mNetworkStream;
        private BinaryReader mNetworkReader;
        /// <summary>
        /// Bytes of framed messages received so far, headers included, added by the receive task;
        /// the timer derives src/ByteRate from its change per second.
        /// </summary>
        private long mBytesReceived;
        private long mLastBytesReceived;
        public delegate int delGetServerClientCount();

        private Timer _mTimer;
        /// <summary>
        /// Setting the timer moves the Tick handler from the old instance to the new one, so
        /// mTimer_Elapsed stays attached only to the current timer; the setter is synchronized on
        /// this instance.
        /// </summary>
        private Timer mTimer
        {
            get => _mTimer;
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (_mTimer != null)
                    _mTimer.Tick -= mTimer_Elapsed;
                _mTimer = value;
                if (value != null)
                    _mTimer.Tick += mTimer_Elapsed;
            }
        }

        // Private: History
        private TimeSpan mHistoryBlockPurgeInterval = new TimeSpan(0, 5, 0); // interval at which to purge timed-out history blocks
        private TimeSpan mHistoryBlockTimeout = new TimeSpan(0, 30, 0); // time since history interval request issue at which to timed-out
        /// <summary>
        /// Starts at DateTime.MinValue, so the first second-change tick runs a purge.
        /// </summary>
        private DateTime mLastHistoryBlockPurgeTime;

        public readonly static object UnauthorizedParameterPlaceholder = new object();

        /// <summary>
        /// Creates the telecommand cache with a back reference to this source and an empty stream
        /// table; all other setup waits for InitFromXML.
        /// </summary>
        public ORSFDataSource() : base()
        {
            CommandHistoryCache = new TcHistoryCache(1000); // 1000 = do not store more than 1000 commands
            CommandHistoryCache.DataSource = this;

            StreamInfos = new Dictionary<string, StreamInfo>();
        }

        public void UpdateParameters()
        {
        }

        /// <summary>
        /// Null until InitFromXML selects an entity.
        /// </summary>
        public IProject Project => mSelectedEntity?.project;

        private string _currentLiveStream;
        /// <summary>
        /// HandleStreamStatus2Message compares stream names against this value case-insensitively
        /// to decide which stream drives src/StreamActivity.
        /// </summary>
        public string CurrentLiveStream
        {
            get => _currentLiveStream;
            set
            {
                // The name is stored even while disconnected and is forwarded to the server only
                // when a channel exists.
                _currentLiveStream = value;
                _server?.SelectLiveStream(value);
            }
        }

        // Methods

        public string CompatibilityMessage { get; private set; }

        public void IncrementTcHistoryReferenceCount()
        {
            _TcHistoryRefCount++;
            // The server subscription is made on the 0→1 transition; Login makes it again for pages already open.
            if (_TcHistoryRefCount == 1)
                _server?.RegisterForTcHistoryUpdates();
        }

        public void DecrementTcHistoryReferenceCount()
        {
            // A decrement below zero is clamped to zero without any server call, and only the step
            // from 1 to 0 deregisters.
            _TcHistoryRefCount--;
            if(_TcHistoryRefCount < 0)
                _TcHistoryRefCount = 0;
            else if (_TcHistoryRefCount == 0)
                _server?.DeregisterForTcHistoryUpdates();
        }

        public Uri DumpPathURI => mDumpPathURI;

        public event ConnectionLostEventHandler ConnectionLost;
        public delegate void ConnectionLostEventHandler(object sender, EventArgs ea);

        /// <summary>
        /// Text for the current mode; playback includes the speed, so a speed of 2.5 gives
        /// "Playback x2.5", and a mode outside the four cases gives null.
        /// </summary>
        internal string GetUpdateModeString()
        {
            string result = null;

            switch (this.mMode)
            {
                case UpdateMode.Pause:
                    result = "Paused";
                    break;
                case UpdateMode.PlayBack:
                    result = "Playback x" + this.mPlaybackSpeed;
                    break;
                case UpdateMode.RealTime:
                    result = "Real-time";
                    break;
                case UpdateMode.NoConnection:
                    result = "Disconnected";
                    break;
            }
            return result;
        }

        /// <summary>
        /// Pairs with GetUpdateModeString and GetUpdateModeBackColor: Pause and NoConnection show
        /// white on red, PlayBack blue on yellow, RealTime green on the control color, and any
        /// other mode black on black.
        /// </summary>
        internal Color GetUpdateModeForeColor()
        {
            switch (this.mMode)
            {
                case UpdateMode.Pause:
                     return Color.White;
                case UpdateMode.PlayBack:
                     return Color.Blue;
                case UpdateMode.RealTime:
                     return Color.Green;
                case UpdateMode.NoConnection:
                     return Color.White;
                default:
                     return Color.Black;
            }
        }

        internal Color GetUpdateModeBackColor()
        {
            switch (this.mMode)
            {
                case UpdateMode.Pause:
                     return Color.Red;
                case UpdateMode.PlayBack:
                     return Color.Yellow;
                case UpdateMode.RealTime:
                     return Color.FromKnownColor(KnownColor.Control);
                case UpdateMode.NoConnection:
                     return Color.Red;
                default:
                     return Color.Black;
            }
        }

        public UpdateMode Mode
        {
            get
            {
                return mMode;
            }
            set
            {
                // src/UpdateMode is updated before the server is told; a server failure logs out
                // through OnClientManagerError, which resets the mode to NoConnection. Needs
                // InitFromXML to have created mModeParam.
                mMode = value;
                mModeParam.UpdateSample(new Sample(mMode));
                try
                {
                    _server.SetUpdateMode(mMode);
                }
                catch
                {
                    OnClientManagerError();
                }
                // RealTime and Pause also force PlaybackSpeed to 1, which sends the speed to the
                // server again when a channel is still present.
                switch (mMode)
                {   case UpdateMode.RealTime:  // in Real-time or Pause, playback speed is always 1.
                    case UpdateMode.Pause:
                        this.PlaybackSpeed = 1;
                        break;
                }
            }
        }

        public double PlaybackSpeed
        {
            get {
                // The server is asked only while the cached speed is 0, so after the first
                // non-zero answer the cache is returned; a failed call logs out and 0 is returned.
                if (mPlaybackSpeed == 0)
                {
                    try
                    {
                        mPlaybackSpeed = _server.GetPlaybackSpeed();
                        mPlaybackSpeedParam.UpdateSample(new Sample(mPlaybackSpeed));
                    }
                    catch {
                        OnClientManagerError();
                    }
                }
                return mPlaybackSpeed;
            }
            set {
                // Speeds above 16 are clamped, so 20 is stored, published and sent as 16; values
                // at or below 16 are kept as given.
                if (value > 16)
                {   // playback speeds of more than 16 cause problems.
                    value = 16;
                }
                mPlaybackSpeed = value;
                mPlaybackSpeedParam.UpdateSample(new Sample(mPlaybackSpeed));
                #pragma warning disable 0252, 0253
                // With no server the speed is only stored and published in src/PlaybackSpeed.
                if (this._server != null) {
                    try {
                        _server.SetPlaybackSpeed(mPlaybackSpeed);
                    }
                    catch {
                        OnClientManagerError();
                    }
                }
            }
        }

        public DateTime CurrentTime
        {
            get => CurrentSampleTime;
        }

        public DateTime CurrentSampleTime
        {
            get => _currentSampleTime;
            set
            {
                // Seeking pauses first through the Mode setter, so the server gets
                // SetUpdateMode(Pause) and speed 1 before SetPlaybackTime with the new time in
                // ticks; a failed seek logs out.
                Mode = UpdateMode.Pause;
                _currentSampleTime = value;
                if (_currentSampleTime < DateTime.MinValue || _currentSampleTime > DateTime.MaxValue)
                {
                } else {
                    try
                    {
                        _server.SetPlaybackTime(_currentSampleTime.Ticks);
                    }
                    catch
                    {
                        OnClientManagerError();
                    }
                }
            }
        }

        public void SetPreviousPacketTime(string cacheId, DateTime time)
        {
            // Needs an open session, since _server is used here without a null check.
            _server.SetToPreviousPacketTime(cacheId, time);
        }

        // IDataSource Interface
        public EntityDef[] GetEntityDefs()
        {
            // Returns a new array, so callers cannot change the entity list kept here.
            return _entityDefs.ToArray();
        }

        // IDataSource Interface
        public IParameter GetParameter(string path)
        {
            // Lookups use the lowercase path, so "Src/ConnState" and "src/connstate" find the same
            // parameter.
            IParameter param = (IParameter)mdicParams[path.ToLower()];

            var pathLower = path.ToLower();
            // A miss is resolved by prefix: src/ and orbit/ paths not already cached give null,
            // sys# goes to the kernel, tmprop/ creates a TmPropParam, and any other path creates
            // and caches a telemetry EpochParam, so those other paths never return null.
            if (param == null)
            {
                if (pathLower.StartsWith("src/") || path.ToLower().StartsWith("orbit/"))
                {
                    param = null;
                }
                else if (pathLower.StartsWith("sys#"))
                {
                    param = SatmonKernel.GetParameter(new ParamUri(path));
                }
                else if (pathLower.StartsWith("tmprop/"))
                {
                    return GetTmPropParameter(path);
                }
                else
                {
                    param = GetEpochParameter(path);
                }
            }
            return param;
        }

        // IDataSource Interface
        public IParameter[] GetParameters()
        {
            return null;
        }

        // Public properties
        internal Uri DirectoryPageURI => mDirectoryPageURI;

        private int GetVersionOrdinal(string version)
        {
            var parts = version.Split('.').ToList();
            while (parts.Count < 4)
                parts.Add("0");
            int ord = 0;
            int multiplier = 1000000;
            for (int i = 0; i < 4; i++)
            {
                ord += int.Parse(parts[i]) * multiplier;
                multiplier = multiplier / 100;
            }

            return ord;
        }
        
        /// <summary>
        /// Initializes the ORSF data source from a given XML element.
        /// </summary>
        /// <param name="srcURI"></param>
        /// <param name="elem"></param>
        public void InitFromXML(Uri srcURI, XmlElement elem)
        {
            // Steps run in order: version check, paths and timeouts, server definitions, style
            // tables, entities, orbit parameters, the src/ status parameters and finally the 100
            // ms dispatch timer.
            mSrcUri = srcURI;

            if (elem.HasAttribute("expectedSatmonVersion"))
                _expectedSatmonVersion = elem.GetAttribute("expectedSatmonVersion");

            if (elem.HasAttribute("tmpropagatorWebsite"))
                _tmpropagatorWebsite = elem.GetAttribute("tmpropagatorWebsite");

            var satmonVersion = SatmonKernel.GetVersionstring();
            var clientVersions = satmonVersion.Split('.');
            var clientVersionOrd = GetVersionOrdinal(satmonVersion);
            var expectedVersionOrd = string.IsNullOrEmpty(_expectedSatmonVersion) ? 0 : GetVersionOrdinal(_expectedSatmonVersion);
            // The warning appears only when an expected version is configured and the kernel's
            // version ranks below it; after the message box is closed, setup continues.
            if (expectedVersionOrd > 0 && clientVersionOrd < expectedVersionOrd)
            {
                var res = MessageBox.Show("This version of TMPropagator Satmon Client is not compatible with the TMPropagator Server. Please download the latest version (" + _expectedSatmonVersion + ") from " + _tmpropagatorWebsite + ".", "Update Required", MessageBoxButtons.OK);
            }

            // Relative paths resolve against the source file's URI; without dumpPath the dump
            // folder defaults to ..\dump\ relative to it.
            if (elem.HasAttribute("dumpPath")) mDumpPathURI = new Uri(srcURI, elem.GetAttribute("dumpPath"));
            else mDumpPathURI = new Uri(srcURI, "..\\dump\\"); // default

            if (elem.HasAttribute("defaultPageDir")) SatmonKernel.DefaultPageBaseURL = new Uri(srcURI, elem.GetAttribute("defaultPageDir"));
            if (elem.HasAttribute("serverConnectTimeout")) mServerTimeout = int.Parse(elem.GetAttribute("serverConnectTimeout"));
            // The ping interval attribute is given in milliseconds.
            if (elem.HasAttribute("connectionTestPingInterval")) mConnectionTestPingInterval = TimeSpan.FromMilliseconds(int.Parse(elem.GetAttribute("connectionTestPingInterval")));

            // Read all the gateways that we might possibly connect to
            var serverDefs = new Dictionary<string, ServerDef>();
            // Only child Server elements become server definitions; a name used twice makes
            // Dictionary.Add throw ArgumentException, and a missing or non-numeric port makes
            // int.Parse throw.
            foreach (XmlNode node in elem.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.Element)
                {
                    XmlElement gatewayElem = (XmlElement)node;
                    switch (gatewayElem.Name)
                    {
                        case "Server":
                            {
                                ServerDef gatewayDef = new ServerDef
                                {
                                    ControlPort = int.Parse(gatewayElem.GetAttribute("controlPort")),
                                    DataPort = int.Parse(gatewayElem.GetAttribute("dataPort")),
                                    Host = gatewayElem.GetAttribute("host"),
                                    Name = gatewayElem.GetAttribute("name"),
                                    CertificateIdentity = gatewayElem.GetAttribute("certificateIdentity")
                                };

                                if (gatewayElem.HasAttribute("expectedSatmonVersion"))
                                    gatewayDef.ExpectedSatmonVersion = gatewayElem.GetAttribute("expectedSatmonVersion");

                                if (gatewayElem.HasAttribute("tmpropagatorWebsite"))
                                    gatewayDef.TmpropagatorWebsite = gatewayElem.GetAttribute("tmpropagatorWebsite");

                                serverDefs.Add(gatewayDef.Name, gatewayDef);
                                break;
                            }

                    }
                }
            }

            // Style tables are keyed by lowercase id and may sit anywhere below elem; a repeated
            // table id, or a repeated style id within one table, throws on Add.
            var styleTableDescs = new Dictionary<string, Dictionary<int, StyleTableEntry>>();
            var styleTableElems = elem.GetElementsByTagName("StyleTable");
            foreach (XmlElement styleTableElem in styleTableElems)
            {
                var styleTableDesc = new Dictionary<int, StyleTableEntry>();
                foreach (XmlElement styleElem in styleTableElem.GetElementsByTagName("Style"))
                {
                    StyleTableEntry ent = new StyleTableEntry();
                    var id = int.Parse(styleElem.GetAttribute("id"));
                    if (styleElem.HasAttribute("foreColor"))
                        ent.foreColor = Color.FromName(styleElem.GetAttribute("foreColor"));
                    else ent.foreColor = Color.White;
                    if (styleElem.HasAttribute("backColor"))
                        ent.backColor = Color.FromName(styleElem.GetAttribute("backColor"));
                    else ent.backColor = Color.Black;
                    ent.tail = styleElem.GetAttribute("tail");
                    styleTableDesc.Add(id, ent);
                }
                styleTableDescs.Add(styleTableElem.GetAttribute("id").ToLower(), styleTableDesc);
            }

            // Enumerate entities and create project definition for each one
            EntityDef entDef = null;
            // Each Entity element gets its own ORSFProject tied to the kernel; its relative URLs
            // resolve against srcURI.
            var entityElems = elem.GetElementsByTagName("Entity");
            foreach (XmlElement entityElem in entityElems)
            {
                entDef = new EntityDef();
                entDef.name = entityElem.GetAttribute("name");
                if (entityElem.HasAttribute("directoryPage")) entDef.pageTreeUrl = new Uri(srcURI, entityElem.GetAttribute("directoryPage"));
                if (entityElem.HasAttribute("logoUrl")) entDef.logoUrl = new Uri(srcURI, entityElem.GetAttribute("logoUrl"));

                // Create the ORSF project for this entity
                entDef.project = new ORSFProject();
                entDef.project.Kernel = this.SatmonKernel;
                entDef.project.Name = entDef.name;
                if (entityElem.HasAttribute("pageIndex")) entDef.project.PageIndexUri = new Uri(srcURI, entityElem.GetAttribute("pageIndex"));
                if (entityElem.HasAttribute("instantPlot")) entDef.project.SetProperty("InstantPlotTemplateUrl", new Uri(srcURI, entityElem.GetAttribute("instantPlot")));
                if (entityElem.HasAttribute("instantScrollPage")) entDef.project.SetProperty("InstantScrollPageTemplateUrl", new Uri(srcURI, entityElem.GetAttribute("instantScrollPage")));
                // A styleTableID that names no table is ignored and the project gets no style
                // properties.
                if (entityElem.HasAttribute("styleTableID"))
                {
                    var pidLower = entityElem.GetAttribute("styleTableID").ToLower();
                    Dictionary<int, StyleTableEntry> styleTable;
                    if (styleTableDescs.TryGetValue(pidLower, out styleTable))
                    {
                        foreach (var kv in styleTable)
                        {
                            entDef.project.AddStyleProp(kv.Key, "forecolor", kv.Value.foreColor);
                            entDef.project.AddStyleProp(kv.Key, "backcolor", kv.Value.backColor);
                            entDef.project.AddStyleProp(kv.Key, "tail", kv.Value.tail);
                        }
                    }
                }
                // maxGrdTimeWindow is read in seconds and defaults to 86400, one day; ChangeEntity
                // later copies it into the plot default MaxTimeDelta.
                if (entityElem.HasAttribute("maxGrdTimeWindow")) entDef.project.SetProperty("maxGrdTimeWindow", TimeSpan.FromSeconds(double.Parse(entityElem.GetAttribute("maxGrdTimeWindow"))));
                else entDef.project.SetProperty("maxGrdTimeWindow", TimeSpan.FromSeconds(24*60*60));

                // Enumerate gateways the entity is assigned to and add the respective ServerDefs to the entity definition
                var serverDefLst = new List<ServerDef>();
                var entGtNames = entityElem.GetElementsByTagName("ServerName");
                // Each ServerName must match a Server name exactly, because the dictionary uses
                // the default case-sensitive comparer; an unknown name stops setup with an
                // exception.
                foreach (XmlElement entGtName in entGtNames)
                {
                    var gtName = entGtName.InnerText;
                    ServerDef gtDef;
                    if (serverDefs.TryGetValue(gtName, out gtDef))
                        serverDefLst.Add(gtDef);
                    else
                        throw new Exception("Error in data source file: entity " + entDef.name + " references server " + gtName + " which is not defined.");

                }
                entDef.serverDefs = serverDefLst.ToArray();

                _entityDefs.Add(entDef);
            }
            // The first entity is selected by default; a configuration without any Entity element
            // makes this index throw ArgumentOutOfRangeException.
            mSelectedEntity = _entityDefs[0];

            // Create orbit parameters
            string orbName = null;
            Parameter orbParam = null;
            OrbitParamDef orbParamDef = null;
            var orbitParamElemenets = elem.GetElementsByTagName("OrbitParam");
            // Each OrbitParam becomes a plain Parameter with no initial sample, cached under its
            // lowercase name so GetParameter finds it, plus an OrbitParamDef that CheckOrbits
            // uses.
            foreach (XmlElement orbitParamElem in orbitParamElemenets)
            {
                orbName = orbitParamElem.GetAttribute("name");
                orbParam = new Parameter(orbName, null);
                orbParam.DataSource = this;

                orbParamDef = new OrbitParamDef();
                orbParamDef.satid = int.Parse(orbitParamElem.GetAttribute("satid"));
                orbParamDef.name = orbName;
                orbParamDef.param = orbParam;

                mdicParams.Add(orbParam.Name.ToLower(), orbParam);
                mOrbitParamDefs.Add(orbParamDef);
            }

            // The src/ status parameters are created here, so the Mode, PlaybackSpeed and login
            // code that update them need InitFromXML to have run first.
            mConnState = CreateSourceParameter("ConnState", "Disconnected");
            mServerName = CreateSourceParameter("ServerName", string.Empty);
            mByteRate = CreateSourceParameter("ByteRate", 0);
            mRegisteredParamCount = CreateSourceParameter("RegisteredParamCount", 0);
            mLastMsg = CreateSourceParameter("LastMessage", string.Empty);
            mUserName = CreateSourceParameter("Username", string.Empty);
            mEntityName = CreateSourceParameter("SatEntity", string.Empty);
            mStreamActivity = CreateSourceParameter("StreamActivity", false);
            mDatabase = CreateSourceParameter("Database", string.Empty);
            mLoggedIn = CreateSourceParameter("LoggedIn", false);
            mMaxParamCount = CreateSourceParameter("MaxParamCount", false);
            mMaxParamCountExceeded = CreateSourceParameter("MaxParamCountExceeded", false);
            mCurrentTime = CreateSourceParameter("CurrentTime", DateTime.UtcNow);
            mModeParam = CreateSourceParameter("UpdateMode", mMode);
            mPlaybackSpeedParam = CreateSourceParameter("PlaybackSpeed", 1.0);
            mHistoryQueueSize = CreateSourceParameter("HistoryQueueSize", 0);
            mInputQueueCount = CreateSourceParameter("InputQueueCount", 0);
            mMaxInputQueueCountParam = CreateSourceParameter("MaxInputQueueCount", 0);
            mGatewayStatus = CreateSourceParameter("GatewayStatus", GatewayStatus.ShuttingDown);

            // The timer drives all message dispatch; assigning mTimer attaches mTimer_Elapsed to
            // its Tick.
            mTimer = new Timer();
            mTimer.Interval = 100;
            mTimer.Enabled = true;
        }

        /// <summary>
        /// Returns 0 with no server or when the call fails, a failure also logging out.
        /// </summary>
        public int GetMaxParameterCount()
        {
            if (_server == null)
                return 0;

            try
            {
                return _server.GetMaxParameterCount();
            }
            catch (Exception)
            {
                OnClientManagerError();
                return 0;
            }
        }

        public LoginResult Connect(EntityDef entityDef)
        {
            // Asks every server of the entity for its client count in parallel, keeps the least
            // loaded server that serves the entity, checks its compatibility and only then stores
            // it as _server.
            IServer clientManager = null;
            var clientCount = int.MaxValue;
            var lightestServerDef = 0;
            clientManager = null;
            // Stream info from an earlier session is dropped before a server is chosen.
            StreamInfos.Clear();

            var tasks = new List<Task>();
            var serverClientCounts = new List<Tuple<IServer, ServerDef, int, Exception>>();

            foreach (var serverDef in entityDef.serverDefs)
            {
                // Each task builds its own binding and channel factory; transport security with a
                // DNS identity taken from certificateIdentity is used only when that attribute is
                // non-blank, otherwise no security and a localhost identity.
                Task task = new Task(() =>
                {
                    try
                    {
                        var secMode = string.IsNullOrWhiteSpace(serverDef.CertificateIdentity) ? SecurityMode.None : SecurityMode.Transport;
                        var wcfBinding = new NetTcpBinding(secMode, true); // Binding configuration for TMPropagator Gateway (net.tcp + certificate)
                        wcfBinding.Security.Transport.ClientCredentialType = TcpClientCredentialType.None;
                        // Tighten up the timeouts to avoid a hanging UI in case the server gets shoot while receiving a command
                        wcfBinding.OpenTimeout = new TimeSpan(0, 0, 10);
                        wcfBinding.SendTimeout = new TimeSpan(0, 0, 10);
                        wcfBinding.ReceiveTimeout = new TimeSpan(0, 0, 10);

                        EndpointIdentity epId = null;
                        if (secMode == SecurityMode.None)
                            epId = EndpointIdentity.CreateDnsIdentity("localhost");
                        else
                            epId = EndpointIdentity.CreateDnsIdentity(serverDef.CertificateIdentity);

                        var serviceLocator = serverDef.GetTMPropagatorServiceLocator();
                        var endPoint = new EndpointAddress(new Uri(serviceLocator), epId);

                        var factory = new ChannelFactory<IServer>(wcfBinding, endPoint);
                        factory.Open();
                        var channel = factory.CreateChannel();
                        // GetClientCount is the first call over the channel, so an unreachable
                        // server fails here and is recorded with its exception instead of a
                        // channel.
                        var l_clientCount = channel.GetClientCount();

                        // Tasks finish in any order, so the shared list is guarded by a lock and
                        // its order is the order of completion.
                        lock (serverClientCounts)
                        { serverClientCounts.Add(new Tuple<IServer, ServerDef, int, Exception>(channel, serverDef, l_clientCount, null)); }
                        

                    }
                    catch (Exception ex)
                    {
                        Log.CreateLogMessage(this, "Exception when connecting to server " + serverDef.Name + ": " + ex.Message, LogEntryType.Error);
                        lock (serverClientCounts)
                        { serverClientCounts.Add(new Tuple<IServer, ServerDef, int, Exception>(null, serverDef, 0, ex)); }
                    }
                });
                task.Start();
                tasks.Add(task);
            }

            // Waits for every server attempt; each task catches the exceptions of its own
            // connection attempt and records them in the list.
            Task.WaitAll(tasks.ToArray());
            IServer l_clientManager;

            foreach (var tpl in serverClientCounts)
            {
                if (tpl == null)
                { throw new Exception("tuple is null"); }
                if (tpl.Item1 != null)
                {
                    try
                    {
                        l_clientManager = tpl.Item1;
                        var entityInfos = l_clientManager.GetEntityInfos();

                        var entityFound = false;
                        // Entity names are matched case-insensitively.
                        foreach (EntityInfo ei in entityInfos)
                        {
                            if (string.Compare(ei.name, entityDef.name, true) == 0)
                            {
                                entityFound = true;
                                break;
                            }
                        }

                        var l_clientCount = tpl.Item3;
                        // A server wins only with a strictly lower count, so on a tie the entry
                        // earlier in the list stays chosen, and starting from int.MaxValue lets
                        // the first matching server win; counts A=4, B=2, C=2 in that order choose
                        // B.
                        if (entityFound && clientCount > l_clientCount)
                        {
                            clientCount = l_clientCount;
                            clientManager = l_clientManager;
                            this.mServerDef = tpl.Item2;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.CreateLogMessage(this, "Exception when connecting to server " + tpl.Item2.Name + ": " + ex.Message, LogEntryType.Error);
                    }
                }
            }

            // The channels of the servers not chosen are closed at once.
            foreach (var tpl in serverClientCounts)
                if (tpl.Item1 != null && tpl.Item1 != clientManager)
                    ((ICommunicationObject)tpl.Item1).Abort();

            // With no server chosen, each recorded exception is shown in its own message box
            // before returning.
            if (clientManager == null)
            {
                foreach (var tpl in serverClientCounts)
                {
                    if (tpl.Item4 == null)
                        continue;
                    DialogResult res = MessageBox.Show("The exception: " + tpl.Item4.Message + "\r\nwas thrown when connecting to the server " + tpl.Item2.Name + ".", "Error connecting to server(s)", MessageBoxButtons.OK);
                }
                return LoginResult.NoRedundancyManagersWithEntity;
            }

            Assembly myAssembly = Assembly.GetExecutingAssembly();
            AssemblyName myAssemblyName = myAssembly.GetName();
            Version version = myAssemblyName.Version;
            var compatibilityVersion = clientManager.GetClientCompatibilityVersion();
            // Compatibility values 2 to 8 each name the client version to use and values above 9
            // mean the client is newer than the server; only 9 and values below 2 go on to
            // connect.
            switch (compatibilityVersion)
            {
                case 2: CompatibilityMessage = "Your client is incompatible with the server, please use client version 3.1.x"; return LoginResult.ClientVersionIncompatibleWithServer;
                case 3: CompatibilityMessage = "Your client is incompatible with the server, please use client version 3.2.x"; return LoginResult.ClientVersionIncompatibleWithServer;
                case 4: CompatibilityMessage = "Your client is incompatible with the server, please use client version 3.3.0.x"; return LoginResult.ClientVersionIncompatibleWithServer;
                case 5: CompatibilityMessage = "Your client is incompatible with the server, please use client version 3.3.1.1"; return LoginResult.ClientVersionIncompatibleWithServer;
                case 6: CompatibilityMessage = "Your client is incompatible with the server, please use client version 3.3.3"; return LoginResult.ClientVersionIncompatibleWithServer;
                case 7: CompatibilityMessage = "Your client is incompatible with the server, please use client version 3.4.x"; return LoginResult.ClientVersionIncompatibleWithServer;
                case 8: CompatibilityMessage = "Your client is incompatible with the server, please use client version 3.5.0"; return LoginResult.ClientVersionIncompatibleWithServer;
            }

            if (compatibilityVersion > 9) // if client is newer than server
            {
                CompatibilityMessage = "Your client is incompatible with the server, please obtain the latest client version."; return LoginResult.ClientVersionIncompatibleWithServer;
            }

            // The channel becomes _server only at this point, so a rejected server leaves _server
            // as it was.
            this._server = clientManager;
            mServerName.UpdateSample(new Sample(mServerDef.Name));
            mConnState.UpdateSample(new Sample("Connected"));
            return LoginResult.Ok;
        }

        public void DisposePacketHistoryCache(string cacheId)
        {
            _server?.DisposePacketHistoryCache(cacheId);
        }

        public LoginResult AttemptLogin()
        {
            // Shows the login dialog preloaded with the last username and entity, saves the new
            // choice, then runs Connect and, when a compatible server was found, Login.
            LoginResult res;

            frmLogin dlg = new frmLogin();

            dlg.DataSource = this;

            dlg.StartPosition = FormStartPosition.CenterParent;

            XDocument ud = SatmonKernel.LoadLocalFile("defaultUserAndEntity.xml");
            if (ud != null)
            {
                dlg.txtUsername.Text = ud.Root.Element("Username")?.Value;
                var entName = ud.Root.Element("Entity")?.Value;
                // The saved entity is matched case-insensitively against the dialog's entities; if
                // none matches, the dialog keeps its own selection.
                foreach (var ent in dlg.comboEntities.Items)
                {
                    if (string.Compare(((EntityDef)ent).name, entName, true) == 0)
                    {
                        dlg.comboEntities.SelectedItem = ent;
                    }
                }
                dlg.txtPassword.Focus();
            }

            // The kernel is the dialog owner only when it is a Form; otherwise the as cast gives
            // null and the dialog gets no explicit owner.
            if (dlg.ShowDialog(SatmonKernel as Form) == DialogResult.OK)
            {
                string username = dlg.txtUsername.Text;
                string passwd = dlg.txtPassword.Text;
                EntityDef selEnt = (EntityDef)dlg.comboEntities.SelectedItem;

                // The username and entity are saved as soon as OK is pressed, before it is known
                // whether the login succeeds.
                ud = new XDocument(new XElement("Root",
                        new XElement("Username", dlg.txtUsername.Text),
                        new XElement("Entity", selEnt.name)));
                SatmonKernel.SaveLocalFile(ud, "defaultUserAndEntity.xml");

                mLastMsg.UpdateSample(new Sample("Finding an available server"));
                res = Connect(selEnt);
                // Connect returns only Ok or one of these two failures, so Login runs whenever a
                // server was chosen.
                if (res != LoginResult.NoRedundancyManagersWithEntity && res != LoginResult.ClientVersionIncompatibleWithServer)
                {
                    res = Login(username, passwd, selEnt.name);
                    if (res == LoginResult.Ok)
                        mLastMsg.UpdateSample(new Sample("Connected to server " + Convert.ToString(mServerName.Value)));
                }
            }
            else
                res = LoginResult.Cancel;
            dlg.Dispose();

            // The final src/LastMessage text comes from the result, replacing the "Connected to
            // server" text set above on success.
            SetMessageFromLoginResult(res);

            return res;
        }

        private void SetMessageFromLoginResult(LoginResult result)
        {
            switch (result)
            {
                case LoginResult.Ok:
                    mLastMsg.UpdateSample(new Sample("Login successful"));
                    break;
                case LoginResult.InvalidUsername:
                    mLastMsg.UpdateSample(new Sample("Login failed: invalid username"));
                    break;
                case LoginResult.InvalidPassword:
                    mLastMsg.UpdateSample(new Sample("Login failed: invalid password"));
                    break;
                case LoginResult.InvalidPublicKey:
                    mLastMsg.UpdateSample(new Sample("Login failed: invalid public key"));
                    break;
                case LoginResult.AccountDisabled:
                    mLastMsg.UpdateSample(new Sample("Login failed: account disabled"));
                    break;
                case LoginResult.NoRedundancyManagersWithEntity:
                    mLastMsg.UpdateSample(new Sample("Login failed: no servers available"));
                    break;
                case LoginResult.RedundancyManagerBusy:
                    mLastMsg.UpdateSample(new Sample("Login failed: server busy"));
                    break;
                case LoginResult.ClientCountExceeded:
                    mLastMsg.UpdateSample(new Sample("Login failed: max. client count exceeded"));
                    break;
                case LoginResult.UnknownSatelliteEntity:
                    mLastMsg.UpdateSample(new Sample("Login failed: Unknown satellite entity"));
                    break;
                case LoginResult.NotAllowedToAccessSatelliteEntity:
                    mLastMsg.UpdateSample(new Sample("Login failed: not allowed to access this satellite entity"));
                    break;
                case LoginResult.NetworkError:
                    mLastMsg.UpdateSample(new Sample("Login failed: network error on access to client manager"));
                    break;
                case LoginResult.NoDatabaseForThisEntity:
                    mLastMsg.UpdateSample(new Sample("Login failed: server has no database for requested entity"));
                    break;
                case LoginResult.ClientVersionIncompatibleWithServer:
                    mLastMsg.UpdateSample(new Sample("Login failed: client version incompatible with server"));
                    break;
                case LoginResult.Cancel:
                    mLastMsg.UpdateSample(new Sample("Login cancelled by user"));
                    break;
                case LoginResult.DataConnectionFailure:
                    mLastMsg.UpdateSample(new Sample("Login failed: could not connect to data socket"));
                    break;
                case LoginResult.AccountTemporarilyDisabled:
                    mLastMsg.UpdateSample(new Sample("Login failed: account temporarily disabled due to too many failed attempts"));
                    break;
                default:
                    mLastMsg.UpdateSample(new Sample("Login failed: reason unknown"));
                    break;
            }
        }

        public LoginResult Login(string username, string pwd, string entity)
        {

            LoginResult res = LoginResult.UnknownError;
            byte[] usernameHash;
            byte[] pwhash;

            // The username is sent as the UTF-8 bytes of its Base64 text and the password as the
            // SHA-256 hash of its UTF-8 bytes; for username "ab" the bytes sent are those of
            // "YWI=".
            usernameHash = UTF8Encoding.UTF8.GetBytes(Convert.ToBase64String(UTF8Encoding.UTF8.GetBytes(username)));

            SHA256Managed shash = new SHA256Managed();
            pwhash = shash.ComputeHash(UTF8Encoding.UTF8.GetBytes(pwd));
            bool noNetworkFailure = false;
            try
            {
                string os = Environment.OSVersion.VersionString;
                // A leading "Microsoft " (10 characters) is cut from the OS string sent with the
                // login.
                if (os.StartsWith("Microsoft "))
                    os = os.Substring(10);

                // An exception in the call is a network failure, and the code below then treats
                // the login as failed.
                res = _server.Login(usernameHash, pwhash, entity, mServerDef.Host, os);
                noNetworkFailure = true;
            }
            catch (Exception e)
            {
            }
            // A thrown call leaves noNetworkFailure false, so the result becomes NetworkError
            // whatever res held.
            if (!noNetworkFailure) res = LoginResult.NetworkError;

            if (res == LoginResult.Ok)
            {
               
                mDataSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    IPAddress[] addresslist = Dns.GetHostAddresses(mServerDef.Host);
                    IPAddress addr = null;
                    // The loop stops at the first IPv4 address; if there is none, addr ends as the
                    // last address of the list, and an empty list leaves it null, which makes
                    // IPEndPoint throw into the catch below.
                    foreach (IPAddress ip in addresslist)
                    {
                        addr = ip; // connect to last IP address of this list!
                        if (ip.AddressFamily == AddressFamily.InterNetwork)
                        {
                            break;
                        }
                    }
                    mDataSocket.Connect(new IPEndPoint(addr, mServerDef.DataPort));
                }
                catch (Exception ex)
                {
                    // A data socket failure closes the socket and drops the server channel before
                    // returning DataConnectionFailure.
                    mDataSocket.Close();
                    (_server as ICommunicationObject)?.Abort();
                    _server = null;
                    return LoginResult.DataConnectionFailure;
                }


                try
                {
                    // The server's current mode is read before any login state is published; it
                    // becomes src/UpdateMode below.
                    mMode = _server.GetUpdateMode();
                }
                catch (Exception e)
                {
                    return LoginResult.NetworkError;
                }
                // RequestRoles asks the server for the user's roles; HandleRolesMessage fills
                // _roles when a Roles message arrives.
                _server.RequestRoles();
                mUserName.UpdateSample(new Sample(username));
                // ChangeEntity loads the entity's page tree and selects its project before
                // src/LoggedIn turns true.
                ChangeEntity(entity);
                mLoggedIn.UpdateSample(new Sample(true));
                mModeParam.UpdateSample(new Sample(mMode));
                try
                {
                    string filename = _server.GetDatabaseFilename();
                    
                    mDatabase.UpdateSample(new Sample(filename));
                    mMaxParamCount.UpdateSample(new Sample(_server.GetMaxParameterCount()));
                    mConnectionTime = DateTime.UtcNow;
                }
                catch (Exception e)
                {
                    OnClientManagerError();
                }

                // Telecommand pages open before this login register again, and ask again for the
                // history blocks they asked for without a server.
                if (_TcHistoryRefCount > 0)
                {
                    CommandHistoryCache.Clear();
                    _server.RegisterForTcHistoryUpdates();
                }

                // The receive task is started before the pending registrations are sent, so the
                // data socket is already being read when registration responses come back.
                Task.Run((Action)DataSocketThreadFunction);
                SendPendingRequests();
            }
            else
            {
                (_server as ICommunicationObject)?.Abort();
                // Any non-Ok result drops the channel and marks the source logged out.
                _server = null;
                mLoggedIn.UpdateSample(new Sample(false));
            }
            return res;
        }

        /// <summary>
        /// Full from any role wins at once; otherwise SpectrumOnly if any role grants it, else
        /// None, which is also the result with no roles.
        /// </summary>
        public AccessType GetUserAccessToPacket(Packet packet)
        {
            var access = AccessType.None;
            foreach (var role in _roles)
            {
                var roleAccess = role.GetPacketAccess(packet);
                if (roleAccess == AccessType.Full)
                    return AccessType.Full;

                if (roleAccess == AccessType.SpectrumOnly)
                    access = AccessType.SpectrumOnly;
            }

            return access;
        }

        private void SendPendingRequests()
        {
            EpochParam param = null;
            // Registrations go by name and their IDs arrive later in TLMRegistrationResponse
            // messages; unregistrations go by ID and are applied locally at once.
            if ((mPendingRegistrations.Count > 0) && (_server != null))
            {
                ArrayList names = new ArrayList();
                foreach (EpochParam pm in mPendingRegistrations)
                {
                    param = pm;
                    names.Add(pm.Name);
                }
                _server.RegisterParams((string[])names.ToArray(typeof(string)), true);
            }
            mPendingRegistrations.Clear();
            if ((mPendingUnregistrations.Count > 0) && (_server != null))
            {
                ArrayList ids = new ArrayList();
                foreach (EpochParam pm in mPendingUnregistrations)
                {
                    param = pm;
                    ids.Add(pm.ID);
                }
                _server.UnregisterParams((int[])ids.ToArray(typeof(int)));
                // Each unregistered parameter loses its ID (set to 0, which RequestHistory
                // rejects) and its stored history, and leaves the ID table.
                foreach (int id in ids)
                {
                    param = (EpochParam)mdicParamsByID[id];
                    if (param != null)
                    {
                        param.ID = 0;
                        param.DeleteHistory();
                    }
                    mdicParamsByID.Remove(id);
                }
            }
            // Both lists are emptied after sending, so each request reaches the server once.
            mPendingUnregistrations.Clear();

            mRegisteredParamCount.UpdateSample(new Sample(mdicParamsByID.Count));
            // MaxParamCountExceeded is true when registered IDs outnumber the server's limit, for
            // example 201 IDs against a limit of 200.
            mMaxParamCountExceeded.UpdateSample(new Sample(mdicParamsByID.Count > Convert.ToInt32(mMaxParamCount.Value)));
        }

        public DateTime ConnectionTime => mConnectionTime;

        private void DataSocketThreadFunction()
        {
            // Runs on a pool task for one login: reads framed messages until a read fails, queues
            // each one, and then reports the connection as lost.
            DataMessageType msgType = 0;
            int msgSize = 0;
            byte[] msg = null;
            int bodySize = 0;
            byte b = 0;
            int msgSizeType = 0;

            // The stream does not own the socket (the last argument is false); Logout closes the
            // socket itself.
            mNetworkStream = new NetworkStream(mDataSocket, FileAccess.Read, false);
            // Each receive task keeps its own reader, so a task still ending after a logout never
            // reads from the socket of the next login.
            BinaryReader reader = mNetworkReader = new BinaryReader(mNetworkStream);
            while (true)
            {
                try
                {
                    // Header byte: the top three bits give the size of the length field in bytes
                    // and the low five bits the message type; 0x45 (69) gives 69 / 32 = 2, a
                    // two-byte length, and type 69 - 64 = 5.
                    b = reader.ReadByte();
                    msgSizeType = b / 32; // 0010 0000 means 1 byte msg length, 0100 0000 means 2 byte msg length, 1000 0000 means 4 byte msg length
                    msgType = (DataMessageType)(b - msgSizeType * 32);
                    switch (msgSizeType)
                    {
                        case 1:
                            msgSize = reader.ReadByte();
                            // The length counts the whole message, so the body is the length minus
                            // the type byte and the length field (1+1, 1+2 or 1+4 bytes); a
                            // two-byte length of 40 leaves a 37-byte body.
                            bodySize = msgSize - 2;
                            break;
                        case 2:
                            msgSize = Convert.ToInt32(reader.ReadUInt16());
                            bodySize = msgSize - 3;
                            break;
                        case 4:
                            msgSize = reader.ReadInt32();
                            bodySize = msgSize - 5;
                            break;
                    }
                    // The byte counter includes headers, since msgSize is the full framed length.
                    mBytesReceived += msgSize;
                    msg = ReadMessageBody(reader, bodySize);
                }
                catch (Exception e)
                {
                    // Any read failure, including the socket being closed by Logout, ends the
                    // loop.
                    break;
                }
                // This lock pairs with the one in mTimer_Elapsed, which dequeues on the UI thread.
                lock (mMessageQueue)
                {
                    mMessageQueue.Enqueue(new DataMessage(msgType, msg));
                }
                mLastDataReceptionTime = DateTime.UtcNow;
            }
            // OnConnectionLost checks src/LoggedIn, so an ending caused by a logout that has
            // already cleared it raises no event.
            OnConnectionLost();

        }
        /// <summary>
        /// Read without the lock; used for the src/InputQueueCount statistic.
        /// </summary>
        public int InputMessageQueueCount => mMessageQueue.Count;

        private static byte[] ReadMessageBody(BinaryReader reader, int count)
        {
            // Reads the body in chunks of at most 64 KiB into a growing buffer, so memory grows
            // with the data actually received rather than being allocated from the declared
            // length. A negative count throws, which ends the receive loop; a count of 0 returns
            // an empty array; if the stream ends early, the shorter body read so far is returned.
            if (count < 0)
                throw new InvalidDataException("Invalid message length");
            var chunk = new byte[Math.Min(count, 65536)];
            var body = new MemoryStream(chunk.Length);
            int remaining = count;
            while (remaining > 0)
            {
                int n = reader.Read(chunk, 0, Math.Min(remaining, chunk.Length));
                if (n == 0)
                    break;
                body.Write(chunk, 0, n);
                remaining -= n;
            }
            return body.ToArray();
        }

        private static int ReadCount(BinaryReader reader)
        {
            // Reads a 32-bit count and rejects it when it is negative or larger than the bytes
            // left in the stream; this needs Length and Position, and every caller passes a reader
            // over a MemoryStream that holds one message body.
            int count = reader.ReadInt32();
            var stream = reader.BaseStream;
            if (count < 0 || count > stream.Length - stream.Position)
                throw new InvalidDataException("Count exceeds message length");
            return count;
        }

        private void HandleRegistrationResponse(byte[] msg)
        {
            MemoryStream ms = new MemoryStream(msg);
            BinaryReader br = new BinaryReader(ms);

            // Body: the parameter name as a BinaryReader string, then its server ID, which is
            // negative when registration failed.
            string paramName = br.ReadString();
            int id = br.ReadInt32();

            EpochParam param = (EpochParam)mdicParams[paramName.ToLower()];
            // A failed registration publishes a sample with StatusRegistrationFailed at
            // DateTime.MinValue and leaves the ID unassigned.
            if (id < 0)
            {   // error
                param.UpdateSample(new EpochSample(DateTime.MinValue, null, null, ParamStatus.StatusRegistrationFailed));
            } else {

                param.ID = id;
                mdicParamsByID[id] = param;
                mRegisteredParamCount.UpdateSample(new Sample(mdicParamsByID.Count));
                bool paramCountExceeded = mdicParamsByID.Count > Convert.ToInt32(mMaxParamCount.Value);
                // The exceeded flag is republished only when it changes, because the XOR is true
                // only when the new and old flags differ.
                if (paramCountExceeded ^ Convert.ToBoolean(mMaxParamCountExceeded.Value))
                {
                    mMaxParamCountExceeded.UpdateSample(new Sample(paramCountExceeded));
                }
            }
        }

        private void HandleParamDBInfo(byte[] msg)
        {
            MemoryStream ms = new MemoryStream(msg);
            BinaryReader br = new BinaryReader(ms);

            // Body: the parameter name, then a type byte from 1 to 4 that selects the layout of
            // the rest; an unknown name ends reading.
            string paramName = br.ReadString();
            EpochParam param = (EpochParam)mdicParams[paramName.ToLower()];
            if (param == null)
            {
            } else {
                int infoType = br.ReadByte();
                Debug.Assert((infoType > 0 && infoType < 5), "infoType out of range");
                string description = br.ReadString();
                // Type 1 carries full conversion info and type 2 a description only, both through
                // SetInfo; types 3 and 4 set string attributes instead.
                if (infoType == 1)
                {
                    string units = br.ReadString();
                    string algorithm = br.ReadString();
                    int sfptr = br.ReadInt32();
                    TLMConversionType conversionType = (TLMConversionType)br.ReadInt32();
                    param.SetInfo(description, units, algorithm, sfptr, conversionType);
                }
                else if (infoType == 2)
                {
                    param.SetInfo(description, string.Empty, string.Empty, 0, TLMConversionType.Unknown);
                }
                else if (infoType == 3)
                {
                    string longDescription = br.ReadString();
                    string units = br.ReadString();
                    param.SetAttribute("Description", description);
                    param.SetAttribute("Units", units);
                    param.SetAttribute("LongDescription", longDescription);
                }
                else if (infoType == 4)
                {
                    string units = br.ReadString();
                    // min and max are read to step over their fields in order, though only the
                    // description, units and TLM type name are stored.
                    string min = br.ReadString();
                    string tlmType = br.ReadString();
                    string tlmTypeStr = null;
                    // Single-letter telemetry type codes become display names; any other code
                    // gives "Unknown".
                    switch (tlmType)
                    {
                        case "R":
                            tlmTypeStr = "Raw TM";
                            break;
                        case "D":
                            tlmTypeStr = "Dynamic";
                            break;
                        case "P":
                            tlmTypeStr = "Synthetic";
                            break;
                        case "H":
                            tlmTypeStr = "Hard Coded";
                            break;
                        case "S":
                            tlmTypeStr = "Saved Synthetic";
                            break;
                        case "C":
                            tlmTypeStr = "Constant";
                            break;
                        default:
                            tlmTypeStr = "Unknown";
                            break;
                    }

                    string max = br.ReadString();
                    param.SetAttribute("Description", description);
                    param.SetAttribute("Units", units);
                    param.SetAttribute("TLMType", tlmTypeStr);
                }
            }
        }

        private void HandleTime(byte[] msg)
        {
            MemoryStream ms = new MemoryStream(msg);
            BinaryReader br = new BinaryReader(ms);

            // Body: the server sample time in ticks; times before 1970 are dropped without
            // changing the current time.
            DateTime sampleTime = new DateTime(br.ReadInt64());

            if (sampleTime.Year < 1970)
            {
                return;
            }

            _currentSampleTime = sampleTime;
            mCurrentTime.UpdateSample(new Sample(CurrentSampleTime));
            // Orbits are requested when the sample time lies more than mOrbitEpochDelta from the
            // last request epoch, in either direction, and at least 10 s have passed since login
            // set ConnectionTime; a last epoch of 1 March and a new time of 7 March differ by 6
            // days, more than 5, so CheckOrbits runs.
            if (Math.Abs((sampleTime - mLastOrbitRequestEpoch).Ticks) > mOrbitEpochDelta.Ticks && DateTime.UtcNow > (this.ConnectionTime + TimeSpan.FromSeconds(10)))
            {
                CheckOrbits();
            }
        }

        private void HandleHistoryUpdates(byte[] msg)
        {
            int paramID;
            object value;
            object rawValue;
            DateTime time;
            ParamStatus status;

            MemoryStream ms = new MemoryStream(msg);
            BinaryReader br = new BinaryReader(ms);

            // Body: an item count, then per item the ID, status, time in ticks, value and raw
            // value; each item goes to the parameter's history handler rather than its live
            // sample.
            int numItems = br.ReadInt32();
            EpochParam param;

            for (int i = 1; i <= numItems; i++)
            {
                paramID = br.ReadInt32();
                status = (ParamStatus)br.ReadInt32();
                time = new DateTime(br.ReadInt64());

                param = (EpochParam)mdicParamsByID[paramID];
                value = ReadValue(br);
                // IDs within 2 of int.MaxValue carry packet data, so their blob value is turned
                // into a Packet for that ID.
                if (paramID >= 0x7FFFFFFF - 2)
                    value = Packet.FromBlob(value as byte[], paramID);
                rawValue = null;
                // A failure reading the raw value is swallowed and leaves the raw value null.
                try
                {
                    rawValue = ReadValue(br);
                }
                catch (Exception ex2)
                {
                }
                // An unknown ID's item is read to its end, values included, and then skipped, so
                // the items after it are read from their own offsets.
                if (param == null)
                {
                    continue;
                }

                ParamUpdateEventArgs ea = new ParamUpdateEventArgs(new EpochSample(time, value, rawValue, status), false);
                param.UpdateHandlerForHistory(this, ea);
            }
        }

        private void HandleHistoryBlockMessage(byte[] msg)
        {
            MemoryStream ms = new MemoryStream(msg);
            BinaryReader br = new BinaryReader(ms);

            // Body: parameter ID, block ID, availability byte, first and last flags, an entry
            // count and then the entries.
            int paramID = br.ReadInt32();
            Debug.Assert(paramID > 0);
            EpochParam param = (EpochParam)mdicParamsByID[paramID];
            if (param == null)
            {
                return;
            }

            int blockID = br.ReadInt32();

            // The key must be built exactly as in RequestHistory, or the outstanding entry is
            // never removed; ID 5 and block 3 give 5 + 3 * 2147483647 = 6442450946.
            mdicOutstandingHistoryRequests.Remove(paramID + (long)blockID * 0x7FFFFFFF);

            SliceAvailability status = (SliceAvailability)br.ReadByte();
            // A database error ends handling after the request has been cleared, so the parameter
            // gets no slice for this block.
            if (status == SliceAvailability.ErrorDatabase)
            {
                return;
            }

            bool firstBlock = br.ReadBoolean();
            bool lastBlock = br.ReadBoolean();
            int numEntries = ReadCount(br);

            
            DateTime time = default(DateTime);
            object value = null;
            object rawValue = null;
            ParamStatus rawStatus = 0;
            EpochSample[] entries = null;
            // With zero entries the array stays null, and OnHistorySliceArrived receives null
            // rather than an empty array.
            if (numEntries > 0)
            {
                entries = new EpochSample[numEntries];
                
            }

            for (int i = 0; i < numEntries; i++)
            {
                time = new DateTime(br.ReadInt64());
                value = ReadValue(br);

                if (paramID >= 0x7FFFFFFF - 2)
                    value = Packet.FromBlob(value as byte[], paramID);

                rawValue = ReadValue(br);
                rawStatus = (ParamStatus)br.ReadInt32();
                entries[i] = new EpochSample(time, value, rawValue, rawStatus);
            }

            param.OnHistorySliceArrived(blockID, entries, status, firstBlock, lastBlock);
        }

        private void HandleTmPropHistoryBlockMessage(byte[] msg)
        {
            MemoryStream ms = new MemoryStream(msg);
            BinaryReader br = new BinaryReader(ms);

            // Body: the tmprop/ path, a slice ID and, for IDs above 0, a serialized
            // TmPropHistoryBlock; slice IDs of 0 or below carry no block and are ignored.
            string paramPath = br.ReadString();
            var param = GetParameter(paramPath) as TmPropParam;

            int sliceId = br.ReadInt32();
            if(sliceId > 0)
            {
                TmPropHistoryBlock block = TmPropHistoryBlock.Deserialize(br);
                param.OnHistorySliceArrived(block);
            }
        }

        private void HandlePacketCacheUpdate(byte[] msg)
        {
            using (var ms = new MemoryStream(msg))
            {
                using (var br = new BinaryReader(ms))
                {
                    // Body: the cache ID, a packet count, then each packet as a length and its
                    // bytes, with both counts checked against the body length; the packets reach
                    // PacketCacheUpdateArrived handlers as raw bytes.
                    var cacheId = br.ReadString();
                    var s = ReadCount(br);
                    var payload = new byte[s][];
                    for (int i = 0; i < s; i++)
                    {
                        var pcktLength = ReadCount(br);
                        payload[i] = br.ReadBytes(pcktLength);
                    }
                    PacketCacheUpdateArrived?.Invoke(cacheId, payload);
                }
            }
        }

        private void HandleMonitoringUpdate(DataMessageType msgType, byte[] msg)
        {
            using (var ms = new MemoryStream(msg))
            {
                using (var br = new BinaryReader(ms))
                {
                    var id = br.ReadString();
                    // The length field is read to move past it; MonitoringData then reads the rest
                    // of the body from the same reader.
                    var len = br.ReadInt32();
                    MonitoringData.OnDataUpdate(msgType, id, br);
                    UpdateTmPropParameters(msgType, id);
                }
            }
        }

        /// <summary>
        /// Only full updates for servers and gateways feed tmprop/ parameters, and only when
        /// MonitoringData holds data for that id.
        /// </summary>
        private void UpdateTmPropParameters(DataMessageType msgType, string id)
        {
            if(msgType == DataMessageType.MonitoringServerFullUpdate)
            {
                var serverData = MonitoringData.GetServerData(id);
                if (serverData != null)
                    UpdateTmPropServerParameters(id, serverData);
            }
            else if (msgType == DataMessageType.MonitoringGatewayFullUpdate)
            {
                var gwData = MonitoringData.GetGatewayData(id);
                if (gwData != null)
                    UpdateTmPropGatewayParameters(id, gwData);
            }
        }

        private void UpdateTmPropGatewayParameters(string id, GatewayData gwData)
        {
            // Gateway values go under tmprop/gateways/<id>/ and all share the same local receive
            // time.
            var path = "tmprop/gateways/" + id;
            var now = DateTime.UtcNow;
            UpdateTmPropParameter(path + "/CpuUsage", now, gwData.CpuUsage);
            UpdateTmPropParameter(path + "/MemUsage", now, gwData.MemUsage);

            foreach (var epData in gwData.ServerEndpoints)
            {
                string epPath = path + "/serverendpoints/" + epData.Id;
                UpdateTmPropParameter(epPath + "/MessageRate", now, epData.MessageRate);
                UpdateTmPropParameter(epPath + "/CurrentQueueSize", now, epData.CurrentQueueSize);
            }

            foreach (var shName in gwData.GetStreamHandlerNames())
            {
                var shData = gwData.GetStreamData(shName);
                var shPath = path + "/streamhandlers/" + shName + "/";
                // A stream handler's message rate is published only while its status is "Running".
                if(shData.Status == "Running")
                {
                    UpdateTmPropParameter(shPath + "messagerate", now, shData.MessageRate);
                }
            }
        }

        private void UpdateTmPropServerParameters(string id, ServerData serverData)
        {
            // Server values go under tmprop/servers/<id>/, with entity values only for entities
            // whose status is "Enabled"; MemoryBlocks is parsed from text, so a non-numeric value
            // throws into the timer's catch and ends handling of this message.
            var path = "tmprop/servers/" + id;
            var now = DateTime.UtcNow;
            UpdateTmPropParameter(path + "/CpuUsage", now, serverData.CpuUsage);
            UpdateTmPropParameter(path + "/MemUsage", now, serverData.MemUsage);
            foreach (var entityName in serverData.EntityNames)
            {
                var entityData = serverData.GetEntityData(entityName);
                var entityPath = path + "/entities/" + entityName + "/";
                if (entityData.Status == "Enabled")
                {
                    UpdateTmPropParameter(entityPath + "memoryblocks", now, int.Parse(entityData.MemoryBlocks));
                    UpdateTmPropParameter(entityPath + "clientcount", now, entityData.ClientCount);
                }
            }
        }

        private void UpdateTmPropParameter(string path, DateTime now, object value)
        {
            // GetParameter routes "tmprop/" paths to GetTmPropParameter, which returns a
            // TmPropParam. TmPropParam derives from Parameter (through EpochParam), so the cast
            // holds.
            var param = GetParameter(path) as Parameter;
            if (param == null)
            {
                param = new Parameter(path, null);
                param.DataSource = this;
                mdicParams.Add(path.ToLower(), param);
            }
            param.UpdateSample(new Sample(now, value));
        }

        /// <summary>
        /// Needs a connected server; returns the cache ID the server assigns, which later
        /// PacketCacheUpdate messages name.
        /// </summary>
        internal string CreatePacketCacheOnServer(int paramId, int maxPacketCount, TimeSpan lookbackPeriod, PacketFilter filter)
        {
            return _server.CreatePacketHistoryCache(paramId, maxPacketCount, lookbackPeriod, filter);
        }

        internal delegate void PacketCacheUpdateEventHandler(string cacheId, byte[][] packets);
        internal event PacketCacheUpdateEventHandler PacketCacheUpdateArrived;

        internal delegate void HistoryByCountEventHandler(HistoryByCountRequest req, EpochSample[] samples);
        internal event HistoryByCountEventHandler HistoryByCountResponseArrived;

        private void HandleHistoryByCountResponse(byte[] msg)
        {
            HistoryByCountRequest req = null;
            EpochSample[] samples = null;
            using (var ms = new MemoryStream(msg))
            {
                using (var br = new BinaryReader(ms))
                {
                    // Body: the request's fields echoed back, then the samples; the rebuilt
                    // request lets handlers match the answer to what they asked for.
                    req = new HistoryByCountRequest();
                    req.RequestId = br.ReadInt32();
                    req.ParamId = br.ReadInt32();
                    req.LatestTime = new DateTime(br.ReadInt64());
                    req.MaxCount = br.ReadInt32();
                    req.MaxLookback = new TimeSpan(br.ReadInt64());

                    var nSamples = ReadCount(br);
                    // With no samples the method returns before raising
                    // HistoryByCountResponseArrived, so an empty answer produces no event.
                    if (nSamples == 0)
                        return;
                    samples = new EpochSample[nSamples];
                    for (int i = 0; i < nSamples; i++)
                    {
                        DateTime time = new DateTime(br.ReadInt64());
                        object value = ReadValue(br);
                        if (req.ParamId >= 0x7FFFFFFF - 2)
                            value = Packet.FromBlob(value as byte[], req.ParamId);
                        object rawValue = ReadValue(br);
                        ParamStatus status = (ParamStatus)br.ReadInt32();

                        samples[i] = new EpochSample(time, value, rawValue, status);
                    }
                }
            }
            HistoryByCountResponseArrived?.Invoke(req, samples);
        }

        private void HandleStreamStatus2Message(byte[] msg)
        {
            using (var ms = new MemoryStream(msg))
            {
                using (var br = new BinaryReader(ms))
                {
                    // Body: the default stream name, a 16-bit stream count, then per stream its
                    // name, type byte and active flag; entries are updated in place or added,
                    // never removed here.
                    DefaultStreamName = br.ReadString();
                    var s = br.ReadInt16();
                    for (int i = 0; i < s; i++)
                    {
                        var streamName = br.ReadString();
                        StreamInfo si;
                        if (!StreamInfos.TryGetValue(streamName, out si))
                        {
                            si = new StreamInfo() { Name = streamName };
                            StreamInfos.Add(streamName, si);
                        }
                        si.Type = (StreamType)br.ReadByte();
                        si.IsActive = br.ReadBoolean();

                        if (string.Compare(si.Name, CurrentLiveStream, true) == 0)
                            mStreamActivity.UpdateSample(new Sample(si.IsActive));
                    }
                }
            }
            // The event is raised with null event args.
            StreamInfoReceived?.Invoke(this, null);
        }

        internal event EventHandler StreamInfoReceived;

        /// <summary>
        /// Body: a single GatewayStatus byte, published as src/GatewayStatus.
        /// </summary>
        private void HandleGatewayStatusMessage(byte[] msg)
        {
            MemoryStream ms = new MemoryStream(msg);
            BinaryReader br = new BinaryReader(ms);
            var gatewayStatus = (GatewayStatus)br.ReadByte();
            mGatewayStatus.UpdateSample(new Sample(gatewayStatus));
        }

        /// <summary>
        /// Runs on the receive task's thread when reading fails; a source already logged out raises
        /// no event.
        /// </summary>
        private void OnConnectionLost()
        {
            if (Convert.ToBoolean(mLoggedIn.Value))
            {
                Logout(false);
                if (this.ConnectionLost != null)
                {
                    this.ConnectionLost(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Sounds a 440 Hz tone for 300 ms and shows the alert text in a modal message box from the
        /// timer handler.
        /// </summary>
        private void HandleSystemAlert(byte[] msg)
        {
            MemoryStream ms = new MemoryStream(msg);
            BinaryReader br = new BinaryReader(ms, new UTF8Encoding());

            var alertMessage = br.ReadString();
            Beep(440, 300);
            System.Windows.Forms.MessageBox.Show(alertMessage, "System Alert", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

 
        /// <summary>
        /// Body: one telecommand, added to CommandHistoryCache.
        /// </summary>
        private void HandleRealtimeTcHistoryUpdateMessage(byte[] msg)
        {
            using (var ms = new MemoryStream(msg))
            {
                using (var br = new BinaryReader(ms, new UTF8Encoding()))
                {
                    CommandHistoryCache.AddRealtimeUpdate(new Telecommand(br, false));
                }
            }
        }

        private void HandleTcHistoryBlockMessage(byte[] msg)
        {
            using (var ms = new MemoryStream(msg))
            {
                using (var br = new BinaryReader(ms, new UTF8Encoding()))
                {
                    // Body: block ID, command count and that many telecommands; each is added
                    // through the same path as real-time updates.
                    var blockId = br.ReadInt32();
                    var n = br.ReadInt32();

                    for (int i = 0; i < n; i++)
                    {
                        CommandHistoryCache.AddRealtimeUpdate(new Telecommand(br, false));
                    }
                }
            }
        }

        /// <summary>
        /// The role list is cleared before reading, so a Roles message replaces all earlier roles,
        /// and a failed read leaves only the roles read so far.
        /// </summary>
        private void HandleRolesMessage(byte[] msg)
        {
            _roles.Clear();
            using (var ms = new MemoryStream(msg))
            {
                using (var br = new BinaryReader(ms, new UTF8Encoding()))
                {
                    var s = br.ReadInt32();
                    for (int i = 0; i < s; i++)
                        _roles.Add(new Role(br));
                }
            }
        }

        private void HandleRealtimeUpdates(byte[] msg)
        {
            MemoryStream ms = new MemoryStream(msg);
            BinaryReader br = new BinaryReader(ms, new UTF8Encoding());
            var sampleTime = System.DateTime.MinValue;

            // Values are parsed under the invariant culture, which this sets for the current
            // thread, the UI thread that runs the timer.
            Application.CurrentCulture = CultureInfo.InvariantCulture;

            int numItems = ReadCount(br);
            if (numItems > 0)
            {
                // All items are decoded before any is applied, so a malformed body throws before
                // any parameter changes.
                List<ParameterUpdate2> rtUpdates = new List<ParameterUpdate2>(numItems);
                for (int i = 0; i < numItems; i++)
                {
                    ParameterUpdate2 rtUpdate = new ParameterUpdate2();
                    rtUpdate.ID = br.ReadInt32();
                    rtUpdate.Status = (ParamStatus)br.ReadInt32();
                    sampleTime = new DateTime(br.ReadInt64());
                    rtUpdate.SampleTime = sampleTime;
                    rtUpdate.Value = ReadValue(br);
                    if (rtUpdate.ID >= 0x7FFFFFFF - 2)
                        rtUpdate.Value = Packet.FromBlob(rtUpdate.Value as byte[], rtUpdate.ID);
                    rtUpdate.RawValue = ReadValue(br);
                    rtUpdates.Add(rtUpdate);
                }

                EpochParam param = null;
                foreach (ParameterUpdate2 u in rtUpdates)
                {
                    param = (EpochParam)mdicParamsByID[u.ID];
                    if (param != null)
                    {
                        // An exception from one parameter's update is swallowed so the remaining
                        // updates still apply; updates for unknown IDs are skipped.
                        try
                        {
                            param.UpdateSample(new EpochSample(u.SampleTime, u.Value, u.RawValue, u.Status));
                        }
                        catch (Exception e)
                        {
                            
                        }
                    }
                }
            }
        }

        private object ReadValue(BinaryReader reader)
        {
            object value = null;
            // A type byte selects the encoding of the value that follows; Null and Exception carry
            // no data and give null, and a blob is a checked 32-bit length followed by its bytes.
            ParamValueType valueType = (ParamValueType)reader.ReadByte();
            switch (valueType)
            {
                case ParamValueType.Float64:
                    value = reader.ReadDouble();
                    break;
                case ParamValueType.UInt32:
                    value = reader.ReadUInt32();
                    break;
                case ParamValueType.String:
                    value = reader.ReadString();
                    break;
                case ParamValueType.DateTime:
                    value = new DateTime(reader.ReadInt64());
                    break;
                case ParamValueType.SystemStatus:
                    value = (EpochSystemStatus)reader.ReadByte();
                    break;
                case ParamValueType.Null:
                case ParamValueType.Exception:
                    value = null;
                    break;
                case ParamValueType.BinaryBlob:
                    int num = ReadCount(reader);
                    value = reader.ReadBytes(num);
                    break;
            }
            return value;
        }


        public void Logout(bool shuttingDown)
        {
            // Tells the server once while still logged in, then closes the data socket; with
            // shuttingDown false it also clears the session state and requeues every registered
            // parameter for the next login.
            if (_server != null)
            {
                try
                {
                    // src/LoggedIn is cleared before the server call, so when the socket is closed
                    // below, the receive task's OnConnectionLost finds the source logged out and
                    // raises no ConnectionLost event.
                    if (Convert.ToBoolean(mLoggedIn.Value))
                    {
                        mLoggedIn.UpdateSample(new Sample(false));
                        _server.Logout();
                        DateTime T = DateTime.UtcNow;
                        // After the server logout, messages are pumped for one second through
                        // Application.DoEvents before continuing.
                        while (DateTime.UtcNow < T.AddSeconds(1))
                        {
                            Application.DoEvents();
                        }
                    }
                }
                catch (Exception e)
                {
                }
            }

            // The data socket closes on every logout, so its receive task ends.
            mDataSocket?.Close();

            // When shutting down, only the server-side logout and the socket's close are done, and
            // local state stays as it is.
            if (!shuttingDown)
            {
                try
                {
                    (_server as ICommunicationObject)?.Abort();
                    _server = null;
                    mUserName.UpdateSample(new Sample(string.Empty));
                    ChangeEntity(string.Empty);
                    mLoggedIn.UpdateSample(new Sample(false));
                    mServerName.UpdateSample(new Sample(string.Empty));
                    mMode = UpdateMode.NoConnection;
                    mModeParam.UpdateSample(new Sample(mMode));

                    // add all parameters to the list of pending registrations
                    // and clear all the stored samples, they will be out of date on re-connect
                    foreach (EpochParam pm in mdicParamsByID.Values)
                    {
                        mPendingRegistrations.Add(pm);
                        pm.UpdateSample(null); // signals a broken link
                        pm.DeleteHistory();
                    }

                    // Server IDs are not valid after logout, so the next registration responses
                    // rebuild this table; outstanding history requests are forgotten too.
                    mdicParamsByID.Clear();
                    mdicOutstandingHistoryRequests.Clear();
                    mLastMsg.UpdateSample(new Sample("Logged out"));
                    mConnectionTime = DateTime.MinValue;
                    mBytesReceived = 0;
                }
                catch (Exception e)
                {
                }
            }
        }

        
        /// <summary>
        /// Status parameters are named src/&lt;name&gt;, start with the given sample and are cached
        /// by lowercase name; creating the same name twice makes Hashtable.Add throw.
        /// </summary>
        private Parameter CreateSourceParameter(string name, object initValue)
        {
            Parameter param = new Parameter("src/" + name, new Sample(initValue));
            param.DataSource = this;
            mdicParams.Add(param.Name.ToLower(), param);
            return param;
        }

        /// <summary>
        /// Sends queued registrations only while connected; otherwise they stay queued until Login
        /// sends them.
        /// </summary>
        public void ResumeRegistrations()
        {
            if (_server != null)
            {
                SendPendingRequests();
            }
        }

        public void SuspendRegistrations()
        {
        }

        public EpochParam GetEpochParameter(string name)
        {
            // Returns the cached parameter, or creates a telemetry parameter whose first handler
            // queues its registration and whose last removed handler queues its unregistration.
            string nameLower = name.ToLower();
            if (mdicParams.ContainsKey(nameLower)) {
                return (EpochParam)mdicParams[nameLower];
            } else {
                EpochParam param = new EpochParam(name, this);
                mdicParams.Add(nameLower, param);
                param.FirstHandlerAdded += OnFirstHandlerAdded;
                param.LastHandlerRemoved += OnLastHandlerRemoved;
                return param;
            }
        }

        /// <summary>
        /// A TmPropParam gets only the LastHandlerRemoved hook, so it never joins
        /// mPendingRegistrations; its history comes through RequestTmPropHistory.
        /// </summary>
        public TmPropParam GetTmPropParameter(string path)
        {
            string nameLower = path.ToLower();
            if (mdicParams.ContainsKey(nameLower))
            {
                return (TmPropParam)mdicParams[nameLower];
            }
            else
            {
                TmPropParam param = new TmPropParam(path, this);
                mdicParams.Add(nameLower, param);
                param.LastHandlerRemoved += OnLastHandlerRemoved;
                return param;
            }
        }

        /// <summary>
        /// Queued only; the server learns of it at the next SendPendingRequests.
        /// </summary>
        private void OnFirstHandlerAdded(object sender, EventArgs ea)
        {
            EpochParam param = (EpochParam)sender;
            mPendingRegistrations.Add(param);
        }

        private void OnLastHandlerRemoved(object sender, EventArgs ea)
        {
            // GetTmPropParameter also attaches this handler, so the sender may be a TmPropParam,
            // which derives from EpochParam. The server never registered it, so it has no ID to
            // unregister.
            EpochParam param = (EpochParam)sender;
            if (param is TmPropParam) return;
            mPendingUnregistrations.Add(param);
        }

        
        /// <summary>
        /// Clears _server before logging out, so Logout skips the server call on the failed channel
        /// and goes straight to closing the socket and resetting local state.
        /// </summary>
        private void OnClientManagerError()
        {
            _server = null;
            Logout(false);
        }

        private void mTimer_Elapsed(object sender, EventArgs e)
        {
            DataMessage dMsg = null;

            // Runs every 100 ms on the UI thread: drains the whole queue, dispatching each message
            // by type, then once per new second updates statistics, pings the server and purges
            // old history.
            if (mDisposed)
            {
                return;
            }

            while (mMessageQueue.Count > 0)
            {
                // Records the peak queue length, sampled before each dequeue.
                if (mMaxInputQueueCount < mMessageQueue.Count)
                {
                    mMaxInputQueueCount = mMessageQueue.Count;
                }
                lock (mMessageQueue)
                {
                    dMsg = (DataMessage)mMessageQueue.Dequeue();
                }
                try
                {
                    // Beacon and unknown types are dropped, and an exception from any handler is
                    // swallowed so the next message is still handled.
                    switch (dMsg.MsgType)
                    {
                        case DataMessageType.RealtimeUpdates:
                            HandleRealtimeUpdates(dMsg.MsgBody);
                            break;
                        case DataMessageType.Clock:
                            HandleTime(dMsg.MsgBody);
                            break;
                        case DataMessageType.SystemAlert:
                            HandleSystemAlert(dMsg.MsgBody);
                            break;
                        case DataMessageType.Beacon:
                            break;
                        case DataMessageType.Streams2:
                            HandleStreamStatus2Message(dMsg.MsgBody);
                            break;
                        case DataMessageType.TLMHistoryBlock:
                            HandleHistoryBlockMessage(dMsg.MsgBody);
                            break;
                       case DataMessageType.TmPropHistoryBlock:
                            HandleTmPropHistoryBlockMessage(dMsg.MsgBody);
                            break;
                        case DataMessageType.TLMDBInfo:
                            HandleParamDBInfo(dMsg.MsgBody);
                            break;
                        case DataMessageType.TLMRegistrationResponse:
                            HandleRegistrationResponse(dMsg.MsgBody);
                            break;
                        case DataMessageType.TLMHistoryUpdates:
                            HandleHistoryUpdates(dMsg.MsgBody);
                            break;
                        case DataMessageType.GatewayStatus:
                            HandleGatewayStatusMessage(dMsg.MsgBody);
                            break;
                        case DataMessageType.TcHistoryUpdate:
                            HandleRealtimeTcHistoryUpdateMessage(dMsg.MsgBody);
                            break;
                        case DataMessageType.TcHistoryBlockResponse:
                            HandleTcHistoryBlockMessage(dMsg.MsgBody);
                            break;
                        case DataMessageType.Roles:
                            HandleRolesMessage(dMsg.MsgBody);
                            break;
                        case DataMessageType.HistoryByCountResponse:
                            HandleHistoryByCountResponse(dMsg.MsgBody);
                            break;
                        case DataMessageType.PacketCacheUpdate:
                            HandlePacketCacheUpdate(dMsg.MsgBody);
                            break;
                        case DataMessageType.MonitoringGatewayFullUpdate:
                        case DataMessageType.MonitoringServerFullUpdate:
                            HandleMonitoringUpdate(dMsg.MsgType, dMsg.MsgBody);
                            break;
                        default:
                            break;
                    }
                }
                catch (Exception ex)
                {
                }
            }

            // do update-type stuff that only needs to be updated every second (but might still take a considerable amount of time)
            var now = DateTime.UtcNow;
            var seconds = now.Second;
            // The second-change test makes this block run about once a second at 100 ms ticks.
            if (seconds != _timer_Elapsed_OldSeconds)
            {
                mHistoryQueueSize.UpdateSample(new Sample(OutstandingHistoryRequestCount));
                mInputQueueCount.UpdateSample(new Sample(InputMessageQueueCount));
                mMaxInputQueueCountParam.UpdateSample(new Sample(mMaxInputQueueCount));

                // send ping to server, to verify that we are still connected
                if (Convert.ToBoolean(mLoggedIn.Value))
                {
                    // The WCF channel is pinged at most once a minute; a failed ping logs out.
                    if (System.DateTime.Compare(_lastWcfPingTime.AddMinutes(1), System.DateTime.UtcNow) < 0)
                    {
                        try
                        {
                            var m = _server.GetUpdateMode();
                            _lastWcfPingTime = System.DateTime.UtcNow;
                        }
                        catch (Exception ex)
                        {
                            OnClientManagerError();
                        }
                    }

                    // Bytes counted since the previous second-change give the byte rate; counters
                    // of 250000 then 262000 give 12000.
                    mByteRate.UpdateSample(new Sample((int)(mBytesReceived - mLastBytesReceived)));
                    mLastBytesReceived = mBytesReceived;
                }

                _timer_Elapsed_OldSeconds = seconds;
                // Every 5 minutes, history blocks and cached commands older than 30 minutes are
                // purged from all telemetry parameters and from the command cache.
                if (mLastHistoryBlockPurgeTime.Add(mHistoryBlockPurgeInterval) < now)
                {
                    var slicePurgeTime = now.Subtract(mHistoryBlockTimeout);
                    foreach (var param in mdicParams.Values)
                        if (param is EpochParam)
                            ((EpochParam)param).PurgeExpiredHistoryBlocks(slicePurgeTime);

                    CommandHistoryCache?.PurgeCache(slicePurgeTime);

                    mLastHistoryBlockPurgeTime = now;
                }
            }
        }

        internal long TotalByteCount => mBytesReceived;

        /// <summary>
        /// Blocks are 5 minutes long and the ID is the whole number of blocks since
        /// DateTime.MinValue; 00:12 on the first day is 7,200,000,000 ticks, giving block 2.
        /// </summary>
        public static int BlockIDFromTime(DateTime T)
        {
            return (int)(T.Ticks / BLOCK_LENGTH_TICKS);
        }

        public static DateTime BlockTimeFromID(int BlockID)
        {
            // Inverse of BlockIDFromTime, giving the block start: block 2 gives 6,000,000,000
            // ticks, 00:10. The multiply is done in long, and the result is clamped into
            // DateTime's range, so a negative ID gives DateTime.MinValue.
            long ltime = (long)BlockID * BLOCK_LENGTH_TICKS;
            if (ltime < DateTime.MinValue.Ticks)
                ltime = DateTime.MinValue.Ticks;
            if (ltime > DateTime.MaxValue.Ticks)
                ltime = DateTime.MaxValue.Ticks;

            return (new DateTime(ltime));
        }

        public bool RequestHistory(int paramId, int[] sliceIDs)
        {
            // Parameters without a server ID (0 after unregistration) or with a negative ID get no
            // request.
            if (paramId <= 0)
            {
                return false;
            }

            try
            {
                if (_server != null)
                {
                    _server.RequestParamHistories(sliceIDs, new int[] { paramId });
                    // Each requested slice is marked outstanding under the same combined key that
                    // HandleHistoryBlockMessage removes.
                    foreach (int sliceId in sliceIDs)
                        mdicOutstandingHistoryRequests[paramId + (long)sliceId * 0x7FFFFFFF] = null;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                OnClientManagerError();
                return false;
            }
        }

        /// <summary>
        /// Returns false with no server and logs out on a failed call; tmprop history is not
        /// tracked in the outstanding request table.
        /// </summary>
        public bool RequestTmPropHistory(string path, int[] sliceIds)
        {
            try
            {
                if (_server != null)
                {
                    _server.RequestTmPropParamHistorys(path, sliceIds);
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                OnClientManagerError();
                return false;
            }
        }


        /// <summary>
        /// Does nothing without a server; a failed call logs out.
        /// </summary>
        public void RequestHistoryWithMaxCount(HistoryByCountRequest req)
        {
            try
            {
                _server?.RequestParamHistoryByCount(req);
            }
            catch (Exception e)
            {
                OnClientManagerError();
            }
        }



        /// <summary>
        /// Returns false with no server; a failed call logs out and also returns false.
        /// </summary>
        public bool RequestTcHistory(int[] sliceIDs)
        {
            try
            {
                if (_server != null)
                {
                    _server.RequestTcHistories(sliceIDs);
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                OnClientManagerError();
                return false;
            }
        }

        public int OutstandingHistoryRequestCount => mdicOutstandingHistoryRequests.Count;

        public bool IsLoggedIn => Convert.ToBoolean(mLoggedIn.Value);


        /// <summary>
        /// Returns the ASCII text before the first zero byte, or null when there is no zero byte;
        /// the bytes 41 42 00 43 (hex) give "AB" and an empty array gives null.
        /// </summary>
        public static string BLOBtoString(byte[] blob)
        {
            int i = 0;
            bool terminated = false;
            for (i = 0; i<blob.Length; i++)
            {
                if (blob[i] == 0x00)
                {
                    terminated = true;
                    break;
                }
            }

            if (terminated)
            {
                return Encoding.ASCII.GetString(blob, 0, i);
            }
            else
            {
                return null;
            }
        }

        public void Dispose()
        {
            // Marking disposed first stops the timer handler from dispatching; with a server,
            // Logout(true) tells the server and closes the socket but keeps local state, and any
            // exception is swallowed.
            if (mDisposed)
            {
                return;
            }
            mDisposed = true;

            if (_server == null)
            {
                return;
            }

            try
            {
                this.Logout(true);
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Set by InitFromXML and used there as the base for all relative URLs.
        /// </summary>
        private Uri mSrcUri;

        public Uri SourceURI => mSrcUri;
        private void ChangeEntity(string entityName)
        {
            // An empty name closes all pages; otherwise the matching entity, found
            // case-insensitively, has its page tree loaded and set as home, becomes the selected
            // entity, sets the plot time window and starts loading its page index and logo. A name
            // matching no entity changes only src/SatEntity.
            mEntityName.UpdateSample(new Sample(entityName));

            if (string.IsNullOrEmpty(entityName)) // assume logout
            {
                this.SatmonKernel.CloseAllPages();
            }
            else {
                foreach (EntityDef entDef in _entityDefs)
                {
                    if (string.Compare(entityName, entDef.name, true) == 0)
                    {
                        this.SatmonKernel.LoadDoc(entDef.pageTreeUrl);
                        this.SatmonKernel.HomePageUrl = entDef.pageTreeUrl;
                        mSelectedEntity = entDef;
                        GALNONIX.LinePlot.Defaults.MaxTimeDelta = (TimeSpan)mSelectedEntity.project.GetProjectProperty("maxGrdTimeWindow");
                        mSelectedEntity.project.BeginLoadPageIndex();
                        SatmonKernel.ResourceLoader.BeginLoadURLToBytes(entDef.logoUrl, 5000, false, OnLoadLogoComplete, null, null); // load logo
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Only a successful load builds the image and raises NewEntityLogoReady.
        /// </summary>
        private void OnLoadLogoComplete(object sender, GALNONIX.ResourceLoader.LoadURLStatus ea, byte[] bytes)
        {
            if (ea == GALNONIX.ResourceLoader.LoadURLStatus.Ok)
            {
                var img = Image.FromStream(new MemoryStream(bytes));
                if (NewEntityLogoReady != null)
                    NewEntityLogoReady(img);
            }
        }

        internal delegate void NewEntityLogoReadyEventHandler(Image img);
        internal event NewEntityLogoReadyEventHandler NewEntityLogoReady;

        /// <summary>
        /// Requests new orbit elements for all orbit parameters at the current sample time.
        /// </summary>
        private void CheckOrbits()
        {
            Uri url = null;
            // The epoch is recorded even when nothing is requested, so HandleTime waits for
            // another move of more than mOrbitEpochDelta. Requests go out only for sample years
            // after 1998, one per orbit parameter, each with a 3000 ms timeout and its
            // OrbitParamDef as callback state.
            mLastOrbitRequestEpoch = CurrentSampleTime;
            if (CurrentSampleTime.Year > 1998)
            {
                double mjd = DateTimeToMJD(CurrentSampleTime);
                foreach (OrbitParamDef orbParamDef in mOrbitParamDefs)
                {
                    // The MJD is formatted with three decimals.
                    url = new Uri(string.Format("https://heavens-above.com/GetOrbitElements.ashx?satid={0}&mjd={1:F3}", orbParamDef.satid, mjd));
                    SatmonKernel.ResourceLoader.BeginLoadURLToBytes(url, 3000, true, OnOrbitResponse, orbParamDef, null);
                }
            }
        }
        
        /// <summary>
        /// Callback for the asynchronous load of orbit elements for an orbit parameter.
        /// </summary>
        /// <param name="state"></param>
        /// <param name="status"></param>
        /// <param name="bytes"></param>
        private void OnOrbitResponse(object state, GALNONIX.ResourceLoader.LoadURLStatus status, byte[] bytes)
        {
            if (status == GALNONIX.ResourceLoader.LoadURLStatus.Ok)
            {
                var stream = new MemoryStream(bytes);
                var sr = new StreamReader(stream);
                var line = sr.ReadLine();
                OrbitParamDef orbParamDef = (OrbitParamDef)state;
                // Every line of the response updates the parameter: a line starting "1 " with
                // exactly 138 characters becomes the value and any other line an empty string, so
                // the value left is the one from the last line.
                while (line != null)
                {
                    if (line.StartsWith("1 ") && line.Length == 138)
                        orbParamDef.param.UpdateSample(new Sample(DateTime.UtcNow, line));
                    else
                        orbParamDef.param.UpdateSample(new Sample(DateTime.UtcNow, string.Empty));
                    line = sr.ReadLine();
                }
            }
        }
        
        /// <summary>
        /// Converts a UTC datetime into modified julian day.
        /// </summary>
        /// <param name="UTC"></param>
        /// <returns></returns>
        private double DateTimeToMJD(DateTime UTC)
        {
            var ticks = UTC.Ticks - 58628880 * 10000000000; // subtract the ticks up to the MJD epoch (17.11.1858 00:00:00 UTC)
            var daysPart = ticks / TimeSpan.TicksPerDay; // whole days
            var fractionalTicks = ticks % TimeSpan.TicksPerDay; // remaining ticks that will equal a fraction of a day
            var fractionalPart = fractionalTicks / 864000000000.0; // fraction of day
            // A time 36 hours after the epoch gives 1 whole day plus a fraction of 0.5, so 1.5.
            return daysPart + fractionalPart;
        }

        public IParameterDatabase ParameterDatabase => null;
    }
}
