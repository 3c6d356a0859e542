// Stand-in for the TMPropagator server, which this project cannot have: the contents of its data file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using GALNONIX.TMPropagator.Authorisation;

namespace GALNONIX.TMPropagator.StandInServer
{
    /// <summary>
    /// Everything the stand-in serves, read from its XML data file. Sample times are offsets in
    /// seconds from the server's start; they become absolute times here.
    /// </summary>
    public partial class DataFile
    {
        public int ControlPort;
        public int DataPort;
        public int MaxParameterCount;
        public List<UserInfo> Users = new List<UserInfo>();
        public List<Role> Roles = new List<Role>();
        public List<EntityDef> Entities = new List<EntityDef>();
        public string DefaultStreamName;
        public List<StreamDef> Streams = new List<StreamDef>();
        public List<ParamDef> Params = new List<ParamDef>();
        public List<string> SystemAlerts = new List<string>();

        public static DataFile Load(string path, DateTime startTime)
        {
            var root = XDocument.Load(path).Root;
            var data = new DataFile();
            data.ControlPort = (int)root.Attribute("controlPort");
            data.DataPort = (int)root.Attribute("dataPort");
            data.MaxParameterCount = (int)root.Attribute("maxParameterCount");

            foreach (var e in root.Elements("Role"))
            {
                var role = new Role { Name = (string)e.Attribute("name") };
                foreach (var ent in e.Elements("Entity"))
                    role.Entities.Add(ent.Value);
                foreach (var hidden in e.Elements("HiddenParam"))
                    role.TmAccessByParam[hidden.Value] = TmAccess.Hidden;
                foreach (var pa in e.Elements("PacketAccess"))
                    role.PacketAccess[(EntityType)Enum.Parse(typeof(EntityType), (string)pa.Attribute("type"))] =
                        (AccessType)Enum.Parse(typeof(AccessType), (string)pa.Attribute("access"));
                data.Roles.Add(role);
            }

            foreach (var e in root.Elements("User"))
            {
                var user = new UserInfo
                {
                    Name = (string)e.Attribute("name"),
                    PasswordHash = (string)e.Attribute("passwordHash"),
                    Enabled = (bool)e.Attribute("enabled"),
                    Fullname = (string)e.Attribute("fullname")
                };
                foreach (var r in e.Elements("Role"))
                    user.AddRole(data.Roles.First(role => role.Name == r.Value));
                data.Users.Add(user);
            }

            foreach (var e in root.Elements("Entity"))
            {
                data.Entities.Add(new EntityDef { Name = (string)e.Attribute("name"), DatabaseFile = (string)e.Attribute("database") });
            }

            var streams = root.Element("Streams");
            data.DefaultStreamName = (string)streams.Attribute("default");
            foreach (var e in streams.Elements("Stream"))
            {
                data.Streams.Add(new StreamDef
                {
                    Name = (string)e.Attribute("name"),
                    Type = (StreamType)Enum.Parse(typeof(StreamType), (string)e.Attribute("type")),
                    IsActive = (bool)e.Attribute("active")
                });
            }

            foreach (var e in root.Elements("Parameter"))
            {
                var p = new ParamDef(e, startTime);
                p.ID = data.Params.Count + 1; // ids are positive, in file order
                data.Params.Add(p);
            }

            foreach (var e in root.Elements("SystemAlert"))
                data.SystemAlerts.Add(e.Value);

            data.LoadPackets(root, startTime);

            return data;
        }

        public UserInfo FindUser(string name)
        {
            return Users.FirstOrDefault(u => string.Compare(u.Name, name, true) == 0);
        }

        public EntityDef FindEntity(string name)
        {
            return Entities.FirstOrDefault(e => string.Compare(e.Name, name, true) == 0);
        }

        public ParamDef FindParam(string name)
        {
            return Params.FirstOrDefault(p => string.Compare(p.Name, name, true) == 0);
        }

        public ParamDef FindParam(int id)
        {
            return (id > 0 && id <= Params.Count) ? Params[id - 1] : null;
        }

