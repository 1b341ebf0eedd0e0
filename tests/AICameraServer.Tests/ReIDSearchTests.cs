/*
 * Writes person and face events with hand-built ReID vectors into a ReportSite, then runs the
 * plug-in's first and second ReID search queries and its vector lookup over them. Components are
 * chosen so that each vector has length 1 and a known dot product with the key: (0.8, 0.6) against
 * (1, 0) gives 0.8, above the 0.6 threshold, while (0, 1) gives 0. Events are written first and
 * person ReID is switched on afterwards with EnablePersonReID. The face mode goes into both the
 * role and the cameras through the ReportSite constructor. The federated test compares results
 * read locally with the same data read through a federation root.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using AICameraCommon;
using AICameraCommon.Filters;
using ObmeLia.Persistence.Models;
using PriviTec.Models;
using Xunit;

namespace AICameraServer.Tests
{
    /// <summary>ReID similarity searches asked to the started plug-in (face ReID state is process-wide, hence the collection).</summary>
    [Collection("persistence")]
    public class ReIDSearchTests
    {
        private static readonly DateTime Hour = StartedPlugin.EventHour.AddHours(4);
        /// <summary>
        /// Hex form of a person_v1 attribute word with Gender 2, the shape the plug-in keeps in
        /// CustomTag; every person here carries the same tag.
        /// </summary>
        private static readonly string Tag = new person_v1 { Gender = 2 }.GetUInt64().ToString("X");

        // a unit vector of the ReID length with the given components
        private static float[] Vector(params (int Axis, float Value)[] components)
        {
            // Length comes from PersonVectorModel_1 so the array matches what is stored.
            // Components not given stay zero, so Vector((0, 1f)) is the unit vector on axis 0.
            var vector = new float[PersonVectorModel_1.ReIDFeatureLength];
            foreach (var (axis, value) in components)
            {
                vector[axis] = value;
            }
            return vector;
        }

        private static AICameraEvent Person(Guid camera, int minute, long objectId, float[] vector)
        {
            // Hour lies four hours past EventHour, where the streamed events are, so each search
            // range of one hour holds only the events written here.
            var person = ReportSite.Event(camera, "Person", Hour.AddMinutes(minute), objectId, Tag);
            person.HasReID = 1;
            person.ReIDFeaturesPerson = vector;
            return person;
        }

        private static AICameraEvent Face(AICameraEvent person, float[] vector)
        {
            // The face is stamped one second after its person and gets ObjectId + 100, which keeps
            // it clear of the small person ids used here. ParentObjectId ties it to the person,
            // and FrontalScore 80 clears the 50 frontal threshold set in Filter.
            var face = ReportSite.Event(person.CameraName, "Face", person.EventDateTime.AddSeconds(1), person.ObjectId + 100, new face_v1 { Gender = 2 }.GetUInt64().ToString("X"));
            face.ParentObjectId = person.ObjectId;
            face.FrontalScore = 80;
            face.HasReID = 1;
            face.ReIDFeaturesFace = vector;
            return face;
        }

        /// <summary>
        /// Builds the search filter around key: its person vector, an optional face vector, a 0.6
        /// threshold and up to ten results overall and per gender. The main-query fields identify
        /// key by guid, camera and ticks, and each camera is mapped as its own federation root.
        /// </summary>
        private static GenetecSimilaritySearchFilter Filter(ReportSite site, AICameraEvent key, float[] face) => new GenetecSimilaritySearchFilter
        {
            IsCheckedPerson = true, ReIDFeaturesPerson = key.ReIDFeaturesPerson, ReIDFeaturesFace = face, SimilarityThreshold = 0.6f,
            TopValueCount = 10, TopValueCountForGender = 10, MainQueryKeyImageGuid = key.Guid.ToString(), CameraOfMainQuery = key.CameraName,
            EventDateTimeOfMainQuery = key.EventDateTime.Ticks, FrontalScoreThresholdForMainQuery = 50,
            CameraGuidsByFederateRoot = new SerializableDictionary<Guid, List<Guid>> { { site.Cam1, new List<Guid> { site.Cam1 } }, { site.Cam2, new List<Guid> { site.Cam2 } } }
        };

        /// <summary>
        /// Keeps the rows' order, so comparing the list also checks the ranking.
        /// </summary>
        private static List<Guid> Guids(List<DataRow> rows) => rows.Select(x => (Guid)x["Guid"]).ToList();

        [Fact]
        public void FirstSearchRanksThePersonsEventsAboveTheThresholdAndGetREIDsReturnsTheirVectors()
        {
            using var site = new ReportSite();
            var key = Person(site.Cam1, 10, 1, Vector((0, 1f)));
            var similar = Person(site.Cam2, 20, 2, Vector((0, 0.8f), (1, 0.6f)));
            var other = Person(site.Cam1, 30, 3, Vector((1, 1f)));
            var keyFace = Face(key, Vector((5, 1f)));
            site.Write(key, similar, other, keyFace);
            site.EnablePersonReID();

            var rows = ReportSite.Rows(site.Query(Globals.ReID1stSearchQuery, Filter(site, key, null), Hour));

            // Key matches itself and ranks first; similar (dot 0.8) comes second; other (dot 0)
            // stays under 0.6 and is absent.
            Assert.Equal(new[] { key.Guid, similar.Guid }, Guids(rows));
            Assert.True((float)rows[0]["Similarity"] > (float)rows[1]["Similarity"]);

            var request = new REIDRequest { Guid = key.Guid, FaceGuid = keyFace.Guid, CameraName = site.Cam1, EventDateTime = key.EventDateTime, EventType = "Person" };
            // One request pairing the key's person and face guids yields exactly one row, whose
            // person vector must come back unchanged.
            var vectors = Assert.Single(ReportSite.Rows(site.Query(Globals.GetREIDsQuery, new List<REIDRequest> { request }, Hour)));
            Assert.Equal(key.ReIDFeaturesPerson, (float[])vectors["ReIDFeaturesPerson"]);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SecondSearchRescoresWithTheFaceOfTheChosenResultUnlessFaceReIDIsBlocked(bool faceReID)
        {
            var faceMode = faceReID ? REIDFaceMode.Consented_On : REIDFaceMode.NotConsented_Off;
            // the cameras hold the role's face mode as the start saves it (another one would re-open their streams)
            using var site = new ReportSite(c =>
            {
                c.REIDFaceModeInfo.REIDFaceMode = faceMode;
                c.lstActivateCamera.ForEach(x => x.REIDFaceMode = faceMode);
            });
            var key = Person(site.Cam1, 10, 1, Vector((0, 1f)));
            // body less similar than the next one, but the same face
            var sameFace = Person(site.Cam2, 20, 2, Vector((0, 0.8f), (1, 0.6f)));
            // By body alone, sameBody (dot 0.96) outranks sameFace (dot 0.8). sameFace's face,
            // however, has dot 0.95 with the query face (5, 1), so face similarity is what can
            // move sameFace ahead.
            var sameBody = Person(site.Cam1, 30, 3, Vector((0, 0.96f), (2, 0.28f)));
            site.Write(key, sameFace, sameBody, Face(key, Vector((5, 1f))), Face(sameFace, Vector((5, 0.95f), (6, 0.3122f))));
            site.EnablePersonReID();

            // The query face passed is the same (5, 1) vector as the key's stored face.
            var rows = ReportSite.Rows(site.Query(Globals.ReID2ndSearchQuery, Filter(site, key, Vector((5, 1f))), Hour));

            var order = Guids(rows);
            // All three persons clear the 0.6 body threshold, whatever the face mode.
            Assert.Equal(3, order.Count);
            if (faceReID)
            {
                Assert.True(order.IndexOf(sameFace.Guid) < order.IndexOf(sameBody.Guid));
                Assert.True((float)rows[order.IndexOf(sameFace.Guid)]["FaceSimilarity"] > 0);
            }
            else
            {
                // With face ReID blocked, every row has zero face similarity and no linked face
                // child.
                Assert.All(rows, x => Assert.Equal(0f, (float)x["FaceSimilarity"]));
                Assert.All(rows, x => Assert.Equal(Guid.Empty, (Guid)x["ChildGuid"]));
            }
        }

        [Fact]
        public void SecondSearchWhoseMainQueryIsOnTheFederatedSiteGetsTheLocalPathsProxyFace()
        {
            // Face ReID is consented both in the role and on every camera of each site.
            Action<PluginConfig> consented = c => { c.REIDFaceModeInfo.REIDFaceMode = REIDFaceMode.Consented_On; c.lstActivateCamera.ForEach(x => x.REIDFaceMode = REIDFaceMode.Consented_On); };
            using var parent = new ReportSite(consented);
            // The second site gets its own system id, so the parent can address it as a separate
            // federated system.
            using var child = new ReportSite(consented, "CHILD-SITE");
            var root = Guid.NewGuid();
            // The child's engine is joined to the parent under the root guid; queries naming that
            // root reach the child.
            parent.Started.Engine.Federate(child.Started.Engine, root, "child site");

            // the same persons on a site's camera: P (the main query) shows no face; three persons close to P show the
            // same frontal face, S shows it in other clothes, R is another person
            GenetecSimilaritySearchFilter Stream(ReportSite site, Guid searchRoot)
            {
                var key = Person(site.Cam1, 10, 1, Vector((0, 1f)));
                // Dot products with the key are 0.95, 0.94, 0.93 and 0.7, the last being S. The
                // extra person at minute 50 (R) has 0.55, under the 0.6 threshold.
                var faces = new[] { Person(site.Cam1, 20, 2, Vector((0, 0.95f), (1, 0.3122f))), Person(site.Cam1, 25, 3, Vector((0, 0.94f), (2, 0.3412f))),
                    Person(site.Cam1, 30, 4, Vector((0, 0.93f), (3, 0.3676f))), Person(site.Cam1, 40, 5, Vector((0, 0.7f), (4, 0.7141f))) };
                // Each of the four near persons gets the same (9, 1) face; the key P is written
                // with no face.
                site.Write(faces.Select(x => Face(x, Vector((9, 1f)))).Concat(faces).Append(key).Append(Person(site.Cam1, 50, 6, Vector((0, 0.55f), (5, 0.8352f)))).ToArray());
                site.EnablePersonReID();
                var filter = Filter(site, key, null);
                // The camera map is narrowed to one entry. On the parent the root is its own
                // camera guid; on the child it is the federation root guid.
                filter.CameraGuidsByFederateRoot = new SerializableDictionary<Guid, List<Guid>> { { searchRoot, new List<Guid> { site.Cam1 } } };
                return filter;
            }
            // Projects object id, both similarities and query type without guids, so results from
            // the two sites, which wrote different guids, can be compared value for value.
            static List<(long, float, float, int)> Results(List<DataRow> rows) => rows.Select(x => ((long)x["ObjectId"], (float)x["Similarity"], (float)x["FaceSimilarity"], (int)x["QueryType"])).ToList();

            var local = Results(ReportSite.Rows(parent.Query(Globals.ReID2ndSearchQuery, Stream(parent, parent.Cam1), Hour)));
            // The child's data is queried through the parent, addressed by the federation root.
            var federated = Results(ReportSite.Rows(parent.Query(Globals.ReID2ndSearchQuery, Stream(child, root), Hour)));

            // the main query's results rescored with the proxy face, on either site
            Assert.All(local, x => Assert.Equal(2, x.Item4));
            // Equality covers order as well as values, so the federated path must rank and rescore
            // exactly as the local one.
            Assert.Equal(local, federated);
        }
    }
}
