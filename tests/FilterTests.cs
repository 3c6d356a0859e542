/*
 * Tests the string, integer and packet filters: how each one matches, how PassOnMatch inverts a
 * result and how an event or packet filter combines its field filters. It also checks that filters
 * survive XML, cloning and DataContractSerializer. SF and IF build field filters, FullEvent,
 * FullFixed and FullVariable build filters with every setting filled, and HkPacket builds a fixed
 * packet that FullFixed accepts. The D overloads flatten every setting of a filter into one
 * string, so comparing two such strings compares the whole configuration.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using GALNONIX.TMPropagator;
using GALNONIX.TMPropagator.FixedTmPackets;
using GALNONIX.TMPropagator.OnBoardEvents;
using GALNONIX.TMPropagator.VariablePackets;
using Xunit;
using static Satmon.Tests.LibraryHelpers;

namespace Satmon.Tests
{
    public class FilterTests
    {
        static StringFilter SF(StringFilterType type, string text, bool pass = true)
        {
            return new StringFilter { StringFilterType = type, Text = text, PassOnMatch = pass };
        }

        static IntegerFilter IF(string ranges, bool pass = true)
        {
            var f = new IntegerFilter { PassOnMatch = pass };
            // ParseRanges takes comma-separated single values and inclusive low-high ranges, with
            // spaces allowed around the parts.
            f.ParseRanges(ranges);
            return f;
        }

        static EventFilter FullEvent()
        {
            // Both field filters here reject on match, so this filter passes only events whose
            // text does not start with "bat" and whose evid lies outside 1-5 and 9.
            return new EventFilter { Name = "Alarms", SeverityFlags = Severity.WARN | Severity.ALARM, StringFilter = SF(StringFilterType.Regex, "^bat", false), EvIdFilter = IF("1-5, 9", false) };
        }

        static FixedPacketFilter FullFixed()
        {
            return new FixedPacketFilter
            {
                Name = "Fix", DataPartitionFilter = SF(StringFilterType.ExactMatch, "ops"), GroundStationFilter = SF(StringFilterType.EndsWith, "IR"),
                MnemonicFilter = SF(StringFilterType.StartsWith, "HK_"), TypeFilter = IF("3"), SubTypeFilter = IF("25-26"), ApidFilter = IF("100"),
                Pi1Filter = IF("7"), Pi2Filter = IF("8")
            };
        }

        static VariablePacketFilter FullVariable()
        {
            return new VariablePacketFilter { Name = "Var", MnemonicFilter = SF(StringFilterType.StartsWith, "DUMP") };
        }

        static FixedTmPacket HkPacket()
        {
            var p = FixedPacket("HK_POWER");
            // Each field is set to satisfy its filter in FullFixed. "OPS" passes the exact match
            // "ops" only because case is ignored, and "KIR" ends with "IR".
            p.dataPartition = "OPS"; p.gsMnem = "KIR"; p.serviceType = 3; p.serviceSubType = 25; p.apid = 100; p.pi1 = 7; p.pi2 = 8;
            return p;
        }

        /// <summary>
        /// A null field filter is written as "-", so an unset filter never gives the same string as
        /// a set one.
        /// </summary>
        static string D(StringFilter s) { return s == null ? "-" : $"{s.StringFilterType}:{s.Text}:{s.PassOnMatch}"; }

        static string D(IntegerFilter i) { return i == null ? "-" : $"{i.RangesToString()}:{i.PassOnMatch}"; }

        /// <summary>Every setting of a filter as one string.</summary>
        static string D(PacketFilter f)
        {
            if (f is EventFilter e)
                return string.Join("|", e.Name, e.IsLocal, e.SeverityFlags, D(e.StringFilter), D(e.EvIdFilter));
            if (f is FixedPacketFilter x)
                return string.Join("|", x.Name, x.IsLocal, D(x.DataPartitionFilter), D(x.GroundStationFilter), D(x.MnemonicFilter),
                    D(x.TypeFilter), D(x.SubTypeFilter), D(x.ApidFilter), D(x.Pi1Filter), D(x.Pi2Filter));
            // Any type other than EventFilter and FixedPacketFilter is taken as a
            // VariablePacketFilter; another PacketFilter type makes the cast throw.
            var v = (VariablePacketFilter)f;
            return string.Join("|", v.Name, v.IsLocal, D(v.MnemonicFilter));
        }

        [Theory]
        [InlineData(StringFilterType.Contains, "LOW", "Battery low voltage", "Battery ok")]
        [InlineData(StringFilterType.StartsWith, "bat", "Battery low", "Low battery")]
        [InlineData(StringFilterType.EndsWith, "VOLTAGE", "low voltage", "voltage low")]
        [InlineData(StringFilterType.ExactMatch, "heater ON", "Heater on", "Heater on now")]
        [InlineData(StringFilterType.Regex, @"^ev\d+$", "EV42", "EV42x")]
        public void StringFilter_EachKindIgnoresCase_AndPassOnMatchInverts(StringFilterType type, string text, string matching, string other)
        {
            var f = SF(type, text);
            // For Contains "LOW", "Battery low voltage" matches despite the case difference and
            // "Battery ok" does not; with PassOnMatch false the two results swap.
            Assert.True(f.Apply(matching));
            Assert.False(f.Apply(other));

            f.PassOnMatch = false;
            Assert.False(f.Apply(matching));
            Assert.True(f.Apply(other));
        }

        [Fact]
        public void IntegerFilter_RangesAreInclusive_AndPassOnMatchInverts()
        {
            // The input mixes spacing and a value above int.MaxValue. RangesToString gives the
            // normalized "3, 10-20, 4000000000". Both ends of 10-20 match, while 2, 4 and 21 do
            // not.
            var f = IF(" 3, 10 - 20,4000000000");

            Assert.Equal("3, 10-20, 4000000000", f.RangesToString());
            Assert.Equal(new[] { true, false, false, true, true, true, false, true },
                new long[] { 3, 2, 4, 10, 15, 20, 21, 4000000000 }.Select(f.Apply).ToArray());

            f.PassOnMatch = false;
            Assert.False(f.Apply(3));
            Assert.True(f.Apply(4));
        }

        [Fact]
        public void EventFilter_Apply_NeedsSeverityTextAndEvidToPass()
        {
            var ev = new OnBoardEvent { severity = Severity.WARN, message = "Heater ON", evid = 15 };
            var f = new EventFilter();
            // With no severity flags and no field filters set, the filter rejects nothing.
            Assert.True(f.Apply(ev));

            f.SeverityFlags = Severity.NORM | Severity.ALARM;
            // WARN is not among NORM and ALARM, so the severity check alone rejects the event.
            Assert.False(f.Apply(ev));

            f.SeverityFlags |= Severity.WARN;
            f.StringFilter = SF(StringFilterType.StartsWith, "heater");
            f.EvIdFilter = IF("10-20");
            Assert.True(f.Apply(ev));

            ev.message = "Cooler ON";
            Assert.False(f.Apply(ev));
            ev.message = "Heater ON";
            ev.evid = 21;
            // With the text passing again, evid 21 lies outside 10-20, so the evid filter alone
            // rejects.
            Assert.False(f.Apply(ev));

            // An event filter rejects a fixed packet and null rather than throwing.
            Assert.False(f.Apply(HkPacket()));
            Assert.False(f.Apply(null));
        }

        [Fact]
        public void FixedPacketFilter_Apply_ChecksEachFieldWithItsOwnFilter()
        {
            var f = FullFixed();
            Assert.True(f.Apply(HkPacket()));

            var changes = new Action<FixedTmPacket>[]
            {
                p => p.dataPartition = "TEST", p => p.gsMnem = "MAS", p => p.mnemonic = "XX_HK", p => p.serviceType = 25,
                p => p.serviceSubType = 3, p => p.apid = 101, p => p.pi1 = 8, p => p.pi2 = 7
            };
            // Each change breaks exactly one field of an otherwise accepted packet, for example
            // serviceType 25 against TypeFilter "3", so a pass would show that field's filter is
            // not applied.
            foreach (var change in changes)
            {
                var p = HkPacket();
                change(p);
                Assert.False(f.Apply(p));
            }

            Assert.False(f.Apply(VariablePacket("HK_POWER")));
            Assert.False(f.Apply(null));
            Assert.True(new FixedPacketFilter().Apply(HkPacket()));

            var vf = FullVariable();
            // StartsWith "DUMP" accepts "dump_1", so the variable filter also ignores case.
            Assert.True(vf.Apply(VariablePacket("dump_1")));
            Assert.False(vf.Apply(VariablePacket("HK")));
            Assert.False(vf.Apply(HkPacket()));
        }

        [Fact]
        public void Filters_XmlRoundTrip_KeepEverySetting()
        {
            var filters = new PacketFilter[] { FullEvent(), new EventFilter { Name = "All" }, FullFixed(), new FixedPacketFilter { Name = "None" } };
            foreach (var f in filters)
            {
                var xml = XElement.Parse(f.ToXml().ToString());
                // The list holds only event and fixed filters, so anything that is not an
                // EventFilter is read back through the FixedPacketFilter constructor.
                var back = f is EventFilter ? new EventFilter(xml) : (PacketFilter)new FixedPacketFilter(xml);
                Assert.Equal(D(f), D(back));
            }
        }

        [Fact]
        public void Clone_IsLocalRenamedCopy_IndependentOfSource()
        {
            foreach (var source in new PacketFilter[] { FullEvent(), FullFixed(), FullVariable() })
            {
                PacketFilter copy = source.Clone();

                Assert.IsType(source.GetType(), copy);
                // A clone differs from its source only in name and IsLocal: "Alarms|False" in the
                // source becomes "Alarms - copy|True" in the copy, and every other setting is
                // equal.
                Assert.Equal(D(source).Replace(source.Name + "|False", source.Name + " - copy|True"), D(copy));
                Assert.False(copy.Equals(source));

                var text = copy is EventFilter e ? e.StringFilter : copy is FixedPacketFilter x ? x.MnemonicFilter : ((VariablePacketFilter)copy).MnemonicFilter;
                // Changing the copy's text filter must leave the source's string unchanged, so the
                // clone must not share field filters with its source.
                text.Text = "changed";
                Assert.DoesNotContain("changed", D(source));
            }
        }

        /// <summary>
        /// A filter goes to the server as CreatePacketHistoryCache's PacketFilter argument, through
        /// WCF's DataContractSerializer: every kind of packet filter arrives with its settings.
        /// </summary>
        [Fact]
        public void PacketFiltersKeepTheirSettingsThroughTheServiceSerializer()
        {
            var fixedFilter = new FixedPacketFilter
            {
                Name = "HK of APID 100-120",
                MnemonicFilter = new StringFilter { Text = "HK_", StringFilterType = StringFilterType.StartsWith, PassOnMatch = true },
                ApidFilter = new IntegerFilter { PassOnMatch = true }
            };
            fixedFilter.ApidFilter.ParseRanges("100-120, 130");
            var variableFilter = new VariablePacketFilter
            {
                Name = "No dumps",
                MnemonicFilter = new StringFilter { Text = "DUMP", StringFilterType = StringFilterType.Contains, PassOnMatch = false }
            };
            var eventFilter = new EventFilter
            {
                Name = "Errors 3000-3999",
                SeverityFlags = Severity.ERROR,
                EvIdFilter = new IntegerFilter { PassOnMatch = true }
            };
            eventFilter.EvIdFilter.ParseRanges("3000-3999");

            // The serializer is made for the base type PacketFilter, so the concrete type has to
            // come back from the stream itself, as IsType then checks.
            var serializer = new System.Runtime.Serialization.DataContractSerializer(typeof(PacketFilter));
            foreach (PacketFilter filter in new PacketFilter[] { fixedFilter, variableFilter, eventFilter })
            {
                var stream = new System.IO.MemoryStream();
                serializer.WriteObject(stream, filter);
                stream.Position = 0;
                var received = (PacketFilter)serializer.ReadObject(stream);

                Assert.IsType(filter.GetType(), received);
                // Each filter's ToXml text is compared, since the XML round trip above shows it
                // carries every setting, including the parsed ranges.
                Assert.Equal(filter.ToXml().ToString(), received.ToXml().ToString());
            }
        }
    }
}
