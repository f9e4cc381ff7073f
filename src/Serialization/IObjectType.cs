namespace Utils.Serialization
{
    /// <summary>
    /// The mapping of one type: its members found by name.
    /// </summary>
    public interface IObjectType
    {
        /// <summary>
        /// Returns the field of the given name, or null when the type maps none.
        /// </summary>
        IObjectField GetField(string name);
    }
}
