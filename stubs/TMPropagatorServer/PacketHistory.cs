// Stand-in for the TMPropagator server, which this project cannot have: on-board events, telecommand history and
// packet caches.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using GALNONIX.TMPropagator.OnBoardEvents;
using GALNONIX.TMPropagator.TcHistory;

namespace GALNONIX.TMPropagator.StandInServer
{
    /// <summary>
    /// The on-board events and telecommands of the data file. An OnBoardEvent element holds the
    /// event's XML form without its times; a Telecommand element holds the command's fields as
    /// attributes and its parameters as Parameter elements. t is the event's generation time, the
    /// command's release time, in seconds from the server's start.
    /// </summary>
    public partial class DataFile
    {
        public List<OnBoardEvent> Events = new List<OnBoardEvent>();
        public List<Telecommand> Telecommands = new List<Telecommand>();

        private void LoadPackets(XElement root, DateTime startTime)
        {
            foreach (var e in root.Elements("OnBoardEvent"))
            {
                DateTime time = startTime.AddSeconds(ParseDouble(e.Attribute("t")));
                var attributes = e.Element("pktAttributes");
                attributes.SetElementValue("filingTime", TimeFuncs.FormatTime(time));
                // Received a second after it was generated.
                attributes.SetElementValue("createTime", TimeFuncs.FormatTime(time.AddSeconds(1)));
                Events.Add(new OnBoardEvent(e));
            }

            foreach (var e in root.Elements("Telecommand"))
            {
                DateTime release = startTime.AddSeconds(ParseDouble(e.Attribute("t")));
                // Created and filed a second before its release.
                var tc = new Telecommand
                {
                    releaseTime = release,
                    filingTime = release.AddSeconds(-1),
                    createTime = release.AddSeconds(-1),
                    createId = (uint)e.Attribute("createId"),
                    name = (string)e.Attribute("name"),
                    description = (string)e.Attribute("description"),
                    CommandVerificationStatus = (string)e.Attribute("status"),
                    verifyDetails = (string)e.Attribute("verify"),
                    PUSapid = (ushort)(uint)e.Attribute("apid"),
                    PUSsrcSeqCount = (ushort)(uint)e.Attribute("ssc"),
                    sequenceName = (string)e.Attribute("sequence") ?? string.Empty,
                    dynamicPTVstatus = (string)e.Attribute("ptvD") ?? string.Empty,
                    staticPTVstatus = (string)e.Attribute("ptvS") ?? string.Empty,
                    cevStatus = (string)e.Attribute("cev") ?? string.Empty,
                    sourceType = (string)e.Attribute("sourceType") ?? string.Empty,
                    sourceName = (string)e.Attribute("source") ?? string.Empty,
                    frameCount = (uint?)e.Attribute("frameCount") ?? 0,
                    transmissionMode = e.Attribute("transmissionMode") == null ? TransmissionMode.TM_DC
                        : (TransmissionMode)Enum.Parse(typeof(TransmissionMode), (string)e.Attribute("transmissionMode")),
                };
                if (e.Attribute("exec") != null)
                    tc.executionTime = release.AddSeconds(ParseDouble(e.Attribute("exec")));
                tc.lastUpdateTime = tc.executionTime ?? release;
                tc.relativeOpsValue = (long?)e.Attribute("relativeOps");
                tc.absoluteOpsValue = (long?)e.Attribute("absoluteOps");
                if (e.Attribute("ttObqStatus") != null)
                    tc.ttObqStatus = (TimeTaggedRqstObqStatus)Enum.Parse(typeof(TimeTaggedRqstObqStatus), (string)e.Attribute("ttObqStatus"));
                var parameters = e.Elements("Parameter").Select(p => new TcHistory.Parameter
                {
                    name = (string)p.Attribute("name"),
                    description = (string)p.Attribute("description"),
                    value = (string)p.Attribute("value"),
                    presentation = (string)p.Attribute("presentation"),
                    radix = (string)p.Attribute("radix"),
                    unit = (string)p.Attribute("unit"),
                }).ToArray();
                if (parameters.Length > 0)
                    tc.parameters = parameters;
                Telecommands.Add(tc);
            }
        }
    }

    public partial class ClientManager
    {
        public void RegisterForTcHistoryUpdates()
        {
            Session.TcHistoryRegistered = true;
        }

        public void DeregisterForTcHistoryUpdates()
        {
            Session.TcHistoryRegistered = false;
        }

        public void RequestTcHistories(int[] sliceIds)
        {
            Session.SendTcHistories(sliceIds);
        }

        public string CreatePacketHistoryCache(int paramId, int maxPacketCount, TimeSpan lookbackPeriod, PacketFilter filter)
        {
            return Session.CreatePacketCache(paramId, maxPacketCount, lookbackPeriod, filter);
        }

        public void DisposePacketHistoryCache(string cacheId)
        {
            Session.DisposePacketCache(cacheId);
        }

        public void SetToPreviousPacketTime(string cacheId, DateTime time)
        {
            Session.SetToPreviousPacketTime(cacheId, time);
        }
    }

    /// <summary>A packet cache: the newest packets of one kind that pass the filter, up to the client's clock.</summary>
    public class PacketCache
    {
        public string Id;
        public int ParamId;
        public int MaxPacketCount;
        public TimeSpan LookbackPeriod;
        public PacketFilter Filter;
        public List<Packet> LastSent;
    }

    public partial class ClientSession
    {
        private readonly Dictionary<string, PacketCache> mPacketCaches = new Dictionary<string, PacketCache>();

