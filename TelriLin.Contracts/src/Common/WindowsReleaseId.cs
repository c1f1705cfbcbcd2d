/*
 * Represents a Windows release identifier as two two-character halves, Year and Season. Instances
 * are ordered by comparing Year and then Season as strings. Only a four-character input is split;
 * anything else leaves both halves empty. Equality, CompareTo and every operator go through the
 * static Compare, which also decides how null ranks. RegexPattern and BuildRegexPattern let
 * callers place a release-id match inside a larger regular expression.
 */
using System;

namespace TelriLin.Contracts.Common
{
    public class WindowsReleaseId : IComparable, IComparable<WindowsReleaseId>, IEquatable<WindowsReleaseId>
    {
        /// <summary>
        /// Matches either four digits or a 2, a digit, H and a digit, so both 1909 and 21H2 match.
        /// </summary>
        public static readonly string RegexPattern = @"\d{4}|2\d{1}H\d{1}";
        public string Year { get; }
        public string Season { get; }

        public WindowsReleaseId() : this(null)
        {
        }

        /// <summary>
        /// The parts are concatenated and split again at position 2, so only a combined length of
        /// four keeps them; year 21 with season H2 yields 21 and H2.
        /// </summary>
        public WindowsReleaseId(string year, string season) : this($"{year}{season}")
        {
        }

        public WindowsReleaseId(string releaseId)
        {
            if (releaseId == null)
                releaseId = String.Empty;

            // Any length other than four, empty included, leaves both halves empty, which
            // IsNullOrEmpty reports as empty. Example: 1909 gives 19 and 09, 21H2 gives 21 and H2,
            // 2004x gives two empty strings.
            if (releaseId.Length != 4)
            {
                Year = String.Empty;
                Season = String.Empty;
                return;
            }

            Year = releaseId.Substring(0, 2);
            Season = releaseId.Substring(2, 2);
        }

        /// <summary>
        /// Swaps the placeholder for RegexPattern in a non-capturing group, so text around the
        /// placeholder applies to both alternatives. A null pattern gives an empty string.
        /// </summary>
        public static string BuildRegexPattern(string patternWithPlaceholder, string placeholder = "RELEASE_ID_PATTERN")
        {
            return (patternWithPlaceholder ?? String.Empty).Replace(placeholder, "(?:" + RegexPattern + ")");
        }

        public override string ToString()
        {
            return Year + Season;
        }

        public override int GetHashCode()
        {
            // Neither half is ever null, because each constructor path assigns a substring or
            // String.Empty.
            return Year.GetHashCode() + Season.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // The as cast turns another type into null, which Compare ranks below this instance,
            // so the result is false.
            WindowsReleaseId other = obj as WindowsReleaseId;
            return Compare(this, other) == 0;
        }

        public bool Equals(WindowsReleaseId other)
        {
            return CompareTo(other) == 0;
        }


        public int CompareTo(object obj)
        {
            WindowsReleaseId other = obj as WindowsReleaseId;
            if (other == null)
            {
                return 1;
            }

            return Compare(this, other);
        }

        public int CompareTo(WindowsReleaseId other)
        {
            return Compare(this, other);
        }


        public static bool operator ==(WindowsReleaseId v1, WindowsReleaseId v2)
        {
            // The object casts keep the null test from calling this operator again; two nulls are
            // equal.
            if ((object)v1 == null)
            {
                return (object)v2 == null;
            }

            return Compare(v1, v2) == 0;
        }

        public static bool operator !=(WindowsReleaseId v1, WindowsReleaseId v2)
        {
            return Compare(v1, v2) != 0;
        }

        public static bool operator <(WindowsReleaseId v1, WindowsReleaseId v2)
        {
            return Compare(v1, v2) < 0;
        }

        public static bool operator <=(WindowsReleaseId v1, WindowsReleaseId v2)
        {
            return Compare(v1, v2) <= 0;
        }

        public static bool operator >(WindowsReleaseId v1, WindowsReleaseId v2)
        {
            return Compare(v1, v2) > 0;
        }

        public static bool operator >=(WindowsReleaseId v1, WindowsReleaseId v2)
        {
            return Compare(v1, v2) >= 0;
        }

        private static int Compare(WindowsReleaseId releaseId1, WindowsReleaseId releaseId2)
        {
            if ((object)releaseId1 == null && (object)releaseId2 == null)
            {
                return 0;
            }

            if ((object)releaseId1 == null)
            {
                return -1;
            }

            if ((object)releaseId2 == null)
            {
                return 1;
            }

            // Season decides only when the years match, and both halves compare as
            // culture-invariant strings, not as numbers. Example: 2004 against 20H2 ties on 20 and
            // is decided by 04 against H2. Two empty ids compare equal.
            return (releaseId1.Year == releaseId2.Year)
                ? string.Compare(releaseId1.Season, releaseId2.Season, StringComparison.InvariantCulture)
                : string.Compare(releaseId1.Year, releaseId2.Year, StringComparison.InvariantCulture);
        }
    }
}
