/*
 * Requests and results exchanged between the search and report readers and the event databases:
 * filters and query vectors go in, pages of rows with status flags and a resume cursor come out.
 * The page request and the federation request share the session, hour bucket, time range, camera,
 * camera plan, fingerprint, filter and limit fields; the federation one adds FederateRoot. Each
 * result pairs a row list with separate status flags and cursor fields. The federation result also
 * reports the current camera and table indexes.
 */
using System;
using System.Collections.Generic;

namespace ObmeLia.Persistence.Models
{
    /// <summary>
    /// Event type filter of the event report and the search (the IsChecked* choices of the report filter).
    /// </summary>
    public class AIEventsGeneralSearchFilter : AICameraReportFilterBase
    {
    }

    /// <summary>
    /// Query vectors of a ReID similarity search.
    /// </summary>
    public class AIEventsSimilaritySearchFilter
    {
        /// <summary>
        /// The flag and the two vectors are independent properties; nothing in this type ties
        /// IsCheckedPerson to which arrays are set.
        /// </summary>
        public bool IsCheckedPerson { get; set; }
        public float[] ReIDFeaturesPerson { get; set; }
        public float[] ReIDFeaturesFace { get; set; }
    }

    public class AICameraBestshotRequest
    {
        public string EventType { get; set; }
        public DateTime EventDateTime { get; set; }
        /// <summary>
        /// CameraName is a Guid here, as in AICameraEvent, not a display name.
        /// </summary>
        public Guid CameraName { get; set; }
        public long ObjectId { get; set; }
    }

    /// <summary>
    /// Asks for the stored ReID vectors of one Person event (and of its Face).
    /// </summary>
    public class REIDRequest
    {
        public Guid Guid { get; set; }
        public Guid FaceGuid { get; set; }
        public Guid CameraName { get; set; }
        public DateTime EventDateTime { get; set; }
        public string EventType { get; set; }
    }

    public class VectorWithGenderModel
    {
        public float[] ReIDFeaturesPerson { get; set; }
        public float[] ReIDFeaturesFace { get; set; }
        public int GenderPerson { get; set; }
        public int GenderFace { get; set; }
    }

    /// <summary>
    /// The key image of a ReID sub-query.
    /// </summary>
    public class SubQueryKeyValue
    {
        /// <summary>
        /// Properties are get-only and set once here. The arrays are kept by reference, so their
        /// elements can still change through the caller's references.
        /// </summary>
        public SubQueryKeyValue(string guid, float[] reIDFeaturesPerson, float[] reIDFeaturesFace, float faceSimilarity)
        {
            Guid = guid;
            ReIDFeaturesPerson = reIDFeaturesPerson;
            ReIDFeaturesFace = reIDFeaturesFace;
            FaceSimilarity = faceSimilarity;
        }

        public string Guid { get; }
        public float[] ReIDFeaturesPerson { get; }
        public float[] ReIDFeaturesFace { get; }
        public float FaceSimilarity { get; }
    }

    /// <summary>
    /// One page of a search session: one hour bucket, cameras read in the order of the plan.
    /// </summary>
    public class SearchPageReadRequest
    {
        public Guid SessionId { get; set; }
        public string HourBucket { get; set; }
        public DateTime StartDateTime { get; set; }
        public DateTime EndDateTime { get; set; }
        public Guid CameraGuid { get; set; }
        /// <summary>
        /// CameraPlan has no initializer, so it stays null unless the caller sets it, unlike the
        /// Rows lists of the result types.
        /// </summary>
        public List<Guid> CameraPlan { get; set; }
        public string FilterFingerprint { get; set; }
        public AIEventsGeneralSearchFilter Filter { get; set; }
        public int MaximumResultCount { get; set; }
    }

    public class SearchPageReadResult
    {
        /// <summary>
        /// Rows starts as an empty list, so a result that carries only a failure or completion flag
        /// still has a non-null, empty Rows.
        /// </summary>
        public List<PersonFaceVectorEventImgModel> Rows { get; set; } = new List<PersonFaceVectorEventImgModel>();
        /// <summary>
        /// Each status is its own bool, so the type allows any mix of flags; which combinations
        /// occur depends on the code that fills the result.
        /// </summary>
        public bool IsRejected { get; set; }
        public bool IsConnectionFailure { get; set; }
        public bool IsReadFailure { get; set; }
        public bool IsCameraFailure { get; set; }
        public bool IsCameraComplete { get; set; }
        public bool IsSessionComplete { get; set; }
        public string CompletionReason { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// The cursor pair of segment number and row id both default to 0 when the result is
        /// created.
        /// </summary>
        public int CursorSegmentNumber { get; set; }
        public int CursorRowId { get; set; }
    }

    /// <summary>
    /// One batch of a report federation session: one hour bucket, cameras read in the order of the plan.
    /// </summary>
    public class ReportFederationReadRequest
    {
        public Guid SessionId { get; set; }
        public Guid FederateRoot { get; set; }
        public string HourBucket { get; set; }
        public DateTime StartDateTime { get; set; }
        public DateTime EndDateTime { get; set; }
        public Guid CameraGuid { get; set; }
        public List<Guid> CameraPlan { get; set; }
        public string FilterFingerprint { get; set; }
        public AIEventsGeneralSearchFilter Filter { get; set; }
        public int MaximumResultCount { get; set; }
    }

    public class ReportFederationReadResult
    {
        /// <summary>
        /// Holds AICameraEvent rows rather than PersonFaceVectorEventImgModel, and starts empty
        /// like the page result's Rows.
        /// </summary>
        public List<AICameraEvent> Rows { get; set; } = new List<AICameraEvent>();
        /// <summary>
        /// Has the same SessionId, FederateRoot and HourBucket fields as
        /// ReportFederationReadRequest, so a result can be tied to its request by these values
        /// alone.
        /// </summary>
        public Guid SessionId { get; set; }
        public Guid FederateRoot { get; set; }
        public string HourBucket { get; set; }
        public bool IsRejected { get; set; }
        public bool IsConcurrentRead { get; set; }
        public bool IsConnectionFailure { get; set; }
        public bool IsReadFailure { get; set; }
        public bool IsCameraFailure { get; set; }
        public bool IsCameraComplete { get; set; }
        public bool IsSessionComplete { get; set; }
        public bool HasMoreRows { get; set; }
        public string CompletionReason { get; set; }
        public string ErrorMessage { get; set; }
        public int CursorSegmentNumber { get; set; }
        public int CursorRowId { get; set; }
        /// <summary>
        /// CurrentCameraGuid and the three index fields give the read position across the camera
        /// plan and tables. They default to an empty Guid and 0.
        /// </summary>
        public Guid CurrentCameraGuid { get; set; }
        public int CurrentCameraIndex { get; set; }
        public int CurrentTypeTableIndex { get; set; }
        public int CurrentTableIndex { get; set; }
    }
}
