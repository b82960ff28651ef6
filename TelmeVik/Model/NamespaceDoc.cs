namespace TelmeVik.Model
{
    /// <summary>   Documentation holder for the model namespace.   </summary>
    internal class NamespaceDoc
    {
    }
}
