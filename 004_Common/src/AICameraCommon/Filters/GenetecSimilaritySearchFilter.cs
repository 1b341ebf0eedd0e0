using ObmeLia.Persistence.Models;
using PriviTec.Models;
using System;
using System.Collections.Generic;

namespace AICameraCommon.Filters
{
    /// <summary>
    /// Filter of a ReID similarity search (first and second search, and their federated queries):
    /// the query vectors of the main query key image plus the thresholds and counts of the main and sub queries.
    /// </summary>
    public class GenetecSimilaritySearchFilter : AIEventsSimilaritySearchFilter
    {
        public GENDER SelectedGender { get; set; }
        public string CustomTag { get; set; }

        #region Main query
        public string MainQueryKeyImageGuid { get; set; }
        public Guid CameraOfMainQuery { get; set; }
        public long EventDateTimeOfMainQuery { get; set; }  // UTC ticks
        public int FrontalScoreThresholdForMainQuery { get; set; }
        public int FrontalScore { get; set; }
        public float SimilarityThreshold { get; set; }
        public int TopValueCount { get; set; }
        public int TopValueCountForGender { get; set; }
        #endregion

        #region Sub query
        public int SubqueryCount { get; set; }
        public int SubqueryFaceThreshold { get; set; }
        public int SubqueryPersonThreshold { get; set; }
        public int FrontalScoreThresholdForSubQuery { get; set; }
        public bool SubQueryKeyOnTop { get; set; }
        #endregion

        #region Federation
        public string PluginSender { get; set; }
        public SerializableDictionary<Guid, List<Guid>> CameraGuidsByFederateRoot { get; set; }
        #endregion
    }
}
