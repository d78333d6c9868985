/*
 * A contract for checking, comparing, packing, unpacking and copying image directories and bin
 * files, and for reading their versions. UnPackImage reports success as a bool and can report
 * progress through an optional callback that takes a long and an int.
 */
using System;

namespace Normevex.Core
{
    public interface IImageUtilities
    {
        bool ImageGood(string imageDirectory);
        bool ImageBinCRCGood(string imageBinFile);
        bool ImagesEqual( string imageDirectory1, string imageDirectory2 );
        void PackImage(string targetDirectory, string destinationBinFile);
        void ZipDirectory(string targetDirectory, string destinationZipFile);
        bool UnPackImage(string sourceBinFile, string destinationDirectory, bool isEnhancedFrontPanel,
                         Action<long, int> progress = null);
        void CopyImage(string sourcePath, string destinationPath);
        Version GetBinFileUpdateVersion(string binFilePath);
        Version GetVersionOfSecondaryImageDirectory();
    }
}
