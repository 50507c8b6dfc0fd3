using System;

namespace ZentaRel.RenmeTo.DotNetZip.Zip
{
    /// <summary>
    /// The product's embedded copy of DotNetZip kept only its enums; the zip work is handed on to the
    /// DotNetZip package (Ionic.Zip) it was taken from, for the calls the product makes.
    /// </summary>
    public class ZipFile : IDisposable
    {
        private readonly Ionic.Zip.ZipFile _zip;

        private ZipFile(Ionic.Zip.ZipFile zip)
        {
            _zip = zip;
        }

        public static bool IsZipFile(string fileName)
        {
            return Ionic.Zip.ZipFile.IsZipFile(fileName);
        }

        public static ZipFile Read(string fileName)
        {
            return new ZipFile(Ionic.Zip.ZipFile.Read(fileName));
        }

        public void ExtractAll(string path, ExtractExistingFileAction extractExistingFile)
        {
            _zip.ExtractAll(path, (Ionic.Zip.ExtractExistingFileAction)(int)extractExistingFile);
        }

        public void Dispose()
        {
            _zip.Dispose();
        }
    }
}
