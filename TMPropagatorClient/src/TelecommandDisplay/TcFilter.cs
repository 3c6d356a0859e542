using System.Xml.Linq;
using GALNONIX.TMPropagator.TcHistory;

namespace GALNONIX.TMPropagator.TelecommandDisplay
{
    /// <summary>
    /// Filter over the telecommand history. A command passes when its verification status letter
    /// is one of VerificationStatus (an empty string lets every status pass) and the command-name
    /// filter, if set, passes its name.
    /// </summary>
    public class TcFilter : PacketFilter
    {
        /// <summary>One letter per selected outcome, from A C E F I N P S T U V X.</summary>
        public string VerificationStatus { get; set; }

        public StringFilter CommandNameFilter { get; set; }

        public TcFilter()
        {
            VerificationStatus = string.Empty;
            CommandNameFilter = null;
            IsLocal = false;
        }

        public override string FilterClassName { get { return "TcFilter"; } }

        /// <summary>
        /// The copy is local and renamed, for example "Failed" becomes "Failed - copy".
        /// </summary>
        public override PacketFilter Clone()
        {
            var clone = new TcFilter();
            clone.VerificationStatus = VerificationStatus;
            clone.CommandNameFilter = CommandNameFilter?.Clone();
            clone.Name = Name + " - copy";
            clone.IsLocal = true;

            return clone;
        }

        public override bool Apply(Packet packet)
        {
            var tc = packet as Telecommand;
            if (tc == null)
                return false;

            if (VerificationStatus.Length > 0 &&
                (string.IsNullOrEmpty(tc.CommandVerificationStatus) || !VerificationStatus.Contains(tc.CommandVerificationStatus)))
                return false;

            if (CommandNameFilter != null && !CommandNameFilter.Apply(tc.name))
                return false;

            return true;
        }

        #region xml serialization

        /// <summary>
        /// Reads a Filter element of a page document or of the local filter file: Name and
        /// VerificationStatus are required, CommandNameFilter may be left out.
        /// </summary>
        public TcFilter(XElement element)
        {
            Name = element.Element("Name").Value;
            IsLocal = false;
            VerificationStatus = element.Element("VerificationStatus").Value;
            CommandNameFilter = StringFilter.FromXml(element.Element("CommandNameFilter"));
        }

        public override XElement ToXml()
        {
            return new XElement("TcFilter",
                new XElement("Name", Name),
                new XElement("VerificationStatus", VerificationStatus),
                CommandNameFilter?.ToXml("CommandNameFilter"));
        }

        #endregion
    }
}
