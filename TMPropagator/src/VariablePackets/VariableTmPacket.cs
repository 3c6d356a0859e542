using System;
using System.IO;

namespace GALNONIX.TMPropagator.VariablePackets
{
    /// <summary>
    /// Variable telemetry packet: a named packet with a payload of any length, written and read
    /// in binary with the version byte first.
    /// </summary>
    public class VariableTmPacket : Packet
    {
        public const byte CURRENT_VERSION = 1;

        public string mnemonic { get; set; }
        public byte[] data { get; set; }

        public VariableTmPacket(BinaryReader reader, bool isVersion1) : base()
        {
            if (!isVersion1) { reader.ReadByte(); }

            filingTime = new DateTime(reader.ReadInt64());
            createTime = new DateTime(reader.ReadInt64());
            createId = reader.ReadUInt32();

            mnemonic = reader.ReadString();
            data = reader.ReadBytes(reader.ReadInt32());
        }

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(CURRENT_VERSION);
            writer.Write(filingTime.Ticks);
            writer.Write(createTime.Ticks);
            writer.Write(createId);

            writer.Write(mnemonic ?? string.Empty);
            var bytes = data ?? new byte[0];
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }
    }
}
