namespace CECommon;

/// <summary>Base addresses of the portal and the API, set by the calling program at start-up.</summary>
public static class Global
{
    /// <summary>
    /// This is null until assigned, so the tests set both values before sending.
    /// </summary>
    public static Uri PortalBaseUrl { get; set; }
    public static Uri ApiBaseUrl { get; set; }
}
