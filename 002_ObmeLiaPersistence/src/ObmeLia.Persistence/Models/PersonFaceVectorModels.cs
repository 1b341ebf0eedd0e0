/*
 * Carry one Person event row together with its ReID vectors, genders and similarity scores.
 * PersonFaceVectorEventImgModel is the DbModel shape that rows are read into.
 * PersonFaceVectorSearchDto holds the same values plus DisableFaceEvents and QueryType, but has no
 * Id or EventType. Each has a parameterless constructor for filling properties one by one and a
 * positional constructor that assigns every parameter to the like-named property. Neither copies
 * the float arrays it receives, so an object and whatever it was built from share the same vector
 * buffers.
 */
using System;

namespace ObmeLia.Persistence.Models
{
    /// <summary>
    /// A Person event row of a search or ReID similarity search, with the similarities of its person and face vectors.
    /// </summary>
    public class PersonFaceVectorEventImgModel : DbModel
    {
        /// <summary>
        /// Leaves every property at its default: null strings and arrays, zero numbers,
        /// DateTime.MinValue. The object can then be filled property by property.
        /// </summary>
        public PersonFaceVectorEventImgModel()
        {
        }

        /// <summary>
        /// Parameter order differs from property order: hasReID comes before childFrontalScore,
        /// gender before sourceVector, and isBestshot near the end. Positional calls must follow
        /// this list. Id and EventType are not parameters, so they stay 0 and null.
        /// </summary>
        public PersonFaceVectorEventImgModel(string cameraName, long objectId, DateTime eventDateTime, string eventTime,
            string snapshot, string customTag, string hitmap, string guid, string childGuid, int hasReID,
            int childFrontalScore, string vectorVersion, float[] reIDFeaturesPerson, float[] reIDFeaturesFace,
            float similarity, int gender, string sourceVector, int personGender, int faceGender,
            float personSimilarity, float faceSimilarity, int isBestshot, string comparedFaceGuid)
        {
            CameraName = cameraName;
            ObjectId = objectId;
            EventDateTime = eventDateTime;
            EventTime = eventTime;
            Snapshot = snapshot;
            CustomTag = customTag;
            Hitmap = hitmap;
            Guid = guid;
            ChildGuid = childGuid;
            HasReID = hasReID;
            ChildFrontalScore = childFrontalScore;
            VectorVersion = vectorVersion;
            // Both vectors are stored by reference, so later writes into the caller's arrays show
            // up in this row and the reverse.
            ReIDFeaturesPerson = reIDFeaturesPerson;
            ReIDFeaturesFace = reIDFeaturesFace;
            Similarity = similarity;
            Gender = gender;
            SourceVector = sourceVector;
            PersonGender = personGender;
            FaceGender = faceGender;
            PersonSimilarity = personSimilarity;
            FaceSimilarity = faceSimilarity;
            IsBestshot = isBestshot;
            ComparedFaceGuid = comparedFaceGuid;
        }

        public int Id { get; set; }
        public string Guid { get; set; }
        public string ChildGuid { get; set; }
        public long ObjectId { get; set; }
        public string CameraName { get; set; }
        public DateTime EventDateTime { get; set; }
        public string EventTime { get; set; }
        public string EventType { get; set; }
        public string CustomTag { get; set; }
        public string Snapshot { get; set; }
        public string Hitmap { get; set; }
        public int HasReID { get; set; }
        public int ChildFrontalScore { get; set; }
        public string VectorVersion { get; set; }
        public int IsBestshot { get; set; }
        public float[] ReIDFeaturesPerson { get; set; }
        public float[] ReIDFeaturesFace { get; set; }
        public float Similarity { get; set; }
        public int Gender { get; set; }
        public string SourceVector { get; set; }
        public int PersonGender { get; set; }
        public int FaceGender { get; set; }
        public float PersonSimilarity { get; set; }
        public float FaceSimilarity { get; set; }
        public string ComparedFaceGuid { get; set; }

        /// <summary>
        /// MemberwiseClone gives the clone its own scalar and string slots to reassign, but both
        /// ReID arrays stay shared with the original. Writing into an element changes what the
        /// original sees too.
        /// </summary>
        public PersonFaceVectorEventImgModel ShallowClone()
        {
            return (PersonFaceVectorEventImgModel)MemberwiseClone();
        }
    }

    /// <summary>
    /// A ReID search result as the report processors rank and send it.
    /// </summary>
    public class PersonFaceVectorSearchDto
    {
        /// <summary>
        /// Leaves DisableFaceEvents false, QueryType 0 and every reference property null until set.
        /// </summary>
        public PersonFaceVectorSearchDto()
        {
        }

        /// <summary>
        /// Unlike the model constructor, disableFaceEvents sits after childFrontalScore and
        /// queryType sits after isBestshot. Building a DTO from a model with positional arguments
        /// therefore needs each argument placed by name or checked one by one.
        /// </summary>
        public PersonFaceVectorSearchDto(string cameraName, long objectId, DateTime eventDateTime, string eventTime,
            string snapshot, string customTag, string hitmap, string guid, string childGuid, int hasReID,
            int childFrontalScore, bool disableFaceEvents, string vectorVersion, float[] reIDFeaturesPerson,
            float[] reIDFeaturesFace, float similarity, int gender, string sourceVector, int personGender,
            int faceGender, float personSimilarity, float faceSimilarity, int isBestshot, int queryType,
            string comparedFaceGuid)
        {
            CameraName = cameraName;
            ObjectId = objectId;
            EventDateTime = eventDateTime;
            EventTime = eventTime;
            Snapshot = snapshot;
            CustomTag = customTag;
            Hitmap = hitmap;
            Guid = guid;
            ChildGuid = childGuid;
            HasReID = hasReID;
            ChildFrontalScore = childFrontalScore;
            DisableFaceEvents = disableFaceEvents;
            VectorVersion = vectorVersion;
            // Arrays are kept by reference here too, so a DTO built from a model row shares that
            // row's vectors.
            ReIDFeaturesPerson = reIDFeaturesPerson;
            ReIDFeaturesFace = reIDFeaturesFace;
            Similarity = similarity;
            Gender = gender;
            SourceVector = sourceVector;
            PersonGender = personGender;
            FaceGender = faceGender;
            PersonSimilarity = personSimilarity;
            FaceSimilarity = faceSimilarity;
            IsBestshot = isBestshot;
            QueryType = queryType;
            ComparedFaceGuid = comparedFaceGuid;
        }

        public string CameraName { get; set; }
        public long ObjectId { get; set; }
        public DateTime EventDateTime { get; set; }
        public string EventTime { get; set; }
        public string Snapshot { get; set; }
        public string CustomTag { get; set; }
        public string Hitmap { get; set; }
        public string Guid { get; set; }
        public string ChildGuid { get; set; }
        public int HasReID { get; set; }
        public int ChildFrontalScore { get; set; }
        public bool DisableFaceEvents { get; set; }
        public string VectorVersion { get; set; }
        public float[] ReIDFeaturesPerson { get; set; }
        public float[] ReIDFeaturesFace { get; set; }
        public float Similarity { get; set; }
        public int Gender { get; set; }
        public string SourceVector { get; set; }
        public int PersonGender { get; set; }
        public int FaceGender { get; set; }
        public float PersonSimilarity { get; set; }
        public float FaceSimilarity { get; set; }
        public int IsBestshot { get; set; }
        public int QueryType { get; set; }
        public string ComparedFaceGuid { get; set; }
    }
}
