using System.IO;

namespace GALNONIX.TMPropagator.TcHistory
{
    /// <summary>
    /// One parameter of a telecommand, carried inside the telecommand's binary form in field
    /// order; unit and radix may be empty.
    /// </summary>
    public class Parameter
    {
        public string name { get; set; }
        public string description { get; set; }
        public string value { get; set; }
        public string presentation { get; set; }
        public string radix { get; set; }
        public string unit { get; set; }

        public Parameter()
        {
        }

        public Parameter(BinaryReader reader)
        {
            name = reader.ReadString();
            description = reader.ReadString();
            value = reader.ReadString();
            presentation = reader.ReadString();
            radix = reader.ReadString();
            unit = reader.ReadString();
        }

        public void Serialize(BinaryWriter writer)
        {
            // BinaryWriter cannot write null, so a missing string goes out empty.
            writer.Write(name ?? string.Empty);
            writer.Write(description ?? string.Empty);
            writer.Write(value ?? string.Empty);
            writer.Write(presentation ?? string.Empty);
            writer.Write(radix ?? string.Empty);
            writer.Write(unit ?? string.Empty);
        }
    }
}
