/*
 * Treats null, or an instance whose Year and Season are both empty, as empty; a null receiver does
 * not throw.
 */
using System;

namespace TelriLin.Contracts.Common
{
    public static class WindowsReleaseIdExtensions
    {
        public static bool IsNullOrEmpty(this WindowsReleaseId releaseId)
        {
            return (releaseId == null) || (String.IsNullOrEmpty(releaseId.Year) && String.IsNullOrEmpty(releaseId.Season));
        }
    }
}
