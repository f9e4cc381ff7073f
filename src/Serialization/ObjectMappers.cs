namespace Utils.Serialization
{
    /// <summary>
    /// The mappers this library offers.
    /// </summary>
    public static class ObjectMappers
    {
        /// <summary>
        /// Maps every instance field of a type, public or not, by its name.
        /// </summary>
        public static readonly IObjectMapper AllFieldMapper = new AllFieldObjectMapper();
    }
}
