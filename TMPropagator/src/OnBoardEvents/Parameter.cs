/*
 * One named parameter value of an event, with description, unit and radix, read from XML or binary
 * and written as binary. The XML constructor requires name, description and value elements,
 * throwing NullReferenceException if any is missing, and turns a missing unit or radix into an
 * empty string, so Serialize never writes null. The binary form is five strings in fixed order,
 * and ordinal is not part of it.
 */
using System.IO;
using System.Xml.Linq;

namespace GALNONIX.TMPropagator.OnBoardEvents
{
    public class Parameter
    {
        public string name { get; private set; }
        public string description { get; private set; }
        public string value { get; private set; }

        public string unit { get; private set; }
        public string radix { get; private set; }

        public int ordinal { get; set; }

        public Parameter(XElement element)
        {
            name = element.Element("name").Value;
            description = element.Element("description").Value;
            value = element.Element("value").Value;
            unit = element.Element("unit")?.Value;
            radix = element.Element("radix")?.Value;
            if (unit == null) { unit = string.Empty; }
            if (radix == null) { radix = string.Empty; }
        }

        public Parameter(BinaryReader reader)
        {
            name = reader.ReadString();
            description = reader.ReadString();
            value = reader.ReadString();
            unit = reader.ReadString();
            radix = reader.ReadString();
        }

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(name);
            writer.Write(description);
            writer.Write(value);
            writer.Write(unit);
            writer.Write(radix);
        }
    }
}
