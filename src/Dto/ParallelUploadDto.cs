/*
 * Describes one chunk of a parallel upload: URL, start and end offsets, uploaded size, order, and
 * internal error and completion flags.
 */
namespace Evmevik.Application.UploadBadgeOffline.Dto;

public class ParallelUploadDto
{
    public string Url { get; set; }
    public long Start { get; set; }
    public long End { get; set; }
    public long UploadSize { get; set; }
    public int Order { get; set; }
    internal bool HasError{ get; set; }
    internal bool IsCompleted{ get; set; }
}
