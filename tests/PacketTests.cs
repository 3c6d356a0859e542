/*
 * Checks the packet types: on-board events, fixed and variable TM packets, and telecommands.
 * Events are written with Serialize and read back through the binary reader. They are also read
 * from hand-built older layouts, and from XML both as an element tree and through a flat
 * XmlReader. Packets are rebuilt from blobs by parameter id, and sorting, comparison operators and
 * BinarySearch follow the fields the tests name. Fill, Write, Read, Fields and T0 come from
 * LibraryHelpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using GALNONIX.TMPropagator;
using GALNONIX.TMPropagator.FixedTmPackets;
using GALNONIX.TMPropagator.OnBoardEvents;
using GALNONIX.TMPropagator.TcHistory;
using GALNONIX.TMPropagator.VariablePackets;
using Xunit;
using static Satmon.Tests.LibraryHelpers;
using EvParam = GALNONIX.TMPropagator.OnBoardEvents.Parameter;
using TmParam = GALNONIX.TMPropagator.FixedTmPackets.Parameter;

namespace Satmon.Tests
{
    public class PacketTests
    {
        /// <summary>
        /// Builds an event parameter from XML with a fixed description and value. A null unit or
        /// radix leaves that element out, since XElement skips null content.
        /// </summary>
        static EvParam EvP(string name, string unit, string radix = null)
        {
            return new EvParam(new XElement("p", new XElement("name", name), new XElement("description", "d"), new XElement("value", "v"),
                unit == null ? null : new XElement("unit", unit), radix == null ? null : new XElement("radix", radix)));
        }

        /// <summary>
        /// Compares the events' fields, then their parameters' fields flattened in order. A null
        /// parameter array only equals another null one.
        /// </summary>
        static void AssertSameEvent(OnBoardEvent e, OnBoardEvent a)
        {
            Assert.Equal(Fields(e), Fields(a));
            Assert.Equal(e.parameters?.SelectMany(Fields), a.parameters?.SelectMany(Fields));
        }

        [Fact]
        public void OnBoardEvent_WrittenAndReadBack()
        {
            var full = Fill(new OnBoardEvent());
            // The value 70000 does not fit in 16 bits, so reading it back shows the current layout
            // keeps a wider spid than version 2.
            full.spid = 70000;
            full.dataPartition = "";
            full.parameters = new[] { EvP("V", "volt"), EvP("I", null) };
            // bare leaves parameters null and most fields at their defaults.
            var bare = new OnBoardEvent { filingTime = T0, message = "", timeStampType = TimeStampConfiguration.PG };

            foreach (var ev in new[] { full, bare })
            {
                var bytes = Write(ev.Serialize);
                // The first byte written is the layout version.
                Assert.Equal(OnBoardEvent.CURRENT_VERSION, bytes[0]);
                AssertSameEvent(ev, Read(bytes, r => new OnBoardEvent(r, false)));
            }
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void OnBoardEvent_OlderVersionsRead(byte version)
        {
            // Layout per the reader: v1 has no version byte and no spid; v2 has a 16-bit spid.
            var bytes = Write(w =>
            {
                // The bytes follow the order the reader expects for each version. Only version 2
                // opens with its version byte and carries a spid.
                if (version == 2) { w.Write(version); }
                w.Write(T0.Ticks); w.Write(T0.AddSeconds(-1).Ticks); w.Write(9u);
                if (version == 2) { w.Write((ushort)513); }
                w.Write((ushort)100); w.Write((ushort)2); w.Write(77u); w.Write((byte)Severity.WARN); w.Write("msg");
                w.Write((byte)TimeStampConfiguration.PG);
                // A flag byte, then the optional values it announces. The expected event below
                // reads them as ssc 5, time quality q and distribution flag true.
                w.Write((byte)(0x01 | 0x08 | 0x20)); w.Write(5u); w.Write("q"); w.Write(true);
                w.Write((ushort)1); w.Write("n"); w.Write("d"); w.Write("v"); w.Write("u"); w.Write("r");
            });

            // The second argument tells the reader that no version byte comes first, which is true
            // only for version 1.
            var ev = Read(bytes, r => new OnBoardEvent(r, version == 1));

            AssertSameEvent(new OnBoardEvent
            {
                filingTime = T0, createTime = T0.AddSeconds(-1), createId = 9, spid = version == 2 ? 513u : 0u, apid = 100, pid = 2,
                evid = 77, severity = Severity.WARN, message = "msg", timeStampType = TimeStampConfiguration.PG, ssc = 5,
                timeQuality = "q", distributionFlag = true, parameters = new[] { EvP("n", "u", "r") }
            }, ev);
        }

        static XElement EventXml(string evid)
        {
            return XElement.Parse("<event><pktAttributes>" +
                "<filingTime>2024-061-12:00:00.000</filingTime><createTime>2024-061-11:59:59.500</createTime>" +
                "<createId>12</createId><spid>300</spid><apid>100</apid><pid>3</pid><evid>" + evid + "</evid>" +
                "<severity>ERROR</severity><message>heater on</message><ssc>8</ssc><vcid>1</vcid>" +
                "<timeStampType>PR</timeStampType><filingFlag>true</filingFlag>" +
                "<pktParameter><name>T</name><description>d</description><value>v</value></pktParameter>" +
                "</pktAttributes></event>");
        }

        [Fact]
        public void OnBoardEvent_FromXml_ThenWrittenAndReadBack()
        {
            var ev = new OnBoardEvent(EventXml("4711"));

            // The XML times must read as T0 for filing and 500 ms earlier for creation.
            var expected = new OnBoardEvent
            {
                filingTime = T0, createTime = T0.AddMilliseconds(-500), createId = 12, spid = 300, apid = 100, pid = 3, evid = 4711,
                severity = Severity.ERROR, message = "heater on", ssc = 8, vcid = 1, timeStampType = TimeStampConfiguration.PR,
                filingFlag = true, parameters = new[] { EvP("T", "", "") }
            };
            AssertSameEvent(expected, ev);
            // Missing unit and radix come back empty, so the event can be written.
            AssertSameEvent(expected, Read(Write(ev.Serialize), r => new OnBoardEvent(r, false)));

            // The flat reader, on the same XML with no whitespace between the elements, reads every
            // field but spid and the parameters.
            expected.spid = 0;
            expected.parameters = null;
            // DisableFormatting writes the elements with no whitespace between them, which the
            // flat reader is fed here.
            using (var reader = System.Xml.XmlReader.Create(new System.IO.StringReader(EventXml("4711").ToString(SaveOptions.DisableFormatting))))
                AssertSameEvent(expected, new OnBoardEvent(reader));
        }

        [Fact]
        public void OnBoardEvent_BadEvidInXml_Throws()
        {
            // A non-numeric evid fails with a plain Exception whose message names the field.
            var ex = Assert.Throws<Exception>(() => new OnBoardEvent(EventXml("12x")));
            Assert.Contains("evid", ex.Message);
        }

        [Fact]
        public void FixedAndVariableTmPackets_WrittenAndReadBack()
        {
            var ftm = Fill(FixedPacket(""));
            // Both parameters are read from hand-written bytes: name, description, value, unit,
            // one more string, then ticks. The second has an empty unit and its ordinal set to 1.
            ftm.parameters = Read(Write(w =>
                {
                    foreach (var unit in new[] { "V", "" })
                    {
                        w.Write("P" + unit); w.Write("d"); w.Write("3"); w.Write(unit); w.Write(""); w.Write(T0.Ticks + unit.Length);
                    }
                }), r => new[] { new TmParam(r), new TmParam(r) });
            ftm.parameters[1].ordinal = 1;

            var f = Read(Write(ftm.Serialize), r => new FixedTmPacket(r, false));
            Assert.Equal(Fields(ftm), Fields(f));
            Assert.Equal(ftm.parameters.SelectMany(Fields), f.parameters.SelectMany(Fields));
            // The unit written as an empty string is null after the round trip.
            Assert.Null(f.parameters[1].unit);

            var vtm = Fill(VariablePacket(""));
            vtm.data = new byte[] { 0, 255, 7 };
            var v = Read(Write(vtm.Serialize), r => new VariableTmPacket(r, false));
            Assert.Equal(Fields(vtm), Fields(v));
            Assert.Equal(vtm.data, v.data);
        }

        [Fact]
        public void FromBlob_PicksThePacketTypeById()
        {
            var e = new OnBoardEvent { createId = 3, message = "m", evid = 6 };

            // FromBlob chooses the packet class from the parameter id alone, and a null blob gives
            // null.
            Assert.Equal("HK1", Assert.IsType<FixedTmPacket>(Packet.FromBlob(Write(FixedPacket("HK1").Serialize), 2147483645)).mnemonic);
            Assert.Equal("DUMP", Assert.IsType<VariableTmPacket>(Packet.FromBlob(Write(VariablePacket("DUMP").Serialize), 2147483646)).mnemonic);
            Assert.Equal(6u, Assert.IsType<OnBoardEvent>(Packet.FromBlob(Write(e.Serialize), OnBoardEvent.PARAMETER_ID)).evid);
            Assert.Null(Packet.FromBlob(null, OnBoardEvent.PARAMETER_ID));
        }

        [Fact]
        public void FromBlob_UnknownId_Throws()
        {
            var blob = Write(new OnBoardEvent { message = "m" }.Serialize);
            // An id that names no packet type throws ArgumentException, even for a valid event
            // blob.
            Assert.Throws<ArgumentException>(() => Packet.FromBlob(blob, 12));
        }

        [Fact]
        public void Packets_OrderByFilingCreateTimeIdThenSpidAndSsc()
        {
            OnBoardEvent E(int filing, int create, uint id, uint spid, uint? ssc, string tag)
            {
                return new OnBoardEvent { filingTime = T0.AddSeconds(filing), createTime = T0.AddSeconds(create), createId = id, spid = spid, ssc = ssc, message = tag };
            }
            // The events are already in ascending order. Filing time orders a before b, then
            // create time b before c, create id c before d, and spid d before e. The ssc orders e,
            // f, g, with null before 0.
            var ordered = new[]
            {
                E(0, 5, 9, 9, 9, "a"), E(1, 0, 9, 9, 9, "b"), E(1, 1, 1, 9, 9, "c"), E(1, 1, 2, 1, 9, "d"),
                E(1, 1, 2, 2, null, "e"), E(1, 1, 2, 2, 0, "f"), E(1, 1, 2, 2, 5, "g")
            };

            // Sorting the reversed list must restore the original order.
            var list = ordered.Reverse().ToList();
            list.Sort();

            Assert.Equal("abcdefg", string.Concat(list.Select(x => x.message)));
            Assert.True(ordered[1] > ordered[0]);
            Assert.True(ordered[0] < ordered[1]);
            // The message is not part of the order, so an event with the same keys compares as 0.
            Assert.Equal(0, E(1, 1, 2, 2, 5, "x").CompareTo(ordered[6]));
        }

        [Fact]
        public void Telecommands_OrderByReleaseTimeFirst_AndBinarySearchFindsThem()
        {
            Telecommand C(string name, int release, int filing, uint id)
            {
                return new Telecommand { name = name, releaseTime = T0.AddSeconds(release), filingTime = T0.AddSeconds(filing), createId = id };
            }
            // Release time decides first, so a sorts first despite its late filing time, and d
            // sorts last. b and c share release and filing times, so create id puts b before c.
            var list = new List<Telecommand> { C("d", 2, 5, 0), C("c", 1, 0, 2), C("b", 1, 0, 1), C("a", 0, 9, 1) };

            list.Sort();

            Assert.Equal("abcd", string.Concat(list.Select(t => t.name)));
            // Through a Packet reference the release time still decides.
            Assert.True(((Packet)list[0]).CompareTo(list[1]) < 0);
            // x has c's keys and is found at index 2. y falls after c on filing time and before d
            // on release time, so BinarySearch returns the complement of its insertion point, 3.
            Assert.Equal(2, list.BinarySearch(C("x", 1, 0, 2)));
            Assert.Equal(~3, list.BinarySearch(C("y", 1, 1, 0)));
        }
    }
}
