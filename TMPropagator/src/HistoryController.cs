/*
 * Defines the building blocks for selecting packets and values: an abstract packet filter that
 * serialises as a data contract and is identified by name, plus reusable text and integer-range
 * tests. StringFilter and IntegerFilter each round-trip through XML and through a binary reader
 * and writer, and the two forms of each must stay in step field by field. Each reduces to a single
 * match test whose result PassOnMatch either keeps or inverts, so one class serves as both an
 * include filter and an exclude filter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Linq;
using GALNONIX.TMPropagator;
using GALNONIX.TMPropagator.FixedTmPackets;
using GALNONIX.TMPropagator.OnBoardEvents;
using GALNONIX.TMPropagator.VariablePackets;

namespace GALNONIX.TMPropagator
{
    /// <summary>
    /// The KnownType entries let a data contract serializer write and read the three concrete
    /// subclasses wherever a PacketFilter is declared; a new subclass must be added here to
    /// serialise polymorphically.
    /// </summary>
    [DataContract]
    [KnownType(typeof(EventFilter))]
    [KnownType(typeof(FixedPacketFilter))]
    [KnownType(typeof(VariablePacketFilter))]
    public abstract class PacketFilter
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public bool IsLocal { get; set; }

        public abstract PacketFilter Clone();
        public abstract bool Apply(Packet packet);

        public abstract XElement ToXml();

        public override string ToString()
        {
            return Name;
        }
        /// <summary>
        /// Equality depends only on Name, using a culture-sensitive, case-sensitive comparison. Two
        /// filters of different subclasses with the same name compare equal, and so do two unnamed
        /// filters, because string.Compare treats two nulls as equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if(obj is PacketFilter)
            {
                return string.Compare(Name, (obj as PacketFilter).Name) == 0;
            }
            return false;
        }
        public abstract string FilterClassName { get; }
    }

    public class StreamInfo
    {
        public string Name { get; set; }
        public StreamType Type { get; set; }
        public bool IsActive { get; set; }
        public override string ToString()
        {
            return Name;
        }
    }


    public class HistoryByCountRequest
    {
        public int RequestId { get; set; }
        public int ParamId { get; set; }
        public PacketFilter Filter { get; set; }
        public DateTime LatestTime { get; set; }
        public int MaxCount { get; set; }
        public TimeSpan MaxLookback { get; set; }
    }

    public class StringFilter
    {
        public string Text { get; set; }
        public StringFilterType StringFilterType { get; set; }
        public bool PassOnMatch { get; set; }

        /// <summary>
        /// All five comparisons ignore case. Example: Text "AB", Contains, PassOnMatch false;
        /// "xaby" contains "ab", so match is true and the method returns false, rejecting the
        /// value.
        /// </summary>
        public bool Apply(string comparisonText)
        {
            bool match;
            switch(StringFilterType)
            {
                case StringFilterType.Contains:
                    match = comparisonText.IndexOf(Text, StringComparison.InvariantCultureIgnoreCase) >= 0;
                    break;
                case StringFilterType.StartsWith:
                    match = comparisonText.StartsWith(Text, StringComparison.InvariantCultureIgnoreCase);
                    break;
                case StringFilterType.EndsWith:
                    match = comparisonText.EndsWith(Text, StringComparison.InvariantCultureIgnoreCase);
                    break;
                case StringFilterType.ExactMatch:
                    match = string.Compare(comparisonText, Text, true) == 0;
                    break;
                // Every type value not listed above treats Text as a regular expression pattern,
                // and the expression is rebuilt on each call.
                default:
                    System.Text.RegularExpressions.Regex re = new System.Text.RegularExpressions.Regex(Text, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    match = re.IsMatch(comparisonText);
                    break;
            }

            if(PassOnMatch)
            {
                return match;
            }
            return !match;
        }

        public StringFilter()
        { }

        public StringFilter Clone()
        {
            return new StringFilter()
            {
                Text = Text,
                StringFilterType = StringFilterType,
                PassOnMatch = PassOnMatch
            };
        }

        /// <summary>
        /// Returns null for a missing element so optional filters can be read directly. Otherwise
        /// the Type, Text and PassOnMatch children must all be present; Type is parsed
        /// case-insensitively, and PassOnMatch must read "True" or "False" in any case.
        /// </summary>
        public static StringFilter FromXml(XElement element)
        {
            if (element == null)
                return null;

            StringFilter s = new StringFilter();
            s.StringFilterType = (StringFilterType)Enum.Parse(typeof(StringFilterType), element.Element("Type").Value, true);
            s.Text = element.Element("Text").Value;
            s.PassOnMatch = bool.Parse(element.Element("PassOnMatch").Value);
            return s;
        }

        public XElement ToXml(string name)
        {
            var x = new XElement(name,
                new XElement("Type", StringFilterType.ToString()),
                new XElement("Text", Text),
                new XElement("PassOnMatch", PassOnMatch.ToString()));
            return x;
        }

        /// <summary>
        /// Reads the fields in the order Serialize writes them: length-prefixed text, the type as a
        /// 32-bit integer, then the flag. Changing either side alone breaks existing data.
        /// </summary>
        public StringFilter(BinaryReader reader)
        {
            Text = reader.ReadString();
            StringFilterType = (StringFilterType)reader.ReadInt32();
            PassOnMatch = reader.ReadBoolean();
        }

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(Text);
            writer.Write((Int32)StringFilterType);
            writer.Write(PassOnMatch);
        }
    }

    public class IntegerFilter
    {
        public Tuple<long, long>[] Ranges { get; set; }
        public bool PassOnMatch { get; set; }

        /// <summary>
        /// Ranges are inclusive at both ends, and the first hit stops the scan. Example: with
        /// ranges (1,3) and (7,7) and PassOnMatch true, 2 and 7 pass and 5 is rejected. An empty
        /// Ranges array never matches, so it rejects everything when PassOnMatch is true and passes
        /// everything otherwise.
        /// </summary>
        public bool Apply(long valueToTest)
        {
            bool match = false;

            foreach(var range in Ranges)
            {
                if (valueToTest >= range.Item1 && valueToTest <= range.Item2)
                {
                    match = true;
                    break;
                }
            }

            if (PassOnMatch)
            {
                return match;
            }
            return !match;
        }

        /// <summary>
        /// Produces the same text that ParseRanges accepts, writing a single-value range as one
        /// number: (1,3),(7,7) becomes "1-3, 7".
        /// </summary>
        public string RangesToString()
        {
            string[] strings = new string[Ranges.Length];

            int i = 0;
            foreach(var range in Ranges)
            {
                if(range.Item1 == range.Item2)
                {
                    strings[i] = range.Item1.ToString();
                }
                else
                {
                    strings[i] = $"{range.Item1}-{range.Item2}";
                }
                i++;
            }
            return string.Join(", ", strings);
        }

        /// <summary>
        /// Replaces Ranges with a new array rather than editing the old one. Spaces are removed
        /// from each comma-separated part, and the part is split at its first hyphen, so "1 - 3,7"
        /// gives (1,3) and (7,7). A part that is not a number makes long.Parse throw.
        /// </summary>
        public void ParseRanges(string input)
        {
            var list = new List<Tuple<long, long>>();
            var parts = input.Split(',');
            foreach(var part in parts)
            {
                var withoutSpace = part.Replace(" ", string.Empty);
                var hyphenIndex = withoutSpace.IndexOf('-');

                if (hyphenIndex < 0)
                {
                    var min = long.Parse(withoutSpace);
                    list.Add(new Tuple<long, long>(min, min));
                }
                else
                {
                    var min = long.Parse(withoutSpace.Substring(0, hyphenIndex));
                    var max = long.Parse(withoutSpace.Substring(hyphenIndex + 1));
                    list.Add(new Tuple<long, long>(min, max));
                }
            }
            Ranges = list.ToArray();
        }

        public IntegerFilter()
        { }

        public static IntegerFilter FromXml(XElement element)
        {
            if (element == null)
                return null;

            IntegerFilter s = new IntegerFilter();
            s.ParseRanges(element.Element("Ranges").Value);
            s.PassOnMatch = bool.Parse(element.Element("PassOnMatch").Value);
            return s;
        }

        public XElement ToXml(string name)
        {
            var x = new XElement(name,
                new XElement("Ranges", RangesToString()),
                new XElement("PassOnMatch", PassOnMatch.ToString()));
            return x;
        }

        /// <summary>
        /// The copy refers to the same Ranges array; because ParseRanges assigns a fresh array,
        /// re-parsing either filter leaves the other unchanged.
        /// </summary>
        public IntegerFilter Clone()
        {
            return new IntegerFilter()
            {
                Ranges = Ranges,
                PassOnMatch = PassOnMatch
            };
        }

        /// <summary>
        /// The binary form stores the range text, not the numbers, so reading goes back through
        /// ParseRanges, matching Serialize's order of text then flag.
        /// </summary>
        public IntegerFilter(BinaryReader reader)
        {
            ParseRanges(reader.ReadString());
            PassOnMatch = reader.ReadBoolean();
        }

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(RangesToString());
            writer.Write(PassOnMatch);
        }
    }
}
