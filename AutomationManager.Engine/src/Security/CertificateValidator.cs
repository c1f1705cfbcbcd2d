/*
 * Checks the binaries of an engine folder before they are loaded. ValidateAll reads the folder's
 * Settings.xml for its internal assembly names, keeps the .dll and .exe ones, and validates each
 * top-level file whose name is on that list. A single rejected file, or an error while listing,
 * fails the whole folder. Validate accepts a file only when it passes the system trust check and
 * its signer certificate equals an allow-list entry on all four fields. Files not named in
 * Settings.xml are not checked.
 */
namespace AutomationManager.Engine.Security
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography.X509Certificates;

    using AutomationManager.Common.Helpers;
    using AutomationManager.Logging;
    using TelriLin.Common.Utility;
    using TelriLin.Logging;

    /// <summary>
    /// Decides whether binaries may be loaded: each file's Authenticode signature must verify, and
    /// its signer certificate must match a fixed allow-list of four fields.
    /// </summary>
    public class CertificateValidator : ICertificateValidator
    {
        /// <summary>
        /// A file matches only when hash, issuer, subject and serial number all equal those of one
        /// entry, ignoring case. Accepting another signing certificate means adding an entry with
        /// all four values exactly as the certificate reports them.
        /// </summary>
        private readonly List<CertificateDetails> _validCertificates = new List<CertificateDetails>
        {
            new CertificateDetails
            {
                // Compared with GetCertHashString, the certificate's hash in hex.
                Hash = "a22b3883475d18d03c604cfee6881b16c56169ea",
                Issuer = "CN=DigiCert Trusted G4 Code Signing RSA4096 SHA384 2021 CA1, O=\"DigiCert, Inc.\", C=US",
                Subject = "CN=BRANOVIK TECHNOLOGIES LTD, O=BRANOVIK TECHNOLOGIES LTD, L=Dundee, C=GB",
                SerialNumber = "09feb31d09dad763335a9dbe68842583"
            },
            new CertificateDetails
            {
                Hash = "2b369ab814228e5e0e15d74118d5dcc20face462",
                Issuer = "CN=DigiCert Trusted G4 Code Signing RSA4096 SHA384 2021 CA1, O=\"DigiCert, Inc.\", C=US",
                Subject = "CN=BRANOVIK TECHNOLOGIES LTD, O=BRANOVIK TECHNOLOGIES LTD, L=Dundee, C=GB",
                SerialNumber = "0c7dc95645ed1a09b15b2666ddf250d4"
            },
            new CertificateDetails
            {
                Hash = "7784c980816e248da4a55a7790288eb947fe8dcc",
                Issuer = "CN=DigiCert SHA2 Assured ID Code Signing CA, OU=www.digicert.com, O=DigiCert Inc, C=US",
                Subject = "CN=BRANOVIK TECHNOLOGIES LTD, O=BRANOVIK TECHNOLOGIES LTD, L=Dundee, C=GB",
                SerialNumber = "01103cab55cb01907231766b7df7aebc"
            },
            new CertificateDetails
            {
                Hash = "a8f6ab73b6212b866a170242efdf3bc99d9241b4",
                Issuer = "CN=DigiCert SHA2 Assured ID Code Signing CA, OU=www.digicert.com, O=DigiCert Inc, C=US",
                Subject = "CN=\"Valtemex Worldwide, LLC\", O=\"Valtemex Worldwide, LLC\", L=Austin, S=Texas, C=US",
                SerialNumber = "02d31832b95bb25ac0ab99535f30ee65"
            },
            new CertificateDetails
            {
                Hash = "2a58dfb07c53e2c8d0ba9f8e4b7e0dc520fe6c3c",
                Issuer = "CN=DigiCert SHA2 Assured ID Code Signing CA, OU=www.digicert.com, O=DigiCert Inc, C=US",
                Subject = "CN=\"Valtemex Worldwide, LLC\", O=\"Valtemex Worldwide, LLC\", L=Austin, S=Texas, C=US",
                SerialNumber = "09ae18d95bfd800855dd91365c9b2286"
            },
            new CertificateDetails
            {
                Hash = "472e9d67d88fcbcb62d56a3cfe0cbb1230fe006c",
                Issuer = "CN=DigiCert Trusted G4 Code Signing RSA4096 SHA384 2021 CA1, O=\"DigiCert, Inc.\", C=US",
                Subject = "CN=BRANOVIK TECHNOLOGIES LTD, O=BRANOVIK TECHNOLOGIES LTD, L=Dundee, C=GB",
                SerialNumber = "06bb423e099ead00d3d55bf1d372c773"
            },
        };

        private readonly Log _logger = new Log("CertificateValidator");

        public bool Validate(string filePath)
        {
            var result = true;

            try
            {
                // CreateFromSignedFile throws when the file carries no embedded signature, which
                // the catch turns into a rejection. It only reads the signer's certificate, so the
                // trust provider verifies the signature over the file and its chain.
                var certificate = new CertificateDetails(X509Certificate.CreateFromSignedFile(filePath));
                // && requires both checks: a certificate not on the list is rejected even when the
                // trust check passes, and a listed certificate is rejected when the trust check
                // fails.
                result = new FileIoUtility(new MspLog("CertificateValidator")).VerifyWinTrust(filePath)
                         && this._validCertificates.Any(validCert => validCert.Equals(certificate));

                if (!result)
                {
                    this._logger.InfoFormat("Invalid signature found in file {0}", filePath);
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a missing, unreadable or unsigned file, is logged and
                // turned into false, so Validate itself does not throw.
                this._logger.InfoFormat("Invalid or no digital signature found in file {0}. {1}", filePath, ex);

                result = false;
            }

            return result;
        }

        public bool ValidateAll(string directoryPath)
        {
            try
            {
                // EnumerateFiles lists top-level files only, so binaries in subfolders are not
                // validated.
                var filePaths = Directory.EnumerateFiles(directoryPath);
                // An exception while reading the folder's Settings.xml falls to the catch below,
                // and the folder is rejected.
                List<string> internalLibraries = this.GetInternalLibraries(directoryPath);

                // Names are compared without regard to case, as Windows compares file names, so a
                // name listed as ".DLL" or in another case is checked too.
                var internalLibrariesFiltered = internalLibraries.Where(lib => lib.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || lib.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));

                // All stops at the first rejected file and returns true for an empty selection.
                // For example, with a.dll, b.exe and c.config listed and a folder holding a.dll
                // and x.dll, c.config is filtered out and only a.dll is validated.
                return filePaths.Where(dllPath => internalLibrariesFiltered.Contains(Path.GetFileName(dllPath), StringComparer.OrdinalIgnoreCase)).All(this.Validate);
            }
            catch (Exception ex)
            {
                this._logger.Error("Error during binaries certificate validation", ex);
                return false;
            }
        }

        private List<string> GetInternalLibraries(string directoryPath)
        {
            // The list of names comes from Settings.xml inside the folder being validated.
            return SettingsXmlHelper.GetConfigurationSettings(Path.Combine(directoryPath, "Settings.xml")).InternalAssemlies;
        }

        /// <summary>
        /// Holds the four compared certificate fields, either written into the allow-list or read
        /// from a signed file.
        /// </summary>
        private class CertificateDetails : IEquatable<CertificateDetails>
        {
            public CertificateDetails()
            {
            }

            public CertificateDetails(X509Certificate certificate)
            {
                // GetCertHashString and GetSerialNumberString give uppercase hex while the
                // allow-list is written in lowercase, so Equals must ignore case for any entry to
                // match.
                this.Hash = certificate.GetCertHashString();
                this.Issuer = certificate.Issuer;
                this.Subject = certificate.Subject;
                this.SerialNumber = certificate.GetSerialNumberString();
            }

            public string Hash { get; set; }

            public string Issuer { get; set; }

            public string Subject { get; set; }

            public string SerialNumber { get; set; }

            public override bool Equals(object right)
            {
                if (right == null)
                {
                    return false;
                }

                if (object.ReferenceEquals(this, right))
                {
                    return true;
                }

                // The exact runtime-type check means an instance of a derived type never equals a
                // CertificateDetails.
                if (this.GetType() != right.GetType())
                {
                    return false;
                }

                return this.Equals(right as CertificateDetails);
            }

            public bool Equals(CertificateDetails other)
            {
                // A null field on either side, or a null other, throws inside the try and gives
                // false rather than an exception.
                try
                {
                    return this.Hash.Equals(other.Hash, StringComparison.InvariantCultureIgnoreCase)
                           && this.Issuer.Equals(other.Issuer, StringComparison.InvariantCultureIgnoreCase)
                           && this.Subject.Equals(other.Subject, StringComparison.InvariantCultureIgnoreCase)
                           && this.SerialNumber.Equals(other.SerialNumber, StringComparison.InvariantCultureIgnoreCase);
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
    }
}
