/*
 * Round-trips a 10003-byte file through Form1.CompressFile and Form1.UncompressFile and checks
 * that the bytes come back unchanged. The compressed file is expected at path + ".gz" and the
 * restored file at path + ".gz.txt".
 */
using System;
using System.IO;
using Xunit;

namespace miritra.Tests
{
    public class CompressionTests
    {
        [Fact]
        public void FileLongerThanTheBufferComesBackWhole()
        {
            string path = Path.GetTempFileName();
            byte[] data = new byte[10003];
            // A fixed seed makes the random content the same on every run.
            new Random(1).NextBytes(data);
            File.WriteAllBytes(path, data);
            try
            {
                Form1.CompressFile(path);
                Form1.UncompressFile(path + ".gz");
                Assert.Equal(data, File.ReadAllBytes(path + ".gz.txt"));
            }
            finally
            {
                // All three files are deleted even when an assertion fails, and File.Delete does
                // not throw for a missing file.
                File.Delete(path);
                File.Delete(path + ".gz");
                File.Delete(path + ".gz.txt");
            }
        }
    }
}
