/*
 * Holds one client's monitoring fields as text and copies them to or from a binary stream.
 * UpdateFromStream reads nine length-prefixed strings in exactly the order Serialize writes them,
 * so both methods must change together: a field added or moved on one side shifts every later
 * field on the other.
 */
using System.IO;

namespace GALNONIX.TMPropagator.Monitoring
{
	public class ClientData
	{
		public string Entity { get; set; } = string.Empty;
		public string IpAddress { get; set; } = string.Empty;
		public string User { get; set; } = string.Empty;
		public string LoginTime { get; set; } = string.Empty;
		public string CurrentByteRate { get; set; } = string.Empty;
		public string MeanByteRate { get; set; } = string.Empty;
		public string RegisteredParamCount { get; set; } = string.Empty;
		public string MaxOutputQueueSize { get; set; } = string.Empty;
		public string OSVersion { get; set; } = string.Empty;

		/// <summary>
		/// Overwrites every field; the reader must sit at the start of a client record, and a
		/// stream that ends early throws EndOfStreamException.
		/// </summary>
		public void UpdateFromStream(BinaryReader reader)
        {
            Entity = reader.ReadString();
            IpAddress = reader.ReadString();
            User = reader.ReadString();
            LoginTime = reader.ReadString();
            CurrentByteRate = reader.ReadString();
            MeanByteRate = reader.ReadString();
            RegisteredParamCount = reader.ReadString();
            MaxOutputQueueSize = reader.ReadString();
            OSVersion = reader.ReadString();
        }

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(Entity);
            writer.Write(IpAddress);
            writer.Write(User);
            writer.Write(LoginTime);
            writer.Write(CurrentByteRate);
            writer.Write(MeanByteRate);
            writer.Write(RegisteredParamCount);
            writer.Write(MaxOutputQueueSize);
            writer.Write(OSVersion);
        }
    }
}
