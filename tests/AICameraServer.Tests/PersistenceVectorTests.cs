/*
 * Tests ReID vector storage and search, plus the license plate group store, on a fresh
 * PersistenceTestStore per test. Three persons carry person vectors: near on axis 0, middle on
 * axes 0 and 1, far on axis 1. A face at minute 11, whose parent is object 1 (the near person),
 * carries a vector on axis 5. WriteAll stores all four through AddObjectInfo, and StoredVectors
 * reads a person's and face's vectors back through GetREIDs. The tests cover nearest-first
 * similarity search, purging face vectors, blocking face vector writes through the static
 * provider, and plate lookup with unique group names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ObmeLia.Persistence.Contracts;
using ObmeLia.Persistence.Models;
using ObmeLia.Persistence.Modules;
using Xunit;
using static AICameraServer.Tests.PersistenceTestStore;

namespace AICameraServer.Tests
{
    /// <summary>
    /// Same collection as PersistenceEventTests, so no test running at the same time sees the
    /// static face ReID provider set here.
    /// </summary>
    [Collection("persistence")]
    public class PersistenceVectorTests : IDisposable
    {
        private static readonly Guid Camera = Guid.NewGuid();
        private readonly PersistenceTestStore m_store = new PersistenceTestStore();
        private readonly AICameraEvent m_near = Person(1, 10, Vector(0));
        private readonly AICameraEvent m_middle = Person(2, 20, Vector(0, 1));
        private readonly AICameraEvent m_far = Person(3, 30, Vector(1));
        private readonly AICameraEvent m_face;

        public PersistenceVectorTests()
        {
            m_face = Event(Camera, "Face", 11);
            m_face.ParentObjectId = 1;
            m_face.FrontalScore = 80;
            m_face.HasReID = 1;
            m_face.ReIDFeaturesFace = Vector(5);
        }

        /// <summary>
        /// Resets the static provider even if a test failed while it was set, then deletes the
        /// store.
        /// </summary>
        public void Dispose()
        {
            DbManager.SetFaceReIDWriteBlockedProvider(null);
            m_store.Dispose();
        }

        /// <summary>
        /// A zero vector of the person feature length with 1 at each given axis; Vector(0, 1) sets
        /// two of them.
        /// </summary>
        internal static float[] Vector(params int[] axes)
        {
            var vector = new float[PersonVectorModel_1.ReIDFeatureLength];
            foreach (int axis in axes)
            {
                vector[axis] = 1f;
            }

            return vector;
        }

        private static AICameraEvent Person(long objectId, int minute, float[] features)
        {
            var person = Event(Camera, "Person", minute, objectId);
            person.HasReID = 1;
            person.ReIDFeaturesPerson = features;
            return person;
        }

        private void WriteAll()
        {
            // Written in far, near, middle order, so the result order cannot come from insertion
            // order.
            Assert.True(m_store.Db.AddObjectInfo(new List<AICameraEvent> { m_far, m_near, m_middle, m_face }) >= 0);
        }

        private VectorWithGenderModel StoredVectors(AICameraEvent person, AICameraEvent face)
        {
            var request = new REIDRequest
            {
                Guid = person.Guid, FaceGuid = face.Guid, CameraName = Camera, EventDateTime = person.EventDateTime, EventType = "Person"
            };
            // Exactly one stored model is expected for the person and face pair.
            return Assert.Single(m_store.Db.GetREIDs(request, CancellationToken.None));
        }

        [Fact]
        public void SimilaritySearchReturnsPersonsNearestFirstWithTheirFace()
        {
            WriteAll();
            // The query's person vector equals near's and its face vector equals m_face's. Near
            // matches exactly, middle shares one of its two axes, and far shares none.
            var filter = new AIEventsSimilaritySearchFilter { IsCheckedPerson = true, ReIDFeaturesPerson = Vector(0), ReIDFeaturesFace = Vector(5) };

            var rows = ((IDbManager)m_store.Db).GetReIDEventsVectorWithFiltersWithoutBestshot(
                    new List<Guid> { Camera }, Hour, Hour.AddMinutes(59), filter, 10, 10, CancellationToken.None)
                .SelectMany(batch => batch.mainResult).ToList();

            Assert.Equal(new[] { m_near.Guid, m_middle.Guid, m_far.Guid }.Select(g => g.ToString()), rows.Select(r => r.Guid));
            // Near scores 1 to three decimals, and middle must score strictly above far.
            Assert.Equal(1f, rows[0].PersonSimilarity, 3);
            Assert.True(rows[1].PersonSimilarity > rows[2].PersonSimilarity);
            // Near, object 1, is the face's parent, so its row carries the face comparison.
            Assert.Equal(m_face.Guid.ToString(), rows[0].ComparedFaceGuid);
            Assert.True(rows[0].FaceSimilarity > 0.9f);
        }

        [Fact]
        public void FacePurgeLeavesPersonVectors()
        {
            WriteAll();
            Assert.NotNull(StoredVectors(m_near, m_face).ReIDFeaturesFace);

            // Only the face tables are purged; the person vector must read back unchanged.
            Assert.True(m_store.Db.PurgeCurrentFaceVectorTables(CancellationToken.None));

            var stored = StoredVectors(m_near, m_face);
            Assert.Null(stored.ReIDFeaturesFace);
            Assert.Equal(Vector(0), stored.ReIDFeaturesPerson);
        }

        [Fact]
        public void NoFaceVectorIsWrittenWhileFaceReIDIsBlocked()
        {
            // The provider returns true only around WriteAll and is cleared right after, so the
            // reads below run unblocked.
            DbManager.SetFaceReIDWriteBlockedProvider(() => true);
            WriteAll();
            DbManager.SetFaceReIDWriteBlockedProvider(null);

            var stored = StoredVectors(m_near, m_face);
            Assert.Null(stored.ReIDFeaturesFace);
            Assert.NotNull(stored.ReIDFeaturesPerson);
        }

        [Fact]
        public void LicensePlateGroupsAreFoundByPlateAndNamesStayUnique()
        {
            // A separate database file inside the store root, removed along with it.
            var manager = new LicensePlateDbManager(Path.Combine(m_store.Root, "LicensePlate.db"));
            var group = new GroupItem { GroupName = "Staff", EntityState = EntityStates.New };
            group.LicensePlates.Add(new LicensePlate { LicensePlateNumber = "12AB3456", EntityState = EntityStates.New });

            // The group is saved first, then its plates.
            Assert.Equal(0, manager.SaveGroupItem(group));
            Assert.Equal(0, manager.SaveLicensePlates(group));

            Assert.Equal("Staff", Assert.Single(manager.GetGroupItemDetails("12AB3456")).GroupName);
            Assert.Empty(manager.GetGroupItemDetails("99ZZ9999"));
            Assert.Equal("12AB3456", Assert.Single(Assert.Single(manager.GetAllGroupItemDetails()).LicensePlates).LicensePlateNumber);
            Assert.True(manager.CheckForDuplicateGroupName(new GroupItem { GroupName = "Staff" }));
            // A new group with the stored name counts as a duplicate, but the stored group is not
            // its own duplicate.
            Assert.False(manager.CheckForDuplicateGroupName(group));
        }
    }
}
