/*
 * Contract for entities stored in LiteDB, each keyed by an ObjectId document id.
 */
using LiteDB;

namespace PELRELOR.Model.Entities
{
    public interface ILiteEntity
    {
        [BsonId] ObjectId Id { get; set; }
    }
}
