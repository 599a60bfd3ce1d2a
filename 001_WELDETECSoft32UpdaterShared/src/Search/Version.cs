/*
 * Parses, compares and prints dotted version numbers held as an int array. Instances come from
 * TryParse or the params constructor. Compare is the one ordering behind the < and > operators,
 * both CompareTo overloads and GetHighestVersion, so a change to it changes all of them. The
 * static helpers VersionIsEmpty, GetStringValue and GetHighestVersion accept null.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;

namespace WELDETEC.Soft32Updater.Shared.Search
{
    /// <summary>
    /// A dotted version number of any length, such as 1.2 or 10.0.19041.1. Missing components
    /// compare as 0, and null compares lower than any version.
    /// </summary>
    [Serializable]
    [DataContract(Name = "Version")]
    public class Version : IComparable, IComparable<Version>
    {
        [DataMember(Name = "Components")]
        private int[] _components;

        /// <summary>
        /// A null argument becomes an empty array, so the members below read _components without a
        /// null check.
        /// </summary>
        public Version(params int[] components)
        {
            _components = components ?? new int[0];
        }

        public static bool TryParse(string value, out Version version)
        {
            version = null;
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            string[] parts = value.Trim().Split('.');
            int[] components = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                // NumberStyles.None allows bare digits only, once Trim has removed the spaces. An
                // empty part as in "1..2", a trailing dot, a sign or a value above int.MaxValue
                // fails the whole parse and leaves version null.
                if (!int.TryParse(parts[i].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out components[i]))
                {
                    return false;
                }
            }
            version = new Version(components);
            return true;
        }

        public static string MergeVersionWithBuild(string version, string build)
        {
            if (string.IsNullOrEmpty(version) || string.IsNullOrEmpty(build))
            {
                return version;
            }
            return version + "." + build;
        }

        public static bool VersionIsEmpty(Version version)
        {
            return version == null || version._components.All(c => c == 0);
        }

        public static string GetStringValue(Version version)
        {
            return version == null ? string.Empty : version.ToString();
        }

        public static Version GetHighestVersion(Version[] versions)
        {
            Version highest = null;
            if (versions != null)
            {
                foreach (Version version in versions)
                {
                    // highest starts as null, which is lower than any version, so the first
                    // non-null entry replaces it. Null entries never win, and on a tie the earlier
                    // entry stays.
                    if (highest < version)
                    {
                        highest = version;
                    }
                }
            }
            return highest;
        }

        public static int Compare(Version a, Version b)
        {
            if (ReferenceEquals(a, b)) return 0;
            if (a == null) return -1;
            if (b == null) return 1;
            int length = Math.Max(a._components.Length, b._components.Length);
            for (int i = 0; i < length; i++)
            {
                int x = i < a._components.Length ? a._components[i] : 0;
                int y = i < b._components.Length ? b._components[i] : 0;
                if (x != y) return x.CompareTo(y);
            }
            return 0;
        }

        public static bool operator <(Version a, Version b)
        {
            return Compare(a, b) < 0;
        }

        public static bool operator >(Version a, Version b)
        {
            return Compare(a, b) > 0;
        }

        public int CompareTo(Version other)
        {
            return Compare(this, other);
        }

        public int CompareTo(object obj)
        {
            return Compare(this, obj as Version);
        }

        public override string ToString()
        {
            // Output is rebuilt from the numbers, so a version parsed from "01.2" prints as "1.2".
            return string.Join(".", _components.Select(c => c.ToString(CultureInfo.InvariantCulture)).ToArray());
        }
    }
}
