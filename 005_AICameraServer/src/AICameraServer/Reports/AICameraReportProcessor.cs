/*
 * Builds report support for AI camera events: the constructor stores the engine, database managers
 * and live event monitor, creates a camera CGI service, and encodes placeholder thumbnails to PNG
 * bytes once. DetermineGender infers a gender for a similarity query by voting among the nearest
 * matches from the same camera within twelve hours either side of the event, returning the
 * selected gender only when it wins a strict majority.
 */
using AICameraCommon.Filters;
using AICameraServer.LiveEventMonitor;
using AICameraServer.Properties;
using Genetec.Sdk;
using ObmeLia.Persistence.Contracts;
using ObmeLia.Persistence.Helpers;
using ObmeLia.Persistence.Models;
using PriviTec;
using PriviTec.Localization;
using PriviTec.Log;
using PriviTec.Models;
using PriviTec.Network;
using PriviTec.Utils;
using NLog;
using SDKHelper;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Image = System.Drawing.Image;
using Language = PriviTec.Localization.Language;

namespace AICameraServer.Reports
{
    public partial class AICameraReportProcessor
    {
        public AICameraReportProcessor(IEngine engine, IDbManager dbManager, ILicensePlateDbManager licensePlateDbManager, ILiveEventMonitorModule liveEventMonitorModule)
        {
            m_engine = engine;
            m_dbManager = dbManager;
            m_licensePlateDbManager = licensePlateDbManager;
            m_cameraCgiService = new CameraCgiService();
            m_liveEventMonitorModule = liveEventMonitorModule;
            languageInstance = Language.GetInstance();
            // SetDefaultImage runs after every dependency is assigned, so the placeholder byte
            // arrays exist before any other member of this class is used.
            SetDefaultImage();
        }

        ~AICameraReportProcessor()
        {
            m_defaultImage = null;
        }

        private void SetDefaultImage()
        {
            var imgBitmap = Resource1.img_nothumbnail;
            using (var stream = new MemoryStream())
            {
                // Each bitmap is encoded into its own MemoryStream, and ToArray copies the bytes
                // out before the using block disposes the stream.
                imgBitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                m_defaultImage = stream.ToArray();
            }
            imgBitmap = Resource1.icon_thumbnail_NoAuthority_trans_L;
            using (var stream = new MemoryStream())
            {
                imgBitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                m_defaultImageNoPrivilege = stream.ToArray();
            }
            imgBitmap = Resource1.img_soundclassificationthumbnail;
            using (var stream = new MemoryStream())
            {
                imgBitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                m_soundClassificationImage = stream.ToArray();
            }
            imgBitmap = Resource1.img_barcodethumbnail;
            using (var stream = new MemoryStream())
            {
                imgBitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                m_barcodeImage = stream.ToArray();
            }
            imgBitmap.Dispose();
        }

        /// <summary>
        /// Returns selectedGender or GENDER.NONE and no other value. It searches ReID vectors with
        /// the given person and face features and frontal score threshold, ranks the matches by
        /// similarity, and checks whether selectedGender is the majority among them.
        /// </summary>
        private GENDER DetermineGender(Guid cameraGuid, DateTime eventDateTime, GENDER selectedGender, float[] featurePerson, float[] featureFace, int frontalScoreThresholdForMainQuery, int topKResults, string mainQueryKeyImageGuid, CancellationToken ct)
        {
            m_logger.WriteDebug($"DetermineGender - Start for camera: {cameraGuid}, eventTime: {eventDateTime}");

            // The window spans 24 hours around the event; an event at 14:00 searches from 02:00
            // that day to 02:00 the next.
            DateTime startTime = eventDateTime.AddHours(-12);
            DateTime endTime = eventDateTime.AddHours(12);

            // If no gender is selected in the filter, return GENDER.NONE
            if (selectedGender == GENDER.NONE)
            {
                m_logger.WriteDebug("DetermineGender - No gender selected in filter, returning GENDER.NONE");
                return GENDER.NONE;
            }

            // Retrieve data from the camera within the time range that meets the front face score condition
            var cameraGuids = new List<Guid> { cameraGuid };
            var results = new List<ObmeLia.Persistence.Models.PersonFaceVectorSearchDto>();

            var filter = new GenetecSimilaritySearchFilter
            {
                IsCheckedPerson = true,
                ReIDFeaturesPerson = featurePerson,
                ReIDFeaturesFace = featureFace,
                FrontalScore = frontalScoreThresholdForMainQuery,
            };


            // Each yielded item holds its matches in Item1, and all of them are flattened into one
            // list so the ranking below covers every item together.
            foreach (var eventVector in m_dbManager.GetReIDEventsVectorWithFiltersWithoutBestshot(cameraGuids, startTime, endTime, filter, 30, topKResults, ct, false, false))
            {
                foreach (var result in eventVector.Item1)
                {
                    results.Add(result.ToSearchDto());
                }
            }

            m_logger.WriteDebug($"DetermineGender - Retrieved {results.Count} results");

            // Dropping mainQueryKeyImageGuid stops the query image from voting for its own gender,
            // and topKResults is applied again to the flattened list.
            results = results.Where(x=>x.Guid!=mainQueryKeyImageGuid).OrderByDescending(x=>x.Similarity).Take(topKResults).ToList();

            // Count the population of each gender among the retrieved results
            (int genderPopulation, int selectedGenderCnt) = CountGenderPopulation(results, selectedGender);

            m_logger.WriteDebug($"DetermineGender - genderPopulation: {genderPopulation}, selectedGenderCnt: {selectedGenderCnt}");

            // If the selected gender is the majority (population greater than 50%), return the selected gender
            if (genderPopulation != 0 && selectedGenderCnt > genderPopulation / 2)
            {
                m_logger.WriteDebug($"DetermineGender - Gender {selectedGender} is majority, returning {selectedGender}");
                return selectedGender;
            }

            m_logger.WriteDebug("DetermineGender - Gender is not majority, returning GENDER.NONE");
            return GENDER.NONE;
        }
    }
}
