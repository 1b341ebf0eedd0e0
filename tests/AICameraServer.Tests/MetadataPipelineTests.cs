using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CameraStandIn;
using PriviTec.Contracts;
using PriviTec.MetadataModule;
using PriviTec.Models;
using Xunit;

namespace AICameraServer.Tests
{
    public class MetadataPipelineTests
    {
        /// <summary>
        /// Opening tag shared by every XML below, declaring the tt, bd, fc and wsnt prefixes they
        /// use; each constant closes it itself.
        /// </summary>
        private const string Root = "<tt:MetadataStream xmlns:tt=\"http://www.onvif.org/ver10/schema\" xmlns:bd=\"http://www.onvif.org/ver20/analytics/humanbody\" "
            + "xmlns:fc=\"http://www.onvif.org/ver20/analytics/humanface\" xmlns:wsnt=\"http://docs.oasis-open.org/wsn/b-2\">";

        // 1765360800000 ms = 2025-12-10T10:00:00Z, read from the ImageRef file name
        private const string PersonAndFace = Root + @"<tt:VideoAnalytics><tt:Frame UtcTime=""2025-12-10T10:00:00.000Z"">
  <tt:Transformation><tt:Translate x=""-1.0"" y=""1.0""/><tt:Scale x=""0.0025"" y=""-0.0044""/></tt:Transformation>
  <tt:Object ObjectId=""42""><tt:Appearance>
    <tt:Shape><tt:BoundingBox left=""100"" top=""50"" right=""200"" bottom=""300""/></tt:Shape>
    <tt:Class><tt:Type>Human</tt:Type></tt:Class>
    <tt:ImageRef>/snapshot/View1/obj_42_1765360800000.jpg</tt:ImageRef>
    <tt:ReID Version=""1.0"" Type=""Person"" Samples=""2"" BytesPerSample=""2"" Endianness=""Little"">ADwAOA==</tt:ReID>
    <tt:HumanBody><bd:Gender>Male</bd:Gender><bd:Clothing>
      <bd:Tops><tt:Color><tt:ColorCluster><tt:ColorString>Black</tt:ColorString></tt:ColorCluster></tt:Color></bd:Tops>
      <bd:Bottoms><tt:Color><tt:ColorCluster><tt:ColorString>Blue</tt:ColorString></tt:ColorCluster></tt:Color></bd:Bottoms>
    </bd:Clothing></tt:HumanBody>
  </tt:Appearance></tt:Object>
  <tt:Object ObjectId=""43"" Parent=""42""><tt:Appearance>
    <tt:Class><tt:Type>Face</tt:Type></tt:Class>
    <tt:ImageRef>/snapshot/View1/obj_43_1765360800000.jpg</tt:ImageRef>
    <tt:HumanFace><fc:Gender>Female</fc:Gender><fc:AgeType>Adult</fc:AgeType>
      <fc:Accessory><fc:Opticals><fc:Wear>true</fc:Wear></fc:Opticals><fc:Mask><fc:Wear>false</fc:Wear></fc:Mask></fc:Accessory></tt:HumanFace>
  </tt:Appearance></tt:Object>
</tt:Frame></tt:VideoAnalytics></tt:MetadataStream>";

        /// <summary>
        /// A RuleEngine/SoundClassification notification with State true, class Scream, an AudioURI
        /// on the camera and a score. The event time asserted in the sound test comes from its
        /// UtcTime.
        /// </summary>
        private const string SoundEvent = Root + @"<tt:Event><wsnt:NotificationMessage>
  <wsnt:Topic>tns1:RuleEngine/SoundClassification</wsnt:Topic>
  <wsnt:Message><tt:Message UtcTime=""2025-12-10T10:00:01.500Z""><tt:Data>
    <tt:SimpleItem Name=""State"" Value=""true""/><tt:SimpleItem Name=""ClassTypes"" Value=""Scream""/>
    <tt:SimpleItem Name=""AudioURI"" Value=""/sound/scream.wav""/><tt:SimpleItem Name=""Score"" Value=""80""/>
  </tt:Data></tt:Message></wsnt:Message>
</wsnt:NotificationMessage></tt:Event></tt:MetadataStream>";

        private class SoundFolder : IDBLocationManagerSound
        {
            public string BasePath;
            public string GetDBPathName(Guid cameraId, DateTime dt, string keyWord) => Path.Combine(BasePath, cameraId.ToString(), keyWord);
            public void SetBasePath(string basePath) => BasePath = basePath;
        }

        /// <summary>
        /// Encodes a blank bitmap of the given size as JPEG, so tests can check a snapshot's pixel
        /// size after decoding it.
        /// </summary>
        internal static byte[] Jpeg(int width, int height)
        {
            using var bitmap = new Bitmap(width, height);
            using var stream = new MemoryStream();
            bitmap.Save(stream, ImageFormat.Jpeg);
            return stream.ToArray();
        }

