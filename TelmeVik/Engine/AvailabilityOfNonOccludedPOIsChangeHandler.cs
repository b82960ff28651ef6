namespace TelmeVik.Engine
{
    /// <summary>
    /// This event called when availability of non-occlusion poi availability changes
    /// </summary>
    public delegate void AvailabilityOfNonOccludedPOIsChangeHandler();
}
