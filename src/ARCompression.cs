/*
 * Gunzips a byte array with SharpZipLib by copying the stream in 1 KB chunks into a memory buffer,
 * then forces a garbage collection.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.GZip;

public class ARCompression {
	public static void CopyStream(System.IO.Stream input, System.IO.Stream output)
	{
		byte[] buffer = new byte[1024];
		int len;
		// Read returns 0 at the end of the stream, which ends the loop.
		while ((len = input.Read(buffer, 0, buffer.Length)) > 0)
		{
			output.Write(buffer, 0, len);
		}
	}

	public static byte[] Decompress(byte[] compressed_buf)
	{
		byte[] buf;
		using (MemoryStream ms = new MemoryStream(compressed_buf))
		{
			using (GZipInputStream gzip = new GZipInputStream(ms))
			{
				using (MemoryStream bs = new MemoryStream())
				{
					CopyStream(gzip, bs);
					buf = bs.ToArray();
				}
			}
		}
		GC.Collect();
		return buf;
	}
}
