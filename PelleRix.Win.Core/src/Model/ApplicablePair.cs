/*
 * Bundles one route with its running app, resolved device and output, as Settings.Applicable
 * builds it.
 */
using System;
using PelleRix.Win.Core.Engine;

namespace PelleRix.Win.Core.Model;

public sealed record ApplicablePair(
    AppRoutePreference Preference,
    AppInfo App,
    DeviceInfo Device,
    RouteOutput Output)
{
    /// <summary>
    /// Only the app key is lowercased, not the device id: app key "Foo" with device "D1" gives
    /// "foo|D1".
    /// </summary>
    public string Key => Preference.AppKey.ToLowerInvariant() + "|" + Device.Id;
}
