namespace Zalritor
{
    /// <summary>
    /// How a publisher/sponsor exclusive object leaves the scene when it is not wanted there.
    /// </summary>
    public enum DisableType
    {
        DeActivate,
        Destory,
    }
}