        internal static double ParseDouble(XAttribute a)
        {
            return double.Parse((string)a, CultureInfo.InvariantCulture);
        }
    }

    public class EntityDef
    {
        public string Name;
        public string DatabaseFile;
    }

    public class StreamDef
    {
        public string Name;
        public StreamType Type;
        public bool IsActive;
    }

    /// <summary>
    /// The database info of a parameter as the TLMDBInfo message carries it; Kind (1 to 4) says
    /// which strings follow the description.
    /// </summary>
    public class DbInfo
    {
        public byte Kind;
        public string Description;
        public string Units;
        public string Algorithm;
        public int SFPtr;
        public int Conversion;
        public string LongDescription;
        public string Min;
        public string Max;
        public string TlmType;
    }

    /// <summary>One sample of the data file, at an absolute time.</summary>
    public class SampleDef
    {
        public long Time;
        /// <summary>How long after its time the sample reaches the server (a late sample).</summary>
        public long Delay;
        public ParamValueType ValueType;
        public object Value;
        public ParamValueType RawType;
        public object RawValue;
        public ParamStatus Status;

        /// <summary>The same sample, repeated k periods later.</summary>
        public SampleDef At(long time)
        {
            var s = (SampleDef)MemberwiseClone();
            s.Time = time;
            return s;
        }

        public bool IsKnownAt(long wallTicks)
        {
            return Time + Delay <= wallTicks;
        }
    }

    /// <summary>
    /// A telemetry parameter: its database info and samples. With a repeat period the samples
    /// repeat every period, before and after the listed times.
    /// </summary>
    public class ParamDef
    {
        public int ID;
        public string Name;
        public DbInfo Info;
        public long Period;
        public List<SampleDef> Samples = new List<SampleDef>();

        public ParamDef(XElement e, DateTime startTime)
        {
            Name = (string)e.Attribute("name");
            var type = ParseType((string)e.Attribute("type"));
            var rawType = e.Attribute("rawType") == null ? ParamValueType.Null : ParseType((string)e.Attribute("rawType"));
            if (e.Attribute("repeat") != null)
                Period = TimeSpan.FromSeconds(DataFile.ParseDouble(e.Attribute("repeat"))).Ticks;

            var limits = e.Element("Limits");
            var db = e.Element("DbInfo");
            Info = new DbInfo
            {
                Kind = (byte)(int)db.Attribute("kind"),
                Description = (string)db.Attribute("description") ?? string.Empty,
                Units = (string)db.Attribute("units") ?? string.Empty,
                Algorithm = (string)db.Attribute("algorithm") ?? string.Empty,
                SFPtr = (int?)db.Attribute("sfptr") ?? 0,
                Conversion = db.Attribute("conversion") == null ? 0 : (int)Enum.Parse(typeof(Conversion), (string)db.Attribute("conversion")),
                LongDescription = (string)db.Attribute("longDescription") ?? string.Empty,
                Min = (string)db.Attribute("min") ?? string.Empty,
                Max = (string)db.Attribute("max") ?? string.Empty,
                TlmType = (string)db.Attribute("tlmType") ?? string.Empty
            };

            foreach (var s in e.Elements("Sample"))
            {
                var sample = new SampleDef();
                double t = DataFile.ParseDouble(s.Attribute("t"));
                sample.Time = startTime.Ticks + TimeSpan.FromSeconds(t).Ticks;
                if (s.Attribute("arrival") != null)
                    sample.Delay = TimeSpan.FromSeconds(DataFile.ParseDouble(s.Attribute("arrival")) - t).Ticks;
                sample.ValueType = type;
                sample.Value = ParseValue(type, (string)s.Attribute("v"));
                sample.RawType = s.Attribute("raw") == null ? ParamValueType.Null : rawType;
                sample.RawValue = ParseValue(sample.RawType, (string)s.Attribute("raw"));
                if (s.Attribute("status") != null)
                    sample.Status = (ParamStatus)Enum.Parse(typeof(ParamStatus), (string)s.Attribute("status"));
                else if (limits != null && type == ParamValueType.Float64)
                    sample.Status = StatusFromLimits(limits, (double)sample.Value);
                Samples.Add(sample);
            }
            Samples.Sort((a, b) => a.Time.CompareTo(b.Time));
        }

