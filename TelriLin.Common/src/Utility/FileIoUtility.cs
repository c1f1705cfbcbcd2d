using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using ICSharpCode.SharpZipLib.Zip;
using TelriLin.Contracts.Common.Utility;
using TelriLin.Contracts.Logging;

namespace TelriLin.Common.Utility
{
    /// <summary>
    /// File hashes (lowercase hex, the form the cache clients compare against), checksum checks, password-protected zip reading and signature checks.
    /// </summary>
    public class FileIoUtility : IFileIoUtility
    {
        private const string FullClassName = "TelriLin.Common.Utility.FileIoUtility";

        private readonly IMspLog _logger;

        public FileIoUtility(IMspLog logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Replaces every character that a file name may not hold with '_'.
        /// </summary>
        public static string GetSafeFileName(string fileName)
        {
            var invalid = Path.GetInvalidFileNameChars();
            return new string(fileName.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }

        public string ComputeFileHashSha1(string fileName)
        {
            using (var algorithm = SHA1.Create())
                return ComputeFileHash(fileName, algorithm);
        }

        public string ComputeFileHashSha256(string fileName)
        {
            using (var algorithm = SHA256.Create())
                return ComputeFileHash(fileName, algorithm);
        }

        /// <summary>
        /// True when the file's SHA-256 equals each checksum that is given; an empty checksum is
        /// not checked, and at least one must be given.
        /// </summary>
        public bool VerifyFileChecksums(string fileName, string sha256Checksum, string esha256Checksum)
        {
            var checksums = new[] { sha256Checksum, esha256Checksum }.Where(c => !string.IsNullOrEmpty(c)).ToArray();
            if (checksums.Length == 0 || !File.Exists(fileName))
            {
                _logger.Error($"{FullClassName}.VerifyFileChecksums => No checksum or no file \"{fileName}\"");
                return false;
            }

            string fileHash = ComputeFileHashSha256(fileName);
            bool verified = checksums.All(c => string.Equals(c, fileHash, StringComparison.OrdinalIgnoreCase));
            if (!verified)
                _logger.Error($"{FullClassName}.VerifyFileChecksums => Checksum mismatch for \"{fileName}\": {fileHash}");
            return verified;
        }

        /// <summary>
        /// Reads one entry of a password-protected zip into memory, positioned at its start.
        /// </summary>
        public MemoryStream UnCompressFileFromZipWithPassword(string zipFilePath, string innerFileName, string password)
        {
            _logger.Debug($"Enter >>> {FullClassName}.UnCompressFileFromZipWithPassword(\"{zipFilePath}\", \"{innerFileName}\")");
            using (var zipFile = new ZipFile(zipFilePath))
            {
                zipFile.Password = password;
                var entry = zipFile.GetEntry(innerFileName);
                if (entry == null)
                    throw new FileNotFoundException($"Entry \"{innerFileName}\" not found in \"{zipFilePath}\"");

                var result = new MemoryStream();
                using (var entryStream = zipFile.GetInputStream(entry))
                    entryStream.CopyTo(result);
                result.Position = 0;
                return result;
            }
        }

        public bool VerifyCompanyTrust(string fileName)
        {
            bool trusted = VerifyWinTrust(fileName);
            _logger.Debug($"{FullClassName}.VerifyCompanyTrust(\"{fileName}\") => {trusted}");
            return trusted;
        }

        public bool VerifyWinTrust(string fileName)
        {
            return WinTrustUtility.WinVerifyTrust(fileName, _logger);
        }

        private static string ComputeFileHash(string fileName, HashAlgorithm algorithm)
        {
            using (var stream = File.OpenRead(fileName))
                return string.Concat(algorithm.ComputeHash(stream).Select(b => b.ToString("x2")));
        }
    }
}
