/*
 * Checks how Size is shown: byte counts become KB, MB or GB, and other text stays as given. The
 * 1000.00 KB case stays in KB, while 1001 KB already shows as 0.98 MB.
 */
using System.Globalization;
using Evmevik.Application.UploadBadgeOffline.Dto;
using Xunit;

namespace BadgeOfflineTools.Tests;

public class DataGridItemDtoTests
{
    [Theory]
    [InlineData("1024000", "1000.00 KB")]
    [InlineData("1025024", "0.98 MB")]
    [InlineData("1048576000", "1000.00 MB")]
    [InlineData("2147483648", "2.00 GB")]
    [InlineData("已删除", "已删除")]
    public void Size_ShowsBytesInKbMbOrGbAndOtherTextUnchanged(string raw, string shown)
    {
        // Invariant culture fixes the decimal point.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Assert.Equal(shown, new DataGridItemDto { Size = raw }.Size);
    }
}
