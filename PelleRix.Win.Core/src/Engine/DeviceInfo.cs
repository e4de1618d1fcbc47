namespace PelleRix.Win.Core.Engine;

/// <summary>
/// Device metadata surfaced by the device watcher. <see cref="Id"/> is the endpoint id;
/// <see cref="IsInput"/> is how callers tell a capture endpoint from a render endpoint.
/// </summary>
public sealed record DeviceInfo(
    string Id,
    string Name,
    DeviceState State,
    FormFactor FormFactor,
    bool IsDefault,
    bool IsDefaultCommunications,
    int Channels,
    double SampleRate,
    bool IsInput);
