/*
 * Gzip-compresses one stream into another.
 */
using System.IO;
using System.IO.Compression;

namespace TouchpointAnalyticsClientAPI.Code.Cloud.Utils
{
    public static class CompressionHelper
    {
        /// <summary>Writes the rest of input, gzip-compressed, to output.</summary>
        public static void Compress(Stream input, Stream output)
        {
            // leaveOpen true keeps output open for the caller; disposing the gzip stream at the
            // end of the using writes the gzip trailer.
            using (var gzip = new GZipStream(output, CompressionMode.Compress, true))
            {
                input.CopyTo(gzip);
            }
        }
    }
}
