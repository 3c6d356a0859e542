/*
 * Top-level store of gateway and server monitoring data, each in a name-keyed concurrent map.
 * OnDataUpdate routes an incoming record by message type and id to the matching entry, creating it
 * on first sight, and lets that entry parse the rest of the reader. Serialize writes a version
 * byte, a gateway count and each gateway's name and record; UpdateFromStream reads that same
 * layout back and merges it into the existing gateways. Server data is filled only through
 * OnDataUpdate and is not part of the serialized form.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.IO;
using System.Collections.Generic;

namespace GALNONIX.TMPropagator.Monitoring
{
    public class MonitoringData
	{
        public const byte CURRENT_VERSION = 0x01;

        //hold a map of Gateway and Server data.
        private ConcurrentDictionary<string, GatewayData> _gateways;
        private ConcurrentDictionary<string, ServerData> _servers;

        public MonitoringData()
        {
            _gateways = new ConcurrentDictionary<string, GatewayData>();
            _servers = new ConcurrentDictionary<string, ServerData>();
        }

        public void UpdateFromStream(BinaryReader reader)
        {
            // Consumed so that the gateway count that follows is read from the right offset.
            byte version = reader.ReadByte();
			int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                var gwName = reader.ReadString();
                GatewayData gwData;
                // Gateways are matched by name; a new one gets its name before parsing, and
                // gateways absent from the stream are kept.
                if (!_gateways.TryGetValue(gwName, out gwData))
                {
                    gwData = new GatewayData { name = gwName };
                    _gateways[gwName] = gwData;
                }
                gwData.UpdateFromStream(reader);
            }
        }

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(CURRENT_VERSION);
            writer.Write(_gateways.Count);

            foreach (var kvp in _gateways)
            {
                writer.Write(kvp.Key);
                kvp.Value.Serialize(writer);
            }
        }

        public void OnDataUpdate(DataMessageType msgType, string id, BinaryReader reader)
        {
            // Message types other than the two handled here leave the reader untouched.
            switch (msgType)
            {
                case DataMessageType.GatewayMonitoringData:
                    GatewayData gwData;
                    if (!_gateways.TryGetValue(id, out gwData))
                    {
                        gwData = new GatewayData { name = id };
                        _gateways.TryAdd(id, gwData);
                    }
                    gwData.UpdateFromStream(reader);
                    break;
                case DataMessageType.ServerMonitoringData:
                    ServerData serverData;
                    if (!_servers.TryGetValue(id, out serverData))
                    {
                        serverData = new ServerData { name = id };
                        _servers.TryAdd(id, serverData);
                    }
                    serverData.UpdateFromStream(reader);
                    UpdateTmPropParams(serverData);
                    break;
            }
        }

        private void UpdateTmPropParams(ServerData serverData)
        {
        }

        public GatewayData GetGatewayData(string name)
        {
            GatewayData gwData;
            _gateways.TryGetValue(name, out gwData);
            return gwData;
        }

        public GatewayData[] Gateways => _gateways.Values.ToArray();

		public string[] ServerNames => _servers.Keys.ToArray();

		public ServerData GetServerData(string name)
        {
            ServerData data;
            _servers.TryGetValue(name, out data);
            return data;
        }

        /// <summary>
        /// Strips commas before parsing, so "1,234,567" gives 1234567; text that isn't an integer
        /// or overflows long gives 0, and a null string throws.
        /// </summary>
        internal static long StringToLong(string str)
        {
			long retval;
            if (long.TryParse(str.Replace(",", string.Empty), out retval))
            {
                return retval;
            }
            return 0;
        }
    }
}
