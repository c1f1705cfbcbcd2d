/*
 * Contract for SHA-1 and SHA-256 file hashing, checksum checks, two trust checks on a file, and
 * extracting one zip entry with a password.
 */
using System.IO;

namespace TelriLin.Contracts.Common.Utility
{
    public interface IFileIoUtility
    {
        string ComputeFileHashSha1(string fileName);
        string ComputeFileHashSha256(string fileName);
        bool VerifyFileChecksums(string fileName, string sha256Checksum, string esha256Checksum);
        MemoryStream UnCompressFileFromZipWithPassword(string zipFilePath, string innerFileName, string password);
        bool VerifyCompanyTrust(string fileName);
        bool VerifyWinTrust(string fileName);
    }
}
