/*
 * Compresses bytes with GZip, and for strings wraps this as text encoded with Encoding.Default and
 * then Base64. The string Decompress undoes these steps in reverse, so a string only round-trips
 * when both sides share the same default encoding.
 */
using UnityEngine;
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

public class GZipData
{
    public static string Compress(string input)
    {
        return Convert.ToBase64String(Compress(Encoding.Default.GetBytes(input)));
    }

    public static string Decompress(string input)
    {
        byte[] bytes = Decompress(Convert.FromBase64String(input));
        return Encoding.Default.GetString(bytes);
    }

    public static byte[] Compress(byte[] inputBytes)
    {
        using (var outStream = new MemoryStream())
        {
            // leaveOpen is true so outStream stays readable after the GZip stream closes.
            using (var tinyStream = new GZipStream(outStream, CompressionMode.Compress, true))
            {
                tinyStream.Write(inputBytes, 0, inputBytes.Length);
                // Closing writes the remaining compressed data and the GZip footer, so ToArray
                // must come after it to return a complete stream.
                tinyStream.Close();
                return outStream.ToArray();
            }
        }
    }

    public static byte[] Decompress(byte[] inputBytes)
    {
        using (MemoryStream inputStream = new MemoryStream(inputBytes))
        {
            using (MemoryStream outStream = new MemoryStream())
            {
                using (var tinyStream = new GZipStream(inputStream, CompressionMode.Decompress))
                {
                    // CopyTo reads until the end of the compressed data, so outStream holds the
                    // full decompressed bytes.
                    tinyStream.CopyTo(outStream);
                    tinyStream.Close();
                    return outStream.ToArray();
                }
            }
        }
    }
}
