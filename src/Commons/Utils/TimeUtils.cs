using System;
using System.Net;
using System.Net.Sockets;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class TimeUtils
    {
        /// <summary>Milliseconds since the Unix epoch, UTC; used to name output files.</summary>
        public static long UtcNowTimestamp()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Offset of the NTP time (SNTP, server named by "general.ntpServer") from the local clock.
        /// With no server set, or when it does not answer within two seconds, the offset is zero.
        /// </summary>
        public static TimeSpan GetNTPTimeDiff()
        {
            var server = TaConfigurationFile.Instance.ReadString("general.ntpServer");
            if (string.IsNullOrWhiteSpace(server))
            {
                return TimeSpan.Zero;
            }
            try
            {
                var request = new byte[48];
                request[0] = 0x1B; // LI 0, version 3, client mode
                using (var udp = new UdpClient())
                {
                    udp.Client.ReceiveTimeout = 2000;
                    udp.Connect(server, 123);
                    udp.Send(request, request.Length);
                    IPEndPoint remote = null;
                    var reply = udp.Receive(ref remote);
                    ulong seconds = (ulong)reply[40] << 24 | (ulong)reply[41] << 16 | (ulong)reply[42] << 8 | reply[43];
                    ulong fraction = (ulong)reply[44] << 24 | (ulong)reply[45] << 16 | (ulong)reply[46] << 8 | reply[47];
                    var ntpTime = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)
                        .AddMilliseconds(seconds * 1000 + fraction * 1000 / 0x100000000L);
                    return ntpTime - DateTime.UtcNow;
                }
            }
            catch (Exception)
            {
                return TimeSpan.Zero;
            }
        }
    }
}
