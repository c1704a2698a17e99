/*
 * Tests whether gzip works here by compressing eight known bytes, decompressing them and
 * comparing; any exception on the way reports false. GetCompressedStream is the single place that
 * wraps a stream in gzip, and the check uses it too.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Xamarin.InsightsCore
{
	internal static class CompressionHandler
	{
		/// <summary>
		/// Round-trips a small buffer through gzip; false where that fails.
		/// </summary>
		public static bool PerformCompressionCheck()
		{
			try
			{
				var data = new byte[] {1, 2, 3, 4, 5, 6, 7, 8};
				var compressed = new MemoryStream();
				// Disposing the gzip stream writes its footer and closes the memory stream;
				// ToArray still works on a closed MemoryStream, so the next line reads the full
				// output.
				using (var zip = GetCompressedStream(compressed, CompressionMode.Compress))
				{
					zip.Write(data, 0, data.Length);
				}
				var result = new MemoryStream();
				using (var unzip = GetCompressedStream(new MemoryStream(compressed.ToArray()), CompressionMode.Decompress))
				{
					unzip.CopyTo(result);
				}
				return result.ToArray().SequenceEqual(data);
			}
			catch (Exception)
			{
				return false;
			}
		}

		public static Stream GetCompressedStream(Stream stream, CompressionMode mode)
		{
			// Without leaveOpen, disposing the GZipStream also disposes the stream passed in.
			return new GZipStream(stream, mode);
		}
	}
}
