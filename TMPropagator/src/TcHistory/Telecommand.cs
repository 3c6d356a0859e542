/*
 * Models one telecommand history entry and converts it to and from binary. The constructor reads
 * the fields in exactly the order Serialize writes them. The four nullable fields travel after a
 * one-byte OptionalFields map, so absent values take no space and read back as null. Parameters
 * follow as a count-prefixed array handled by Parameter.
 */
using System;
using System.IO;

namespace GALNONIX.TMPropagator.TcHistory
{
    /// <summary>
    /// Both enums are byte-based, matching the single byte Serialize writes for each.
    /// </summary>
    public enum InterlockType : byte { N, L, G, S, B, T }

    public enum InterlockStageType : byte { Null, R, U, O, A, C }

    /// <summary>
    /// One entry of the telecommand history, written and read in binary with the version byte
    /// first. Commands are ordered by release time before the packet keys.
    /// </summary>
    public class Telecommand : Packet
    {
        /// <summary>
        /// Bit map written before the optional fields; each set bit means that field follows, in
        /// the order of the bits.
        /// </summary>
        [Flags]
        private enum OptionalFields : byte
        {
            /// <summary>
            /// Each flag is a distinct bit so several combine in one byte; for example an
            /// executionTime and a ttObqStatus give 0x09, and the stream then holds eight bytes of
            /// ticks followed by one status byte.
            /// </summary>
            none = 0x00,
            executionTime = 0x01,
            relativeOpsValue = 0x02,
            absoluteOpsValue = 0x04,
            ttObqStatus = 0x08
        }

        /// <summary>
        /// Written as the first byte of every serialized entry.
        /// </summary>
        public const byte CURRENT_VERSION = 1;

        public string name { get; set; }
        public string description { get; set; }
        public DateTime releaseTime { get; set; }
        /// <summary>
        /// The nullable fields are written only when they have a value; null is what the reader
        /// leaves when the map bit is clear.
        /// </summary>
        public DateTime? executionTime { get; set; }
        public DateTime lastUpdateTime { get; set; }
        public long? relativeOpsValue { get; set; }
        public long? absoluteOpsValue { get; set; }
        public ushort PUSapid { get; set; }
        public ushort PUSsrcSeqCount { get; set; }
        public string sequenceName { get; set; }
        public string dynamicPTVstatus { get; set; }
        public string staticPTVstatus { get; set; }
        public string cevStatus { get; set; }
        public bool group { get; set; }
        public bool block { get; set; }
        public InterlockType interlockType { get; set; }
        public InterlockStageType interlockStageType { get; set; }
        public string sourceType { get; set; }
        public string sourceName { get; set; }
        public uint frameCount { get; set; }
        public string verifyDetails { get; set; }
        public string CommandVerificationStatus { get; set; }
        public TimeTaggedRqstObqStatus? ttObqStatus { get; set; }
        public TransmissionMode transmissionMode { get; set; }

        public Parameter[] parameters { get; set; }

        public Telecommand()
        {
        }

        /// <summary>
        /// Reads what Serialize writes; a version 1 stream carries no version byte.
        /// </summary>
        public Telecommand(BinaryReader reader, bool isVersion1) : base()
        {
            // The value of the skipped byte is not checked; Serialize always writes it, so its
            // output needs isVersion1 false.
            if (!isVersion1) { reader.ReadByte(); }

            filingTime = new DateTime(reader.ReadInt64());
            createTime = new DateTime(reader.ReadInt64());
            createId = reader.ReadUInt32();

            name = reader.ReadString();
            description = reader.ReadString();
            // Times are carried as DateTime tick counts; the Kind is not stored, so it reads back
            // as Unspecified.
            releaseTime = new DateTime(reader.ReadInt64());
            lastUpdateTime = new DateTime(reader.ReadInt64());
            PUSapid = reader.ReadUInt16();
            PUSsrcSeqCount = reader.ReadUInt16();
            sequenceName = reader.ReadString();
            dynamicPTVstatus = reader.ReadString();
            staticPTVstatus = reader.ReadString();
            cevStatus = reader.ReadString();
            group = reader.ReadBoolean();
            block = reader.ReadBoolean();
            interlockType = (InterlockType)reader.ReadByte();
            interlockStageType = (InterlockStageType)reader.ReadByte();
            sourceType = reader.ReadString();
            sourceName = reader.ReadString();
            frameCount = reader.ReadUInt32();
            verifyDetails = reader.ReadString();
            CommandVerificationStatus = reader.ReadString();
            transmissionMode = (TransmissionMode)reader.ReadByte();

            // The map comes after transmissionMode, and the values that follow must be read in bit
            // order, as Serialize writes them.
            var optionalMap = (OptionalFields)reader.ReadByte();
            if ((optionalMap & OptionalFields.executionTime) != 0) { executionTime = new DateTime(reader.ReadInt64()); }
            if ((optionalMap & OptionalFields.relativeOpsValue) != 0) { relativeOpsValue = reader.ReadInt64(); }
            if ((optionalMap & OptionalFields.absoluteOpsValue) != 0) { absoluteOpsValue = reader.ReadInt64(); }
            if ((optionalMap & OptionalFields.ttObqStatus) != 0) { ttObqStatus = (TimeTaggedRqstObqStatus)reader.ReadByte(); }

            // As for on-board events, a count of zero leaves parameters null.
            var numParameters = reader.ReadUInt16();
            if (numParameters > 0)
            {
                parameters = new Parameter[numParameters];
                for (int i = 0; i < numParameters; i++)
                {
                    parameters[i] = new Parameter(reader);
                }
            }
        }

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(CURRENT_VERSION);
            writer.Write(filingTime.Ticks);
            writer.Write(createTime.Ticks);
            writer.Write(createId);

