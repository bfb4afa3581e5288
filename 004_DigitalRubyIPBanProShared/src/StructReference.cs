using System.Runtime.Serialization;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Wraps a structure in a class
    /// </summary>
    /// <typeparam name="T">Structure type</typeparam>
    [DataContract]
    public sealed class StructReference<T> where T : struct
    {
        /// <summary>
        /// Wrapped value
        /// </summary>
        [DataMember(Order = 1)]
        public T Value;

        /// <summary>
        /// To string value
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // The ?? guards against a value type whose ToString returns null.
            return Value.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Implicit convert to base type
        /// </summary>
        /// <param name="value">Reference to convert</param>
        public static implicit operator T(in StructReference<T> value)
        {
            // Value is a public field rather than a property, so callers can pass ref Value to
            // Interlocked. This conversion throws NullReferenceException on a null wrapper.
            return value.Value;
        }

        /// <summary>
        /// Implicit convert to a reference type wrapper
        /// </summary>
        /// <param name="value">Value to convert</param>
        public static implicit operator StructReference<T>(in T value)
        {
            // Each conversion makes a new wrapper, so changes through it never reach the source
            // value.
            return new StructReference<T> { Value = value };
        }

        /// <summary>
        /// Implicit convert to string
        /// </summary>
        /// <param name="value">Value</param>
        public static implicit operator string(in StructReference<T> value)
        {
            // This returns string.Empty rather than null when the value's ToString gives null.
            return value.ToString();
        }
    }
}
