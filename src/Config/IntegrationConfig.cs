/*
 * Declares enumerations of configuration choices for integration, warrant reasons, radar and speed
 * units; Auto is each of the two Auto enums' default zero value.
 */
namespace pdComp.Config
{
    public enum ExternalIntegrationMode
    {
        Auto,
        Cdf,
        Stp
    }

    public enum WarrantReasonSource
    {
        External,
        CatalogFallback,
        Catalog
    }

    public enum TrafficRadarMode
    {
        Auto,
        Front,
        Rear
    }

    public enum TrafficSpeedMetric
    {
        /// <summary>Miles per hour.</summary>
        MPH,
        /// <summary>Kilometres per hour.</summary>
        KPH
    }

}
