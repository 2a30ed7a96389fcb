/*
 * LiteDB entity for an Amazon S3 connection, currently holding only its document id.
 */
using LiteDB;

namespace PELRELOR.Model.Entities
{
    public class AmazonS3ConnectionData : ILiteEntity
    {
        [BsonId] public ObjectId Id { get; set; } = null!;
    }
}
