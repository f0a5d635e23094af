/*
 * Event data carrying a list of paths for new mail, compared by value over that list. Two
 * instances are equal when EquatableUtils.IsListEqual says their path lists match. The object
 * Equals and every == operator reach the typed Equals only after reference and null checks.
 */
using System;
using System.Collections.Generic;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Email.Capture
{
    public class NewMailEventArgs : EventArgs, IEquatable<NewMailEventArgs>
    {
        public NewMailEventArgs(IList<string> paths)
        {
            Paths = paths;
        }
        /// <summary>
        /// The list is stored as passed, not copied, so later changes by the caller show through
        /// and alter equality and the hash.
        /// </summary>
        public IList<String> Paths { get; private set; }

        public bool Equals(NewMailEventArgs other)
        {
            if (ReferenceEquals(other, this))
            {
                return true;
            }

            if (other == null)
            {
                return false;
            }

            return EquatableUtils.IsListEqual(Paths, other.Paths);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(obj, this))
            {
                return true;
            }

            if (obj == null)
            {
                return false;
            }

            // Exact type matching keeps a derived event args type from equalling a base instance.
            if (obj.GetType() != GetType())
            {
                return false;
            }

            NewMailEventArgs otherObj = (NewMailEventArgs)obj;
            return Equals(otherObj);
        }

        /// <summary>
        /// Hashes the items of the list, which Equals compares, so two equal instances built from
        /// different lists give the same hash code.
        /// </summary>
        public override int GetHashCode()
        {
            if (Paths == null)
            {
                return 0;
            }

            return EquatableUtils.GetListHashCode(Paths);
        }

        public static bool operator ==(NewMailEventArgs obj1, NewMailEventArgs obj2)
        {
            if (ReferenceEquals(obj1, obj2))
            {
                return true;
            }

            if (obj1 is null || obj2 is null)
            {
                return false;
            }

            return (obj1).Equals(obj2);
        }
        public static bool operator !=(NewMailEventArgs obj1, NewMailEventArgs obj2) => (!(obj1 == obj2));

        public static bool operator ==(NewMailEventArgs obj1, object obj2)
        {
            if (ReferenceEquals(obj1, obj2))
            {
                return true;
            }

            // Here "is null" is a pure reference test, so this operator cannot recurse into itself
            // when obj2 is null.
            if (obj1 is null || obj2 is null)
            {
                return false;
            }

            return ((obj1).Equals(obj2));
        }

        public static bool operator !=(NewMailEventArgs obj1, object obj2) => (!(obj1 == obj2));

        public static bool operator ==(object obj1, NewMailEventArgs obj2)
        {
            if (ReferenceEquals(obj1, obj2))
            {
                return true;
            }

            if (obj1 is null || obj2 is null)
            {
                // Equals is called on obj2, the NewMailEventArgs side, so the typed comparison
                // runs even when the left operand is a plain object.
                return false;
            }

            return ((obj2).Equals(obj1));
        }

        public static bool operator !=(object obj1, NewMailEventArgs obj2) => (!(obj1 == obj2));
    }
}
