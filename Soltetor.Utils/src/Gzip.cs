/*
 * Decompresses a gzip file into a new file in the same directory, streaming all decompressed bytes
 * across.
 */
using System.IO;
using System.IO.Compression;

namespace Soltetor.Utils
{
    public class Gzip
    {
        public static void DecompressFile(string directory, string compressedFileName, string decompressedFileName)
        {
            // Paths are joined with a backslash; a missing input file throws, while an existing
            // output file is overwritten.
            using (FileStream compressedFile = File.Open(directory+@"\"+compressedFileName, FileMode.Open))
            using (FileStream decompressedFile = File.Create(directory + @"\" + decompressedFileName))
            using (GZipStream decompressor = new GZipStream(compressedFile, CompressionMode.Decompress))
                decompressor.CopyTo(decompressedFile);
        }
    }
}
