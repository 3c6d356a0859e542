/*
 * Decides whether a telemetry packet passes a set of optional field tests, and converts that set
 * to and from XML. Apply accepts only FixedTmPacket instances. It then runs each non-null
 * sub-filter against one packet field in a fixed order and rejects the packet at the first
 * failure, so a filter whose sub-filters are all null accepts every FixedTmPacket. Clone copies
 * each sub-filter and marks the copy local, while the XElement constructor marks a filter read
 * from XML as not local. ToXml and the XElement constructor use the same child element names, so
 * XML written by one is read by the other.
 */
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Linq;

namespace GALNONIX.TMPropagator.FixedTmPackets
{
    /// <summary>
    /// DataContract serialization includes only members marked DataMember; each of the eight
    /// sub-filter properties below is marked, and a null one means that packet field is not tested.
    /// </summary>
    [DataContract]
    public class FixedPacketFilter : PacketFilter
    {
        [DataMember]
        public StringFilter DataPartitionFilter { get; set; }

        [DataMember]
        public StringFilter GroundStationFilter { get; set; }

        [DataMember]
        public StringFilter MnemonicFilter { get; set; }

        [DataMember]
        public IntegerFilter TypeFilter { get; set; }

        [DataMember]
        public IntegerFilter SubTypeFilter { get; set; }

        [DataMember]
        public IntegerFilter ApidFilter { get; set; }

        [DataMember]
        public IntegerFilter Pi1Filter { get; set; }

        [DataMember]
        public IntegerFilter Pi2Filter { get; set; }

        /// <summary>
        /// Leaves every sub-filter null, so Apply passes any FixedTmPacket until sub-filters are
        /// assigned.
        /// </summary>
        public FixedPacketFilter()
        {
        }

        /// <summary>
        /// Each sub-filter goes through its own Clone instead of being copied as a reference, and a
        /// null sub-filter stays null through the ?. operator.
        /// </summary>
        public override PacketFilter Clone()
        {
            var clone = new FixedPacketFilter();
            clone.DataPartitionFilter = DataPartitionFilter?.Clone();
            clone.GroundStationFilter = GroundStationFilter?.Clone();
            clone.MnemonicFilter = MnemonicFilter?.Clone();
            clone.TypeFilter = TypeFilter?.Clone();
            clone.SubTypeFilter = SubTypeFilter?.Clone();
            clone.ApidFilter = ApidFilter?.Clone();
            clone.Pi1Filter = Pi1Filter?.Clone();
            clone.Pi2Filter = Pi2Filter?.Clone();
            // A filter named "Downlink" gives a copy named "Downlink - copy", and cloning that
            // copy gives "Downlink - copy - copy".
            clone.Name = this.Name + " - copy";
            // Set to true whatever this filter's IsLocal is, whereas the XElement constructor sets
            // it to false.
            clone.IsLocal = true;

            return clone;
        }

        public override bool Apply(Packet packet)
        {
            if (packet == null)
                return false;

            // Any other Packet subtype is rejected before any sub-filter runs.
            if (!(packet is FixedTmPacket))
                return false;

            var pkt = packet as FixedTmPacket;

            // Every non-null sub-filter must pass, so the order of these blocks only decides which
            // test rejects the packet first.
            if (DataPartitionFilter != null)
            {
                if (!DataPartitionFilter.Apply(pkt.dataPartition))
                    return false;
            }

            if (GroundStationFilter != null)
            {
                if (!GroundStationFilter.Apply(pkt.gsMnem))
                    return false;
            }

            if (MnemonicFilter != null)
            {
                if (!MnemonicFilter.Apply(pkt.mnemonic))
                    return false;
            }

            if (TypeFilter != null)
            {
                if (!TypeFilter.Apply(pkt.serviceType))
                    return false;
            }

            if (SubTypeFilter != null)
            {
                if (!SubTypeFilter.Apply(pkt.serviceSubType))
                    return false;
            }
            if(ApidFilter != null)
            {
                if (!ApidFilter.Apply(pkt.apid))
                    return false;
            }

            if (Pi1Filter != null)
            {
                if (!Pi1Filter.Apply(pkt.pi1))
                    return false;
            }

            if (Pi2Filter != null)
            {
                if (!Pi2Filter.Apply(pkt.pi2))
                    return false;
            }

            // Reached only when every non-null sub-filter accepted its field.
            return true;
        }
        public FixedPacketFilter(XElement element)
        {
            // Descendants searches every level in document order, and First throws
            // InvalidOperationException when no Name element exists; ToXml writes Name as the
            // root's first child, so that element is the one found.
            Name = element.Descendants("Name").First().Value;
            IsLocal = false;

            // Element returns null when a child is absent, for example a filter saved without a
            // DataPartitionFilter, and that null is what FromXml receives.
            DataPartitionFilter = StringFilter.FromXml(element.Element("DataPartitionFilter"));
            GroundStationFilter = StringFilter.FromXml(element.Element("GroundStationFilter"));
            MnemonicFilter = StringFilter.FromXml(element.Element("MnemonicFilter"));
            TypeFilter = IntegerFilter.FromXml(element.Element("TypeFilter"));
            SubTypeFilter = IntegerFilter.FromXml(element.Element("SubTypeFilter"));
            ApidFilter = IntegerFilter.FromXml(element.Element("ApidFilter"));
            Pi1Filter = IntegerFilter.FromXml(element.Element("Pi1Filter"));
            Pi2Filter = IntegerFilter.FromXml(element.Element("Pi2Filter"));
        }

        /// <summary>
        /// XElement skips null content, so a null sub-filter adds no child; a filter with only a
        /// name gives a root holding just its Name element.
        /// </summary>
        public override XElement ToXml()
        {
            var pf = new XElement("FixedPacketFilter",
                new XElement("Name", this.Name),
                DataPartitionFilter?.ToXml("DataPartitionFilter"),
                GroundStationFilter?.ToXml("GroundStationFilter"),
                MnemonicFilter?.ToXml("MnemonicFilter"),
                TypeFilter?.ToXml("TypeFilter"),
                SubTypeFilter?.ToXml("SubTypeFilter"),
                ApidFilter?.ToXml("ApidFilter"),
                Pi1Filter?.ToXml("Pi1Filter"),
                Pi2Filter?.ToXml("Pi2Filter"));

            return pf;

        }

        /// <summary>
        /// Matches the root element name that ToXml writes.
        /// </summary>
        public override string FilterClassName 
        {
            get { return "FixedPacketFilter"; }
        }
    }
}
