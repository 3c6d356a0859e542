/*
 * Holds one log line as four strings and copies it to or from a binary stream; UpdateFromStream
 * reads Time, Message, Level and Source in the order Serialize writes them, so the two must change
 * together.
 */
using System.IO;

namespace GALNONIX.TMPropagator.Monitoring
{
    public class LogEntry
    {
        public string Time { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public string Level { get; set; } = string.Empty;
        public string Source { get; set; } = string.Empty;

        public void UpdateFromStream(BinaryReader reader)
        {
            Time = reader.ReadString();
            Message = reader.ReadString();
            Level = reader.ReadString();
            Source = reader.ReadString();
        }

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(Time);
            writer.Write(Message);
            writer.Write(Level);
            writer.Write(Source);
        }
    }
}
