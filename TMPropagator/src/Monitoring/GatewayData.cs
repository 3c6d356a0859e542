/*
 * Keeps one gateway's CPU and memory figures, its server endpoints keyed by Id, its stream
 * handlers keyed by name and its latest log entries, and moves them through a binary stream.
 * UpdateFromStream merges endpoints and handlers into the existing maps, updating known entries in
 * place and adding new ones, while the log list is replaced each time. Serialize writes the same
 * layout in the same order: the two figures, then endpoint count and records, handler count with
 * key, type and body per handler, then log count and entries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace GALNONIX.TMPropagator.Monitoring
{
    public class GatewayData
    {
        /// <summary>
        /// Not part of this binary record; MonitoringData sets it from the key it writes before
        /// each gateway.
        /// </summary>
        public string name { get; set; }
        [Category("Monitoring")]
        [Description("Total CPU usage in %")]
        public float CpuUsage { get; set; }
        [Category("Monitoring")]
        [Description("Total memory usage in MBytes")]
        public int MemUsage { get; set; }

		/// <summary>
		/// Thread-safe, like the maps in EntityData and MonitoringData.
		/// </summary>
		ConcurrentDictionary<string, ServerEndpointData> _serverEndpoints { get; set; }
        /// <summary>
        /// Keyed by handler name; when UpdateFromStream first creates an entry, the stream type
        /// seen then fixes the value's concrete class.
        /// </summary>
        ConcurrentDictionary<string, StreamHandlerData> _dicStreamHandlers { get; set; }		

        /// <summary>
        /// Null until the first UpdateFromStream or an explicit assignment, and Serialize locks on
        /// it, so it must be set before Serialize is called.
        /// </summary>
        [Browsable(false)]
        public List<LogEntry> LogEntries { get; set; }

        public GatewayData()
        {
            _serverEndpoints = new ConcurrentDictionary<string, ServerEndpointData>();
            _dicStreamHandlers = new ConcurrentDictionary<string, StreamHandlerData>();
        }

        public void AddServerEndpoint(ServerEndpointData ep)
        {
            _serverEndpoints[ep.Id] = ep;
        }

        public void AddStreamHandler(string name, StreamHandlerData sh)
        {
            _dicStreamHandlers[name] = sh;
        }

        public StreamHandlerData GetStreamData(string name)
        {
            StreamHandlerData shData;
            _dicStreamHandlers.TryGetValue(name, out shData);
            return shData;
        }

        public ServerEndpointData[] ServerEndpoints => _serverEndpoints.Values.ToArray();

		/// <summary>
		/// Returns a sorted copy, so later changes to the map don't affect it.
		/// </summary>
		public IEnumerable<string> GetStreamHandlerNames()
        {
            var list = _dicStreamHandlers.Keys.ToList();
            list.Sort();
            return list;
        }
        public object[] StreamHandlerOverviews => _dicStreamHandlers
			.Select(sh => new { Key = sh.Key, Type = sh.Value.Type, Status = sh.Value.Status })
			.ToArray();

		public void UpdateFromStream(BinaryReader reader)
        {
            CpuUsage = reader.ReadSingle();
            MemUsage = reader.ReadInt32();

            //update server endpoints
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                // An endpoint's Id is inside its record, so the record is parsed into a scratch
                // object first to learn which entry it belongs to.
                var epData = new ServerEndpointData();
                long pos = reader.BaseStream.Position;
                epData.UpdateFromStream(reader);
                var id = epData.Id;
                ServerEndpointData savedEpData;
                if (!_serverEndpoints.TryGetValue(id, out savedEpData))
                {
                    _serverEndpoints[id] = epData;
                }
                else
                {
                    // For a known Id the reader rewinds and parses the same bytes again into the
                    // saved object, so existing references see the update; this needs a seekable
                    // BaseStream.
                    reader.BaseStream.Seek(pos, SeekOrigin.Begin);
                    savedEpData.UpdateFromStream(reader);
                }
            }

            //update stream handler entries
            count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                var key = reader.ReadString();
                // Key and type precede each handler body; the type only picks the class for a new
                // entry: Telemetry gives TelemetryStreamHandlerData and every other value
                // PacketStreamHandlerData.
                var type = (StreamType)reader.ReadInt32();
                StreamHandlerData savedData;
                if (!_dicStreamHandlers.TryGetValue(key, out savedData))
                {
                    if (type == StreamType.Telemetry)
                    {
                        savedData = new TelemetryStreamHandlerData();
                    }
                    else
                    {
                        savedData = new PacketStreamHandlerData();
                    }
                    _dicStreamHandlers[key] = savedData;
                }
                // Set on every update, so an existing entry takes the latest type while its class
                // stays as first created.
                savedData.Type = type;
                savedData.UpdateFromStream(reader);
            }

            count = reader.ReadInt32();
            // Log entries are replaced wholesale on each update, not merged; the new list is filled
            // before it replaces the old one, so Serialize never sees it change.
            var logEntries = new List<LogEntry>();
            for (int i = 0; i < count; i++)
            {
                var logEntry = new LogEntry();
                logEntry.UpdateFromStream(reader);
                logEntries.Add(logEntry);
            }
            LogEntries = logEntries;
        }

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(CpuUsage);
            writer.Write(MemUsage);

            //write server endpoint entries, from one snapshot so that the count matches them
            var serverEndpoints = ServerEndpoints;
            writer.Write(serverEndpoints.Length);
            foreach (var epData in serverEndpoints)
            {
                epData.Serialize(writer);
            }

            //write stream handler entries
            var streamHandlers = _dicStreamHandlers.ToArray();
            writer.Write(streamHandlers.Length);
            foreach (var kvp in streamHandlers)
            {
                writer.Write(kvp.Key);
                writer.Write((int)kvp.Value.Type);
                kvp.Value.Serialize(writer);
            }

            // The lock is on the current list object, so it only excludes code locking that same
            // instance; UpdateFromStream swaps in a new list without taking it.
            lock (LogEntries)
            {
                writer.Write(LogEntries.Count);
                foreach (var entry in LogEntries)
                {
                    entry.Serialize(writer);
                }
            }
        }
    }
}
