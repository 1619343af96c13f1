using System.Collections.Generic;

namespace JalnoTec.Classes
{
    /// <summary>The relay's GetLiveData reply, as far as the client reads it.</summary>
    public class Root
    {
        public ResponseInfoMap ResponseInfoMap { get; set; }
    }

    public class ResponseInfoMap
    {
        public GuestSessionInfo GuestSessionInfo { get; set; }
    }

    public class GuestSessionInfo
    {
        public List<Session> Sessions { get; set; }
    }

    public class Session
    {
        public string SessionID { get; set; }
        public string Code { get; set; }
        public List<ActiveConnection> ActiveConnections { get; set; }
    }

    /// <summary>ProcessType 1 is a technician's host connection.</summary>
    public class ActiveConnection
    {
        public int ProcessType { get; set; }
        public string ParticipantName { get; set; }
    }
}
