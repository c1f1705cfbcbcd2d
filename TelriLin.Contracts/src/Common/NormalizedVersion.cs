using System;
using System.Collections.Generic;
using System.Text;

namespace TelriLin.Contracts.Common
{
    /// <summary>
    /// Every constructor chains back to the parameterless one, so any component it does not assign
    /// stays -1.
    /// </summary>
    [Serializable]
    public class NormalizedVersion : IComparable, IComparable<NormalizedVersion>, IEquatable<NormalizedVersion>
    {
        public NormalizedVersion()
        {
            Major = -1;
            Minor = -1;
            Build = -1;
            Revision = -1;
        }

        /// <summary>
        /// Constructor that parses out a string in the format MAJOR.MINOR.BUILD.REVISION
        /// </summary>
        /// <param name="strVersion">String of the format of "MAJOR.MINOR.BUILD.REVISION"</param>
        public NormalizedVersion(string strVersion)
            : this()
        {
            // Parse builds a separate instance and its components are copied over. A component the
            // string lacks stays -1, and bad input throws from Parse before anything is assigned.
            NormalizedVersion ver = Parse(strVersion);
            Major = ver.Major;
            Minor = ver.Minor;
            Build = ver.Build;
            Revision = ver.Revision;
        }

        /// <summary>
        /// Constructor that parses out a string in the format MAJOR.MINOR.BUILD.REVISION
        /// </summary>
        /// <param name="strVersion">String of the format of "MAJOR.MINOR.BUILD.REVISION"</param>
        /// <param name="trimComponents">Number of components to keep: 1- major; 2- major, minor; 3- major, minor, build; 4- all</param>
        public NormalizedVersion(string strVersion, int trimComponents)
            : this(strVersion)
        {
            // Runs after the string constructor has filled the components, then resets the
            // trailing ones to -1. Example: "10.0.19041.1" with 2 keeps Major 10 and Minor 0 and
            // unsets the rest, so ToString gives "10.0".
            switch (trimComponents)
            {
                case 1:
                    Minor = -1;
                    Build = -1;
                    Revision = -1;
                    break;
                case 2:
                    Build = -1;
                    Revision = -1;
                    break;
                case 3:
                    Revision = -1;
                    break;
                case 4:
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(trimComponents), "Out of range (1-4).");
            }
        }


