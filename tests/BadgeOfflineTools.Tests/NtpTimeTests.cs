/*
 * Checks GetNetworkTimeAsync against a UDP listener on the loopback NTP port. The method returns
 * the server's transmit timestamp converted to local time. It falls back to the local clock when
 * the host does not resolve, and also when the server never answers.
 */
using System.Net;
using System.Net.Sockets;
using Evmevik.Application.UploadBadgeOffline.Utils;
using Xunit;

namespace BadgeOfflineTools.Tests;

public class NtpTimeTests
{
    [Fact]
    public async Task GetNetworkTime_ReadsTheTransmitTimestamp()
    {
        var sent = new DateTime(2024, 1, 2, 3, 4, 5, 500, DateTimeKind.Utc);
        using var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 123));
        var query = NtpTime.GetNetworkTimeAsync("127.0.0.1");

        var request = await server.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10));
        var reply = new byte[48];
        // These are whole seconds since the NTP epoch, written big-endian at offset 40, the
        // transmit timestamp's seconds field.
        var seconds = (uint)((sent - new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks / TimeSpan.TicksPerSecond);
        BitConverter.GetBytes(seconds).Reverse().ToArray().CopyTo(reply, 40);
        // The fraction field at offset 44 counts units of 2^-32 seconds, so 0x80000000 is half a
        // second, matching the 500 ms in sent.
        BitConverter.GetBytes(0x80000000u).Reverse().ToArray().CopyTo(reply, 44);
        await server.SendAsync(reply, reply.Length, request.RemoteEndPoint);

        Assert.Equal(sent.ToLocalTime(), await query.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task GetNetworkTime_FallsBackToTheLocalClock()
    {
        var time = await NtpTime.GetNetworkTimeAsync("no-such-host.invalid");
        Assert.InRange(time, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));

        // A server that never answers: the query gives up instead of waiting forever.
        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 123));
        time = await NtpTime.GetNetworkTimeAsync("127.0.0.1").WaitAsync(TimeSpan.FromSeconds(30));
        Assert.InRange(time, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
    }
}
