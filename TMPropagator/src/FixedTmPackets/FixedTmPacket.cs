/*
 * Holds one fixed telemetry packet and converts it to and from binary. The packet keys from the
 * base class come first, then the identifying strings and numbers, then a count-prefixed array of
 * parameters that Parameter itself reads and writes. The constructor reads the fields in exactly
 * the order Serialize writes them.
 */
using System;
using System.IO;

namespace GALNONIX.TMPropagator.FixedTmPackets
{
    /// <summary>
    /// Fixed telemetry packet, written and read in binary with the version byte first.
    /// </summary>
    public class FixedTmPacket : Packet
    {
        public const byte CURRENT_VERSION = 1;

        public string dataPartition { get; set; }
        public string gsMnem { get; set; }
        public string mnemonic { get; set; }
        public byte serviceType { get; set; }
        public byte serviceSubType { get; set; }
        public ushort apid { get; set; }
        public uint pi1 { get; set; }
        public uint pi2 { get; set; }

        public Parameter[] parameters { get; set; }

        /// <summary>
        /// Serialize always writes a leading version byte, so its output must be read with
        /// isVersion1 false; the value of the skipped byte is not checked.
        /// </summary>
        public FixedTmPacket(BinaryReader reader, bool isVersion1) : base()
        {
            if (!isVersion1) { reader.ReadByte(); }

            filingTime = new DateTime(reader.ReadInt64());
            createTime = new DateTime(reader.ReadInt64());
            createId = reader.ReadUInt32();

            dataPartition = reader.ReadString();
            gsMnem = reader.ReadString();
            mnemonic = reader.ReadString();
            serviceType = reader.ReadByte();
            serviceSubType = reader.ReadByte();
            apid = reader.ReadUInt16();
            pi1 = reader.ReadUInt32();
            pi2 = reader.ReadUInt32();

            // A count of zero leaves parameters null, as for on-board events.
            var numParameters = reader.ReadUInt16();
            if (numParameters > 0)
            {
                parameters = new Parameter[numParameters];
                for (int i = 0; i < numParameters; i++)
                {
                    parameters[i] = new Parameter(reader);
                    // Each parameter records its position in the array.
                    parameters[i].ordinal = i;
                }
            }
        }

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(CURRENT_VERSION);
            writer.Write(filingTime.Ticks);
            writer.Write(createTime.Ticks);
            writer.Write(createId);

            // Null strings go out as empty ones, so after a round trip they read back as empty,
            // not null.
            writer.Write(dataPartition ?? string.Empty);
            writer.Write(gsMnem ?? string.Empty);
            writer.Write(mnemonic ?? string.Empty);
            writer.Write(serviceType);
            writer.Write(serviceSubType);
            writer.Write(apid);
            writer.Write(pi1);
            writer.Write(pi2);

            var numParameters = (ushort)(parameters == null ? 0 : parameters.Length);
            writer.Write(numParameters);
            for (int i = 0; i < numParameters; i++) { parameters[i].Serialize(writer); }
        }

        /// <summary>
        /// Returns null, not an empty array, when the packet was read with no parameters;
        /// ParamCount gives 0 in that case.
        /// </summary>
        public override object[] Parameters
        {
            get { return parameters; }
        }

        public override int ParamCount
        {
            get { return parameters == null ? 0 : parameters.Length; }
        }
    }
}
