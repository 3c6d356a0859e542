/*
 * Holds monitoring snapshots of a server, its endpoints and its stream handlers, each carried as a
 * binary record. Each type's UpdateFromStream reads fields in exactly the order its Serialize
 * writes them. Derived handler classes read and write their base fields first, then their own. In
 * ServerData, entities are merged across updates by name, while clients and log entries are
 * rebuilt on every update. The stream handler classes also expose optional CSV columns, and a null
 * result means no columns or no row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.IO;

namespace GALNONIX.TMPropagator.Monitoring
{
    /// <summary>
    /// Configuration values are kept as the strings read from the stream, and the CPU and memory
    /// figures as numbers.
    /// </summary>
    public class ServerData 
    {
        /// <summary>
        /// Browsable(false) hides the property from property grids that honour
        /// System.ComponentModel attributes; name is not read or written by UpdateFromStream or
        /// Serialize.
        /// </summary>
        [Browsable(false)]
        public string name { get; set; }

        /// <summary>
        /// The string.Empty defaults let Serialize write an instance that was never updated, since
        /// BinaryWriter.Write(string) rejects null.
        /// </summary>
        [Category("Config"), Description("Port on which the server listens for client connections")]
        public string ControlPort { get; set; } = string.Empty;

        [Category("Config"), Description("Port on which the exchanges data with the client")]
        public string DataPort { get; set; } = string.Empty;

        [Category("Config"), Description("Port on which the server listens for incoming Gateway connections")]
        public string GatewayListenPort { get; set; } = string.Empty;

        [Category("Config"), Description("Size of the Gateway receive buffer in bytes")]
        public string ReceiveBuffer { get; set; } = string.Empty;

        [Category("Config"), Description("Maximum allowed size of Gateway messages. Larger messages discarded.")]
        public string MaxAllowedGatewayMsgLen {  get; set; } = string.Empty;

        [Category("Config"), Description("Maximum allowed number of clients")]
        public string MaxClientConnections { get; set; } = string.Empty;

        [Category("Config"), Description("Maximum number of registered parameters per client")]
        public string MaxParamsPerClient { get; set; } = string.Empty;

        /// <summary>
        /// Zero while Clients is null, which it is until UpdateFromStream has run once.
        /// </summary>
        [Category("Monitoring"), Description("Current client count")]
        public string ClientCount { get { return (Clients?.Count ?? 0).ToString("N0"); } }

        /// <summary>
        /// Counts every entity held, including those added through AddEntity and those missing from
        /// the latest stream, because entries are never removed.
        /// </summary>
        [Category("Monitoring"), Description("Entity count")]
        public string EntityCount { get { return _entities.Count.ToString("N0"); } }

        [Category("Monitoring"), Description("Total CPU usage in %")]
        public float CpuUsage { get; set; }

        [Category("Monitoring"), Description("Total memory usage in MBytes")]
        public int MemUsage { get; set; }

        /// <summary>
        /// Null until the first UpdateFromStream, which then assigns a new list on every call.
        /// </summary>
        [Browsable(false)]
        public List<ClientData> Clients { get; set; }
        [Browsable(false)]
        public List<LogEntry> LogEntries { get; set; }

        /// <summary>
        /// Keyed by entity name; created once in the constructor and kept for the life of the
        /// object.
        /// </summary>
        private Dictionary<string, EntityData> _entities {  get; set; }

        public ServerData() 
        {
            _entities = new Dictionary<string, EntityData>();
        }

        /// <summary>
        /// Replaces any entity already stored under the same name.
        /// </summary>
        public void AddEntity(string name, EntityData ent)
        {
            _entities[name] = ent;
        }

        /// <summary>
        /// Reads the layout that Serialize writes: seven configuration strings, a float for CPU, an
        /// int for memory, then three count-prefixed sections for entities, clients and log
        /// entries.
        /// </summary>
        public void UpdateFromStream(BinaryReader reader)
        {
            ControlPort = reader.ReadString();
            DataPort = reader.ReadString();
            GatewayListenPort = reader.ReadString();
            ReceiveBuffer = reader.ReadString();
            MaxAllowedGatewayMsgLen = reader.ReadString();
            MaxClientConnections = reader.ReadString();
            MaxParamsPerClient = reader.ReadString();
            CpuUsage = reader.ReadSingle();
            MemUsage = reader.ReadInt32();

            // Each entity record is its name followed by its EntityData body; for example, N = 2
            // reads two name and body pairs.
            int N = reader.ReadInt32();
            for(int i = 0; i < N; i++)
            {
                string entName = reader.ReadString();
                EntityData entData;
                // A known name is updated in place, so an EntityData already returned by
                // GetEntityData reflects the new values; an unknown name gets a new entry.
                if (!_entities.TryGetValue(entName, out entData))
                {
                    entData = new EntityData();
                    _entities.Add(entName, entData);
                }

                //Deserialize
                entData.UpdateFromStream(reader);
            }

            N = reader.ReadInt32();
            // A new list is assigned instead of clearing the old one, so a reference taken before
            // this call still holds the previous clients.
            Clients = new List<ClientData>();
            for (int i = 0; i < N; i++)
            {
                ClientData c = new ClientData();
                c.UpdateFromStream(reader);
                Clients.Add(c);
            }

            N = reader.ReadInt32();
            LogEntries = new List<LogEntry>();
            for (int i = 0; i < N; i++)
            {
                LogEntry l = new LogEntry();
                l.UpdateFromStream(reader);
                LogEntries.Add(l);
            }

        }

        /// <summary>
        /// Writes the layout that UpdateFromStream reads, with each section prefixed by its element
        /// count.
        /// </summary>
        public void Serialize(BinaryWriter writer)
        {
            writer.Write(ControlPort);
            writer.Write(DataPort);
            writer.Write(GatewayListenPort);
            writer.Write(ReceiveBuffer);
            writer.Write(MaxAllowedGatewayMsgLen);
            writer.Write(MaxClientConnections);
            writer.Write(MaxParamsPerClient);
            writer.Write(CpuUsage);
            writer.Write(MemUsage);

            // Entities go out in dictionary enumeration order; the reader matches them by name, so
            // their order does not matter when read back.
            writer.Write(_entities.Count);
            foreach(var pair in _entities)
            {
                writer.Write(pair.Key);
                pair.Value.Serialize(writer);
            }

            writer.Write(Clients.Count);
            foreach (var client in Clients)
            {
                client.Serialize(writer);
            }

            writer.Write(LogEntries.Count);
            foreach (var entry in LogEntries)
            {
                entry.Serialize(writer);
            }
        }

        [Browsable(false)]
        public string[] EntityNames
        {
            // Returns a copy of the keys, so callers can enumerate it while entities are being
            // added.
            get { return _entities.Keys.ToArray(); }
        }

        /// <summary>
        /// Returns null for a name that is not held, because TryGetValue leaves e at its default.
        /// </summary>
        public EntityData GetEntityData(string name)
        {
            EntityData e;
            _entities.TryGetValue(name, out e);
            return e;
        }
    }

    /// <summary>
    /// Holds one endpoint's connection and send-queue counters; UpdateFromStream and Serialize use
    /// the same eleven-field order, starting with Host.
    /// </summary>
    public class ServerEndpointData
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public bool Connected { get; set; }
        public int SendBuffer { get; set; }
        public int MaxAllowedQueueSize { get; set; }
        public int MaxQueueSize { get; set; }
        public int CurrentQueueSize { get; set; }
        public long DiscardedMsgCount { get; set; }
        public long MessagesSentCount { get; set; }
        public long BytesSentCount { get; set;}
        public int MessageRate { get; set; }

        /// <summary>
        /// Host "hostA" and Port 5000 give the Id "hostA_5000".
        /// </summary>
        public string Id {  get { return $"{Host}_{Port}"; } }

        public ServerEndpointData()
        {

        }

        public void UpdateFromStream(BinaryReader reader)
        {
            Host = reader.ReadString();
            Port = reader.ReadInt32();
            Connected = reader.ReadBoolean();
            SendBuffer = reader.ReadInt32();
            MaxAllowedQueueSize = reader.ReadInt32();
            MaxQueueSize = reader.ReadInt32();
            CurrentQueueSize = reader.ReadInt32();
            DiscardedMsgCount = reader.ReadInt64();
            MessagesSentCount = reader.ReadInt64();
            BytesSentCount = reader.ReadInt64();
            MessageRate = reader.ReadInt32();
        }

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(Host);
            writer.Write(Port);
            writer.Write(Connected);
            writer.Write(SendBuffer);
            writer.Write(MaxAllowedQueueSize);
            writer.Write(MaxQueueSize);
            writer.Write(CurrentQueueSize);
            writer.Write(DiscardedMsgCount);
            writer.Write(MessagesSentCount);
            writer.Write(BytesSentCount);
            writer.Write(MessageRate);
        }
    }

    /// <summary>
    /// Adds the packet-stream timeout and counters to the common handler fields, which come first
    /// on the wire.
    /// </summary>
    public class PacketStreamHandlerData : StreamHandlerData
    {
        [Category("Configuration"), DisplayName("Timeout"), Description("Timeout in seconds before the Gateway disconnects from the MCS if no messages are received")]
        public int Timeout { get; set; }

        [Category("Statistics"), DisplayName("Heartbeat count"), Description("Number of heartbeat messages received from MCS")]
        public long HeartbeatCount { get; set; }

        [Category("Statistics"), DisplayName("Packet count"), Description("Number of data packet messages received from MCS")]
        public long PacketCount { get; set; }

        [Category("Statistics"), DisplayName("Packets removed by filter"), Description("Number of packets discarded by SPID filter")]
        public long PacketsFilteredOut { get; set; }

        public PacketStreamHandlerData() 
        {

        }

        /// <summary>
        /// Reads the base fields first, because Serialize writes them first, then one int and three
        /// longs.
        /// </summary>
        public override void UpdateFromStream(BinaryReader reader)
        {
            base.UpdateFromStream(reader);
            Timeout = reader.ReadInt32();
            HeartbeatCount = reader.ReadInt64();
            PacketCount = reader.ReadInt64();
            PacketsFilteredOut = reader.ReadInt64();
        }

        public override void Serialize(BinaryWriter writer)
        {
            base.Serialize(writer);
            writer.Write(Timeout);
            writer.Write(HeartbeatCount);
            writer.Write(PacketCount);
            writer.Write(PacketsFilteredOut);
        }

        /// <summary>
        /// Static, so every instance shares this array. Its order must match GetCsvValues, which
        /// gives packet count and then heartbeat count; Timeout and PacketsFilteredOut have no CSV
        /// column.
        /// </summary>
        private static string[] _headers = { "Packet count", "Heartbeat count"};
        public override string[] GetCsvHeaders()
        {
            return _headers;
        }

        public override string[] GetCsvValues()
        {
            return new string[] { PacketCount.ToString(), HeartbeatCount.ToString() };
        }
    }

    /// <summary>
    /// Not derived from StreamHandlerData. Its wire form is thirteen strings, with the IsActive
    /// bool in ninth place.
    /// </summary>
    public class ServerStreamData 
    {
        [Category("Dynamic"), Description("number of received messages from Gateway")]
        public string GatewayMessages { get; set; } = string.Empty;

        public string UnexpectedGatewayMessages { get; set; } = string.Empty;

        public string GatewayMessageExceptions { get; set; } = string.Empty;

        public string Type { get; set; } = string.Empty;

        public string Updates { get; set; } = string.Empty;

        public string LastUpdateTime { get; set; } = string.Empty;

        public string LiveTime { get; set; } = string.Empty;

        public string LastGatewayMessageTime { get; set;} = string.Empty;

        public bool IsActive { get; set; } 

        public string MaxInputQueueSize {  get; set; } = string.Empty;

        public string RefreshUpdates { get; set; } = string.Empty;
     
        public string DiscardedFutureSamples { get; set; } = string.Empty;

        public string ActivityTimeoutPeriod { get; set; } = string.Empty;

        public string State { get; set; } = string.Empty;
    
        public ServerStreamData()
        {

        }

        /// <summary>
        /// An override that adds fields must read these fourteen first and write them first in
        /// Serialize, so that both sides keep the same offsets.
        /// </summary>
        public virtual void UpdateFromStream(BinaryReader reader)
        {
            GatewayMessages = reader.ReadString();
            UnexpectedGatewayMessages = reader.ReadString();
            GatewayMessageExceptions = reader.ReadString();
            Type = reader.ReadString();
            Updates = reader.ReadString();
            LastUpdateTime = reader.ReadString();
            LiveTime = reader.ReadString();
            LastGatewayMessageTime = reader.ReadString();
            IsActive = reader.ReadBoolean();
            MaxInputQueueSize = reader.ReadString();
            RefreshUpdates = reader.ReadString();
            DiscardedFutureSamples = reader.ReadString();
            ActivityTimeoutPeriod = reader.ReadString();
            State = reader.ReadString();
        }

        public virtual void Serialize(BinaryWriter writer)
        {
            writer.Write(GatewayMessages);
            writer.Write(UnexpectedGatewayMessages);
            writer.Write(GatewayMessageExceptions);
            writer.Write(Type);
            writer.Write(Updates);
            writer.Write(LastUpdateTime);
            writer.Write(LiveTime);
            writer.Write(LastGatewayMessageTime);
            writer.Write(IsActive);
            writer.Write(MaxInputQueueSize);
            writer.Write(RefreshUpdates);
            writer.Write(DiscardedFutureSamples);
            writer.Write(ActivityTimeoutPeriod);
            writer.Write(State);
        }
    }

    /// <summary>
    /// On the wire this is the base fields, then UpdateCount, the SendChangesOnly bool, then
    /// seventeen strings.
    /// </summary>
    public class TelemetryStreamHandlerData : StreamHandlerData
    {
        [Category("Statistics"), DisplayName("Update count"), Description("Number of updates received from MCS")]
        public string UpdateCount { get; set; } = string.Empty;

        [Category("Configuration"), DisplayName("Send changes only"), Description("Flag indicating if only changed values are forwarded to TMProp server")]
        public bool SendChangesOnly { get; set; }

        [Category("Configuration"), DisplayName("MCS host"), Description("Host name or IP of the MCS. Only valid when Gateway initiates connection.")]
        public string OSEIFHost { get; set; } = string.Empty;

        [Category("Configuration"), DisplayName("MCS port"), Description("Connection port on the MCS. Only valid when Gateway initiates connection.")]
        public string OSEIFPort { get; set; } = string.Empty;

        [Category("Configuration"), DisplayName("MCS connection timeout"), Description("Timeout in seconds after which MCS connection will be closed if no messages are received")]
        public string OSEIFtimeout { get; set; } = string.Empty;

        [Category("Statistics"), DisplayName("Registered parameters"), Description("Number of parameters sucessfully registered with the MCS")]
        public string RegisteredParams { get; set; } = string.Empty;

        [Category("Configuration"), DisplayName("Database filename"), Description("Name of the database file")]
        public string Database { get; set; } = string.Empty;

        [Category("Statistics"), DisplayName("Database parameters"), Description("Number of parameters in the database")]
        public string DatabaseParamCount { get; set; } = string.Empty;

        [Category("Configuration"), DisplayName("Excluded parameters"), Description("Number of parameters excluded")]
        public string ExcludedParamCount { get; set; } = string.Empty;

        [Category("Statistics"), DisplayName("Updated parameters"), Description("Number of parameters for which an update has been received")]
        public string UpdatedParamCount { get; set; } = string.Empty;

        [Category("Statistics"), DisplayName("Message send errors"), Description("Number of errors when sending messages to the server(s)")]
        public string MessageSendErrors { get; set; } = string.Empty;

        [Category("Statistics"), DisplayName("Registration failures"), Description("Number of errors when registering parameters with the MCS")]
        public string RegistrationFailureCount { get; set; } = string.Empty;

        [Category("Statistics"), DisplayName("TLM type message count"), Description("Number of TLM messages received from MCS")]
        public string TLMMsgCount { get; set; } = string.Empty;

        [Category("Statistics"), DisplayName("LOG type message count"), Description("Number of LOG messages received from MCS")]
        public string LogMessageCount { get; set; } = string.Empty;

        [Category("Statistics"), DisplayName("Number of malformed messages received from MCS"), Description("Bad message count")]
        public string BadMsgCount { get; set; } = string.Empty;        

        [Category("Statistics"), DisplayName("Input buffer fill level"), Description("Current fill level of the input buffer in bytes")]
        public string InputBufferFill { get; set; } = string.Empty;

        [Category("Statistics"), DisplayName("Maximum input buffer fill level"), Description("Maximum fill level of the input buffer in bytes")]
        public string MaxBufferFill { get; set; } = string.Empty;

        [Category("Statistics"), DisplayName("Expired registrations"), Description("Number of parameter registration requests which expired before receiving response from MCS")]
        public string ExpiredRegistrations { get; set; } = string.Empty;

        [Category("Configuration"), DisplayName("Parameter registration timeout"), Description("Time in seconds to wait for a response to a parameter registration request before logging a timeout")]
        public string RegistrationTimeout { get; set; } = string.Empty;

        public TelemetryStreamHandlerData()
        {

        }

        /// <summary>
        /// Every field must sit at the same position here and in Serialize; a field added to one
        /// needs the same slot in the other.
        /// </summary>
        public override void UpdateFromStream(BinaryReader reader)
        {
            base.UpdateFromStream(reader);
            UpdateCount = reader.ReadString();
            SendChangesOnly = reader.ReadBoolean();
            OSEIFHost = reader.ReadString();
            OSEIFPort = reader.ReadString();
            OSEIFtimeout = reader.ReadString();
            RegisteredParams = reader.ReadString();
            Database = reader.ReadString();
            DatabaseParamCount = reader.ReadString();
            ExcludedParamCount = reader.ReadString();
            UpdatedParamCount = reader.ReadString();
            MessageSendErrors = reader.ReadString();
            RegistrationFailureCount = reader.ReadString();
            TLMMsgCount = reader.ReadString();
            LogMessageCount = reader.ReadString();
            BadMsgCount = reader.ReadString();
            InputBufferFill = reader.ReadString();
            MaxBufferFill = reader.ReadString();
            ExpiredRegistrations = reader.ReadString();
            RegistrationTimeout = reader.ReadString();
        }

        public override void Serialize(BinaryWriter writer)
        {
            base.Serialize(writer);
            writer.Write(UpdateCount);
            writer.Write(SendChangesOnly);
            writer.Write(OSEIFHost);
            writer.Write(OSEIFPort);
            writer.Write(OSEIFtimeout);
            writer.Write(RegisteredParams);
            writer.Write(Database) ;
            writer.Write(DatabaseParamCount);
            writer.Write(ExcludedParamCount);
            writer.Write(UpdatedParamCount);
            writer.Write(MessageSendErrors);
            writer.Write(RegistrationFailureCount);
            writer.Write(TLMMsgCount);
            writer.Write(LogMessageCount);
            writer.Write(BadMsgCount);
            writer.Write(InputBufferFill);
            writer.Write(MaxBufferFill);
            writer.Write(ExpiredRegistrations);
            writer.Write(RegistrationTimeout);
        }

        /// <summary>
        /// The four headers match GetCsvValues position by position; "Messages sent" comes from the
        /// inherited SentMessages.
        /// </summary>
        private static string[] _headers = { "Update count", "Messages sent", "Updated parameters", "Malformed updates" };
        public override string[] GetCsvHeaders()
        {
            return _headers;
        }

        public override string[] GetCsvValues()
        {
            // UpdateCount stays empty until an update supplies it, so before the first
            // UpdateFromStream this returns null and no row is produced.
            if (string.IsNullOrEmpty(UpdateCount))
                return null;

            // Commas are removed, so a value such as "1,234" is written as 1234 and does not split
            // into two CSV fields.
            return new string[] {
                UpdateCount.Replace(",",string.Empty),
                SentMessages.Replace(",", string.Empty),
                UpdatedParamCount.Replace(",", string.Empty),
                BadMsgCount.Replace(",",string.Empty)
            };
        }
    }

    /// <summary>
    /// Holds the handler fields shared by the packet and telemetry handler data classes, whose
    /// overrides call these methods first.
    /// </summary>
    public class StreamHandlerData
    {
        /// <summary>
        /// Declared first, but read and written last among the base fields.
        /// </summary>
        [Category("Statistics"), DisplayName("Message rate"), Description("Message rate to each TMProp server (messages/second)")]
        public int MessageRate { get; set; }

        [Category("Configuration"), Description("Stream handler status")]
        public string Status { get; set; } = string.Empty;

        [Category("Configuration"), DisplayName("Listening port"), Description("Port on which to listen for incoming connection from MCS")]
        public string ListeningPort  { get; set; } = string.Empty;

        [Category("Configuration"), DisplayName("Listening IP"), Description("Local IP address on which to listen for incoming connection from MCS")]
        public string ListeningIP { get; set; } = string.Empty;

        [Category("Statistics"), DisplayName("Bytes sent"), Description("Number of bytes sent to each TMProp server")]
        public string SentBytes { get; set; } = string.Empty;

        [Category("Statistics"), DisplayName("Messages sent"), Description("Number of messages sent to each TMProp server")]
        public string SentMessages { get; set; } = string.Empty;

        /// <summary>
        /// Not read or written by UpdateFromStream or Serialize, so it keeps whatever value was set
        /// locally.
        /// </summary>
        [Category("Configuration"), Description("Stream type")]
        public StreamType Type { get; set; }

        public StreamHandlerData()
        {

        }

        /// <summary>
        /// Reads five strings, then the MessageRate int.
        /// </summary>
        public virtual void UpdateFromStream(BinaryReader reader)
        {
            Status = reader.ReadString();
            ListeningPort = reader.ReadString();
            ListeningIP = reader.ReadString();
            SentBytes = reader.ReadString();
            SentMessages = reader.ReadString();
            MessageRate = reader.ReadInt32();
            
        }

        public virtual void Serialize(BinaryWriter writer)
        {
            writer.Write(Status);
            writer.Write(ListeningPort);
            writer.Write(ListeningIP);
            writer.Write(SentBytes);
            writer.Write(SentMessages);
            writer.Write(MessageRate);
        }

        /// <summary>
        /// Null means no CSV columns; the handler subclasses override this together with
        /// GetCsvValues.
        /// </summary>
        public virtual string[] GetCsvHeaders()
        {
            return null;
        }

        public virtual string[] GetCsvValues()
        {
            return null;
        }
    }
}
