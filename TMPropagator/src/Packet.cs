/*
 * Deserializes byte blobs into concrete packet subclasses chosen by parameter ID, and orders
 * packets by filing time, then creation time, then creation ID, with a subclass hook breaking
 * remaining ties. Telecommand instances delegate ordering to Telecommand's CompareTo, and the
 * comparison operators route through CompareTo.
 */
using System;
using System.IO;
using GALNONIX.TMPropagator.FixedTmPackets;
using GALNONIX.TMPropagator.OnBoardEvents;
using GALNONIX.TMPropagator.TcHistory;
using GALNONIX.TMPropagator.VariablePackets;

namespace GALNONIX.TMPropagator
{
    public class Packet : IComparable<Packet>
    {
        public DateTime filingTime { get; set; }
        public DateTime createTime { get; set; }
        public uint createId { get; set; }

        public Packet()
        {
        }

        public static Packet FromBlob(byte[] blob, int paramID)
        {
            // A null blob yields null rather than an exception.
            if (blob == null)
                return null;

            // The reader is disposed once the chosen constructor returns, so each constructor must
            // read everything it needs during construction.
            using (var ms = new MemoryStream(blob))
            using (var br = new BinaryReader(ms))
                if (paramID == 2147483645)
                    return new FixedTmPacket(br, false);
                else if (paramID == 2147483646)
                    return new VariableTmPacket(br, false);
                else if (paramID == OnBoardEvent.PARAMETER_ID)
                    return new OnBoardEvent(br, false);
                else
                    throw new ArgumentException(
                        "Parameter ID does not correspond to a Packet type. Cannot deserialize");
        }

        public int CompareTo(Packet other)
        {
            // Checked before the null test, so a Telecommand's comparison, even against null,
            // follows Telecommand's ordering.
            if (this is Telecommand)
                return ((Telecommand)this).CompareTo(other);

            if (other == null)
                return 1;

            // Keys are compared in turn: with equal filingTime but createTime 10:00 versus 10:05,
            // the result is negative and createId is never examined.
            var key = filingTime.CompareTo(other.filingTime);

            if (key != 0)
                return key;

            key = createTime.CompareTo(other.createTime);

            if (key != 0)
                return key;

            key = createId.CompareTo(other.createId);

            if (key != 0)
                return key;

            // Reached only when all three keys tie; the base hook returns 0, treating such packets
            // as equal.
            return PacketTypeSpecificExtraComparisons(other);
        }

        public static bool operator >(Packet operand1, Packet operand2)
        {
            // The left operand must be non-null, since CompareTo is called on it.
            return operand1.CompareTo(operand2) > 0;
        }

        public static bool operator <(Packet operand1, Packet operand2)
        {
            return operand1.CompareTo(operand2) < 0;
        }

        /// <summary>
        /// These getter-only auto-properties have no initializer, so unless overridden they yield 0
        /// and null.
        /// </summary>
        public virtual int ParamCount { get; }
        public virtual object[] Parameters { get; }

        public virtual int PacketTypeSpecificExtraComparisons(Packet other)
        {
            return 0;
        }
    }
}
