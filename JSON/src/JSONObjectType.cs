namespace JSON
{
    /// <summary>
    /// Numbers are always held as double, so integers beyond double precision lose digits.
    /// </summary>
    public enum JSONObjectType
    {
        /// <summary>
        /// Object type. Corresponds to the JSON object type.
        /// </summary>
        Object,

        /// <summary>
        /// Array type.
        /// </summary>
        Array,

        /// <summary>
        /// String type.
        /// </summary>
        String,

        /// <summary>
        /// Null type.
        /// </summary>
        Null,

        /// <summary>
        /// Boolean type.
        /// </summary>
        Boolean,

        /// <summary>
        /// Number type. Parsed as a C# double
        /// </summary>
        Double,
    }
}
