using Lidgren.Network;
using MasterServerClient;
using MasterServerCommon;

namespace PlainSight
{
    /// <summary>
    /// The game's master-server client. GameInfo is the game this peer hosts (null when it hosts
    /// none); it is what the master server and pinging clients are told.
    /// </summary>
    public class PlainSightNetMasterClient : NetMasterClient<PSNetGameInfo>
    {
        public PSNetGameInfo GameInfo { get; set; }

        public PlainSightNetMasterClient(NetBase network, PSNetGameInfo gameInfo)
            : base(network)
        {
            GameInfo = gameInfo;
        }

        public override PSNetGameInfo GetHostingInfo()
        {
            return GameInfo;
        }

        public override void Output(string str)
        {
            PSLog.Info(str);
        }
    }
}
