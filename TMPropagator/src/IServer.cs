/*
 * Declares the WCF service contract a client uses to log in, choose live or playback mode,
 * register telemetry parameters and ask for parameter, telecommand and packet histories. Methods
 * that return a value answer directly. A packet history cache is created first, and the ID string
 * it returns is what the dispose and time-setting calls take.
 */
using System;
using System.ServiceModel;

namespace GALNONIX.TMPropagator
{
    /// <summary>
    /// The TMPropagator server's control interface (WCF, net.tcp .../ClientManager). Answers to
    /// the requests that return nothing arrive on the data socket.
    /// </summary>
    [ServiceContract]
    public interface IServer
    {
        [OperationContract]
        int GetClientCount();

        [OperationContract]
        EntityInfo[] GetEntityInfos();

        [OperationContract]
        int GetClientCompatibilityVersion();

        /// <summary>
        /// User name and password are passed as byte arrays named as hashes, alongside the entity
        /// to use and details of the client host.
        /// </summary>
        [OperationContract]
        LoginResult Login(byte[] userNameHash, byte[] passwordHash, string entity, string host, string osVersion);

        [OperationContract]
        void Logout();

        [OperationContract]
        void RequestRoles();

        [OperationContract]
        UpdateMode GetUpdateMode();

        [OperationContract]
        void SetUpdateMode(UpdateMode mode);

        [OperationContract]
        double GetPlaybackSpeed();

        [OperationContract]
        void SetPlaybackSpeed(double speed);

        /// <summary>
        /// Takes the playback position as a raw tick count, unlike SetToPreviousPacketTime, which
        /// takes a DateTime.
        /// </summary>
        [OperationContract]
        void SetPlaybackTime(long ticks);

        [OperationContract]
        string GetDatabaseFilename();

        [OperationContract]
        int GetMaxParameterCount();

        [OperationContract]
        void RegisterParams(string[] names, bool sendDbInfo);

        /// <summary>
        /// Parameters are registered by name but unregistered by integer ID.
        /// </summary>
        [OperationContract]
        void UnregisterParams(int[] ids);

        [OperationContract]
        void RequestParamHistories(int[] sliceIds, int[] paramIds);

        [OperationContract]
        void RequestTmPropParamHistorys(string path, int[] sliceIds);

        [OperationContract]
        void RequestParamHistoryByCount(HistoryByCountRequest request);

        [OperationContract]
        void SelectLiveStream(string streamName);

        [OperationContract]
        void RegisterForTcHistoryUpdates();

        [OperationContract]
        void DeregisterForTcHistoryUpdates();

        [OperationContract]
        void RequestTcHistories(int[] sliceIds);

        [OperationContract]
        string CreatePacketHistoryCache(int paramId, int maxPacketCount, TimeSpan lookbackPeriod, PacketFilter filter);

        [OperationContract]
        void DisposePacketHistoryCache(string cacheId);

        [OperationContract]
        void SetToPreviousPacketTime(string cacheId, DateTime time);
    }
}
