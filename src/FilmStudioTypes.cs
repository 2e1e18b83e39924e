/*
 * Declares the enums and small value types the studio shares: chart kinds for movies, reports and
 * plain charts, observation object classes with a matching flags mask, obs80 histogram kinds,
 * sky-map style, accuracy mode, axis trim handles, and degree-based equatorial and horizontal
 * coordinate pairs.
 */
using System;

namespace MpcObsFilmStudio;

internal enum MovieChartKind
{
    MagnitudeOverTime,
    SkyMap,
    Elongation,
    AltAz,
    OppositionOffset,
    MoonOffset,
    DecAltitude,
    RaAzimuth,
    ObjectClassesHistogram,
    DiscoveryHistogram,
    Note1Histogram,
    Note2Histogram,
    MagBandHistogram,
    WamoDeltaScatter,
    WamoDeltaHistogram,
    GenericPreset
}

internal enum ReportChartKind
{
    MagnitudeOverTime,
    SkyMap,
    Aladin,
    Elongation,
    AltAz,
    OppositionOffset,
    MoonOffset,
    DecAltitude,
    RaAzimuth,
    ObjectClasses
}

internal enum ObservationObjectClass
{
    Numbered,
    Unnumbered,
    Itf,
    PlanetarySatellite,
    Comet,
    Other
}

/// <summary>
/// Each bit is 1 shifted by the ordinal of the same-named ObservationObjectClass (Comet 4 gives
/// 16), so a plain cast between the two enums does not map them; Numbered|Comet is 17, All is 63.
/// </summary>
[Flags]
internal enum ObservationObjectClassMask
{
    None = 0,
    Numbered = 1 << 0,
    Unnumbered = 1 << 1,
    Itf = 1 << 2,
    PlanetarySatellite = 1 << 3,
    Comet = 1 << 4,
    Other = 1 << 5,
    All = Numbered | Unnumbered | Itf | PlanetarySatellite | Comet | Other
}

internal enum Obs80HistogramKind
{
    DiscoveryMark,
    Note1,
    Note2,
    MagBand
}

internal enum ChartKind
{
    MagnitudeOverTime,
    SkyMap,
    Elongation,
    AltAz,
    OppositionOffset,
    MoonOffset,
    DecAltitude,
    RaAzimuth
}

internal enum SkyMapStyle
{
    Classic,
    Photographic
}

internal enum AstronomyAccuracyMode
{
    Fast,
    PreciseApproximation
}

internal enum AxisTrimHandle
{
    None,
    XLower,
    XUpper,
    YLower,
    YUpper
}

/// <summary>
/// These are mutable structs with public fields, so a copy changed through a variable leaves the
/// original untouched.
/// </summary>
internal struct EquatorialPosition
{
    public double RaDeg;
    public double DecDeg;
}

internal struct HorizontalPosition
{
    public double AzDeg;
    public double AltDeg;
}
