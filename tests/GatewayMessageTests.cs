/*
 * Checks that GatewayMessage writes and parses every message kind without loss. RoundTrip
 * serializes a message, rebuilds it with the byte-array constructor and compares the type and
 * stream name. It then serializes the copy again and requires identical bytes. The tests read the
 * kind-specific content from that copy, and the last two feed frames the parser must refuse: a
 * blob over its size limit and an unknown type byte.
 */
using System;
using System.Collections.Generic;
using GALNONIX;
using GALNONIX.TMPropagator;
using GALNONIX.TMPropagator.FixedTmPackets;
using GALNONIX.TMPropagator.Monitoring;
using GALNONIX.TMPropagator.OnBoardEvents;
using GALNONIX.TMPropagator.TcHistory;
using GALNONIX.TMPropagator.VariablePackets;
using Xunit;
using static Satmon.Tests.LibraryHelpers;

namespace Satmon.Tests
{
    public class GatewayMessageTests
    {
        /// <summary>Writes the message, parses it, and checks that writing the parsed copy gives the same bytes.</summary>
        static GatewayMessage RoundTrip(GatewayMessage message)
        {
            var bytes = Write(message.Serialize);
            var back = new GatewayMessage(bytes);
            Assert.Equal(message.Type, back.Type);
            Assert.Equal(message.StreamName, back.StreamName);
            // Writing the parsed copy again catches any field that is dropped or parsed into
            // another value, since either changes the bytes.
            Assert.Equal(bytes, Write(back.Serialize));
            return back;
        }

        [Theory]
        [InlineData(GatewayMessageType.RealTimeSample)]
        [InlineData(GatewayMessageType.RealTimeSample2)]
        public void Samples_CarryEveryValueType(GatewayMessageType type)
        {
            bool withRaw = type == GatewayMessageType.RealTimeSample2;
            var values = new object[] { 7u, -2.5, "Ünïcode", T0, new byte[] { 1, 2, 3 }, null };
            for (int i = 0; i < values.Length; i++)
            {
                // The raw value is the next entry in the list, wrapping around, so value and raw
                // differ in type on every pass: with the value 7u the raw is -2.5, and with null
                // the raw is 7u.
                var raw = values[(i + 1) % values.Length];
                var update = withRaw ? new ParameterUpdate2 { RawValue = raw } : new ParameterUpdate();
                update.ID = 42;
                update.Status = ParamStatus.Stale | ParamStatus.HighAlarm;
                update.SampleTime = T0;
                update.Value = values[i];

                var back = RoundTrip(new GatewayMessage("S1", update, type)).ParameterUpdate;

                // Comparing as object arrays checks each value together with its runtime type, so
                // 7u must come back as a uint, and the byte array must come back with the same
                // contents.
                Assert.Equal(new object[] { 42, ParamStatus.Stale | ParamStatus.HighAlarm, T0, values[i] },
                    new object[] { back.ID, back.Status, back.SampleTime, back.Value });
                // Only RealTimeSample2 carries RawValue, so the plain type must parse into exactly
                // a ParameterUpdate.
                if (withRaw)
                    Assert.Equal(raw, Assert.IsType<ParameterUpdate2>(back).RawValue);
                else
                    Assert.IsType<ParameterUpdate>(back);
            }
        }

        [Fact]
        public void OtherKinds_CarryTheirContent()
        {
            var gw = new GatewayData { name = "GW1", CpuUsage = 1.5f, LogEntries = new List<LogEntry>() };
            var server = new ServerData { name = "SRV", ControlPort = "8000", Clients = new List<ClientData>(), LogEntries = new List<LogEntry>() };
            // Each case pairs a message with the type its constructor should give, a reader for
            // the parsed copy's content and the expected content.
            var cases = new (GatewayMessage message, GatewayMessageType type, Func<GatewayMessage, object> content, object expected)[]
            {
                (new GatewayMessage("GW1"), GatewayMessageType.SourceName, m => m.StreamName, "GW1"),
                (new GatewayMessage("S1", "mission.db"), GatewayMessageType.DatabaseInfo, m => m.DatabaseFile, "mission.db"),
                (new GatewayMessage("S1", StreamType.FixedTmPackets), GatewayMessageType.StreamType, m => m.StreamType, StreamType.FixedTmPackets),
                (new GatewayMessage("EV", new OnBoardEvent { message = "m", evid = 5 }), GatewayMessageType.OnboardEvent, m => m.OnboardEvent.evid, 5u),
                (new GatewayMessage("TC", new Telecommand { name = "TC001" }), GatewayMessageType.CommandHistory, m => m.CommandUpdate.name, "TC001"),
                (new GatewayMessage("FTM", FixedPacket("HK1")), GatewayMessageType.FixedTmPacket, m => m.FixedTmPacket.mnemonic, "HK1"),
                (new GatewayMessage("VTM", VariablePacket("DUMP")), GatewayMessageType.VariableTmPacket, m => m.VariableTmPacket.mnemonic, "DUMP"),
                (new GatewayMessage(gw), GatewayMessageType.GatewayMonitoringData, m => m.StreamName + m.MonitoringDataId + Convert.ToBase64String(m.RawMonitoringData),
                    "TMPropGW1" + Convert.ToBase64String(Write(gw.Serialize))),
                (new GatewayMessage(server), GatewayMessageType.ServerMonitoringData, m => m.MonitoringDataId + Convert.ToBase64String(m.RawMonitoringData),
                    "SRV" + Convert.ToBase64String(Write(server.Serialize)))
            };
            foreach (var c in cases)
            {
                var back = RoundTrip(c.message);
                Assert.Equal(c.type, back.Type);
                Assert.Equal(c.expected, c.content(back));
            }

            // No constructor makes a connection-status message, so its frame is built by hand.
            var frame = Write(w => { w.Write((byte)GatewayMessageType.StreamConnectionStatus); w.Write("S1"); w.Write((byte)TelemetryStreamHandlerState.Connected); });
            var status = new GatewayMessage(frame);
            Assert.Equal(TelemetryStreamHandlerState.Connected, status.StreamConnectionStatus);
            Assert.Equal(frame, Write(status.Serialize));
        }

        [Fact]
        public void BlobValue_Over65536Bytes_IsRefused()
        {
            var update = new ParameterUpdate { ID = 1, SampleTime = T0, Value = new byte[65536] };
            // 65536 bytes is the largest blob that parses back. One byte more is still written,
            // but the parser refuses it and names the limit in the message.
            Assert.Equal(65536, ((byte[])RoundTrip(new GatewayMessage("S1", update, GatewayMessageType.RealTimeSample)).ParameterUpdate.Value).Length);

            update.Value = new byte[65537];
            var bytes = Write(new GatewayMessage("S1", update, GatewayMessageType.RealTimeSample).Serialize);
            var ex = Assert.Throws<Exception>(() => new GatewayMessage(bytes));
            Assert.Contains("65536", ex.Message);
        }

        [Fact]
        public void UnknownMessageType_IsRefused()
        {
            // A type byte outside the known message types makes the constructor throw.
            var frame = Write(w => { w.Write((byte)200); w.Write("S1"); });
            Assert.Throws<Exception>(() => new GatewayMessage(frame));
        }
    }
}
