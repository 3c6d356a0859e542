/*
 * Describes what one user role may reach and carries it to and from a binary stream. The reading
 * constructor takes exactly what Serialize writes, in the same order: the name, then a
 * count-prefixed list of entity names, then a count-prefixed list of parameter name and access
 * byte pairs, then a count-prefixed list of packet kind and access byte pairs. The three lookup
 * methods check against those collections, and each falls back to a fixed default when nothing is
 * listed.
 */
using System.Collections.Generic;
using System.IO;
using GALNONIX.TMPropagator.FixedTmPackets;
using GALNONIX.TMPropagator.OnBoardEvents;
using GALNONIX.TMPropagator.TcHistory;
using GALNONIX.TMPropagator.VariablePackets;

namespace GALNONIX.TMPropagator.Authorisation
{
    /// <summary>
    /// A user role: the entities it may use, the telemetry parameters it hides or disables and
    /// the access it gives to each kind of packet. Roles are sent to clients back to back, so the
    /// binary form is self-delimiting.
    /// </summary>
    public class Role
    {
        public string Name { get; set; }

        public List<string> Entities { get; private set; } = new List<string>();

        /// <summary>Parameters not listed are allowed.</summary>
        public Dictionary<string, TmAccess> TmAccessByParam { get; private set; } = new Dictionary<string, TmAccess>();

        /// <summary>Packet kinds not listed give no access.</summary>
        public Dictionary<EntityType, AccessType> PacketAccess { get; private set; } = new Dictionary<EntityType, AccessType>();

        public Role()
        {
        }

        public Role(BinaryReader reader)
        {
            Name = reader.ReadString();
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                Entities.Add(reader.ReadString());
            }
            count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                // Assigning through the indexer means a parameter name repeated in the stream
                // keeps the last access read rather than throwing.
                TmAccessByParam[reader.ReadString()] = (TmAccess)reader.ReadByte();
            }
            count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                PacketAccess[(EntityType)reader.ReadByte()] = (AccessType)reader.ReadByte();
            }
        }

        /// <summary>
        /// Each count is written just before its items so the reader knows how many to take; enum
        /// keys and values go out as single bytes.
        /// </summary>
        public void Serialize(BinaryWriter writer)
        {
            writer.Write(Name);
            writer.Write(Entities.Count);
            foreach (var entity in Entities)
            {
                writer.Write(entity);
            }
            writer.Write(TmAccessByParam.Count);
            foreach (var kvp in TmAccessByParam)
            {
                writer.Write(kvp.Key);
                writer.Write((byte)kvp.Value);
            }
            writer.Write(PacketAccess.Count);
            foreach (var kvp in PacketAccess)
            {
                writer.Write((byte)kvp.Key);
                writer.Write((byte)kvp.Value);
            }
        }

        /// <summary>
        /// Matches ignoring case, so "Payload" allows "PAYLOAD"; an empty entity list allows
        /// nothing.
        /// </summary>
        public bool IsEntityAllowed(string entityName)
        {
            foreach (var entity in Entities)
            {
                if (string.Compare(entity, entityName, true) == 0) { return true; }
            }
            return false;
        }

        public TmAccess GetTmAccess(string paramName)
        {
            TmAccess access;
            if (TmAccessByParam.TryGetValue(paramName, out access)) { return access; }
            return TmAccess.Allowed;
        }

        /// <summary>
        /// Maps the packet's runtime type to an EntityType, tested in the order shown; a packet of
        /// none of the four types gets AccessType.None whatever the dictionary holds.
        /// </summary>
        public AccessType GetPacketAccess(Packet packet)
        {
            EntityType kind;
            if (packet is OnBoardEvent) { kind = EntityType.IE; }
            else if (packet is Telecommand) { kind = EntityType.TC; }
            else if (packet is FixedTmPacket) { kind = EntityType.FixedPacket; }
            else if (packet is VariableTmPacket) { kind = EntityType.VariablePacket; }
            else { return AccessType.None; }

            AccessType access;
            if (PacketAccess.TryGetValue(kind, out access)) { return access; }
            return AccessType.None;
        }
    }
}
