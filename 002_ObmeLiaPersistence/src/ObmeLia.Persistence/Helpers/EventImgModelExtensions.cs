/*
 * Turns a PersonFaceVectorEventImgModel into a PersonFaceVectorSearchDto, and a null model into
 * null. Model fields map one-to-one in constructor order, except that the twelfth argument is
 * always false and the one after IsBestshot is always 0.
 */
using ObmeLia.Persistence.Models;

namespace ObmeLia.Persistence.Helpers {
    public static class EventImgModelExtensions {
        public static PersonFaceVectorSearchDto ToSearchDto(this PersonFaceVectorEventImgModel model) {
            return model == null ? null
                : new PersonFaceVectorSearchDto(
                model.CameraName, model.ObjectId, model.EventDateTime, model.EventTime,
                model.Snapshot, model.CustomTag, model.Hitmap, model.Guid, model.ChildGuid,
                model.HasReID, model.ChildFrontalScore, false, model.VectorVersion,
                model.ReIDFeaturesPerson, model.ReIDFeaturesFace, model.Similarity, model.Gender, model.SourceVector,
                model.PersonGender, model.FaceGender, model.PersonSimilarity, model.FaceSimilarity, model.IsBestshot, 0, model.ComparedFaceGuid);
        }
    }
}
