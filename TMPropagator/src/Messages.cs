/*
 * Carries everything exchanged with the gateway as one tagged message type, where the Type value
 * decides which property is filled and how the payload is laid out. Each constructor fills one
 * kind in memory, while the byte-array constructor decodes a received blob and Serialize encodes
 * the same layout, so the two switches must list the same fields in the same order. On the wire a
 * message is a type byte, then the stream name as a length-prefixed string, then the payload for
 * that type. Parameter values inside the payload carry a one-byte type tag, written by WriteValue
 * and read by ReadValue.
 */
using GALNONIX.TMPropagator.OnBoardEvents;
using GALNONIX.TMPropagator.TcHistory;
using GALNONIX.TMPropagator.FixedTmPackets;
using GALNONIX.TMPropagator.VariablePackets;
using System;
using System.IO;
using System.Linq;
using System.Text;
using GALNONIX.TMPropagator.Monitoring;

namespace GALNONIX.TMPropagator
{
    /// <summary>
    /// Sample times travel as ticks only, so a decoded SampleTime always has
    /// DateTimeKind.Unspecified, whatever kind it had when sent.
    /// </summary>
    public class ParameterUpdate
    {
        public int ID;
        public object Value;
        public ParamStatus Status;
        public DateTime SampleTime;
    }

    /// <summary>
    /// Used with the RealTimeSample2 and ValueTableSample2 types, which carry RawValue on the wire
    /// after Value.
    /// </summary>
    public class ParameterUpdate2 : ParameterUpdate
    {
        public object RawValue;
    }

    public class GatewayMessage
    {
        public GatewayMessageType Type { get; private set; }
        public string StreamName { get; private set; }
        public ParameterUpdate ParameterUpdate { get; set; }

        public OnBoardEvent OnboardEvent { get; private set; }

        public Telecommand CommandUpdate { get; private set; }

        public FixedTmPacket FixedTmPacket { get; private set; }

        public VariableTmPacket VariableTmPacket { get; private set; }

        public string MonitoringDataId { get; private set; }
        public byte[] RawMonitoringData { get; private set; }
        public StreamType StreamType { get; private set; }

        public byte[] RawPayload { get; private set; }

        public string DatabaseFile { get; private set; }

        public TelemetryStreamHandlerState StreamConnectionStatus { get; private set; }

        public GatewayMessage(string sourceName)
        {
            Type = GatewayMessageType.SourceName;
            StreamName = sourceName;
        }
        public GatewayMessage(string streamName, string databaseFile)
        {
            Type = GatewayMessageType.DatabaseInfo;
            StreamName = streamName;
            DatabaseFile = databaseFile;
        }
        public GatewayMessage(string streamName, Telecommand cmd)
        {
            Type = GatewayMessageType.CommandHistory;
            StreamName = streamName;
            CommandUpdate = cmd;
        }
        public GatewayMessage(string streamName, OnBoardEvent ev)
        {
            Type = GatewayMessageType.OnboardEvent;
            StreamName = streamName;
            OnboardEvent = ev;
        }

        public GatewayMessage(string streamName, FixedTmPacket ftm)
        {
            Type = GatewayMessageType.FixedTmPacket;
            StreamName = streamName;
            FixedTmPacket = ftm;
        }
        public GatewayMessage(string streamName, VariableTmPacket vtm)
        {
            Type = GatewayMessageType.VariableTmPacket;
            StreamName = streamName;
            VariableTmPacket = vtm;
        }
        public GatewayMessage(string streamName, StreamType st)
        {
            Type = GatewayMessageType.StreamType;
            StreamName = streamName;
            StreamType = st;
        }
        /// <summary>
        /// The caller picks the sample type. For RealTimeSample2 or ValueTableSample2 the update
        /// must be a ParameterUpdate2, because Serialize casts it to read RawValue.
        /// </summary>
        public GatewayMessage(string streamName, ParameterUpdate update, GatewayMessageType type)
        {
            Type = type;
            StreamName = streamName;
            ParameterUpdate = update;
        }

