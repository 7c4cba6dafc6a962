using System;
using System.Collections.Generic;

using System.Reflection;

namespace Nimble.Utils
{
    /// <summary>
    /// Models an assembly version number for comparison against another version number.
    /// </summary>
    class AssemblyVersion : IComparable<AssemblyVersion>
    {
        /// <summary>
        /// Gets the parts of the version number. Index 0 is major, index 1 is minor,
        /// index 2 is revision, index 3 is the build number.
        /// </summary>
        /// <value>The parts.</value>
        public int[] parts { get; private set; }

        /// <summary>
        /// The version number as a string, as it was passed in on construction.
        /// </summary>
        private string rawVersion;
        /// <summary>
        /// Returns the version number as a string, as it was passed in on construction.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.String"/> containing the version number.
        /// </returns>
        public override string ToString()
        {
            return rawVersion;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AssemblyVersion"/> class.
        /// </summary>
        /// <param name="version">The version number to model.</param>
        public AssemblyVersion(string version)
        {
            rawVersion = version;
            int part;
            List<int> vals = new List<int>();
            string[] p = version.Split('.');
            if (p.Length != 4)
            {
                throw new ArgumentException(String.Format("A version number must have four parts, a.b.c.d that are each numeric. This one only has {0} parts", p.Length));
            }

            foreach (string strpart in p)
            {
                if (!Int32.TryParse(strpart, out part))
                {
                    throw new ArgumentException(String.Format("A version number must have four parts, a.b.c.d that are each numeric. This part is not numeric: '{0}'",
                       strpart));
                }
                vals.Add(part);
            }
            parts = vals.ToArray();
        }

        /// <summary>
        /// Implemented solely to fulfil the IComparable interface, and avoid lots of argument casting. 
        /// Allows an instance of <see cref="AssemblyVersion" /> to be compared against another.
        /// Primarily intended to determine whether some external version is more recent that this one.
        /// </summary>
        /// <param name="other">The other instance to compare to.</param>
        /// <returns></returns>
        public int CompareTo(AssemblyVersion other)
        {
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i] != other.parts[i])
                {
                    return parts[i].CompareTo(other.parts[i]);
                }
            }
            // no differences, we must be identical
            return 0;
        }

    }
}
