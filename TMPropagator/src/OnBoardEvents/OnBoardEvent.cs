/*
 * An on-board event packet with header fields, a severity, a message, several optional fields and
 * an optional parameter list. It is built from a binary record of version 1, 2 or later, from an
 * XElement tree or from a streaming XmlReader, and Serialize writes it back as binary at
 * CURRENT_VERSION. The shared binary layout is: version byte (absent in version 1), filing and
 * creation ticks, createId, spid, apid, pid, evid, severity, message, timestamp type, an
 * optional-field bitmap followed only by the values whose bits are set, then a parameter count and
 * parameters. Packet overrides expose the parameters and order events by spid, then ssc.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace GALNONIX.TMPropagator.OnBoardEvents
{
    public class OnBoardEvent : Packet
    {
        #region enums

        /// <summary>
        /// Each bit marks one nullable field present in the binary record, and the values follow in
        /// bit order; e.g. ssc and timeQuality set give 0x09, then a 4-byte ssc, then the
        /// timeQuality string.
        /// </summary>
        [Flags]
        private enum OptionalFields : byte
        {
            none = 0x00,
            ssc = 0x01,
            vcid = 0x02,
            dataPartition = 0x04,
            timeQuality = 0x08,
            filingFlag = 0x10,
            distributionFlag = 0x20
        }

        #endregion

        public const int PARAMETER_ID = int.MaxValue;
        /// <summary>
        /// Serialize always writes this and a 32-bit spid, so records it writes are read back on
        /// the version-above-2 path.
        /// </summary>
        public const byte CURRENT_VERSION = 3;

        public ushort apid { get; set; }
        public ushort pid { get; set; }
        public uint evid { get; set; }
        public uint spid { get; set; }
        public Severity severity { get; set; }
        public string message { get; set; }
        /// <summary>
        /// The nullable and string optional fields are null when absent from the source, and only
        /// non-null ones are written.
        /// </summary>
        public uint? ssc { get; set; }
        public byte? vcid { get; set; }
        public string dataPartition { get; set; }
        public TimeStampConfiguration timeStampType { get; set; }
        public string timeQuality { get; set; }
        public bool? filingFlag { get; set; }
        public bool? distributionFlag { get; set; }

        /// <summary>
        /// Null, not empty, when an event has no parameters; every constructor leaves it null in
        /// that case.
        /// </summary>
        public Parameter[] parameters { get; set; }

        public OnBoardEvent() { }

        #region binary serialization

        /// <summary>
        /// isVersion1 tells the reader that no version byte precedes the record, since version 1
        /// had none; for any later record the first byte gives the version.
        /// </summary>
        public OnBoardEvent(BinaryReader reader, bool isVersion1) : base()
        {
            byte version = 1; //original version 
            if (!isVersion1) { version = reader.ReadByte(); }

            // Stored as raw ticks, so DateTimeKind is not kept and both times come back as
            // Unspecified.
            filingTime = new DateTime(reader.ReadInt64());
            createTime = new DateTime(reader.ReadInt64());
            createId = reader.ReadUInt32();

            //since version 3, spid is 32 bits
            if (version == 2) { spid = reader.ReadUInt16(); }
            // Version 1 has no spid, so it stays 0; version 2 stores 2 bytes and later versions 4,
            // and reading the wrong width would shift every following field.
            if (version > 2) { spid = reader.ReadUInt32(); }

            apid = reader.ReadUInt16();
            pid = reader.ReadUInt16();

            evid = reader.ReadUInt32();
            severity = (Severity)reader.ReadByte();
			message = reader.ReadString();
            timeStampType = (TimeStampConfiguration)reader.ReadByte();

            // Only the listed bits are tested, in the same order Serialize writes the values; any
            // other bits are ignored.
            var optionalMap = (OptionalFields)(reader.ReadByte());

            if ((optionalMap & OptionalFields.ssc) != 0) { ssc = reader.ReadUInt32(); }
            if ((optionalMap & OptionalFields.vcid) != 0) { vcid = reader.ReadByte(); }
            if ((optionalMap & OptionalFields.dataPartition) != 0) { dataPartition = reader.ReadString(); }
            if ((optionalMap & OptionalFields.timeQuality) != 0)
            {
                timeQuality = reader.ReadString();
            }
            if ((optionalMap & OptionalFields.filingFlag) != 0) { filingFlag = reader.ReadBoolean(); }
            if ((optionalMap & OptionalFields.distributionFlag) != 0) { distributionFlag = reader.ReadBoolean(); }

            // Parameters follow as a ushort count and then that many records parsed by Parameter's
            // binary constructor.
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

        /// <summary>
        /// Writes the current layout whatever version the event was read from; message must be
        /// non-null, since BinaryWriter.Write(string) throws on null.
        /// </summary>
        public void Serialize(BinaryWriter writer)
        {
            writer.Write(CURRENT_VERSION);
            writer.Write(filingTime.Ticks);
            writer.Write(createTime.Ticks);
            writer.Write(createId);

            //since version 3, spid is 32 bits
            writer.Write(spid);

            writer.Write(apid);
            writer.Write(pid);
            writer.Write(evid);
            writer.Write((byte)severity);
            writer.Write(message);
            writer.Write((byte)timeStampType);

            var optionalMap = OptionalFields.none;
            if (ssc != null) { optionalMap |= OptionalFields.ssc; }
            if (vcid != null) { optionalMap |= OptionalFields.vcid; }
            if (dataPartition != null) { optionalMap |= OptionalFields.dataPartition; }
            if (timeQuality != null) { optionalMap |= OptionalFields.timeQuality; }
            if (filingFlag != null) { optionalMap |= OptionalFields.filingFlag; }
            if (distributionFlag != null) { optionalMap |= OptionalFields.distributionFlag; }
            writer.Write((byte)optionalMap);

            if (ssc != null) { writer.Write(ssc.Value); }
            if (vcid != null) { writer.Write(vcid.Value); }
            if (dataPartition != null) { writer.Write(dataPartition); }
            if (timeQuality != null) { writer.Write(timeQuality); }
            if (filingFlag != null) { writer.Write(filingFlag.Value); }
            if (distributionFlag != null) { writer.Write(distributionFlag.Value); }

            // A null parameters array is written as a count of 0, which the reader turns back into
            // null.
            var numParameters = (ushort)(parameters == null ? 0 : parameters.Length);
            writer.Write(numParameters);
            if (numParameters > 0)
            {
                foreach (var p in parameters) { p.Serialize(writer); }
            }
        }
        #endregion

        #region Xml serialization
        /// <summary>
        /// Expects the fields as children of a pktAttributes element; a missing required child such
        /// as createId or apid throws NullReferenceException, and a bad number throws
        /// FormatException or OverflowException.
        /// </summary>
        public OnBoardEvent(XElement element)
        {
            //<pktAttributes>
            var xmlElement = element.Element("pktAttributes");

            DateTime time;
            // A time that TimeFuncs.TryParseTime rejects leaves the field as it was instead of
            // failing the parse.
            if (TimeFuncs.TryParseTime(xmlElement.Element("filingTime").Value, out time))
            {
                filingTime = time;
            }
            if (TimeFuncs.TryParseTime(xmlElement.Element("createTime").Value, out time))
            {
                createTime = time;
            }
            createId = uint.Parse(xmlElement.Element("createId").Value);
            var subElement = xmlElement.Element("spid");
            // spid is optional here and stays 0 when absent.
            if (subElement != null)
            {
                spid = uint.Parse(subElement.Value);
            }
            apid = ushort.Parse(xmlElement.Element("apid").Value);
            pid = ushort.Parse(xmlElement.Element("pid").Value);
            uint thisevid;
            if (uint.TryParse(xmlElement.Element("evid").Value, out thisevid))
            {
                evid = thisevid;
            }
            else
            {
                throw new System.Exception("Error parsing evid field of on-board event message");
            }

            // Enum.Parse is case-sensitive here, so the text must match a Severity name exactly or
            // be a number.
            severity = (Severity)Enum.Parse(typeof(Severity), xmlElement.Element("severity").Value, false);
            message = xmlElement.Element("message").Value;
            subElement = xmlElement.Element("ssc");
            if (subElement != null)
            {
                ssc = uint.Parse(subElement.Value);
            }
            subElement = xmlElement.Element("vcid");
            if (subElement != null)
            {
                vcid = byte.Parse(subElement.Value);
            }
            dataPartition = xmlElement.Element("dataPartition")?.Value;
            timeStampType = (TimeStampConfiguration)Enum.Parse(typeof(TimeStampConfiguration), xmlElement.Element("timeStampType").Value, false);
            timeQuality = xmlElement.Element("timeQuality")?.Value;
            subElement = xmlElement.Element("filingFlag");
            if (subElement != null)
            {
                filingFlag = bool.Parse(subElement.Value);
            }
            subElement = xmlElement.Element("distributionFlag");
            if (subElement != null)
            {
                distributionFlag = bool.Parse(subElement.Value);
            }

            //<pktParameter>
            var subElements = xmlElement.Elements("pktParameter");
            // pktParameter elements sit inside pktAttributes; when there are none, parameters
            // stays null.
            if (subElements.Count() > 0)
            {
                parameters = subElements.Select(e => new Parameter(e)).ToArray();
            }
        }

        /// <summary>
        /// Walks the whole reader as a flat run of elements, matching field names at any depth;
        /// spid and parameters are never read this way and stay 0 and null.
        /// </summary>
        public OnBoardEvent(XmlReader reader) : base()
        {
            bool read = reader.Read();
            while (read)
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element: // The node is an element.
                        Console.WriteLine("Start Element {0}", reader.Name);
                        // ReadElementContentAsString moves the reader past the element onto the
                        // next node, so after a field the loop goes on from there without a Read.
                        switch (reader.Name)
                        {
                            case "createTime":
                                DateTime temp;
                                if (TimeFuncs.TryParseTime(reader.ReadElementContentAsString(), out temp))
                                {
                                    createTime = temp;
                                }
                                break;
                            case "filingTime":
                                if (TimeFuncs.TryParseTime(reader.ReadElementContentAsString(), out temp))
                                {
                                    filingTime = temp;
                                }
                                break;
                            case "createId":
                                createId = uint.Parse(reader.ReadElementContentAsString());
                                break;
                            case "apid":
                                apid = ushort.Parse(reader.ReadElementContentAsString());
                                break;
                            case "pid":
                                pid = ushort.Parse(reader.ReadElementContentAsString());
                                break;
                            case "evid":
                                evid = uint.Parse(reader.ReadElementContentAsString());
                                break;
                            case "severity":
                                severity = (Severity)Enum.Parse(typeof(Severity), reader.ReadElementContentAsString());
                                break;
                            case "message":
                                message = reader.ReadElementContentAsString();
                                break;
                            case "ssc":
                                ssc = uint.Parse(reader.ReadElementContentAsString());
                                break;
                            case "vcid":
                                vcid = byte.Parse(reader.ReadElementContentAsString());
                                break;
                            case "dataPartition":
                                dataPartition = reader.ReadElementContentAsString();
                                break;
                            case "timeStampType":
                                timeStampType = (TimeStampConfiguration)Enum.Parse(typeof(TimeStampConfiguration), reader.ReadElementContentAsString());
                                break;
                            case "timeQuality":
                                timeQuality = reader.ReadElementContentAsString();
                                break;
                            case "filingFlag":
                                filingFlag = reader.ReadElementContentAsBoolean();
                                break;
                            case "distributionFlag":
                                distributionFlag = reader.ReadElementContentAsBoolean();
                                break;
                            default:
                                // Unknown elements, containers included, are stepped into with
                                // Read, so their children are visited next.
                                read = reader.Read();
                                break;
                        }
                        // Skips the Read at the loop's end, which would otherwise pass over the
                        // node the content read or the default Read already moved to.
                        continue;
                    // These and any other non-element nodes go on to the Read below.
                    case XmlNodeType.Text:
                    case XmlNodeType.EndElement:
                        break;
                }
                read = reader.Read();
            }
        }
#endregion

        public override object[] Parameters
        {
			get
            {
                return parameters;
            }
        }

        public override int ParamCount
        {
            get
            {
                if (parameters == null) return 0;
                return parameters.Length;
            }
        }

        /// <summary>
        /// other must be an OnBoardEvent, since any other packet type makes casted null and throws.
        /// Orders by spid, then by ssc with a missing ssc first: equal spids, this ssc null and
        /// other ssc 5 gives -1; both null gives 0.
        /// </summary>
        public override int PacketTypeSpecificExtraComparisons(Packet other)
        {
            var casted = other as OnBoardEvent;
            int retval = spid.CompareTo(casted.spid);
            if (retval != 0) return retval;
            if (ssc == null)
            {
                if (casted.ssc == null) { return 0; }
                return -1;
            }
            if (casted.ssc == null) return 1;
            return ssc.Value.CompareTo(casted.ssc.Value);
        }
    }
}