        /// <summary>
        /// Reads the module's private m_metaRepo field. If that field is renamed, GetField returns
        /// null and this call throws.
        /// </summary>
        private static MetaRepo RepositoriesOf(AICameraMetadataModule module)
        {
            return (MetaRepo)typeof(AICameraMetadataModule).GetField("m_metaRepo", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(module);
        }

        /// <summary>
        /// Wraps XML as raw metadata from an AI camera. The image type decides whether the pushed
        /// image is used whole (BestShot, the default) or cropped to the box (DetectionShot), as
        /// the tests below assert.
        /// </summary>
        private static MetaInfo Meta(string xml, MetaImageType imageType = MetaImageType.BestShot)
        {
            return new MetaInfo { Meta = xml, CameraType = new CameraType { IsAICamera = AiCameraType.Yes, MetaImageType = imageType } };
        }

        /// <summary>
        /// The image is keyed only by ObjectId, which is how the module pairs it with an object in
        /// the pushed metadata.
        /// </summary>
        private static MetaImageInfo Image(uint objectId, int width, int height)
        {
            return new MetaImageInfo { Key = new MetaImageKey { ObjectId = objectId }, Width = width, Height = height, MetaImage = Jpeg(width, height) };
        }

        [Fact]
        public void BestShotsComeOutAsQueuedMetadataAndMalformedXmlIsDropped()
        {
            var camera = new CameraInfo { Guid = Guid.NewGuid(), Address = "127.0.0.1" };
            var module = new AICameraMetadataModule(camera, null, null, new SoundFolder());
            var repositories = RepositoriesOf(module);

            // Unclosed elements and a UtcTime of "x" make this XML malformed, and it must yield no
            // event. The 16-pixel image for object 42 pushed next still reaches the person from
            // the valid XML that follows, as the width assert shows.
            repositories.PushRawMeta(Meta(Root + "<tt:VideoAnalytics><tt:Frame UtcTime=\"x\"><tt:Object ObjectId=\"42\">"));
            repositories.PushRawImage(Image(42, 16, 32));
            repositories.PushRawMeta(Meta(PersonAndFace));
            repositories.PushRawImage(Image(43, 8, 8));

            var events = module.QueueEvent.ToArray();
            // Exactly two events are expected: person 42 and face 43, nothing from the malformed
            // XML.
            Assert.Equal(2, events.Length);
            var person = events.Single(e => e.ObjectId == 42);
            Assert.Equal("Person", person.EventType);
            Assert.Equal(camera.Guid, person.CameraName);
            // EventTime comes from the millisecond number in the ImageRef file name.
            Assert.Equal(new DateTime(2025, 12, 10, 10, 0, 0, DateTimeKind.Utc), person.EventTime);
            var personTag = new person_v1();
            // CustomTag is the hex form of a packed 64-bit value; person_v1 unpacks gender and the
            // top and bottom colours from it.
            personTag.SetUInt64(Convert.ToUInt64(person.CustomTag, 16));
            Assert.Equal("Male", personTag.GetGenderString(personTag.Gender));
            Assert.Equal("Black", personTag.GetColorTypeString(personTag.UpColor1));
            Assert.Equal("Blue", personTag.GetColorTypeString(personTag.LowColor1));
            // The two 2-byte ReID samples become two floats.
            Assert.Equal(new[] { 1.0f, 0.5f }, person.ReIDFeatures);
            Assert.Equal(16, System.Drawing.Image.FromStream(new MemoryStream(person.SnapshotData)).Width);
            // IsBestshot is 1 because Meta defaults the image type to BestShot.
            Assert.Equal(1, person.IsBestshot);

            var face = events.Single(e => e.ObjectId == 43);
            Assert.Equal("Face", face.EventType);
            // The face's Parent="42" attribute becomes its ParentObjectId.
            Assert.Equal(42, face.ParentObjectId);
            var faceTag = new face_v1();
            // face_v1 unpacks the face tag; Opticals Wear true and Mask Wear false come out as the
            // glass and mask strings asserted.
            faceTag.SetUInt64(Convert.ToUInt64(face.CustomTag, 16));
            Assert.Equal("Female", faceTag.GetGenderString(faceTag.Gender));
            Assert.Equal("Adult", faceTag.GetAgeString(faceTag.Age));
            Assert.Equal("is glasses", faceTag.GetGlassTypeString(faceTag.Glass));
            Assert.Equal("not a mask", faceTag.GetMaskTypeString(faceTag.Mask));
        }

        [Fact]
        public void BigEndianReIdVectorReadsAsTheLittleEndianOne()
        {
            var module = new AICameraMetadataModule(new CameraInfo { Guid = Guid.NewGuid(), Address = "127.0.0.1" }, null, null, new SoundFolder());
            var repositories = RepositoriesOf(module);

            // the same two halves as ADwAOA== (1.0, 0.5), high byte first
            repositories.PushRawMeta(Meta(PersonAndFace.Replace(@"Endianness=""Little"">ADwAOA==", @"Endianness=""Big"">PAA4AA==")));
            repositories.PushRawImage(Image(42, 16, 32));

            // Only image 42 was pushed, so only the person is queued; the face waits for its own
            // image. The features must equal those read from the little-endian sample.
            Assert.Equal(new[] { 1.0f, 0.5f }, Assert.Single(module.QueueEvent).ReIDFeatures);
        }

        [Fact]
        public void DetectionShotIsCroppedToTheObject()
        {
            var module = new AICameraMetadataModule(new CameraInfo { Guid = Guid.NewGuid(), Address = "127.0.0.1" }, null, null, new SoundFolder());
            var repositories = RepositoriesOf(module);

            repositories.PushRawMeta(Meta(PersonAndFace, MetaImageType.DetectionShot));
            // As a detection shot, the 64 x 48 image is a whole frame to be cropped to object 42's
            // box.
            repositories.PushRawImage(Image(42, 64, 48));

            // the scene is 800 x 455 metadata units (Translate/Scale): the box 100,50-200,300 is 8 x 26 pixels of 64 x 48
            var person = Assert.Single(module.QueueEvent);
            using var crop = System.Drawing.Image.FromStream(new MemoryStream(person.SnapshotData));
            // Scale 0.0025 maps 800 units onto the span -1..1, and 0.0044 maps about 455. Width
            // 200-100 = 100 of 800 units gives 100/800 × 64 = 8 px. Height 300-50 = 250 of 455
            // gives 250/455 × 48 ≈ 26.4, which comes out as 26.
            Assert.Equal(new Size(8, 26), crop.Size);
        }

        [Fact]
        public void SoundEventIsToldApartAndItsAudioFetchedFromTheCamera()
        {
            string folder = Path.Combine(Path.GetTempPath(), "aics-" + Guid.NewGuid());
            Directory.CreateDirectory(Path.Combine(folder, "camera", "sound"));
            try
            {
                // one second of 8 kHz 8-bit mono silence
                var wav = new MemoryStream();
                // Disposing the writer completes the WAV header before wav.ToArray is read;
                // ToArray still works on a disposed MemoryStream.
                using (var writer = new NAudio.Wave.WaveFileWriter(wav, new NAudio.Wave.WaveFormat(8000, 8, 1)))
                {
                    // 8000 zero bytes at 8000 one-byte samples per second is one second of audio.
                    writer.Write(new byte[8000], 0, 8000);
                }
                File.WriteAllBytes(Path.Combine(folder, "camera", "sound", "scream.wav"), wav.ToArray());
                int port = CameraCgiTests.FreePort();
                // Serving folder/camera makes /sound/scream.wav resolve to the file written above.
                // The using var ends with the try block, so the server stops before the finally
                // deletes the folder.
                using var standIn = new CameraServer(port, Path.Combine(folder, "camera"), TextWriter.Null);
                var camera = new CameraInfo { Guid = Guid.NewGuid(), Address = $"127.0.0.1:{port}", UserId = "admin", Password = "pw" };
                var sounds = new SoundFolder { BasePath = Path.Combine(folder, "db") };
                var module = new AICameraMetadataModule(camera, null, null, sounds);

                // The audio is fetched from the camera, so the queue is polled up to 100 × 50 ms,
                // about 5 s, instead of being read at once.
                RepositoriesOf(module).PushRawMeta(Meta(SoundEvent));

                AICameraMetadata sound = null;
                for (int i = 0; i < 100 && !module.QueueEvent.TryPeek(out sound); i++)
                {
                    Thread.Sleep(50);
                }
                Assert.NotNull(sound);
                Assert.Equal("SoundClassification", sound.EventType);
                Assert.Equal(new DateTime(2025, 12, 10, 10, 0, 1, 500, DateTimeKind.Utc), sound.EventTime);
                // CustomTag joins its fields with semicolons; the class, the AudioURI and the
                // score appear among them.
                Assert.Equal("00:01;Scream;/sound/scream.wav;80;;;", sound.CustomTag);
                // The saved bytes must equal the served WAV exactly, under this camera's "Sounds"
                // folder.
                Assert.Equal(wav.ToArray(), File.ReadAllBytes(Path.Combine(sounds.GetDBPathName(camera.Guid, sound.EventTime, "Sounds"), "scream.wav")));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
