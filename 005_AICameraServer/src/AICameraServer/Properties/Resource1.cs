/*
 * Exposes the report's fallback PNG images, embedded in the assembly, as bitmaps. Every read of a
 * property loads the image again from the manifest resources and returns a new Bitmap, which the
 * caller owns and disposes.
 */
using System.Drawing;

namespace AICameraServer.Properties
{
    /// <summary>
    /// The default report thumbnails, embedded from Properties/Resources/*.png (AICameraServer.csproj).
    /// </summary>
    internal static class Resource1
    {
        internal static Bitmap img_nothumbnail => GetBitmap(nameof(img_nothumbnail));

        internal static Bitmap icon_thumbnail_NoAuthority_trans_L => GetBitmap(nameof(icon_thumbnail_NoAuthority_trans_L));

        internal static Bitmap img_soundclassificationthumbnail => GetBitmap(nameof(img_soundclassificationthumbnail));

        internal static Bitmap img_barcodethumbnail => GetBitmap(nameof(img_barcodethumbnail));

        /// <summary>
        /// Builds the resource name as "AICameraServer.Properties." + name + ".png", so each
        /// property name must match its embedded file name exactly.
        /// </summary>
        private static Bitmap GetBitmap(string name)
        {
            using (var stream = typeof(Resource1).Assembly.GetManifestResourceStream("AICameraServer.Properties." + name + ".png"))
            using (var source = new Bitmap(stream))
            {
                // Copies the image into a Bitmap that does not depend on the stream. GDI+ needs a
                // stream-based Bitmap's stream kept open, and both the stream and the source are
                // disposed here.
                return new Bitmap(source);
            }
        }
    }
}
