/*
 * Holds one camera's settings together with the list of features it reports, and can deep-copy
 * them down to each feature's value list. CameraInfo owns one CameraSupportFeatureCollection,
 * which owns CameraSupportFeature items keyed by a string Id. Copying a CameraInfo copies the
 * collection, which in turn copies each feature. FindFeature and TrySetValues look features up by
 * exact Id, so a parser can add features first and attach their allowed values later.
 */
namespace AICameraCommon
{
    using System;
    using System.Collections.Generic;

    public class CameraInfo
    {
        public Guid Guid { get; set; }
        public string UserId { get; set; } = null;
        public string Password { get; set; }
        public uint RtspPort { get; set; }
        public string AuxCommands { get; set; }
        public CameraSupportFeatureCollection CameraSupportFeatureCollection { get; set; }
        public bool IsAIChannel { get; set; }
        public bool UseAISearch { get; set; }
        public int UseFisheyeRotation { get; set; }

        /// <summary>
        /// Strings and value fields are shared as they are, since strings are immutable. Only the
        /// feature collection is rebuilt, so editing a feature's Values on the copy leaves the
        /// original untouched. A null collection stays null in the copy.
        /// </summary>
        public CameraInfo DeepCopy()
        {
            CameraSupportFeatureCollection cameraSupportFeatureCollectionCopy = null;
            if (CameraSupportFeatureCollection != null)
            {
                cameraSupportFeatureCollectionCopy = CameraSupportFeatureCollection.DeepCopy();
            }

            return new CameraInfo
            {
                Guid = Guid,
                UserId = UserId,
                Password = Password,
                RtspPort = RtspPort,
                AuxCommands = AuxCommands,
                CameraSupportFeatureCollection = cameraSupportFeatureCollectionCopy,
                IsAIChannel = IsAIChannel,
                UseAISearch = UseAISearch,
                UseFisheyeRotation = UseFisheyeRotation
            };
        }
    }

    public class CameraSupportFeatureCollection
    {
        /// <summary>
        /// A null list stays null in the copy rather than taking the empty default, because the
        /// initializer below assigns it explicitly. Each feature is copied through its own
        /// DeepCopy.
        /// </summary>
        public CameraSupportFeatureCollection DeepCopy()
        {
            List<CameraSupportFeature> cameraSupportFeatureListCopy = null;
            if (CameraSupportFeatureList != null)
            {
                cameraSupportFeatureListCopy = new List<CameraSupportFeature>(CameraSupportFeatureList.Count);
                foreach (var featureItem in CameraSupportFeatureList)
                {
                    cameraSupportFeatureListCopy.Add(featureItem.DeepCopy());
                }
            }

            return new CameraSupportFeatureCollection
            {
                CameraSupportFeatureList = cameraSupportFeatureListCopy
            };
        }

        public bool HasError { get; set; } = false;

        /// <summary>
        /// Starts empty. FindFeature and TrySetValues enumerate it directly, so it must not be null
        /// when they run.
        /// </summary>
        public List<CameraSupportFeature> CameraSupportFeatureList { get; set; } = new List<CameraSupportFeature>();

        /// <summary>
        /// Linear scan using case-sensitive ordinal equality. When Ids repeat it returns the first
        /// match, and it returns null when none matches.
        /// </summary>
        public CameraSupportFeature FindFeature(string Id)
        {
            foreach (CameraSupportFeature feature in CameraSupportFeatureList)
            {
                if (feature.Id ==  Id)
                {
                    return feature;
                }
            }

            return null;
        }

        /// <summary>
        /// Only the first feature with a matching Id is changed, and that feature keeps a reference
        /// to the caller's list, not a copy. Returns false and changes nothing when no feature has
        /// that Id.
        /// </summary>
        public bool TrySetValues(string Id, List<string> Values)
        {
            foreach (CameraSupportFeature feature in CameraSupportFeatureList)
            {
                if (feature.Id == Id)
                {
                    feature.Values = Values;
                    return true;
                }
            }

            return false;
        }
    }

    public class CameraSupportFeature
    {
        public string Id { get; set; }
        public List<string> Values { get; set; }

        /// <summary>
        /// Values is copied into a new list so the two features can be edited independently; null
        /// stays null.
        /// </summary>
        public CameraSupportFeature DeepCopy()
        {
            List<string> valuesCopy = null;
            if (Values != null)
            {
                valuesCopy = new List<string>(Values.Count);
                valuesCopy.AddRange(Values);
            }

            return new CameraSupportFeature
            {
                Id = Id, 
                Values = valuesCopy
            };
        }
    }
}
