using System.Collections.Generic;
using PelleRix.Win.Core.Engine;

namespace PelleRix.Win.Core.Model;

/// <summary>Windows' default output: the output list, the default, and endpoint volume.</summary>
public interface IDefaultOutputControl
{
    IReadOnlyList<AnchorDevice> OutputDevices();
    string? DefaultOutputId();
    /// <summary>True when the call succeeded; callers read the default back to be sure.</summary>
    bool SetDefaultOutput(string uid);
    EndpointVolume? ReadVolume(string uid);
}