        /// <summary>
        /// Serialises the monitoring data at construction, so later changes to the passed object do
        /// not reach this message; the stream name is fixed to "TMProp".
        /// </summary>
        public GatewayMessage(GatewayData gatewayMonitoringData)
        {
            Type = GatewayMessageType.GatewayMonitoringData;
            StreamName = "TMProp";
            MonitoringDataId = gatewayMonitoringData.name;
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms))
            {
                gatewayMonitoringData.Serialize(writer);
                RawMonitoringData = ms.ToArray();
            }
        }

        public GatewayMessage(ServerData serverMonitoringData)
        {
            Type = GatewayMessageType.ServerMonitoringData;
            StreamName = "TMProp";
            MonitoringDataId = serverMonitoringData.name;
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms))
            {
                serverMonitoringData.Serialize(writer);
                RawMonitoringData = ms.ToArray();
            }
        }

        /// <summary>
        /// RawPayload keeps everything after the header undecoded; the stream position is then
        /// rewound to the payload start so the switch below decodes the same bytes. Example: a type
        /// byte, then a one-byte length of 5 and five name characters, leave dataStart at 7.
        /// </summary>
        public GatewayMessage(byte[] blob)
        {
            using (MemoryStream ms = new MemoryStream(blob))
            using (BinaryReader br = new BinaryReader(ms))
            {
                Type = (GatewayMessageType)br.ReadByte();
                StreamName = br.ReadString();
                int dataStart = (int)ms.Position;
                RawPayload = br.ReadBytes(blob.Length - dataStart);
                ms.Position = dataStart;
                switch (Type)
                {
                    // A source-name message has no payload beyond the header.
                    case GatewayMessageType.SourceName:
                        break;
                    case GatewayMessageType.RealTimeSample:
                    case GatewayMessageType.ValueTableSample:
                        ParameterUpdate = new ParameterUpdate();
                        // The field order mirrors Serialize: status as a 32-bit integer, sample
                        // time ticks, parameter ID, then a tagged value.
                        ParameterUpdate.Status = (ParamStatus)br.ReadInt32();
                        ParameterUpdate.SampleTime = new DateTime(br.ReadInt64());
                        ParameterUpdate.ID = br.ReadInt32();
                        ParameterUpdate.Value = ReadValue(br);
                        break;
                    case GatewayMessageType.RealTimeSample2:
                    case GatewayMessageType.ValueTableSample2:
                        ParameterUpdate2 update2 = new ParameterUpdate2();
                        update2.Status = (ParamStatus)br.ReadInt32();
                        update2.SampleTime = new DateTime(br.ReadInt64());
                        update2.ID = br.ReadInt32();
                        update2.Value = ReadValue(br);
                        update2.RawValue = ReadValue(br);
                        ParameterUpdate = update2;
                        break;
                    case GatewayMessageType.DatabaseInfo:
                        DatabaseFile = br.ReadString();
                        break;
                    case GatewayMessageType.StreamConnectionStatus:
                        StreamConnectionStatus = (TelemetryStreamHandlerState)br.ReadByte();
                        break;
                    case GatewayMessageType.OnboardEvent:
                        OnboardEvent = new OnBoardEvent(br, false);
                        break;
                    case GatewayMessageType.CommandHistory:
                        CommandUpdate = new Telecommand(br, false);
                        break;
                    case GatewayMessageType.FixedTmPacket:
                        FixedTmPacket = new FixedTmPacket(br, false);
                        break;
                    case GatewayMessageType.VariableTmPacket:
                        VariableTmPacket = new VariableTmPacket(br, false);
                        break;
                    case GatewayMessageType.GatewayMonitoringData:
                    case GatewayMessageType.ServerMonitoringData:
                        // The monitoring bytes have no length prefix and run from here to the end
                        // of the blob, so they must be the last thing in it.
                        MonitoringDataId = br.ReadString();
                        RawMonitoringData = br.ReadBytes((int)(blob.Length - ms.Position));
                        break;
                    case GatewayMessageType.StreamType:
                        StreamType = (StreamType)br.ReadInt32();
                        break;
                    // Any type byte not handled above throws rather than leaving the message half
                    // filled.
                    default:
                        throw new Exception("unknown message type received from Gateway");
                }
            }
        }
        /// <summary>
        /// Reads one tagged value. A string carries a 16-bit count of UTF-8 bytes, so "abc" is the
        /// tag, then the little-endian count 3 in two bytes, then three bytes of text. A blob
        /// carries a 32-bit count and is refused above 65536 bytes before any of its data is read.
        /// </summary>
        private object ReadValue(BinaryReader br)
        {
            ParamValueType ValType = (ParamValueType)br.ReadByte();
            switch (ValType)
            {
                case ParamValueType.Uint32:
                    return br.ReadUInt32();
                case ParamValueType.Double:
                    return br.ReadDouble();
                case ParamValueType.String:
                    short stringLength = br.ReadInt16();
                    return Encoding.UTF8.GetString(br.ReadBytes(stringLength));
                case ParamValueType.Time:
                    return new DateTime(br.ReadInt64());
                case ParamValueType.Blob:
                    int blobLength = br.ReadInt32();
                    if (blobLength > 65536) { throw new Exception("BLOB parameter values exceeds 65536 bytes in size");}
                    return br.ReadBytes(blobLength);
                // Nothing is the tag for a null value and has no bytes after it.
                case ParamValueType.Nothing:
                    return null;
                default:
                    throw new Exception("Unknown value type");
            }
        }

        /// <summary>
        /// Matches on the exact runtime type, so only uint, double, string, DateTime and byte
        /// arrays get a value written; any other type writes only the Unknown tag.
        /// </summary>
        private void WriteValue(BinaryWriter writer, object val)
        {
            if(val == null)
            {
                writer.Write((byte)ParamValueType.Nothing);
                return;
            }

            Type valType = val.GetType();
            if(valType == typeof(UInt32))
            {
                writer.Write((byte)ParamValueType.Uint32);
                writer.Write(Convert.ToUInt32(val));
            }
            else if (valType == typeof(double))
            {
                writer.Write((byte)ParamValueType.Double);
                writer.Write(Convert.ToDouble(val));
            }
            else if (valType == typeof(string))
            {
                writer.Write((byte)ParamValueType.String);
                string str = (string)val;
                // The count is of UTF-8 bytes, not characters, because ReadValue reads exactly
                // that many bytes back.
                var strBytes = Encoding.UTF8.GetBytes(str);
                writer.Write((short)strBytes.Length);
                writer.Write(strBytes);
            }
            else if (valType == typeof(DateTime))
            {
                writer.Write((byte)ParamValueType.Time);
                // Only the ticks are written, so the DateTime's Kind is not kept.
                writer.Write(Convert.ToDateTime(val).Ticks);
            }
            else if (valType == typeof(byte[]))
            {
                writer.Write((byte)ParamValueType.Blob);
                var buff = (byte[])val;
                writer.Write(buff.Length);
                writer.Write(buff);
            }
            else
            {
                writer.Write((byte)ParamValueType.Unknown);
            }
        }

        /// <summary>
        /// Writes the layout that the byte-array constructor reads. SourceName, and any type not
        /// listed, write only the header. The property the chosen type needs must be set
        /// beforehand.
        /// </summary>
        public void Serialize(BinaryWriter writer)
        {
            writer.Write((byte)Type);
            writer.Write(StreamName);
            switch(Type)
            {
                case GatewayMessageType.RealTimeSample:
                case GatewayMessageType.ValueTableSample:
                case GatewayMessageType.RealTimeSample2:
                case GatewayMessageType.ValueTableSample2:
                    writer.Write((Int32)ParameterUpdate.Status);
                    writer.Write(ParameterUpdate.SampleTime.Ticks);
                    writer.Write(ParameterUpdate.ID);
                    WriteValue(writer, ParameterUpdate.Value);
                    // The sample-2 types append the raw value after the converted one, in the
                    // order the reader expects.
                    if (Type == GatewayMessageType.RealTimeSample2 || Type == GatewayMessageType.ValueTableSample2)
                    {
                        WriteValue(writer, (ParameterUpdate as ParameterUpdate2).RawValue);
                    }
                    break;
                case GatewayMessageType.DatabaseInfo:
                    writer.Write(DatabaseFile);
                    break;
                case GatewayMessageType.StreamConnectionStatus:
                    writer.Write((byte)StreamConnectionStatus);
                    break;
                case GatewayMessageType.OnboardEvent:
                    OnboardEvent.Serialize(writer);
                    break;
                case GatewayMessageType.CommandHistory:
                    CommandUpdate.Serialize(writer);
                    break;
                case GatewayMessageType.FixedTmPacket:
                    FixedTmPacket.Serialize(writer);
                    break;
                case GatewayMessageType.VariableTmPacket:
                    VariableTmPacket.Serialize(writer);
                    break;
                case GatewayMessageType.StreamType:
                    writer.Write((Int32)StreamType);
                    break;
                case GatewayMessageType.GatewayMonitoringData:
                case GatewayMessageType.ServerMonitoringData:
                    writer.Write(MonitoringDataId);
                    // RawMonitoringData is written without a length prefix, which is why the
                    // reader takes the rest of the blob.
                    writer.Write(RawMonitoringData);
                    break;
            }
        }
    }
}