            // Null strings are written as empty, so they read back as empty strings.
            writer.Write(name ?? string.Empty);
            writer.Write(description ?? string.Empty);
            writer.Write(releaseTime.Ticks);
            writer.Write(lastUpdateTime.Ticks);
            writer.Write(PUSapid);
            writer.Write(PUSsrcSeqCount);
            writer.Write(sequenceName ?? string.Empty);
            writer.Write(dynamicPTVstatus ?? string.Empty);
            writer.Write(staticPTVstatus ?? string.Empty);
            writer.Write(cevStatus ?? string.Empty);
            writer.Write(group);
            writer.Write(block);
            writer.Write((byte)interlockType);
            writer.Write((byte)interlockStageType);
            writer.Write(sourceType ?? string.Empty);
            writer.Write(sourceName ?? string.Empty);
            writer.Write(frameCount);
            writer.Write(verifyDetails ?? string.Empty);
            writer.Write(CommandVerificationStatus ?? string.Empty);
            writer.Write((byte)transmissionMode);

            // The map is built from which nullable fields have values, written, and then followed
            // by those values in the same order the reader tests the bits; changing one order
            // without the other misreads every later field.
            var optionalMap = OptionalFields.none;
            if (executionTime != null) { optionalMap |= OptionalFields.executionTime; }
            if (relativeOpsValue != null) { optionalMap |= OptionalFields.relativeOpsValue; }
            if (absoluteOpsValue != null) { optionalMap |= OptionalFields.absoluteOpsValue; }
            if (ttObqStatus != null) { optionalMap |= OptionalFields.ttObqStatus; }
            writer.Write((byte)optionalMap);
            if (executionTime != null) { writer.Write(executionTime.Value.Ticks); }
            if (relativeOpsValue != null) { writer.Write(relativeOpsValue.Value); }
            if (absoluteOpsValue != null) { writer.Write(absoluteOpsValue.Value); }
            if (ttObqStatus != null) { writer.Write((byte)ttObqStatus.Value); }

            var numParameters = (ushort)(parameters == null ? 0 : parameters.Length);
            writer.Write(numParameters);
            for (int i = 0; i < numParameters; i++) { parameters[i].Serialize(writer); }
        }

        /// <summary>
        /// Returns null rather than an empty array when no parameters were read.
        /// </summary>
        public override object[] Parameters
        {
            get { return parameters; }
        }

        public override int ParamCount
        {
            get { return parameters == null ? 0 : parameters.Length; }
        }

        /// <summary>
        /// Release time first; equal release times fall back to the packet keys.
        /// </summary>
        public new int CompareTo(Packet other)
        {
            // Any packet sorts after null.
            if (other == null)
                return 1;

            var otherCommand = other as Telecommand;
            // Against a packet that is not a Telecommand, release time is skipped and only the
            // base keys decide. Example: commands released at 10:00 and 10:05 order that way even
            // if the later one was filed first.
            if (otherCommand != null)
            {
                var key = releaseTime.CompareTo(otherCommand.releaseTime);
                if (key != 0)
                    return key;
            }

            // Ties fall through filingTime, then createTime, then createId.
            var result = filingTime.CompareTo(other.filingTime);
            if (result != 0)
                return result;

            result = createTime.CompareTo(other.createTime);
            if (result != 0)
                return result;

            return createId.CompareTo(other.createId);
        }
    }
}
