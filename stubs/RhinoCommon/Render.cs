// Part of the stand-in for Rhino's SDK (RhinoCommon): plain in-memory work, written from the
// callers in src/. Rhino is a CAD host and is not rebuilt.
namespace Rhino.Render;

public sealed class RenderSettings
{
    public Sun Sun { get; } = new();
}

/// <summary>The document's sun. Values are plain settable properties; the time is stored as local solar time.</summary>
public sealed class Sun
{
    private DateTime _localTime = new(2024, 6, 21, 12, 0, 0, DateTimeKind.Local);

    public bool Enabled { get; set; }
    public bool DaylightSavingOn { get; set; }
    public bool SkylightOn { get; set; }
    public double TimeZone { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double North { get; set; } = 90.0;
    public double Azimuth { get; set; }
    public double Altitude { get; set; }
    public double Intensity { get; set; } = 1.0;

    public DateTime GetDateTime(DateTimeKind kind)
    {
        if (kind != DateTimeKind.Utc)
            return DateTime.SpecifyKind(_localTime, kind);

        var offsetHours = TimeZone + (DaylightSavingOn ? 1.0 : 0.0);
        return DateTime.SpecifyKind(_localTime.AddHours(-offsetHours), DateTimeKind.Utc);
    }

    /// <summary>Host side: sets the sun's date and time, given as local (document zone) or UTC.</summary>
    public void SetDateTime(DateTime time, DateTimeKind kind)
    {
        var offsetHours = TimeZone + (DaylightSavingOn ? 1.0 : 0.0);
        _localTime = DateTime.SpecifyKind(kind == DateTimeKind.Utc ? time.AddHours(offsetHours) : time, DateTimeKind.Local);
    }
}
