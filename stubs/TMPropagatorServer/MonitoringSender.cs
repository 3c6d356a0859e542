// Stand-in for the TMPropagator server, which this project cannot have: its monitoring of itself and of its gateways.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using GALNONIX.TMPropagator.Monitoring;

namespace GALNONIX.TMPropagator.StandInServer
{
    /// <summary>
    /// Every few seconds sends each client a MonitoringServerFullUpdate with the server's own
    /// ServerData (ports, clients, entities, log, CPU and memory of its process) and a
    /// MonitoringGatewayFullUpdate for each gateway of the data file. It keeps the values that the
    /// client makes its tmprop/ parameters of, to answer RequestTmPropParamHistorys.
    /// </summary>
    public class MonitoringSender
    {
        public const int IntervalMs = 2000;

        private readonly Server mServer;
        private readonly XElement mRoot;
        private readonly string mServerName;

        // Per lower-case tmprop/ path: the values sent, oldest first.
        private readonly Dictionary<string, List<KeyValuePair<DateTime, object>>> mHistory =
            new Dictionary<string, List<KeyValuePair<DateTime, object>>>();

        private TimeSpan mLastCpuTime;
        private DateTime mLastCpuWall;
        private readonly Dictionary<ClientSession, long> mLastBytesSent = new Dictionary<ClientSession, long>();

        /// <summary>root: the data file; its Monitoring element names the server and its settings.</summary>
        public MonitoringSender(Server server, XElement root)
        {
            mServer = server;
            mRoot = root;
            mServerName = (string)root.Element("Monitoring").Attribute("serverName");
            mLastCpuTime = Process.GetCurrentProcess().TotalProcessorTime;
            mLastCpuWall = DateTime.UtcNow;
        }

        public void Run()
        {
            while (true)
            {
                Thread.Sleep(IntervalMs);
                SendUpdates();
            }
        }

        public void SendUpdates()
        {
            DateTime now = DateTime.UtcNow;
            ClientSession[] sessions = mServer.Sessions;
            var frames = new List<byte[]>();

            ServerData serverData = MakeServerData(now, sessions);
            frames.Add(Frame(DataMessageType.MonitoringServerFullUpdate, mServerName, serverData.Serialize));
            RecordServer(now, serverData);

            foreach (var gwElem in mRoot.Elements("Gateway"))
            {
                string name = (string)gwElem.Attribute("name");
                GatewayData gwData = MakeGatewayData(now, gwElem);
                frames.Add(Frame(DataMessageType.MonitoringGatewayFullUpdate, name, gwData.Serialize));
                RecordGateway(now, name, gwData);
            }

            foreach (var session in sessions)
                foreach (var frame in frames)
                    session.Send(frame);
        }

        /// <summary>The body: the id, the length of the data, the data.</summary>
        private static byte[] Frame(DataMessageType type, string id, Action<BinaryWriter> serialize)
        {
            var data = new MemoryStream();
            var dw = new BinaryWriter(data);
            serialize(dw);
            dw.Flush();

            var body = new MemoryStream();
            var bw = new BinaryWriter(body);
            bw.Write(id);
            bw.Write((int)data.Length);
            bw.Write(data.ToArray());
            bw.Flush();
            return Frames.Frame(type, body.ToArray());
        }

        private ServerData MakeServerData(DateTime now, ClientSession[] sessions)
        {
            DataFile data = mServer.Data;
            XElement cfg = mRoot.Element("Monitoring");
            var process = Process.GetCurrentProcess();
            TimeSpan cpuTime = process.TotalProcessorTime;
            double cpu = (cpuTime - mLastCpuTime).TotalMilliseconds / (now - mLastCpuWall).TotalMilliseconds / Environment.ProcessorCount * 100;
            mLastCpuTime = cpuTime;
            mLastCpuWall = now;

            var serverData = new ServerData
            {
                name = mServerName,
                ControlPort = data.ControlPort.ToString(),
                DataPort = data.DataPort.ToString(),
                GatewayListenPort = (string)cfg.Attribute("gatewayListenPort"),
                ReceiveBuffer = (string)cfg.Attribute("receiveBuffer"),
                MaxAllowedGatewayMsgLen = (string)cfg.Attribute("maxAllowedGatewayMsgLen"),
                MaxClientConnections = (string)cfg.Attribute("maxClientConnections"),
                MaxParamsPerClient = data.MaxParameterCount.ToString(),
                CpuUsage = (float)cpu,
                MemUsage = (int)(process.WorkingSet64 / (1024 * 1024)),
                Clients = sessions.Select(s => MakeClientData(now, s)).ToList(),
                LogEntries = ServerLog.Entries()
            };

            TimeSpan running = now - mServer.StartTime;
            // The archive holds one 5-minute block per block since the start; the newest is written.
            int blocks = (int)(running.Ticks / Server.BlockLengthTicks) + 1;
            foreach (var entElem in mRoot.Elements("Entity"))
            {
                string name = (string)entElem.Attribute("name");
                var entityData = new EntityData
                {
                    Status = "Enabled",
                    Database = (string)entElem.Attribute("database"),
                    MaxArchiveBytes = (string)entElem.Attribute("maxArchiveBytes") ?? string.Empty,
                    MaxArchiveAge = (string)entElem.Attribute("maxArchiveAge") ?? string.Empty,
                    ArchivePath = (string)entElem.Attribute("archivePath") ?? string.Empty,
                    TriggerParameter = (string)entElem.Attribute("triggerParameter") ?? string.Empty,
                    ReadonlyBlockTimeout = (string)entElem.Attribute("readonlyBlockTimeout") ?? string.Empty,
                    WriteableBlockTimeout = (string)entElem.Attribute("writeableBlockTimeout") ?? string.Empty,
                    DefaultStream = data.DefaultStreamName,
                    ClientCount = sessions.Count(s => string.Compare(s.Entity.Name, name, true) == 0),
                    DatabaseParameterCount = data.Params.Count.ToString("N0"),
                    RunningTime = FormatSpan(running),
                    WritableMemoryBlocks = "1",
                    MemoryBlocks = blocks.ToString()
                };
                foreach (var stream in data.Streams)
                {
                    entityData.AddStream(stream.Name, new ServerStreamData
                    {
                        Type = stream.Type.ToString(),
                        IsActive = stream.IsActive,
                        State = stream.IsActive ? "Active" : "Inactive",
                        LiveTime = stream.IsActive ? FormatSpan(running) : string.Empty,
                        GatewayMessages = "0",
                        UnexpectedGatewayMessages = "0",
                        GatewayMessageExceptions = "0"
                    });
                }
                serverData.AddEntity(name, entityData);
            }
            return serverData;
        }

