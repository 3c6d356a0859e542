/*
 * Checks that MonitoringData rebuilds server and gateway records from their serialized bytes. It
 * also checks that a later update under the same name refreshes the objects it already holds
 * instead of replacing them. Each record is filled by Fill, written with its Serialize method, fed
 * through OnDataUpdate or UpdateFromStream, and compared field by field with Fields.
 */
using System.Collections.Generic;
using System.Linq;
using GALNONIX.TMPropagator;
using GALNONIX.TMPropagator.Monitoring;
using Xunit;
using static Satmon.Tests.LibraryHelpers;

namespace Satmon.Tests
{
    public class MonitoringDataTests
    {
        /// <summary>
        /// Wraps the bytes in a reader and passes it to OnDataUpdate as one incoming update of the
        /// given type and name. The lambda returns 0 only because Read takes a function with a
        /// result.
        /// </summary>
        static void Update(MonitoringData data, DataMessageType type, string id, byte[] bytes)
        {
            Read(bytes, r => { data.OnDataUpdate(type, id, r); return 0; });
        }

        [Fact]
        public void ServerData_WrittenAndReadBack_EntitiesMergedClientsRebuilt()
        {
            var server = Fill(new ServerData());
            server.Clients = new List<ClientData> { Fill(new ClientData()) };
            server.LogEntries = new List<LogEntry> { Fill(new LogEntry()) };
            var entity = Fill(new EntityData());
            var stream = Fill(new ServerStreamData());
            entity.AddStream("RT", stream);
            server.AddEntity("SAT1", entity);

            var data = new MonitoringData();
            // The entity and its stream are nested inside the server, so this single update
            // carries the whole tree.
            Update(data, DataMessageType.ServerMonitoringData, server.name, Write(server.Serialize));

            var back = data.GetServerData(server.name);
            Assert.Equal(Fields(server), Fields(back));
            var e = back.GetEntityData("SAT1");
            Assert.Equal(Fields(entity), Fields(e));
            Assert.Equal(Fields(stream), Fields(e.GetStreamData("RT")));
            Assert.Equal(Fields(server.Clients[0]), Fields(Assert.Single(back.Clients)));
            Assert.Equal(Fields(server.LogEntries[0]), Fields(Assert.Single(back.LogEntries)));

            // After a second update with a changed status, the same EntityData object must still
            // be stored and must carry the new status. The client list must hold one entry, not
            // two, so clients are rebuilt rather than appended.
            entity.Status = "DEGRADED";
            Update(data, DataMessageType.ServerMonitoringData, server.name, Write(server.Serialize));
            Assert.Same(e, back.GetEntityData("SAT1"));
            Assert.Equal("DEGRADED", e.Status);
            Assert.Single(back.Clients);
        }

        [Fact]
        public void GatewayData_WrittenAndReadBack_KnownEndpointsAndHandlersUpdatedInPlace()
        {
            var gw = Fill(new GatewayData());
            gw.LogEntries = new List<LogEntry> { Fill(new LogEntry()) };
            var ep = Fill(new ServerEndpointData());
            gw.AddServerEndpoint(ep);
            var tm = Fill(new TelemetryStreamHandlerData());
            tm.Type = StreamType.Telemetry;
            var pk = Fill(new PacketStreamHandlerData());
            gw.AddStreamHandler("TM", tm);
            gw.AddStreamHandler("EV", pk);

            // Gateway update into one MonitoringData, which is then written and read into another.
            var source = new MonitoringData();
            Update(source, DataMessageType.GatewayMonitoringData, gw.name, Write(gw.Serialize));
            var data = new MonitoringData();
            // Serialize on the whole MonitoringData, followed by UpdateFromStream on a fresh
            // instance, must carry the gateway across with its endpoints, handlers and log.
            Read(Write(source.Serialize), r => { data.UpdateFromStream(r); return 0; });

            var back = data.GetGatewayData(gw.name);
            Assert.Equal(Fields(gw), Fields(back));
            var e = Assert.Single(back.ServerEndpoints);
            Assert.Equal(Fields(ep), Fields(e));
            // The names come back as EV then TM, although TM was added first.
            Assert.Equal(new[] { "EV", "TM" }, back.GetStreamHandlerNames());
            // Each handler keeps its own subtype through both round trips.
            Assert.Equal(Fields(tm), Fields(Assert.IsType<TelemetryStreamHandlerData>(back.GetStreamData("TM"))));
            var p = Assert.IsType<PacketStreamHandlerData>(back.GetStreamData("EV"));
            Assert.Equal(Fields(pk), Fields(p));
            Assert.Equal(Fields(gw.LogEntries[0]), Fields(Assert.Single(back.LogEntries)));

            // The second update must change the stored endpoint and handler objects in place. A
            // log list emptied at the source must also empty the stored one.
            ep.MessageRate = 99;
            pk.PacketCount = 10;
            gw.LogEntries.Clear();
            Update(data, DataMessageType.GatewayMonitoringData, gw.name, Write(gw.Serialize));
            Assert.Same(e, back.ServerEndpoints.Single());
            Assert.Equal(99, e.MessageRate);
            Assert.Same(p, back.GetStreamData("EV"));
            Assert.Equal(10L, p.PacketCount);
            Assert.Empty(back.LogEntries);
        }
    }
}
