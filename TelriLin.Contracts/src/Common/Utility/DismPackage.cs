/*
 * Plain data record for one package; InstallTimeUtc is nullable, so an unknown install time stays
 * null.
 */
using System;

namespace TelriLin.Contracts.Common.Utility
{
    public class DismPackage
    {
        public string PackageIdentity { get; set; }
        public string State { get; set; }
        public string ReleaseType { get; set; }
        public DateTime? InstallTimeUtc { get; set; }
        public string Description { get; set; }
        public string InstallPackageName { get; set; }
    }
}