        public NormalizedVersion(int major)
            : this()
        {
            this.Major = major;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="major">The major version.</param>
        /// <param name="minor">The minor.</param>
        public NormalizedVersion(int major, int minor)
            : this(major)
        {
            this.Minor = minor;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="major">The major version.</param>
        /// <param name="minor">The minor version.</param>
        /// <param name="build">The build.</param>
        public NormalizedVersion(int major, int minor, int build)
            : this(major, minor)
        {
            Build = build;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="major">The major version.</param>
        /// <param name="minor">The minor.</param>
        /// <param name="build">The build.</param>
        /// <param name="revision">The revision.</param>
        public NormalizedVersion(int major, int minor, int build, int revision)
            : this(major, minor, build)
        {
            Revision = revision;
        }

        /// <summary>
        /// System.Version reports an unspecified Build or Revision as -1, so new Version(6, 1)
        /// becomes 6.1 with Build and Revision unset here.
        /// </summary>
        public NormalizedVersion(Version version)
            : this(version.Major, version.Minor, version.Build, version.Revision)
        {
        }

        /// <summary>
        /// The object casts test null by reference so the operator does not call itself. Two nulls
        /// are equal; a null against an instance is not.
        /// </summary>
        public static bool operator ==(NormalizedVersion v1, NormalizedVersion v2)
        {
            if ((object)v1 == null)
            {
                return (object)v2 == null;
            }

            return Compare(v1, v2) == 0;
        }

        /// <summary>
        /// Relies on Compare for nulls: two nulls give 0 and so are not unequal.
        /// </summary>
        public static bool operator !=(NormalizedVersion v1, NormalizedVersion v2)
        {
            return Compare(v1, v2) != 0;
        }

        /// <summary>
        /// The ordering operators put null below any instance, since Compare returns -1 when only
        /// the left side is null.
        /// </summary>
        public static bool operator <(NormalizedVersion v1, NormalizedVersion v2)
        {
            return Compare(v1, v2) < 0;
        }

        public static bool operator <=(NormalizedVersion v1, NormalizedVersion v2)
        {
            return Compare(v1, v2) <= 0;
        }

        public static bool operator >(NormalizedVersion v1, NormalizedVersion v2)
        {
            return Compare(v1, v2) > 0;
        }

        public static bool operator >=(NormalizedVersion v1, NormalizedVersion v2)
        {
            return Compare(v1, v2) >= 0;
        }

        public int Major { get; set; }

        public int Minor { get; set; }

        public int Build { get; set; }

        public int Revision { get; set; }

        /// <summary>
        /// Anything that is not a NormalizedVersion, including null, ranks below this instance, so
        /// 1 is returned instead of an exception.
        /// </summary>
        public int CompareTo(object obj)
        {
            NormalizedVersion other = obj as NormalizedVersion;
            if (other == null)
            {
                return 1;
            }

            return Compare(this, other);
        }

        public int CompareTo(NormalizedVersion other)
        {
            return Compare(this, other);
        }

        /// <summary>
        /// The as cast turns null or another type into null, which the trimmed overload answers
        /// with false.
        /// </summary>
        public override bool Equals(object obj)
        {
            return Equals(obj as NormalizedVersion, 4);
        }

        /// <summary>
        /// A null argument makes Compare return 1, so the result is false.
        /// </summary>
        public bool Equals(NormalizedVersion other)
        {
            return CompareTo(other) == 0;
        }

        public bool Equals(NormalizedVersion ver, int trimComponents)
        {
            if (ver == null)
            {
                return false;
            }

            NormalizedVersion other;
            NormalizedVersion self;

            // Both versions are trimmed to the same components.
            switch (trimComponents)
            {
                case 1:
                    other = new NormalizedVersion(ver.Major);
                    self = new NormalizedVersion(Major);
                    break;
                case 2:
                    other = new NormalizedVersion(ver.Major, ver.Minor);
                    self = new NormalizedVersion(Major, Minor);
                    break;
                case 3:
                    other = new NormalizedVersion(ver.Major, ver.Minor, ver.Build);
                    self = new NormalizedVersion(Major, Minor, Build);
                    break;
                case 4:
                    other = ver;
                    self = this;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(trimComponents), "Out of range (1-4).");
            }

            return self.CompareTo(other) == 0;
        }

        public override int GetHashCode()
        {
            // Hashes the compared form, where unset components are 0, so equal versions hash alike.
            return ConvertToVersion(this).GetHashCode();
        }

        /// <summary>
        /// Prints Major, then each following component only while every earlier one is set, so
        /// Major 1, Minor -1, Build 5 prints "1".
        /// </summary>
        public override string ToString()
        {
            List<int> components = GetFilledComponentsList();
            return string.Join(".", components);
        }

        public string ToStringAligned(int minimumComponentCount)
        {
            if (minimumComponentCount < 2 || minimumComponentCount > 4)
            {
                throw new ArgumentOutOfRangeException(nameof(minimumComponentCount), "Argument out of range [2-4]");
            }

            List<int> components = GetFilledComponentsList();

            // Add empty components as needed
            for (int i = components.Count; i < minimumComponentCount; i++)
            {
                components.Add(0);
            }

            return string.Join(".", components);
        }


        /// <summary>
        /// Null or empty input throws ArgumentNullException. Every character that char.IsNumber
        /// rejects, other than '.', is dropped before splitting, so "v1.2.3" becomes parts 1, 2 and
        /// 3. More than four parts throws ArgumentException. An empty part, as from "1..2" or from
        /// input with no digits, makes int.Parse throw FormatException. A part too large for int
        /// throws OverflowException.
        /// </summary>
        public static NormalizedVersion Parse(string strVersion)
        {
            if (string.IsNullOrEmpty(strVersion))
            {
                throw new ArgumentNullException(nameof(strVersion), "Argument is null or empty");
            }

            StringBuilder sbverNumeric = new StringBuilder();

            // Strip out alpha chars
            for (int indx = 0; indx < strVersion.Length; indx++)
            {
                if (char.IsNumber(strVersion[indx]) || strVersion[indx] == '.')
                {
                    sbverNumeric.Append(strVersion[indx]);
                }
            }

            // Grab the major.minor.build.revision
            string[] aryVersion = sbverNumeric.ToString().Split('.');

            switch (aryVersion.Length)
            {
                case 1:
                    return new NormalizedVersion(
                        int.Parse(aryVersion[0])
                        );

                case 2:
                    return new NormalizedVersion(
                        int.Parse(aryVersion[0]),
                        int.Parse(aryVersion[1])
                        );

                case 3:
                    return new NormalizedVersion(
                        int.Parse(aryVersion[0]),
                        int.Parse(aryVersion[1]),
                        int.Parse(aryVersion[2])
                        );

                case 4:
                    return new NormalizedVersion(
                        int.Parse(aryVersion[0]),
                        int.Parse(aryVersion[1]),
                        int.Parse(aryVersion[2]),
                        int.Parse(aryVersion[3])
                        );
                default:
                    throw new ArgumentException("Invalid number of parameters");
            }
        }


        private static Version ConvertToVersion(NormalizedVersion version)
        {
            if (version == null)
            {
                return new Version(0, 0, 0, 0);
            }

            return ConvertToVersion(version.Major, version.Minor, version.Build, version.Revision);
        }

        /// <summary>
        /// Clamps negatives to 0 because the four-argument System.Version constructor throws for
        /// negative components; this is also why unset parts compare as 0.
        /// </summary>
        private static Version ConvertToVersion(int major, int minor, int build, int revision)
        {
            int iMajor = major < 0 ? 0 : major;
            int iMinor = minor < 0 ? 0 : minor;
            int iBuild = build < 0 ? 0 : build;
            int iRevision = revision < 0 ? 0 : revision;

            return new Version(iMajor, iMinor, iBuild, iRevision);
        }

        private static int Compare(NormalizedVersion version1, NormalizedVersion version2)
        {
            if ((object)version1 == null && (object)version2 == null)
            {
                return 0;
            }

            if ((object)version1 == null)
            {
                return -1;
            }

            if ((object)version2 == null)
            {
                return 1;
            }

            Version ver1 = ConvertToVersion(version1);
            Version ver2 = ConvertToVersion(version2);
            return ver1.CompareTo(ver2);
        }

        /// <summary>
        /// Major is always included, clamped to 0 if negative. Listing stops at the first later
        /// component equal to -1, so a set Revision after an unset Build is not printed.
        /// </summary>
        private List<int> GetFilledComponentsList()
        {
            List<int> versionComponents = new List<int> {Major < 0 ? 0 : Major};

            if (Minor != -1)
            {
                versionComponents.Add(Minor);

                if (Build != -1)
                {
                    versionComponents.Add(Build);

                    if (Revision != -1)
                    {
                        versionComponents.Add(Revision);
                    }
                }
            }

            return versionComponents;
        }
    }
}
