using System.Text;
using SdkWrapper;
using Xunit;

namespace AICameraServer.Tests
{
    public class SdkWrapperTests
    {
        [Fact]
        public unsafe void NativeMetaAndImageReachTheManagedCallbacks()
        {
            string metaTime = null, imageTime = null;
            byte[] meta = null, image = null;
            uint objectId = 0;
            var wrapper = new SsmSdkWrapper(null, null, null, null,
                (id, stream, seq, recTime, utc, ts, size, data) => { metaTime = recTime; meta = data; },
                (id, codec, frame, obj, recTime, utcMs, w, h, size, data) => { imageTime = recTime; image = data; objectId = obj; });

            var xml = Encoding.UTF8.GetBytes("<tt:MetadataStream/>");
            var jpeg = new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 };
            var time = Encoding.UTF8.GetBytes("2026-12-10T10:00:00Z\0");
            fixed (byte* pXml = xml, pJpeg = jpeg, pTime = time)
            {
                wrapper.OnMeta(1, 0, 1, (sbyte*)pTime, 0, 0, (uint)xml.Length, pXml, null);
                wrapper.OnMetaImage(1, 3, 0, 42, (sbyte*)pTime, 0, 1, 1, (uint)jpeg.Length, pJpeg, null);
            }

            Assert.Equal(xml, meta);
            Assert.Equal(jpeg, image);
            Assert.Equal(42u, objectId);
            Assert.Equal("2026-12-10T10:00:00Z", metaTime);
            Assert.Equal("2026-12-10T10:00:00Z", imageTime);
        }
    }
}