        private ClientData MakeClientData(DateTime now, ClientSession session)
        {
            long bytes = session.BytesSent;
            long lastBytes;
            mLastBytesSent.TryGetValue(session, out lastBytes);
            mLastBytesSent[session] = bytes;
            double seconds = Math.Max(1, (now - session.LoginTime).TotalSeconds);
            return new ClientData
            {
                Entity = session.Entity.Name,
                IpAddress = session.IpAddress,
                User = session.User.Name,
                LoginTime = session.LoginTime.ToString("yyyy-MM-dd HH:mm:ss"),
                CurrentByteRate = ((bytes - lastBytes) * 1000 / IntervalMs).ToString("N0"),
                MeanByteRate = (bytes / seconds).ToString("N0"),
                RegisteredParamCount = session.RegisteredParamCount.ToString(),
                MaxOutputQueueSize = "0",
                OSVersion = session.OSVersion
            };
        }

        /// <summary>
        /// A gateway of the data file; its counters grow at its message rates since the start.
        /// </summary>
        private GatewayData MakeGatewayData(DateTime now, XElement gwElem)
        {
            long seconds = (long)(now - mServer.StartTime).TotalSeconds;
            var gwData = new GatewayData
            {
                name = (string)gwElem.Attribute("name"),
                CpuUsage = (float)DataFile.ParseDouble(gwElem.Attribute("cpuUsage")),
                MemUsage = (int)gwElem.Attribute("memUsage"),
                LogEntries = new List<LogEntry>()
            };

            foreach (var e in gwElem.Elements("ServerEndpoint").Where(e => seconds >= ((int?)e.Attribute("from") ?? 0)))
            {
                int rate = (int)e.Attribute("messageRate");
                long messages = rate * seconds;
                gwData.AddServerEndpoint(new ServerEndpointData
                {
                    Host = (string)e.Attribute("host"),
                    Port = (int)e.Attribute("port"),
                    Connected = (bool)e.Attribute("connected"),
                    SendBuffer = (int)e.Attribute("sendBuffer"),
                    MaxAllowedQueueSize = (int)e.Attribute("maxAllowedQueueSize"),
                    MaxQueueSize = (int)e.Attribute("maxQueueSize"),
                    CurrentQueueSize = (int)e.Attribute("currentQueueSize"),
                    MessagesSentCount = messages,
                    BytesSentCount = messages * (int)e.Attribute("messageSize"),
                    MessageRate = rate
                });
            }

            foreach (var e in gwElem.Elements("StreamHandler").Where(e => seconds >= ((int?)e.Attribute("from") ?? 0)))
            {
                var type = (StreamType)Enum.Parse(typeof(StreamType), (string)e.Attribute("type"));
                string status = (string)e.Attribute("status");
                int rate = status == "Running" ? (int)e.Attribute("messageRate") : 0;
                long messages = rate * seconds;
                StreamHandlerData sh;
                if (type == StreamType.Telemetry)
                {
                    sh = new TelemetryStreamHandlerData
                    {
                        UpdateCount = messages.ToString("N0"),
                        Database = (string)e.Attribute("database") ?? string.Empty,
                        DatabaseParamCount = (string)e.Attribute("databaseParamCount") ?? string.Empty,
                        RegisteredParams = (string)e.Attribute("databaseParamCount") ?? string.Empty
                    };
                }
                else
                {
                    sh = new PacketStreamHandlerData
                    {
                        Timeout = (int?)e.Attribute("timeout") ?? 0,
                        PacketCount = messages
                    };
                }
                sh.Type = type;
                sh.Status = status;
                sh.ListeningPort = (string)e.Attribute("listeningPort");
                sh.ListeningIP = (string)e.Attribute("listeningIP");
                sh.SentMessages = messages.ToString("N0");
                sh.SentBytes = (messages * (int)e.Attribute("messageSize")).ToString("N0");
                sh.MessageRate = rate;
                gwData.AddStreamHandler((string)e.Attribute("name"), sh);
            }

            // Log lines have times in seconds from the server's start; the newest comes first.
            foreach (var e in gwElem.Elements("Log").OrderByDescending(l => DataFile.ParseDouble(l.Attribute("t"))))
            {
                gwData.LogEntries.Add(new LogEntry
                {
                    Time = mServer.StartTime.AddSeconds(DataFile.ParseDouble(e.Attribute("t"))).ToString("yyyy-MM-dd HH:mm:ss"),
                    Message = e.Value,
                    Level = (string)e.Attribute("level"),
                    Source = gwData.name
                });
            }
            return gwData;
        }

