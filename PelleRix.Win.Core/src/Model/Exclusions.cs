using System;
using System.Collections.Generic;
using System.Linq;

namespace PelleRix.Win.Core.Model;

/// <summary>
/// Which apps are never routed, ducked or carried into a scene: the protected ids (this app's
/// own, and its aggregate devices), plus any process ids and user-hidden apps a caller adds.
/// </summary>
public sealed class Exclusions
{
    /// <summary>Only this app's own ids. It must not call back into AppIdentities.IsProtectedKey,
    /// which consults it.</summary>
    public static Exclusions Standard { get; } = new(new HashSet<string>(StringComparer.OrdinalIgnoreCase) { AnchorNames.BundleID }, null, null);

    public IReadOnlySet<string> ProtectedBundleIDs { get; }
    private readonly HashSet<int> _pids;
    private readonly HashSet<string> _hidden;

    public Exclusions(IReadOnlySet<string> protectedBundleIDs, IEnumerable<int>? excludedPids, IEnumerable<string>? userHidden)
    {
        ProtectedBundleIDs = protectedBundleIDs;
        _pids = new HashSet<int>(excludedPids ?? []);
        _hidden = new HashSet<string>(userHidden ?? [], StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>A protected id itself, or anything under it ("id.helper"), ignoring case.</summary>
    public bool IsProtected(string appKey) =>
        ProtectedBundleIDs.Any(id => appKey.Equals(id, StringComparison.OrdinalIgnoreCase)
                                     || appKey.StartsWith(id + ".", StringComparison.OrdinalIgnoreCase));

    public bool Excludes(string bundleID, int pid) =>
        IsProtected(bundleID) || _hidden.Contains(bundleID) || _pids.Contains(pid);

    /// <summary>A call app: on the shared call-app lists, by key or by name.</summary>
    public static bool IsPhone(string key, string name) =>
        CallApps.IsCallApp(key) || CallApps.IsAlwaysSafe(name);
}
