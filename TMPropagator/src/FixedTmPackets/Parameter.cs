/*
 * Holds one named parameter value with its description, optional unit and radix, and a timestamp.
 * It is built from XML or from a binary stream and written back with Serialize. The binary
 * constructor reads the fields in the order Serialize writes them: name, description, value, unit,
 * radix, then time as ticks.
 */
using System;
using System.IO;
using System.Xml.Linq;

namespace GALNONIX.TMPropagator.FixedTmPackets
{
    public class Parameter
    {
        public string name { get; private set; }

        public string description { get; private set; }

        public string unit {  get; private set; }

        public string radix {  get; private set; }

        public string value { get; private set; }

        public DateTime time { get; private set; }

        /// <summary>
        /// Not part of the XML or the binary form, so neither constructor sets it.
        /// </summary>
        public int ordinal { get; set; }

        public Parameter(XElement element)
        {
            // The name, description, value and time elements must exist, because Element returns
            // null for a missing child; unit and radix may be absent and then stay null.
            this.name = element.Element("name").Value;
            this.description = element.Element("description").Value;
            this.value = element.Element("value").Value;
            this.unit = element.Element("unit")?.Value;
            this.radix = element.Element("radix")?.Value;

            // If TryParseTime reports failure, time keeps default(DateTime).
            if(TimeFuncs.TryParseTime(element.Element("time").Value,out DateTime t))
                this.time = t;
            
        }

        public Parameter(BinaryReader reader)
        {
            name = reader.ReadString();
            description = reader.ReadString();
            value = reader.ReadString();
            unit = reader.ReadString();
            // An empty string on the wire stands for a null unit, so an empty unit that was
            // written comes back as null.
            if (unit == string.Empty)
                unit = null;
            radix = reader.ReadString();
            if (radix == string.Empty)
                radix = null;
            // Only ticks are stored, so the DateTime read back has Kind Unspecified.
            time = new DateTime(reader.ReadInt64());
        }

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(name);
            writer.Write(description);
            writer.Write(value);

            // BinaryWriter.Write(string) rejects null, so a null or empty unit is written as an
            // empty string.
            if (string.IsNullOrEmpty(unit))
                writer.Write(string.Empty);
            else
                writer.Write(unit);

            if (string.IsNullOrEmpty(radix))
                writer.Write(string.Empty);
            else
                writer.Write(radix);

            writer.Write(time.Ticks);
        }
    }
}
