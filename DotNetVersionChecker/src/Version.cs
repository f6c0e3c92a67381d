using System;

namespace DotNetVersionChecker
{
    /// <summary>
    /// Holds only a major and minor number, so builds and revisions never take part in any
    /// comparison.
    /// </summary>
    class Version
    {
        public int major;
        public int minor;

        public string toString()
        {
            return major + "." + minor;
        }

        /// <summary>
        /// Returns true if version v1 is higher than v2
        /// </summary>
        /// <param name="v1"></param>
        /// <param name="v2"></param>
        /// <returns></returns>
        public static bool operator > (Version v1, Version v2)
        {
            // Minor decides only when majors are equal; equal versions give false from both
            // operators.
            if (v1.major == v2.major)
            {
                return (v1.minor > v2.minor);
            }
            else
            {
                return (v1.major > v2.major);
            }
        }

        /// <summary>
        /// Returns true if version v1 is lower than v2
        /// </summary>
        /// <param name="v1"></param>
        /// <param name="v2"></param>
        /// <returns></returns>
        public static bool operator < (Version v1, Version v2)
        {
            if (v1.major == v2.major)
            {
                return (v1.minor < v2.minor);
            }
            else
            {
                return (v1.major < v2.major);
            }
        }
    }
}
