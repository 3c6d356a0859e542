// Stand-in for the TMPropagator server, which this project cannot have: its WCF control interface.
using System;
using System.Linq;
using System.ServiceModel;
using System.Text;

namespace GALNONIX.TMPropagator.StandInServer
{
    /// <summary>
    /// IServer, one instance per WCF session. Login ties the instance to a ClientSession, whose
    /// data socket carries the answers of the calls that return nothing.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public partial class ClientManager : IServer
    {
        /// <summary>
        /// The client accepts any code up to 9 except 2 to 8 (those name older client releases);
        /// 9 is the version this client speaks.
        /// </summary>
        public const int ClientCompatibilityVersion = 9;

        private ClientSession mSession;

        private static Server Server => Server.Instance;

        private ClientSession Session
        {
            get
            {
                if (mSession == null || mSession.IsClosed)
                    throw new FaultException("Not logged in");
                return mSession;
            }
        }

        public int GetClientCount()
        {
            return Server.SessionCount;
        }

        public EntityInfo[] GetEntityInfos()
        {
            return Server.Data.Entities
                .Select(e => new EntityInfo { name = e.Name, entityType = EntityType.TM, enabled = true })
                .ToArray();
        }

        public int GetClientCompatibilityVersion()
        {
            return ClientCompatibilityVersion;
        }

        /// <summary>
        /// The user name comes as the UTF-8 bytes of the Base64 of its UTF-8 bytes, the password as
        /// the SHA-256 of its UTF-8 bytes.
        /// </summary>
        public LoginResult Login(byte[] userNameHash, byte[] passwordHash, string entity, string host, string osVersion)
        {
            string userName = Encoding.UTF8.GetString(Convert.FromBase64String(Encoding.UTF8.GetString(userNameHash)));
            LoginResult result = CheckLogin(userName, passwordHash, entity);
            ServerLog.Add(result == LoginResult.Ok ? "Info" : "Warning", "ClientManager",
                string.Format("login of {0} to {1} from {2} ({3}): {4}", userName, entity, host, osVersion, result));
            if (result != LoginResult.Ok)
                return result;

            mSession?.Close();
            var session = new ClientSession(Server, Server.Data.FindUser(userName), Server.Data.FindEntity(entity));
            session.OSVersion = osVersion;
            mSession = session;
            OperationContext.Current.Channel.Closed += (s, e) => session.Close();
            OperationContext.Current.Channel.Faulted += (s, e) => session.Close();
            Server.AddSession(session);

            session.Send(Frames.GatewayStatus(GatewayStatus.Running));
            session.Send(Frames.Streams2(Server.Data.DefaultStreamName, Server.Data.Streams));
            foreach (var alert in Server.Data.SystemAlerts)
                session.Send(Frames.SystemAlert(alert));
            return LoginResult.Ok;
        }

        private static LoginResult CheckLogin(string userName, byte[] passwordHash, string entity)
        {
            var user = Server.Data.FindUser(userName);
            if (user == null)
                return LoginResult.InvalidUsername;
            if (!user.ValidatePasswordHash(passwordHash))
                return LoginResult.InvalidPassword;
            if (!user.Enabled)
                return LoginResult.AccountDisabled;
            if (Server.Data.FindEntity(entity) == null)
                return LoginResult.UnknownSatelliteEntity;
            if (!user.IsEntityAllowed(entity))
                return LoginResult.NotAllowedToAccessSatelliteEntity;
            return LoginResult.Ok;
        }

        public void Logout()
        {
            mSession?.Close();
            mSession = null;
        }

        public void RequestRoles()
        {
            var session = Session;
            session.Send(Frames.Roles(session.User.GetRolesForEntity(session.Entity.Name)));
        }

        public UpdateMode GetUpdateMode()
        {
            return Session.Mode;
        }

        public void SetUpdateMode(UpdateMode mode)
        {
            Session.Mode = mode;
        }

        public double GetPlaybackSpeed()
        {
            return Session.Speed;
        }

        public void SetPlaybackSpeed(double speed)
        {
            Session.Speed = speed;
        }

        public void SetPlaybackTime(long ticks)
        {
            Session.SetPlaybackTime(ticks);
        }

        public string GetDatabaseFilename()
        {
            return Session.Entity.DatabaseFile;
        }

        public int GetMaxParameterCount()
        {
            return Server.Data.MaxParameterCount;
        }

        public void RegisterParams(string[] names, bool sendDbInfo)
        {
            Session.RegisterParams(names, sendDbInfo);
        }

        public void UnregisterParams(int[] ids)
        {
            Session.UnregisterParams(ids);
        }

        public void RequestParamHistories(int[] sliceIds, int[] paramIds)
        {
            Session.SendHistories(sliceIds, paramIds);
        }

        /// <summary>
        /// The streams go out again, so that the client's stream activity follows the stream it
        /// now shows.
        /// </summary>
        public void SelectLiveStream(string streamName)
        {
            Session.Send(Frames.Streams2(Server.Data.DefaultStreamName, Server.Data.Streams));
        }

        public void RequestTmPropParamHistorys(string path, int[] sliceIds)
        {
            var session = Session;
            foreach (int sliceId in sliceIds)
                session.Send(Server.Monitoring.TmPropHistory(path, sliceId));
        }

        public void RequestParamHistoryByCount(HistoryByCountRequest request)
        {
            var session = Session;
            session.Send(HistoryByCount.Response(session, Server.Data.FindParam(request.ParamId), request));
        }

        // Telecommand history and packet caches: PacketHistory.cs.
    }
}
