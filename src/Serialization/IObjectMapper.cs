using System;

namespace Utils.Serialization
{
    /// <summary>
    /// Chooses which members of a type the rows of a query are mapped onto.
    /// </summary>
    public interface IObjectMapper
    {
        /// <summary>
        /// Returns the mapping of the given type.
        /// </summary>
        IObjectType GetTypeMapper(Type type);
    }
}
