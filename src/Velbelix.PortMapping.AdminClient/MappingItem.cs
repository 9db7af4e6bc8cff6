/*
 * Wraps a mapping summary for display, passing most values through and keeping its own copy of the
 * tunnel state.
 */
using Velbelix.PortMapping.Shared;

namespace Velbelix.PortMapping.AdminClient;

/// <summary>
/// Display model of a row in the mappings list.
/// </summary>
public sealed class MappingItem
{
    private readonly MappingSummary _source;

    public MappingItem(MappingSummary source)
    {
        _source = source;
        // State is copied once here, so later changes to it leave the source summary unchanged.
        State = _source.State;
    }

    public Guid Id => _source.Id;

    public string Name => _source.Name;

    /// <summary>
    /// Joins host and port, so host "db" with port 5432 shows as "db:5432".
    /// </summary>
    public string Target => $"{_source.TargetHost}:{_source.TargetPort}";

    public MappingMode Mode => _source.Mode;

    public MappingApplicationType ApplicationType => _source.ApplicationType;

    public TunnelState State { get; set; }
}
