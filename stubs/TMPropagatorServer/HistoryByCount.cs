// Stand-in for the TMPropagator server, which this project cannot have: history by count.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace GALNONIX.TMPropagator.StandInServer
{
    /// <summary>
    /// RequestParamHistoryByCount: the last MaxCount samples of the parameter with
    /// LatestTime - MaxLookback &lt; time &lt;= LatestTime that the server holds, in time order,
    /// in one HistoryByCountResponse that repeats the request.
    /// </summary>
    public static class HistoryByCount
    {
        public static byte[] Response(ClientSession session, ParamDef param, HistoryByCountRequest req)
        {
            var samples = new List<SampleDef>();
            if (param != null && session.User.IsTmParamAuthorised(session.Entity.Name, param.Name))
            {
                long wall = DateTime.UtcNow.Ticks;
                long latest = req.LatestTime.Ticks;
                samples = param.Between(latest - req.MaxLookback.Ticks, latest).Where(s => s.IsKnownAt(wall)).ToList();
                if (samples.Count > req.MaxCount)
                    samples = samples.GetRange(samples.Count - req.MaxCount, req.MaxCount);
            }

            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms, new UTF8Encoding());
            bw.Write(req.RequestId);
            bw.Write(req.ParamId);
            bw.Write(req.LatestTime.Ticks);
            bw.Write(req.MaxCount);
            bw.Write(req.MaxLookback.Ticks);
            bw.Write(samples.Count);
            foreach (var s in samples)
            {
                bw.Write(s.Time);
                Frames.WriteValue(bw, s.ValueType, s.Value);
                Frames.WriteValue(bw, s.RawType, s.RawValue);
                bw.Write((int)s.Status);
            }
            bw.Flush();
            return Frames.Frame(DataMessageType.HistoryByCountResponse, ms.ToArray());
        }
    }
}
