/*
 * Copies one stream into another chunk by chunk while reporting the running byte count.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace UiPath.Connected.Updater.Download.Extensions
{
    public static class StreamExtensions
    {
        /// <summary>
        /// Stream has its own CopyToAsync(Stream, int) and CopyToAsync(Stream, int,
        /// CancellationToken), which C# picks before an extension method. This method is therefore
        /// reached only when a progress argument is given.
        /// </summary>
        public static async Task CopyToAsync(
            this Stream source,
            Stream destination,
            int bufferSize,
            IProgress<long> progress = null,
            CancellationToken cancellationToken = default)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            if (!source.CanRead)
            {
                throw new ArgumentException("Has to be readable", nameof(source));
            }

            if (destination == null)
            {
                throw new ArgumentNullException(nameof(destination));
            }

            if (!destination.CanWrite)
            {
                throw new ArgumentException("Has to be writable", nameof(destination));
            }

            if (bufferSize < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(bufferSize));
            }

            // A zero bufferSize passes the check but yields an empty buffer; reading zero bytes
            // returns 0, so nothing is copied.
            var buffer = new byte[bufferSize];
            long totalBytesRead = 0;
            int bytesRead;

            while ((bytesRead = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) != 0)
            {
                await destination.WriteAsync(buffer, 0, bytesRead, cancellationToken).ConfigureAwait(false);
                totalBytesRead += bytesRead;
                // Reports the cumulative total, not the chunk size: chunks of 100 and then 50
                // bytes report 100 and then 150.
                progress?.Report(totalBytesRead);
            }
        }
    }
}
