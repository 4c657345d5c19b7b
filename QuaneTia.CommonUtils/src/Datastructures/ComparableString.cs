using System;
using QuaneTia.CommonUtils.String;

namespace QuaneTia.CommonUtils.Datastructures
{
    /// <summary>
    /// Implements string comparasion using type to prevent implicit conversion
    /// of one ComparableString type to another
    /// </summary>
    /// <typeparam name="Type">subclass of ComparableString</typeparam>
    [Serializable]
    public class ComparableString<Type> : IComparable, IEquatable<Type>,
        IComparable<Type>
    {
        /// <summary>
        /// Normalized name
        /// </summary>

        private readonly string _name;

        /// <summary>
        /// Constructs object and ensures the correctness of the name
        /// </summary>
        protected ComparableString(string name)
        {
            // Names are normalized once, so equality, hashing and ordering all use the trimmed
            // lower-case form. " Host1 " and "host1" are equal.
            this._name = this.Validate(name);
        }

        /// <summary>
        /// Trims and lower-cases the name, an absent name becomes empty
        /// </summary>
        private string Validate(string name)
        {
            // A null name becomes "", so it equals an empty or whitespace-only name.
            return name != null ? name.Trim().ToLowerInvariant() : "";
        }

        /// <summary>
        /// Returns the normalized name
        /// </summary>
        public string Name
        {
            get { return this.ToString(); }
        }

        /// <summary>
        /// Returns string representation of the object (converted to lower case)
        /// </summary>
        public override string ToString()
        {
            return this._name;
        }

        /// <summary>
        /// Return hashcode of the lower cased name
        /// </summary>
        public override int GetHashCode()
        {
            return this.ToString().GetHashCode();
        }

        /// <summary>
        /// Compares object with object of the same type
        /// </summary>
        public override bool Equals(object obj)
        {
            // Only instances with the same Type argument can be equal.
            return (obj != null && obj is ComparableString<Type> &&
                    this.Equals((ComparableString<Type>)obj));
        }

        /// <summary>
        /// Compares current object with another object
        /// </summary>
        public bool Equals(ComparableString<Type> compString)
        {
            return Equals(this, compString);
        }

        /// <summary>
        /// Compares objects of the same type, takes in consideration nulls
        /// </summary>
        public static bool Equals(ComparableString<Type> compStringA,
            ComparableString<Type> compStringB)
        {
            // The casts to object keep these null checks from calling the overloaded == again. Two
            // nulls are equal, and one null is not.
            if ((object)compStringA == null || (object)compStringB == null)
            {
                return ((object)compStringA == null && (object)compStringB == null);
            }
            // Exact ordinal match is enough here because both names are already lower-cased.
            return (compStringA.ToString() == compStringB.ToString());
        }

        public static bool operator ==(ComparableString<Type> compStringA,
            ComparableString<Type> compStringB)
        {
            return (Equals(compStringA, compStringB));
        }

        public static bool operator !=(ComparableString<Type> compStringA,
            ComparableString<Type> compStringB)
        {
            return !(Equals(compStringA, compStringB));
        }

        public int CompareTo(object obj)
        {
            ComparableString<Type> compString = obj as ComparableString<Type>;
            // This uses the overloaded ==, which is true only for null. Null or a different type
            // throws.
            if (compString == null)
            {
                throw new ArgumentException("Wrong type!", "obj");
            }
            // The ordinal ordering agrees with Equals because both use the normalized name.
            return string.Compare(this.ToString(), compString.ToString(),
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Implements IEquatable 
        /// </summary>
        public bool Equals(Type other)
        {
            // A null other is never equal.
            return other != null && Equals(this, other);
        }

        /// <summary>
        /// Implements IComparable&gt;
        /// </summary>
        public int CompareTo(Type other)
        {
            // This gives the same ordinal ordering as CompareTo(object).
            return string.Compare(this.ToString(), other.ToString(), StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Implements host identification type
    /// </summary>
    [Serializable]
    public class HostId : ComparableString<HostId>, ICloneable
    {
        /// <summary>
        /// Constructs the object
        /// </summary>
        public HostId(string name)
            : base(name)
        {
        }

        public object Clone()
        {
            // Shallow copy. The name string is immutable, so the copy compares equal and shares
            // nothing mutable.
            return MemberwiseClone();
        }
    }
}
