/*
 * Names the uploadLogs collection; each record carries only an integer Id.
 */
using Evmevik.Application.UploadBadgeOffline.ValueObjects;
using LiteDB;

namespace Evmevik.Application.UploadBadgeOffline.Dto.LiteDbDtos;

[Serializable]
public class LiteDbUploadLogModel
{
    public const string TableName = "uploadLogs";
    public int Id { get; set; }
}
