/*
 * Decides whether a packet passes a variable telemetry packet filter, and turns the filter into
 * XML or a copy.
 */
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Linq;

namespace GALNONIX.TMPropagator.VariablePackets
{
    /// <summary>
    /// Matches variable telemetry packets by mnemonic; without a mnemonic filter every variable
    /// packet passes.
    /// </summary>
    [DataContract]
    public class VariablePacketFilter : PacketFilter
    {
        [DataMember]
        public StringFilter MnemonicFilter { get; set; }

        /// <summary>
        /// The copy gets its own MnemonicFilter clone, the name with " - copy" appended and IsLocal
        /// set.
        /// </summary>
        public override PacketFilter Clone()
        {
            var clone = new VariablePacketFilter();
            clone.MnemonicFilter = MnemonicFilter?.Clone();
            clone.Name = this.Name + " - copy";
            clone.IsLocal = true;

            return clone;
        }

        public override bool Apply(Packet packet)
        {
            // Any packet that is not a VariableTmPacket fails.
            var pkt = packet as VariableTmPacket;
            if (pkt == null)
                return false;

            if (MnemonicFilter != null && !MnemonicFilter.Apply(pkt.mnemonic))
                return false;

            return true;
        }

        public override XElement ToXml()
        {
            // A null MnemonicFilter yields null content, which XElement skips, so the element is
            // simply absent.
            return new XElement("VariablePacketFilter",
                new XElement("Name", this.Name),
                MnemonicFilter?.ToXml("MnemonicFilter"));
        }

        public override string FilterClassName
        {
            get { return "VariablePacketFilter"; }
        }
    }
}
