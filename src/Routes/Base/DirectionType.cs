namespace TalroTix.Routes.Base;

/// <summary>Direction in which a route moves data.</summary>
public enum DirectionType
{
    /// <summary>
    /// Data flows only into the route.
    /// </summary>
    In = 0,
    Out = 1,
    Both = 2
}
