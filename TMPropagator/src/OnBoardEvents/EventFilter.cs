/*
 * A named packet filter that passes on-board events by severity flags and, when set, by a string
 * filter on the message and an integer filter on the event id. It can be copied with Clone and
 * round-tripped through XML, and two filters compare equal by name alone.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Linq;

namespace GALNONIX.TMPropagator.OnBoardEvents
{
    [DataContract]
    public class EventFilter : PacketFilter
    {
        [DataMember]
        public Severity SeverityFlags { get; set; }
        [DataMember]
        public StringFilter StringFilter { get; set; }
        [DataMember]
        public IntegerFilter EvIdFilter { get; set; }

        /// <summary>
        /// By default NORM, WARN, ERROR and ALARM events pass and no string or id filtering
        /// applies.
        /// </summary>
        public EventFilter()
        {
            SeverityFlags = Severity.NORM|Severity.WARN|Severity.ERROR|Severity.ALARM;
            StringFilter = null;
            EvIdFilter = null;
            IsLocal = false;
        }

		public override string ToString()
        {
			return Name;
        }

        /// <summary>
        /// Compares names with string.Compare, which is case-sensitive and culture-aware, so "A"
        /// and "a" differ.
        /// </summary>
        public override bool Equals(object obj)
        {
            return (obj is EventFilter && string.Compare(Name, ((EventFilter)obj).Name) == 0);
        }

        public override string FilterClassName { get { return "EventFilter"; } }

        /// <summary>
        /// Each sub-filter gets a new object whose fields are set from the source; the copy is
        /// marked local and renamed, e.g. "Errors" becomes "Errors - copy".
        /// </summary>
        public override PacketFilter Clone()
        {
            var clone = new EventFilter();

            clone.SeverityFlags = SeverityFlags;
            if (StringFilter != null)
            {
                clone.StringFilter = new StringFilter();
                clone.StringFilter.Text = StringFilter.Text;
                clone.StringFilter.StringFilterType = StringFilter.StringFilterType;
                clone.StringFilter.PassOnMatch = StringFilter.PassOnMatch;
            }
            if (EvIdFilter != null)
            {
                clone.EvIdFilter = new IntegerFilter();
                clone.EvIdFilter.Ranges = EvIdFilter.Ranges;
                clone.EvIdFilter.PassOnMatch = EvIdFilter.PassOnMatch;
            }

            clone.Name = Name + " - copy";
            clone.IsLocal = true;
            
            return clone;
        }

        /// <summary>
        /// Any failing check rejects the packet, and a null sub-filter lets everything through;
        /// with flags NORM|WARN an ERROR event gives a zero bitwise AND and is rejected.
        /// </summary>
        public override bool Apply(Packet packet)
        {
            if (packet == null || !(packet is OnBoardEvent)) { return false; }

            var obe = packet as OnBoardEvent;

            // If the event's severity is not flagged then bale out
            if ((SeverityFlags & obe.severity) == 0) { return false; }

            // check the message if a string filter has been set
            if (StringFilter != null && !StringFilter.Apply(obe.message))
            {
                return false;
            }

            if (EvIdFilter != null && !EvIdFilter.Apply(obe.evid))
            {
                return false;
            }

            return true;
        }

        #region xml serialization

        public EventFilter(XElement element)
        {
            // Descendants searches all depths and takes the first Name in document order, which is
            // the direct child ToXml writes first.
            Name = element.Descendants("Name").First().Value;
            IsLocal = false;
            // Parsed case-insensitively; a combined value such as "NORM, WARN", as ToString writes
            // for several flags, parses back to both.
            SeverityFlags = (Severity)Enum.Parse(typeof(Severity), element.Descendants("SeverityFlags").First().Value, true);
            StringFilter = TMPropagator.StringFilter.FromXml(element.Element("StringFilter"));
            EvIdFilter = IntegerFilter.FromXml(element.Element("EvIdFilter"));
        }

        public override XElement ToXml()
        {
            // Null sub-filters give null content, which XElement skips, so those elements are
            // simply absent.
            var xml = new XElement("EventFilter",
                new XElement("Name", Name),
                new XElement("SeverityFlags", SeverityFlags.ToString()),
                StringFilter?.ToXml("StringFilter"),
                EvIdFilter?.ToXml("EvIdFilter"));

            return xml;
        }

        #endregion
    }
}
