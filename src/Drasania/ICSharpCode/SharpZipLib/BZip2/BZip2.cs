using System;
using System.IO;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.BZip2;

namespace Drasania.ICSharpCode.SharpZipLib.BZip2
{
	/// <summary>
	/// Static helpers for compression and decompression of BZip2 streams.
	/// </summary>
	public static class BZip2
	{
		/// <summary>
		/// Decompress the <paramref name="inStream">input</paramref> writing
		/// uncompressed data to the <paramref name="outStream">output stream</paramref>
		/// </summary>
		/// <param name="inStream">The readable stream containing data to decompress.</param>
		/// <param name="outStream">The writable stream to which the decompressed data is written.</param>
		/// <param name="isStreamOwner">If true the outStream will be closed when this method completes</param>
		public static void Decompress(Stream inStream, Stream outStream, bool isStreamOwner)
		{
			// Checked before any stream is wrapped, so a null argument leaves the other stream
			// open whatever isStreamOwner says.
			if (inStream == null || outStream == null) {
				throw new Exception("Null Stream");
			}
			
			try {
				using (BZip2InputStream bzipInput = new BZip2InputStream(inStream)) {
					// With ownership set, disposing bzipInput also closes inStream.
					bzipInput.IsStreamOwner = isStreamOwner;
					StreamUtils.Copy(bzipInput, outStream, new byte[4096]);
				}
			} finally {
				// Runs even when decompression throws, so an owned outStream is closed on failure
				// too.
				if (isStreamOwner) {
					// inStream is closed by the BZip2InputStream if stream owner
					outStream.Close();
				}
			}
		}
		
		/// <summary>
		/// Compress the <paramref name="inStream">input stream</paramref> sending
		/// result data to <paramref name="outStream">output stream</paramref>
		/// </summary>
		/// <param name="inStream">The readable stream to compress.</param>
		/// <param name="outStream">The output stream to receive the compressed data.</param>
		/// <param name="isStreamOwner">Both streams are closed on completion if true.</param>
		/// <param name="level">Block size acts as compression level (1 to 9) with 1 giving
		/// the lowest compression and 9 the highest.</param>
		public static void Compress(Stream inStream, Stream outStream, bool isStreamOwner, int level)
		{
			if (inStream == null || outStream == null) {
				throw new Exception("Null Stream");
			}
			
			try
			{
				// level becomes the block size; the compressed output is complete only once
				// bzipOutput is disposed.
				using (BZip2OutputStream bzipOutput = new BZip2OutputStream(outStream, level)) {
					bzipOutput.IsStreamOwner = isStreamOwner;
					StreamUtils.Copy(inStream, bzipOutput, new byte[4096]);
				}
			} finally {
				// Runs even when compression throws, so an owned inStream is closed on failure
				// too.
				if (isStreamOwner) {
					// outStream is closed by the BZip2OutputStream if stream owner
					inStream.Close();
				}
			}
		}
	}
}
