using System;

namespace Utils.Serialization
{
    /// <summary>
    /// One mapped field of a type.
    /// </summary>
    public interface IObjectField
    {
        /// <summary>
        /// The type of the value the field holds.
        /// </summary>
        Type FieldType { get; }

        /// <summary>
        /// Whether a value read from a row may be stored in the field.
        /// </summary>
        bool AllowDeserialize { get; }

        /// <summary>
        /// Stores the value, converted to FieldType where needed, in the field of obj; null stores
        /// the field's default. Returns false when the value cannot be converted.
        /// </summary>
        bool SetValue(object obj, object value);
    }
}
