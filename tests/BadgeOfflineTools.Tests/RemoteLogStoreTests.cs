/*
 * Checks that disposing a RemoteLogStore soon after construction, with its client pointed at a
 * loopback port, returns without throwing.
 */
using Evmevik.Application.UploadBadgeOffline;
using Evmevik.Application.UploadBadgeOffline.Service;
using Refit;
using Xunit;

namespace BadgeOfflineTools.Tests;

public class RemoteLogStoreTests
{
    [Fact]
    public void Dispose_WhileTheSendLoopIsSleeping_StopsItWithoutThrowing()
    {
        var store = new RemoteLogStore(RestService.For<IToolHttpApi>("http://127.0.0.1:9"));
        Thread.Sleep(100);
        store.Dispose();
    }
}
