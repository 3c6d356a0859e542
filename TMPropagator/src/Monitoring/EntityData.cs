/*
 * Holds an entity's configuration, runtime counters and archive statistics as strings, plus a
 * name-keyed map of per-stream data, and moves all of it through a binary stream. UpdateFromStream
 * reads the scalar fields in the order Serialize writes them, then a count and that many
 * name-plus-stream records, so both methods must keep that layout in step. Stream entries are
 * merged by name and never removed, so the map keeps entries from earlier updates that the latest
 * record no longer lists. The CSV methods export three counters as a header row and matching value
 * rows.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace GALNONIX.TMPropagator.Monitoring
{
    public class EntityData
	{
        /// <summary>
        /// Keyed by stream name; filled both by AddStream and by UpdateFromStream.
        /// </summary>
        private ConcurrentDictionary<string, ServerStreamData> _streams;

		public string Status { get; set; }

		/// <summary>
		/// Category and Description are System.ComponentModel metadata that group and label these
		/// properties for tools such as a property grid; they play no part in the binary format.
		/// </summary>
		[Category("Config")]
		public string Database { get; set; }

		[Category("Config")]
		[Description("Maximum size of the archive in GBytes")]
		public string MaxArchiveBytes { get; set; }

		[Category("Config")]
		[Description("Maximum age of the archive in days")]
		public string MaxArchiveAge { get; set; }

		[Category("Config")]
		[Description("Path where archive files are stored")]
		public string ArchivePath { get; set; }

		[Category("Config")]
		[Description("Path where archive files are stored")]
		public string TriggerParameter { get; set; }

		[Category("Config")]
		[Description("Path where archive files are stored")]
		public string ReadonlyBlockTimeout { get; set; }

		[Category("Config")]
		[Description("Path where archive files are stored")]
		public string WriteableBlockTimeout { get; set; }

		[Category("Config")]
		[Description("Default stream when a client first connects")]
		public string DefaultStream { get; set; }

		[Category("Dynamic")]
		[Description("connected client count")]
		public int ClientCount { get; set; }

		[Category("Dynamic")]
		[Description("Number of parameters in database")]
		public string DatabaseParameterCount { get; set; } = string.Empty;

		[Category("Dynamic")]
		[Description("time since entity started")]
		public string RunningTime { get; set; } = string.Empty;

		[Category("Archive statistics")]
		[Description("number of writable blocks in memory")]
		public string WritableMemoryBlocks { get; set; } = string.Empty;

		[Category("Archive statistics")]
		[Description("number of blocks cached in memory")]
		public string MemoryBlocks { get; set; } = string.Empty;

		public EntityData()
        {
            _streams = new ConcurrentDictionary<string, ServerStreamData>();
        }

        public void AddStream(string name, ServerStreamData streamData)
        {
            _streams[name] = streamData;
        }

        /// <summary>
        /// Reads in strict order; known stream objects are updated in place, so references already
        /// handed out by GetStreamData see the new values.
        /// </summary>
        public void UpdateFromStream(BinaryReader reader)
        {
			Status = reader.ReadString();
			Database = reader.ReadString();
			MaxArchiveBytes = reader.ReadString();
			MaxArchiveAge = reader.ReadString();
			ArchivePath = reader.ReadString();
			TriggerParameter = reader.ReadString();
			ReadonlyBlockTimeout = reader.ReadString();
			WriteableBlockTimeout = reader.ReadString();
			DefaultStream = reader.ReadString();
			ClientCount = reader.ReadInt32();
			DatabaseParameterCount = reader.ReadString();
			RunningTime = reader.ReadString();
			WritableMemoryBlocks = reader.ReadString();
			MemoryBlocks = reader.ReadString();

			var count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                var key = reader.ReadString();
                ServerStreamData streamData;
                // An unseen stream name gets a new object before its record is parsed, so the
                // record's bytes are consumed for new and known names alike.
                if (!_streams.TryGetValue(key, out streamData))
                {
                    streamData = new ServerStreamData();
                    _streams.TryAdd(key, streamData);
                }
                streamData.UpdateFromStream(reader);
            }
        }

        /// <summary>
        /// Needs Status and every Config string to be non-null, since BinaryWriter.Write(string)
        /// throws on null; this holds after any UpdateFromStream, whose ReadString calls never
        /// return null.
        /// </summary>
        public void Serialize(BinaryWriter writer)
        {
			writer.Write(Status);
			writer.Write(Database);
			writer.Write(MaxArchiveBytes);
			writer.Write(MaxArchiveAge);
			writer.Write(ArchivePath);
			writer.Write(TriggerParameter);
			writer.Write(ReadonlyBlockTimeout);
			writer.Write(WriteableBlockTimeout);
			writer.Write(DefaultStream);
			writer.Write(ClientCount);
			writer.Write(DatabaseParameterCount);
			writer.Write(RunningTime);
			writer.Write(WritableMemoryBlocks);
			writer.Write(MemoryBlocks);

			writer.Write(_streams.Count);
            foreach (var kvp in _streams)
            {
                writer.Write(kvp.Key);
                kvp.Value.Serialize(writer);
            }
        }

        public string[] StreamNames => _streams.Keys.ToArray();

		/// <summary>
		/// Returns null when the name is unknown.
		/// </summary>
		public ServerStreamData GetStreamData(string name)
        {
            ServerStreamData streamData;
            _streams.TryGetValue(name, out streamData);
            return streamData;
        }

		/// <summary>
		/// Shared by every instance and returned as is by GetCsvHeaders, so callers must not modify
		/// it; its order matches GetCsvValues.
		/// </summary>
		private static string[] _headers = new string[] { "Client count", "Writable memory blocks", "Memory blocks" };

		public string[] GetCsvHeaders()
        {
            return _headers;
        }

        /// <summary>
        /// Commas are stripped so a counter shown as "1,234" is written as 1234 and doesn't split
        /// into two CSV columns.
        /// </summary>
        public string[] GetCsvValues()
        {
            return new string[] 
            {
                ClientCount.ToString(),
				WritableMemoryBlocks.Replace(",", string.Empty),
				MemoryBlocks.Replace(",", string.Empty),
			};
        }
    }
}
