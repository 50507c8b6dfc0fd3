/*
 * Option types for the ZIP code: enums for compression method, encryption, extraction conflicts,
 * error handling, ZIP64 use and timestamp kinds. It also declares delegates through which callers
 * open, write and close entry streams, or choose a compression level for each file.
 */
using System;
using System.IO;
using ZentaRel.RenmeTo.DotNetZip.Zlib;

namespace ZentaRel.RenmeTo.DotNetZip.Zip
{
    internal enum AddOrUpdateAction
    {
        AddOnly = 0,
        AddOrUpdate = 1
    }

    public delegate void CloseDelegate(string entryName, Stream stream);

    public enum CompressionMethod
    {
        /// <summary>
        /// Deflate is 8, the method number the ZIP format records for deflate, and None stores data
        /// uncompressed.
        /// </summary>
        None = 0,
        Deflate = 8
    }

    internal enum CryptoMode
    {
        Encrypt = 0,
        Decrypt = 1
    }

    public enum EncryptionAlgorithm
    {
        None = 0,
        PkzipWeak = 1,
        Unsupported = 4
    }

    public enum ExtractExistingFileAction
    {
        Throw = 0,
        OverwriteSilently = 1,
        DoNotOverwrite = 2,
        InvokeExtractProgressEvent = 3
    }

    public delegate Stream OpenDelegate(string entryName);

    public enum SelfExtractorFlavor
    {
        ConsoleApplication = 0,
        WinFormsApplication = 1
    }

    public delegate CompressionLevel SetCompressionCallback(string localFileName, string fileNameInArchive);

    public delegate void WriteDelegate(string entryName, Stream stream);

    public enum Zip64Option
    {
        /// <summary>
        /// Default and Never share 0, so they are the same value and compare equal.
        /// </summary>
        Default = 0,
        Never = 0,
        AsNecessary = 1,
        Always = 2
    }

    public enum ZipEntrySource
    {
        None = 0,
        FileSystem = 1,
        Stream = 2,
        ZipFile = 3,
        WriteDelegate = 4,
        JitStream = 5,
        ZipOutputStream = 6
    }

    /// <summary>
    /// These are flags, so values combine: DOS | Unix is 5.
    /// </summary>
    [Flags]
    public enum ZipEntryTimestamp
    {
        None = 0,
        DOS = 1,
        Windows = 2,
        Unix = 4,
        InfoZip1 = 8
    }

    public enum ZipErrorAction
    {
        Throw = 0,
        Skip = 1,
        Retry = 2,
        InvokeErrorEvent = 3
    }

    public enum ZipOption
    {
        Default = 0,
        Never = 0,
        AsNecessary = 1,
        Always = 2
    }
}