        /// <summary>The client gets each command as the clock passes its release time.</summary>
        public bool TcHistoryRegistered { get; set; }

        /// <summary>One TcHistoryBlockResponse per block: the commands released in it that the server knows now.</summary>
        public void SendTcHistories(int[] blockIds)
        {
            long wall = DateTime.UtcNow.Ticks;
            foreach (int blockId in blockIds)
            {
                long start = (long)blockId * Server.BlockLengthTicks;
                var commands = mServer.Data.Telecommands
                    .Where(tc => tc.releaseTime.Ticks >= start && tc.releaseTime.Ticks < start + Server.BlockLengthTicks && tc.releaseTime.Ticks <= wall)
                    .ToList();
                Send(PacketFrames.TcHistoryBlock(blockId, commands));
            }
        }

        /// <summary>Makes the cache and sends its packets at once; later updates follow the clock.</summary>
        public string CreatePacketCache(int paramId, int maxPacketCount, TimeSpan lookbackPeriod, PacketFilter filter)
        {
            var cache = new PacketCache
            {
                Id = Guid.NewGuid().ToString(),
                ParamId = paramId,
                MaxPacketCount = maxPacketCount,
                LookbackPeriod = lookbackPeriod,
                Filter = filter
            };
            lock (mLock)
            {
                long wall = DateTime.UtcNow.Ticks;
                mPacketCaches[cache.Id] = cache;
                cache.LastSent = CacheContent(cache, ClockAt(wall), wall);
                Send(PacketFrames.PacketCacheUpdate(cache.Id, cache.LastSent));
            }
            return cache.Id;
        }

        public void DisposePacketCache(string cacheId)
        {
            lock (mLock)
                mPacketCaches.Remove(cacheId);
        }

        /// <summary>
        /// Pauses the clock at the newest packet of the cache that is older than time; the cache
        /// follows at the next tick.
        /// </summary>
        public void SetToPreviousPacketTime(string cacheId, DateTime time)
        {
            lock (mLock)
            {
                PacketCache cache;
                if (!mPacketCaches.TryGetValue(cacheId, out cache))
                    return;
                var previous = cache.LastSent.FirstOrDefault(p => p.filingTime < time);
                if (previous == null)
                    return;
                Mode = UpdateMode.Pause;
                SetPlaybackTime(previous.filingTime.Ticks);
            }
        }

        /// <summary>
        /// The packets of the cache at the clock, newest first: of its kind (only on-board events
        /// are served), known at the wall time, in the lookback period and passed by the filter's
        /// own Apply.
        /// </summary>
        private List<Packet> CacheContent(PacketCache cache, long clock, long wall)
        {
            if (cache.ParamId != OnBoardEvent.PARAMETER_ID)
                return new List<Packet>();
            long earliest = clock - cache.LookbackPeriod.Ticks;
            return mServer.Data.Events
                .Where(e => e.filingTime.Ticks <= clock && e.filingTime.Ticks <= wall && e.filingTime.Ticks > earliest)
                .Where(e => cache.Filter == null || cache.Filter.Apply(e))
                .OrderByDescending(e => e.filingTime)
                .Take(cache.MaxPacketCount)
                .Cast<Packet>()
                .ToList();
        }

        /// <summary>
        /// Called from Tick (under mLock) before the Clock: the commands released since the last
        /// tick, and each packet cache whose packets have changed.
        /// </summary>
        private void TickPackets(long clock, long wall, bool jumped)
        {
            if (TcHistoryRegistered && !jumped)
            {
                foreach (var tc in mServer.Data.Telecommands.Where(tc => tc.releaseTime.Ticks > mLastClock && tc.releaseTime.Ticks <= clock))
                    Send(PacketFrames.TcHistoryUpdate(tc));
            }
            foreach (var cache in mPacketCaches.Values)
            {
                var content = CacheContent(cache, clock, wall);
                if (!content.SequenceEqual(cache.LastSent))
                {
                    cache.LastSent = content;
                    Send(PacketFrames.PacketCacheUpdate(cache.Id, content));
                }
            }
        }
    }

    /// <summary>The data socket frames of the telecommand history and the packet caches.</summary>
    public static class PacketFrames
    {
        private static byte[] Build(DataMessageType type, Action<BinaryWriter> write)
        {
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms, new UTF8Encoding());
            write(bw);
            bw.Flush();
            return Frames.Frame(type, ms.ToArray());
        }

        public static byte[] TcHistoryUpdate(Telecommand tc)
        {
            return Build(DataMessageType.TcHistoryUpdate, tc.Serialize);
        }

        /// <summary>The block id, the number of commands, then the commands back to back.</summary>
        public static byte[] TcHistoryBlock(int blockId, List<Telecommand> commands)
        {
            return Build(DataMessageType.TcHistoryBlockResponse, bw =>
            {
                bw.Write(blockId);
                bw.Write(commands.Count);
                foreach (var tc in commands)
                    tc.Serialize(bw);
            });
        }

        /// <summary>The cache id, the number of packets, then each packet as a length and its serialized form.</summary>
        public static byte[] PacketCacheUpdate(string cacheId, List<Packet> packets)
        {
            return Build(DataMessageType.PacketCacheUpdate, bw =>
            {
                bw.Write(cacheId);
                bw.Write(packets.Count);
                foreach (var packet in packets)
                {
                    var ms = new MemoryStream();
                    var pw = new BinaryWriter(ms, new UTF8Encoding());
                    ((OnBoardEvent)packet).Serialize(pw);
                    pw.Flush();
                    bw.Write((int)ms.Length);
                    bw.Write(ms.ToArray());
                }
            });
        }
    }
}
