/*
 * Describes a mail folder by its path and mail direction, and compares folders by value over those
 * two fields so they can be matched, hashed and found in lists. Both Equals overloads and every ==
 * operator end in the typed Equals, and GetHashCode mixes the same two fields, so equal folders
 * hash alike.
 */
using System;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Email.Capture
{
    [Serializable]
    public class MailFolder : IMailFolder, IEquatable<MailFolder>
    {
        public string Path { get; set; }

        public EmailDirection Direction { get; set; }

        public bool Equals(MailFolder other)
        {
            if (ReferenceEquals(other, this))
            {
                return true;
            }

            // This null test goes to the MailFolder == operator, which settles null with reference
            // checks before it could call back into Equals.
            if (other == null)
            {
                return false;
            }

            return string.Equals(Path, other.Path) && Direction == other.Direction;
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

            // The exact runtime type must match, so a subclass instance never equals a plain
            // MailFolder, even when the fields match.
            if (obj.GetType() != GetType())
            {
                return false;
            }

            MailFolder otherObj = (MailFolder)obj;
            return Equals(otherObj);
        }

        public static bool operator ==(MailFolder obj1, MailFolder obj2)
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

        public static bool operator !=(MailFolder obj1, MailFolder obj2) => (!(obj1 == obj2));

        public static bool operator ==(MailFolder obj1, object obj2)
        {
            if (ReferenceEquals(obj1, obj2))
            {
                return true;
            }

            if (obj1 is null || obj2 == null)
            {
                return false;
            }

            return ((obj1).Equals(obj2));
        }

        public static bool operator !=(MailFolder obj1, object obj2) => (!(obj1 == obj2));

        public static bool operator ==(object obj1, MailFolder obj2)
        {
            if (ReferenceEquals(obj1, obj2))
            {
                return true;
            }

            if (obj1 == null || obj2 is null)
            {
                return false;
            }

            return ((obj2).Equals(obj1));
        }

        public static bool operator !=(object obj1, MailFolder obj2) => (!(obj1 == obj2));

        public override int GetHashCode()
        {
            unchecked
            {
                // The hash is Path's hash times 397, XORed with the direction as an integer. A
                // null Path gives 0, so the hash is then just (int)Direction.
                return ((Path != null ? Path.GetHashCode() : 0) * 397) ^ (int)Direction;
            }
        }
    }

}
