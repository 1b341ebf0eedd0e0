using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using SdkWrapper;
using Xunit;

namespace AICameraServer.Tests
{
    /// <summary>The folder that SSM_METADATA_ROOT names for the native SDK stand-in (set once, natively: the stand-in reads getenv).</summary>
    internal static class MetadataRoot
    {
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        public static readonly string Path = Create();

        private static string Create()
        {
            var root = Directory.CreateTempSubdirectory("ssm-metadata").FullName;
            setenv("SSM_METADATA_ROOT", root, 1);
            return root;
        }

        public static string StreamFolder(string host, int port) =>
            Directory.CreateDirectory(System.IO.Path.Combine(Path, $"{host}_{port}")).FullName;
    }

    public class SdkWrapperTests
    {
        // a 3x2 JPEG header: SOI, SOF0 (height 2, width 3)
        private static readonly byte[] Jpeg = { 0xFF, 0xD8, 0xFF, 0xC0, 0x00, 0x0B, 0x08, 0x00, 0x02, 0x00, 0x03, 0x01, 0x01, 0x11, 0x00, 0xFF, 0xD9 };

        private static (SsmSdkWrapper, uint, BlockingCollection<string>) OpenMedia(string url)
        {
            var received = new BlockingCollection<string>();
            var wrapper = new SsmSdkWrapper(null, id => received.Add($"event {id}"), null, null,
                (id, stream, seq, recTime, utc, ts, size, meta) => received.Add($"meta {id} {Encoding.UTF8.GetString(meta)}"),
                (id, codec, frame, obj, recTime, utcMs, w, h, size, image) => received.Add($"image {id} codec {codec} object {obj} {w}x{h} {image.Length}"));
            uint mediaId = 0;
            wrapper.InitializeMedia(IntPtr.Zero, 1, ref mediaId);
            wrapper.MediaOpen(mediaId, url, "admin", "pw", "cam", 1, "0", false);
            return (wrapper, mediaId, received);
        }

        private static string[] Take(BlockingCollection<string> received, int count) =>
            Enumerable.Range(0, count).Select(_ => received.TryTake(out var item, 5000) ? item : "(nothing)").ToArray();

        [Fact]
        public void OpenedMediaDeliversItsStreamFolderThroughTheManagedCallbacks()
        {
            var folder = MetadataRoot.StreamFolder("127.0.0.1", 7001);
            File.WriteAllBytes(Path.Combine(folder, "0001_42.jpg"), Jpeg);
            File.WriteAllText(Path.Combine(folder, "0002.xml"), "<tt:MetadataStream/>");

            var (wrapper, mediaId, received) = OpenMedia("rtsp://127.0.0.1:7001/0/profile2/media.smp");

            Assert.Equal(new[] { "event 0", $"image {mediaId} codec 3 object 42 3x2 {Jpeg.Length}", $"meta {mediaId} <tt:MetadataStream/>" }, Take(received, 3));
            wrapper.MediaClose(mediaId);
            wrapper.ReleaseMedia(mediaId);
            Assert.Empty(received);
        }

        [Fact]
        public void MediaWithoutStreamFolderReportsConnectFailed()
        {
            var (wrapper, mediaId, received) = OpenMedia("rtsp://127.0.0.1:7002/0/profile2/media.smp");

            Assert.Equal(new[] { "event 1" }, Take(received, 1));
            wrapper.ReleaseMedia(mediaId);
        }
    }
}
