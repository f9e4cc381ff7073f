/*
 * Maps query columns onto the instance fields of a type, public or private, matched by exact name.
 * GetTypeMapper wraps the type in a FieldObjectType, which resolves each column name by reflection
 * once and caches the ObjectField it finds. ObjectField then stores a column value into a given
 * object, converting it to the field's type first when needed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Utils.Serialization
{
    /// <summary>
    /// Maps every instance field of a type, public or not, by its name.
    /// </summary>
    internal sealed class AllFieldObjectMapper : IObjectMapper
    {
        /// <summary>
        /// Each call returns a new mapping with an empty cache, so the result should be reused
        /// across rows to keep lookups cached.
        /// </summary>
        public IObjectType GetTypeMapper(Type type)
        {
            return new FieldObjectType(type);
        }

        private sealed class FieldObjectType : IObjectType
        {
            private const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            private readonly Type type;
            // GetField is called for every column of every row, so each name is looked up once.
            private readonly Dictionary<string, IObjectField> fields = new Dictionary<string, IObjectField>();

            public FieldObjectType(Type type)
            {
                this.type = type;
            }

            public IObjectField GetField(string name)
            {
                IObjectField field;
                if (!this.fields.TryGetValue(name, out field))
                {
                    FieldInfo info = this.type.GetField(name, InstanceFields);
                    // A missing name is cached as null too, so a column with no matching field is
                    // not looked up again on later rows.
                    field = info == null ? null : new ObjectField(info);
                    this.fields[name] = field;
                }
                return field;
            }
        }

        private sealed class ObjectField : IObjectField
        {
            private readonly FieldInfo field;

            public ObjectField(FieldInfo field)
            {
                this.field = field;
            }

            public Type FieldType
            {
                get { return this.field.FieldType; }
            }

            public bool AllowDeserialize
            {
                get { return true; }
            }

            public bool SetValue(object obj, object value)
            {
                // For example, a long 3 into a string field becomes "3", while "apple" into an int
                // field or 300 into a byte field throws inside ChangeType and returns false,
                // leaving the field unchanged; null skips conversion.
                if (value != null && !this.field.FieldType.IsInstanceOfType(value))
                {
                    try
                    {
                        value = Convert.ChangeType(value, this.field.FieldType);
                    }
                    catch
                    {
                        return false;
                    }
                }
                this.field.SetValue(obj, value);
                return true;
            }
        }
    }
}
