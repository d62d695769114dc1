/*
 * Checks that ChunkRangeStream reads and seeks only within its window of an inner stream, and that
 * disposing it also disposes the inner stream.
 */
using Evmevik.Application.UploadBadgeOffline.Extensions;
using Xunit;

namespace BadgeOfflineTools.Tests;

public class ChunkRangeStreamTests
{
    [Fact]
    public void ReadsOnlyItsRangeAndSeeksInsideIt()
    {
        var bytes = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
        var inner = new MemoryStream(bytes);
        using (var chunk = new ChunkRangeStream(inner, 10, 20))
        {
            var copy = new MemoryStream();
            chunk.CopyTo(copy);
            Assert.Equal(bytes[10..30], copy.ToArray());
            Assert.Equal(0, chunk.Read(new byte[5], 0, 5));

            // End means the window's end, so 20 minus 5 gives 15, which is inner byte 10 + 15 =
            // 25.
            Assert.Equal(15, chunk.Seek(-5, SeekOrigin.End));
            Assert.Equal(25, chunk.ReadByte());
            // Positions past either end are clamped, so 100 becomes 20, and 20 − 30 becomes 0.
            chunk.Position = 100;
            Assert.Equal(20, chunk.Position);
            chunk.Seek(-30, SeekOrigin.Current);
            Assert.Equal(0, chunk.Position);
            Assert.Equal(10, chunk.ReadByte());
        }

        Assert.False(inner.CanRead);
    }
}
