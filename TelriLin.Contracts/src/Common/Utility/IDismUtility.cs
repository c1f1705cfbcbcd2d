/*
 * Contract for listing packages and filling details into a given DismPackage.
 */
using System.Collections.Generic;

namespace TelriLin.Contracts.Common.Utility
{
    public interface IDismUtility
    {
        List<DismPackage> GetPackages();
        void FillPackageInfo(DismPackage dismPackage);
    }
}
