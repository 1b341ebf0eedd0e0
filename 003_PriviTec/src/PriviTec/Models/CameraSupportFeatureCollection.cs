/*
 * Holds a camera's supported features as id and value-list pairs, with an error flag. The
 * constructors copy each feature and its values, so a collection built from another shares no
 * lists with it. FindFeature looks a feature up by id. TrySetValues returns a rebuilt list with
 * one id's values replaced or appended and leaves this collection unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PriviTec.Models
{
    public class CameraSupportFeatureCollection
    {
        public bool HasError { get; set; }
		public List<CameraSupportFeature> CameraSupportFeatureList { get; set; } = new List<CameraSupportFeature>();

		public CameraSupportFeatureCollection()
		{

		}

		public CameraSupportFeatureCollection(CameraSupportFeatureCollection other)
			: this(other.CameraSupportFeatureList, other.HasError)
		{
		}

		public CameraSupportFeatureCollection(List<CameraSupportFeature> cameraSupportFeatureList, bool hasError)
        {
            List<CameraSupportFeature> cameraSupportFeature = null;
            // A null source list leaves the property null, replacing the empty list set by the
            // initializer.
            if (cameraSupportFeatureList != null)
            {
                cameraSupportFeature = new List<CameraSupportFeature>(cameraSupportFeatureList.Count);
                foreach (var item in cameraSupportFeatureList)
                {
                    cameraSupportFeature.Add(new CameraSupportFeature(item));
                }
            }
            this.CameraSupportFeatureList = cameraSupportFeature;
            this.HasError = hasError;
        }

        /// <summary>
        /// Returns the first feature whose Id equals id under ordinal, case-sensitive string
        /// comparison, or null if none matches.
        /// </summary>
        public CameraSupportFeature FindFeature(string id)
        {
            foreach(var item in CameraSupportFeatureList)
            {
                if(item.Id == id)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// The caller must assign the returned list to keep the change. Example: with features
        /// [A:{1}], TrySetValues("B", {2}) gives [A:{1}, B:{2}] and TrySetValues("A", {3}) gives
        /// [A:{3}]. Every entry with a matching id is replaced, and values is copied into the new
        /// feature.
        /// </summary>
        public List<CameraSupportFeature> TrySetValues(string id, List<string> values)
        {
            var newCameraSupportFeatureList = new List<CameraSupportFeature>(CameraSupportFeatureList.Count);

            foreach (var item in CameraSupportFeatureList)
            {
                if (item.Id == id)
                {
                    newCameraSupportFeatureList.Add(new CameraSupportFeature(id, values));
                }
                else
                {
                    newCameraSupportFeatureList.Add(new CameraSupportFeature(item.Id, item.Values));
                }
            }

            // True only if the loop replaced an entry, so the append runs just when id was absent.
            bool exist = newCameraSupportFeatureList.Any(x => x.Id == id);
            if (!exist)
            {
                newCameraSupportFeatureList.Add(new CameraSupportFeature(id, values));
            }

            return newCameraSupportFeatureList;
        }
    }

    public class CameraSupportFeature
    {
        public string Id { get; set; }
        public List<string> Values { get; set; }

        public CameraSupportFeature()
        {
            
        }

		public CameraSupportFeature(CameraSupportFeature other)
			: this(other.Id, other.Values)
		{
		}

		public CameraSupportFeature(string id, List<string> values)
        {
            Id = id;
            List<string> valuesCopy = null;
            if(values != null)
            {
                valuesCopy = new List<string>(values.Count);
                valuesCopy.AddRange(values);
            }
            this.Values = valuesCopy;
        }
    }
}