        private static string FormatSpan(TimeSpan span)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}d {1:hh\\:mm\\:ss}", span.Days, span);
        }

        // The values the client takes as its tmprop/ parameters (ORSFDataSource.UpdateTmPropServerParameters).
        private void RecordServer(DateTime now, ServerData serverData)
        {
            string path = "tmprop/servers/" + mServerName;
            Record(now, path + "/CpuUsage", serverData.CpuUsage);
            Record(now, path + "/MemUsage", serverData.MemUsage);
            foreach (var entityName in serverData.EntityNames)
            {
                var entityData = serverData.GetEntityData(entityName);
                if (entityData.Status == "Enabled")
                {
                    Record(now, path + "/entities/" + entityName + "/memoryblocks", int.Parse(entityData.MemoryBlocks));
                    Record(now, path + "/entities/" + entityName + "/clientcount", entityData.ClientCount);
                }
            }
        }

        // As ORSFDataSource.UpdateTmPropGatewayParameters.
        private void RecordGateway(DateTime now, string id, GatewayData gwData)
        {
            string path = "tmprop/gateways/" + id;
            Record(now, path + "/CpuUsage", gwData.CpuUsage);
            Record(now, path + "/MemUsage", gwData.MemUsage);
            foreach (var ep in gwData.ServerEndpoints)
            {
                Record(now, path + "/serverendpoints/" + ep.Id + "/MessageRate", ep.MessageRate);
                Record(now, path + "/serverendpoints/" + ep.Id + "/CurrentQueueSize", ep.CurrentQueueSize);
            }
            foreach (var shName in gwData.GetStreamHandlerNames())
            {
                var sh = gwData.GetStreamData(shName);
                if (sh.Status == "Running")
                    Record(now, path + "/streamhandlers/" + shName + "/messagerate", sh.MessageRate);
            }
        }

        private void Record(DateTime now, string path, object value)
        {
            lock (mHistory)
            {
                List<KeyValuePair<DateTime, object>> values;
                if (!mHistory.TryGetValue(path.ToLower(), out values))
                {
                    values = new List<KeyValuePair<DateTime, object>>();
                    mHistory.Add(path.ToLower(), values);
                }
                values.Add(new KeyValuePair<DateTime, object>(now, value));
            }
        }

        /// <summary>
        /// TmPropHistoryBlock: the path as asked, the slice (one hour, TmPropHistoryBlock.BlockDuration)
        /// and the values sent in it. The path is matched without regard to case.
        /// </summary>
        public byte[] TmPropHistory(string path, int sliceId)
        {
            var start = new DateTimeOffset(sliceId * TmPropHistoryBlock.BlockDuration.Ticks, TimeSpan.Zero);
            var end = start + TmPropHistoryBlock.BlockDuration;
            List<KeyValuePair<DateTime, object>> values;
            lock (mHistory)
            {
                List<KeyValuePair<DateTime, object>> all;
                values = mHistory.TryGetValue(path.ToLower(), out all)
                    ? all.Where(v => v.Key >= start.UtcDateTime && v.Key < end.UtcDateTime).ToList()
                    : new List<KeyValuePair<DateTime, object>>();
            }
            TypeCode type = values.Count > 0 ? Type.GetTypeCode(values[0].Value.GetType()) : TypeCode.Empty;
            var block = new TmPropHistoryBlock(start, type);
            foreach (var v in values)
                block.AddSample(new DateTimeOffset(v.Key), v.Value);

            var body = new MemoryStream();
            var bw = new BinaryWriter(body);
            bw.Write(path);
            bw.Write(sliceId);
            block.Serialize(bw);
            bw.Flush();
            return Frames.Frame(DataMessageType.TmPropHistoryBlock, body.ToArray());
        }
    }
}