        /// <summary>The conversion names of the data file, the numbers TLMConversionType has on the wire.</summary>
        private enum Conversion
        {
            NONE = 0,
            CC = 1,
            PVS = 2,
            String = 3,
            GSEOS = 4,
            Unknown = 5
        }

        private static ParamStatus StatusFromLimits(XElement limits, double v)
        {
            if (limits.Attribute("redHigh") != null && v > DataFile.ParseDouble(limits.Attribute("redHigh")))
                return ParamStatus.RedHigh;
            if (limits.Attribute("redLow") != null && v < DataFile.ParseDouble(limits.Attribute("redLow")))
                return ParamStatus.RedLow;
            if (limits.Attribute("yellowHigh") != null && v > DataFile.ParseDouble(limits.Attribute("yellowHigh")))
                return ParamStatus.YellowHigh;
            if (limits.Attribute("yellowLow") != null && v < DataFile.ParseDouble(limits.Attribute("yellowLow")))
                return ParamStatus.YellowLow;
            return ParamStatus.Valid;
        }

        private static ParamValueType ParseType(string type)
        {
            switch (type)
            {
                case "double": return ParamValueType.Float64;
                case "uint": return ParamValueType.UInt32;
                case "string": return ParamValueType.String;
                default: throw new FormatException("Unknown parameter type " + type);
            }
        }

        private static object ParseValue(ParamValueType type, string text)
        {
            switch (type)
            {
                case ParamValueType.Float64: return double.Parse(text, CultureInfo.InvariantCulture);
                case ParamValueType.UInt32: return uint.Parse(text, CultureInfo.InvariantCulture);
                case ParamValueType.String: return text;
                default: return null;
            }
        }

        /// <summary>The samples with from &lt; time &lt;= to, in time order.</summary>
        public IEnumerable<SampleDef> Between(long from, long to)
        {
            if (Period == 0)
                return Samples.Where(s => s.Time > from && s.Time <= to);

            var result = new List<SampleDef>();
            foreach (var s in Samples)
            {
                // The first repetition after from, then every period up to to.
                long k = FloorDiv(from - s.Time, Period) + 1;
                for (long t = s.Time + k * Period; t <= to; t += Period)
                    result.Add(s.At(t));
            }
            result.Sort((a, b) => a.Time.CompareTo(b.Time));
            return result;
        }

        /// <summary>The samples with from &lt;= time &lt; to (a history block), in time order.</summary>
        public IEnumerable<SampleDef> InBlock(long from, long to)
        {
            return Between(from - 1, to - 1);
        }

        /// <summary>The last sample at or before the time that the server holds at wall time wall.</summary>
        public SampleDef LatestKnown(long time, long wall)
        {
            SampleDef latest = null;
            foreach (var s in Samples)
            {
                long limit = Math.Min(time, wall - s.Delay);
                SampleDef candidate = null;
                if (Period == 0)
                {
                    if (s.Time <= limit)
                        candidate = s;
                }
                else
                {
                    candidate = s.At(s.Time + FloorDiv(limit - s.Time, Period) * Period);
                }
                if (candidate != null && (latest == null || candidate.Time > latest.Time))
                    latest = candidate;
            }
            return latest;
        }

        /// <summary>The samples that reach the server in (wallFrom, wallTo] with a time at or before maxTime.</summary>
        public IEnumerable<SampleDef> ArrivedBetween(long wallFrom, long wallTo, long maxTime)
        {
            long maxDelay = Samples.Count == 0 ? 0 : Samples.Max(s => s.Delay);
            return Between(wallFrom - maxDelay, Math.Min(wallTo, maxTime))
                .Where(s => s.Time + s.Delay > wallFrom && s.Time + s.Delay <= wallTo);
        }

        private static long FloorDiv(long a, long b)
        {
            long q = a / b;
            if ((a % b != 0) && ((a < 0) != (b < 0)))
                q--;
            return q;
        }
    }
}
