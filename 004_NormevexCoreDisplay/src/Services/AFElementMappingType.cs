namespace Normevex.CoreDisplay.Services
{
    /// <summary>
    /// The mapping versions of PropertyMap.GetMappedPath: the attribute names of an AF element.
    /// </summary>
    public static class AFElementMappingType
    {
        /// <summary>
        /// Attribute names of an element (the version the property map is built with).
        /// </summary>
        public const int Element = 0;
    }
}
