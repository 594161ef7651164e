internal enum ContentKind
{
    /// <summary>
    /// Default is the zero value, so an unset ContentKind holds it.
    /// </summary>
    Default,
    Text,
    Binary,
}
