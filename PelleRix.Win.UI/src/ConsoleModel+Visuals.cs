using PelleRix.Win.Core.Engine;
using PelleRix.Win.Core.Model;

namespace PelleRix.Win.UI;

public sealed partial class ConsoleModel
{
    /// <summary>The remembered visuals choice, resolved against the live routes' devices.</summary>
    public VisualsSourceChoice VisualsChoice
        => VisualsSourceChoice.FromModelText(VisualsSource)
           .Resolved(Routes.Live.Values.Select(r => r.DeviceId));

    /// <summary>The route ids the chosen visuals source includes.</summary>
    IEnumerable<uint> VisualsChoiceRouteIds()
    {
        var choice = VisualsChoice;
        // Only live routes the resolved choice includes are fed to the visuals.
        return Routes.Live.Values.Where(r => choice.Includes(r.AppKey, r.DeviceId)).Select(r => r.RouteId);
    }

    /// <summary>The chosen source's two sides: an app's held level, the loudest of an output's routes,
    /// or the master.</summary>
    StereoLevel VisualsChoiceSides()
    {
        var choice = VisualsChoice;
        switch (choice.Kind)
        {
            case VisualsSourceKind.App:
                // An app source uses its held level, or silence when it has none.
                return _held.TryGetValue(choice.Id, out var heard) ? heard : StereoLevel.Silent;
            case VisualsSourceKind.Output:
                float l = 0, r = 0;
                // An output source takes the loudest included route on each side.
                foreach (var route in Routes.Live.Values)
                    if (choice.Includes(route.AppKey, route.DeviceId) && _held.TryGetValue(route.AppKey, out var h))
                    { l = Math.Max(l, h.Left); r = Math.Max(r, h.Right); }
                return new StereoLevel(l, r);
            default:
                return Master;
        }
    }

    /// <summary>The render devices carrying live routes, id to friendly name, sorted by name.
    /// Empty while nothing plays.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> VisualsOutputs()
    {
        var outs = new List<KeyValuePair<string, string>>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Routes with an empty device are skipped, and each device is listed once.
        foreach (var route in Routes.Live.Values)
            if (route.DeviceId is { Length: > 0 } id && seen.Add(id))
            {
                // An unknown device shows its id as the name.
                var name = _devices.FirstOrDefault(d => string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase))?.Name ?? id;
                outs.Add(new KeyValuePair<string, string>(id, name));
            }
        outs.Sort((a, b) => string.Compare(a.Value, b.Value, StringComparison.CurrentCultureIgnoreCase));
        return outs;
    }
}
