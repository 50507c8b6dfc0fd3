/*
 * Zlib settings and result codes: compression levels 0 to 9 with named aliases, modes, strategies,
 * flush kinds, stream formats, and constants for window and buffer sizes.
 */
namespace ZentaRel.RenmeTo.DotNetZip.Zlib
{
    internal enum BlockState
    {
        NeedMore = 0,
        BlockDone = 1,
        FinishStarted = 2,
        FinishDone = 3
    }

    /// <summary>
    /// Several names alias one number: None and Level0 are 0, BestSpeed is 1, Default is 6, and
    /// BestCompression is 9.
    /// </summary>
    public enum CompressionLevel
    {
        None = 0,
        Level0 = 0,
        BestSpeed = 1,
        Level1 = 1,
        Level2 = 2,
        Level3 = 3,
        Level4 = 4,
        Level5 = 5,
        Default = 6,
        Level6 = 6,
        Level7 = 7,
        Level8 = 8,
        BestCompression = 9,
        Level9 = 9
    }

    public enum CompressionMode
    {
        Compress = 0,
        Decompress = 1
    }

    public enum CompressionStrategy
    {
        Default = 0,
        Filtered = 1,
        HuffmanOnly = 2
    }

    internal enum DeflateFlavor
    {
        Store = 0,
        Fast = 1,
        Slow = 2
    }

    public enum FlushType
    {
        None = 0,
        Partial = 1,
        Sync = 2,
        Full = 3,
        Finish = 4
    }

    public static class ZlibConstants
    {
        /// <summary>
        /// Window bits of 15 give a 32 KB window (2^15 = 32768 bytes).
        /// </summary>
        public const int WindowBitsMax = 15;
        public const int WindowBitsDefault = 15;
        /// <summary>
        /// The status codes follow zlib: 0 and 1 are success states, and the negative values are
        /// errors.
        /// </summary>
        public const int Z_OK = 0;
        public const int Z_STREAM_END = 1;
        public const int Z_NEED_DICT = 2;
        public const int Z_STREAM_ERROR = -2;
        public const int Z_DATA_ERROR = -3;
        public const int Z_BUF_ERROR = -5;
        public const int WorkingBufferSizeDefault = 16384;
        public const int WorkingBufferSizeMin = 1024;
    }

    internal enum ZlibStreamFlavor
    {
        ZLIB = 1950,
        DEFLATE = 1951,
        GZIP = 1952
    }
}
