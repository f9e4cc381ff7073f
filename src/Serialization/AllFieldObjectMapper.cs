using System;
using System.Reflection;

namespace Utils.Serialization
{
    /// <summary>
    /// Maps every instance field of a type, public or not, by its name.
    /// </summary>
    internal sealed class AllFieldObjectMapper : IObjectMapper
    {
        public IObjectType GetTypeMapper(Type type)
        {
            return new FieldObjectType(type);
        }

        private sealed class FieldObjectType : IObjectType
        {
            private const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            private readonly Type type;

            public FieldObjectType(Type type)
            {
                this.type = type;
            }

            public IObjectField GetField(string name)
            {
                FieldInfo field = this.type.GetField(name, InstanceFields);
                return field == null ? null : new ObjectField(field);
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
