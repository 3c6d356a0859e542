// Stand-in for the TMPropagator server, which this project cannot have: the frames of its data socket.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GALNONIX.TMPropagator.Authorisation;

namespace GALNONIX.TMPropagator.StandInServer
{
    /// <summary>
    /// Builds the data socket frames in the form ORSFDataSource reads them: a lead byte with the
    /// width of the length field in its top three bits and the DataMessageType in its low five,
    /// then the length of the whole frame in 1, 2 or 4 bytes, then the body.
    /// </summary>
    public static class Frames
    {
        public static byte[] Frame(DataMessageType type, byte[] body)
        {
            int width;
            if (body.Length + 2 <= byte.MaxValue)
                width = 1;
            else if (body.Length + 3 <= ushort.MaxValue)
                width = 2;
            else
                width = 4;
            int size = 1 + width + body.Length;

            var ms = new MemoryStream(size);
            var bw = new BinaryWriter(ms);
            bw.Write((byte)(width * 32 + (byte)type));
            if (width == 1)
                bw.Write((byte)size);
            else if (width == 2)
                bw.Write((ushort)size);
            else
                bw.Write(size);
            bw.Write(body);
            return ms.ToArray();
        }

        private static byte[] Build(DataMessageType type, Action<BinaryWriter> write)
        {
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms, new UTF8Encoding());
            write(bw);
            bw.Flush();
            return Frame(type, ms.ToArray());
        }

        public static void WriteValue(BinaryWriter bw, ParamValueType type, object value)
        {
            bw.Write((byte)type);
            switch (type)
            {
                case ParamValueType.Float64:
                    bw.Write((double)value);
                    break;
                case ParamValueType.UInt32:
                    bw.Write((uint)value);
                    break;
                case ParamValueType.String:
                    bw.Write((string)value);
                    break;
            }
        }

        public static byte[] Clock(long ticks)
        {
            return Build(DataMessageType.Clock, bw => bw.Write(ticks));
        }

        /// <summary>RealtimeUpdates and TLMHistoryUpdates: count, then id, status, time, value, raw value.</summary>
        public static byte[] Updates(DataMessageType type, List<KeyValuePair<int, SampleDef>> updates)
        {
            return Build(type, bw =>
            {
                bw.Write(updates.Count);
                foreach (var u in updates)
                {
                    bw.Write(u.Key);
                    bw.Write((int)u.Value.Status);
                    bw.Write(u.Value.Time);
                    WriteValue(bw, u.Value.ValueType, u.Value.Value);
                    WriteValue(bw, u.Value.RawType, u.Value.RawValue);
                }
            });
        }

        public static byte[] RegistrationResponse(string name, int id)
        {
            return Build(DataMessageType.TLMRegistrationResponse, bw =>
            {
                bw.Write(name);
                bw.Write(id);
            });
        }

        public static byte[] DbInfo(string name, DbInfo info)
        {
            return Build(DataMessageType.TLMDBInfo, bw =>
            {
                bw.Write(name);
                bw.Write(info.Kind);
                bw.Write(info.Description);
                switch (info.Kind)
                {
                    case 1:
                        bw.Write(info.Units);
                        bw.Write(info.Algorithm);
                        bw.Write(info.SFPtr);
                        bw.Write(info.Conversion);
                        break;
                    case 3:
                        bw.Write(info.LongDescription);
                        bw.Write(info.Units);
                        break;
                    case 4:
                        bw.Write(info.Units);
                        bw.Write(info.Min);
                        bw.Write(info.TlmType);
                        bw.Write(info.Max);
                        break;
                }
            });
        }

        /// <summary>
        /// One 5-minute history block in a single slice (first and last). A block the server has
        /// no database for carries only the error status.
        /// </summary>
        public static byte[] HistoryBlock(int paramId, int blockId, IList<SampleDef> samples)
        {
            return Build(DataMessageType.TLMHistoryBlock, bw =>
            {
                bw.Write(paramId);
                bw.Write(blockId);
                if (samples == null)
                {
                    bw.Write((byte)1); // SliceAvailability.ErrorDatabase
                    return;
                }
                bw.Write((byte)0); // SliceAvailability.Available
                bw.Write(true);
                bw.Write(true);
                bw.Write(samples.Count);
                foreach (var s in samples)
                {
                    bw.Write(s.Time);
                    WriteValue(bw, s.ValueType, s.Value);
                    WriteValue(bw, s.RawType, s.RawValue);
                    bw.Write((int)s.Status);
                }
            });
        }

        public static byte[] Streams2(string defaultStream, List<StreamDef> streams)
        {
            return Build(DataMessageType.Streams2, bw =>
            {
                bw.Write(defaultStream);
                bw.Write((short)streams.Count);
                foreach (var s in streams)
                {
                    bw.Write(s.Name);
                    bw.Write((byte)s.Type);
                    bw.Write(s.IsActive);
                }
            });
        }

        public static byte[] GatewayStatus(GatewayStatus status)
        {
            return Build(DataMessageType.GatewayStatus, bw => bw.Write((byte)status));
        }

        public static byte[] Roles(IList<Role> roles)
        {
            return Build(DataMessageType.Roles, bw =>
            {
                bw.Write(roles.Count);
                foreach (var role in roles)
                    role.Serialize(bw);
            });
        }

        public static byte[] SystemAlert(string text)
        {
            return Build(DataMessageType.SystemAlert, bw => bw.Write(text));
        }
    }
}
