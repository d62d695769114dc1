/*
 * Gets the current time from an NTP server. It sends one 48-byte client request over UDP port 123
 * and reads the transmit timestamp from the reply. The result is converted from the 1900-based NTP
 * epoch to local time. On any exception, such as a DNS failure, a reply that takes more than 5 s,
 * or a reply shorter than 48 bytes, it logs a warning and returns DateTime.Now instead.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace Evmevik.Application.UploadBadgeOffline.Utils;

public abstract class NtpTime
{
    public static async Task<DateTime> GetNetworkTimeAsync(string ntpServer)
    {
        try
        {
            var hostEntry = await Dns.GetHostEntryAsync(ntpServer);
            var addresses = hostEntry.AddressList;
            // Only the first resolved address is tried.
            var ipEndPoint = new IPEndPoint(addresses[0], 123);

            using var client = new UdpClient(ipEndPoint.AddressFamily);
            var ntpData = new byte[48];
            ntpData[0] = 0x1B; // Version Number: 3, Mode: Client
            ntpData[1] = 0x04;
            ntpData[2] = 0x03;
            await client.SendAsync(ntpData, ntpData.Length, ipEndPoint);

            // A reply that never comes ends the wait after 5 s, and the local clock is used.
            using var timeout = new CancellationTokenSource(5000);
            var receiveResult = await client.ReceiveAsync(timeout.Token);
            var response = receiveResult.Buffer;

            var responseOffset = 40; // NTP response offset for transmit timestamp
            // The bytes are big-endian: seconds since 1900, followed by a fraction in units of
            // 1/2^32 second.
            var intPart = ((uint)response[responseOffset] << 24) | ((uint)response[responseOffset + 1] << 16) |
                          ((uint)response[responseOffset + 2] << 8) | response[responseOffset + 3];
            var fractPart = ((uint)response[responseOffset + 4] << 24) | ((uint)response[responseOffset + 5] << 16) |
                            ((uint)response[responseOffset + 6] << 8) | response[responseOffset + 7];

            // 2208988800 is the number of seconds from 1900 to 1970. The fraction becomes
            // milliseconds, e.g. 0x80000000 gives 500.
            var milliseconds = (intPart - 2208988800ul) * 1000ul + (fractPart * 1000ul / 0x100000000ul);

            var networkDateTime = (new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).AddMilliseconds(milliseconds);
            return networkDateTime.ToLocalTime();
        }
        catch (Exception e)
        {
            Log.Warning("获取时间异常:{0},服务器地址:{ip}", e.Message, ntpServer);
            return DateTime.Now;
        }
    }
}
