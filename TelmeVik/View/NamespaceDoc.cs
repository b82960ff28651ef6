namespace TelmeVik.View
{
    /// <summary>
    /// Holds no code; it exists only as a type in the TelmeVik.View namespace.
    /// </summary>
    class NamespaceDoc
    {
    }
}
