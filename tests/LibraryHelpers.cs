using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using GALNONIX.TMPropagator.FixedTmPackets;
using GALNONIX.TMPropagator.VariablePackets;
using Xunit;

namespace Satmon.Tests
{
    /// <summary>Helpers for the TMPropagator library tests.</summary>
    internal static class LibraryHelpers
    {
        public static readonly DateTime T0 = new DateTime(2024, 3, 1, 12, 0, 0);

        public static byte[] Write(Action<BinaryWriter> write)
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                write(w);
                w.Flush();
                return ms.ToArray();
            }
        }

        /// <summary>Reads the bytes and checks that every one was consumed.</summary>
        public static T Read<T>(byte[] bytes, Func<BinaryReader, T> read)
        {
            using (var ms = new MemoryStream(bytes))
            using (var r = new BinaryReader(ms))
            {
                var result = read(r);
                Assert.Equal(bytes.Length, ms.Position);
                return result;
            }
        }

        /// <summary>A fixed telemetry packet without parameters, read from the bytes the server sends.</summary>
        public static FixedTmPacket FixedPacket(string mnemonic)
        {
            var bytes = Write(w =>
            {
                w.Write((byte)1); w.Write(T0.Ticks); w.Write(T0.Ticks); w.Write(1u); w.Write(""); w.Write(""); w.Write(mnemonic);
                w.Write((byte)0); w.Write((byte)0); w.Write((ushort)0); w.Write(0u); w.Write(0u); w.Write((ushort)0);
            });
            return Read(bytes, r => new FixedTmPacket(r, false));
        }

        /// <summary>A variable telemetry packet without data, read from the bytes the server sends.</summary>
        public static VariableTmPacket VariablePacket(string mnemonic)
        {
            var bytes = Write(w => { w.Write((byte)1); w.Write(T0.Ticks); w.Write(T0.Ticks); w.Write(1u); w.Write(mnemonic); w.Write(0); });
            return Read(bytes, r => new VariableTmPacket(r, false));
        }

        static bool IsSimple(Type t)
        {
            t = Nullable.GetUnderlyingType(t) ?? t;
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(DateTime);
        }

        /// <summary>
        /// Sets every public settable simple property to a value of its own: strings to their name,
        /// numbers to distinct counts, times to distinct seconds after T0, flags to true, enums to 1.
        /// </summary>
        public static T Fill<T>(T o)
        {
            int n = 1;
            foreach (var p in o.GetType().GetProperties().Where(p => p.CanWrite && p.GetSetMethod() != null && IsSimple(p.PropertyType)))
            {
                var t = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                object v = t == typeof(string) ? p.Name : t == typeof(bool) ? true : t == typeof(DateTime) ? T0.AddSeconds(n)
                    : t.IsEnum ? Enum.ToObject(t, 1) : Convert.ChangeType(n, t);
                p.SetValue(o, v);
                n++;
            }
            return o;
        }

        /// <summary>Every public simple property as "name=value", for field-by-field comparison.</summary>
        public static string[] Fields(object o)
        {
            return o.GetType().GetProperties().Where(p => IsSimple(p.PropertyType) && p.GetIndexParameters().Length == 0)
                .Select(p => p.Name + "=" + Show(p.GetValue(o))).ToArray();
        }

        static string Show(object v)
        {
            return v == null ? "null" : v is DateTime d ? d.Ticks.ToString() : Convert.ToString(v, CultureInfo.InvariantCulture);
        }
    }
}
