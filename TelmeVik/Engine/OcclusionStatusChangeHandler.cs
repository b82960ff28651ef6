namespace TelmeVik.Engine
{
    /// <summary>
    /// This event is called when the status of Occlusion is changed
    /// </summary>
    public delegate void OcclusionStatusChangeHandler();
}
