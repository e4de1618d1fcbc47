using PelleRix.Win.Core.Model;

namespace PelleRix.Win.Core.Engine;

/// <summary>Reads each output's format; an id that is absent was not reported.</summary>
public interface IDeviceFormatReader
{
    DeviceFormatCapabilities Capabilities { get; }
    IReadOnlyDictionary<string, DeviceFormat> ReadAll();
}
