/*
 * Stores the samples of one parameter over a block of time in columns: millisecond offsets from
 * StartTime in one list, and the values in a single typed list chosen by ValueType. AddSample
 * appends to both, so a sample's offset and value share an index, which GetValue reads by.
 * Serialize and Deserialize move the block to and from binary, with one count covering both
 * columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using GALNONIX.TMPropagator;

namespace GALNONIX.TMPropagator
{
    public class TmPropHistoryBlock
    {
        public DateTimeOffset StartTime { get; set; }
        public TypeCode ValueType { get; set; }
        public List<int> Timeoffsets {get;set;}
        public List<int> IntValues { get; set; }
        public List<long> LongValues { get; set; }
        public List<float> FloatValues { get; set; }
        public List<string> StringValues { get; set; }

        /// <summary>
        /// An hour is 3,600,000 ms, well inside the Int32 range of the offsets.
        /// </summary>
        static public TimeSpan BlockDuration { get { return TimeSpan.FromHours(1); } } //fixed

        /// <summary>
        /// Only the list matching valueType is created and the others stay null; for any other
        /// TypeCode no value list exists, AddSample records only the offset and GetValue returns
        /// null.
        /// </summary>
        public TmPropHistoryBlock(DateTimeOffset startTime, TypeCode valueType)
        {
            StartTime = startTime;
            Timeoffsets = new List<int>();
            ValueType = valueType;
            if (valueType == TypeCode.Int32) { IntValues = new List<int>(); }
            if (valueType == TypeCode.Int64) { LongValues = new List<long>(); }
            if (valueType == TypeCode.Single) { FloatValues = new List<float>(); }
            if (valueType == TypeCode.String) { StringValues = new List<string>(); }

        }

        public void AddSample(DateTimeOffset time, object value)
        {
            // Offsets are rounded to whole milliseconds: a sample 2.5 s after StartTime stores
            // 2500, one before it is negative, and Convert throws OverflowException beyond about
            // 24.8 days.
            Timeoffsets.Add(Convert.ToInt32((time - StartTime).TotalMilliseconds));
            switch (ValueType)
            {
                case TypeCode.Int32:
                    IntValues.Add(Convert.ToInt32(value));
                    break;
                case TypeCode.Int64:
                    LongValues.Add(Convert.ToInt64(value));
                    break;
                case TypeCode.Single:
                    FloatValues.Add(Convert.ToSingle(value));
                    break;
                case TypeCode.String:
                    StringValues.Add(Convert.ToString(value));
                    break;
            }
        }

        /// <summary>
        /// index is a sample position shared with Timeoffsets.
        /// </summary>
        public object GetValue(int index)
        {
            switch(ValueType)
            {
                case TypeCode.Int32:
                    return IntValues[index];
                case TypeCode.Int64:
                    return LongValues[index];
                case TypeCode.Single:
                    return FloatValues[index];
                case TypeCode.String:
                    return StringValues[index];
            }
            return null;
        }

        public void Serialize(BinaryWriter writer)
        {
            // The start goes out as UTC ticks, and Deserialize rebuilds it with a zero offset, so
            // the instant survives but the original offset does not.
            writer.Write(StartTime.UtcTicks);
            writer.Write((Int32)ValueType);
            // One count precedes all offsets and then all values: two Int32 samples take 8 + 4 + 4
            // + 8 + 8 = 32 bytes.
            writer.Write(Timeoffsets.Count);
            Timeoffsets.ForEach(offset => writer.Write(offset));
            switch(ValueType)
            {
                case TypeCode.Int32:
                    IntValues.ForEach(i => writer.Write(i));
                    break;
                case TypeCode.Int64:
                    LongValues.ForEach(d => writer.Write(d));
                    break;
                case TypeCode.Single:
                    FloatValues.ForEach(d => writer.Write(d));
                    break;
                case TypeCode.String:
                    StringValues.ForEach(d => writer.Write(d));
                    break;
            }
        }

        public static TmPropHistoryBlock Deserialize(BinaryReader reader)
        {
            DateTimeOffset startTime = new DateTimeOffset(reader.ReadInt64(), TimeSpan.Zero);
            TypeCode ValueType = (TypeCode)reader.ReadInt32();
            var block = new TmPropHistoryBlock(startTime, ValueType);
            var length = reader.ReadInt32();
            for (int i = 0; i < length; i++)
            {
                block.Timeoffsets.Add(reader.ReadInt32());
            }
            // Values are read with the same count as the offsets, relying on the writer having
            // kept both lists equal in length.
            for (int i = 0; i < length; i++)
            {
                switch (ValueType)
                {
                    case TypeCode.Int32:
                        block.IntValues.Add(reader.ReadInt32());
                        break;
                    case TypeCode.Int64:
                        block.LongValues.Add(reader.ReadInt64());
                        break;
                    case TypeCode.Single:
                        block.FloatValues.Add(reader.ReadSingle());
                        break;
                    case TypeCode.String:
                        block.StringValues.Add(reader.ReadString());
                        break;
                }
            }
            return block;
        }
    }
}
