using System;
using System.Collections.Generic;
using System.Linq;

namespace PelleRix.Win.Core.Model;

/// <summary>
/// Which clock an app's tap is read at. Two things go wrong between the capture and the
/// virtual speaker: the tap loses frames to the engine's own clock, and a running stream
/// loses or invents them again to the device it reaches. A plain resample bridges only the
/// first. Reading the tap at the speaker's clock is what removes the drift. Bluetooth stays at
/// Fixed so a Bluetooth speaker does not swallow a format renegotiation mid-song.
/// </summary>
public static class RouteClock
{
    /// <summary>
    /// The choice as its settings name.
    /// </summary>
    public static string Name(RouteClockMode mode) => mode switch
    {
        RouteClockMode.Speaker => "speaker",
        RouteClockMode.Fixed => "fixed",
        _ => "auto",
    };

    /// <summary>
    /// Reads the stored setting. Anything that is not one of the three is Automatic, which is
    /// what the app does without the setting, so a settings file that does not contain it at
    /// all changes nothing.
    /// </summary>
    public static RouteClockMode ModeFrom(string? setting) => (setting ?? "").Trim(' ', '\t')
        .ToLowerInvariant() switch
    {
        "speaker" => RouteClockMode.Speaker,
        "fixed" => RouteClockMode.Fixed,
        _ => RouteClockMode.Auto,
    };

    /// <summary>
    /// The label on the menu that names the choice.
    /// </summary>
    public static string Title(RouteClockMode mode) => mode switch
    {
        RouteClockMode.Speaker => "Correct to speaker (smooth drift)",
        RouteClockMode.Fixed => "Fixed ratio (no drift correction)",
        _ => "Automatic (recommended)",
    };

    /// <summary>
    /// What the clock is sent as: whether it is reading the speaker.
    /// </summary>
    public static int DriftCompensation(RouteClockChoice choice) =>
        choice == RouteClockChoice.Speaker ? 1 : 0;

    /// <summary>
    /// The clock as it is named in the console's own sentence.
    /// </summary>
    public static string Label(RouteClockChoice choice) => choice
        == RouteClockChoice.Speaker ? "correct to speaker" : "fixed";

    /// <summary>
    /// What the choice is, using only the destination's transport as the driver reports it and
    /// whether that destination is the one the app is playing to. The window knows which device
    /// the app plays to; this does not need to.
    /// </summary>
    public static RouteClockChoice Choose(
        RouteClockMode mode,
        bool destinationIsBluetooth,
        bool destinationIsRenderDevice)
    {
        // Speaker and Fixed return before any device is looked at. Auto, and any value outside the
        // three, falls through to the device rules.
        switch (mode)
        {
            case RouteClockMode.Speaker:
                return RouteClockChoice.Speaker;
            case RouteClockMode.Fixed:
                return RouteClockChoice.Fixed;
        }

        // The output the app is playing to and a Bluetooth output stay fixed: drift
        // correction there would rebuild the endpoint and swallow the very playback it is
        // correcting. Every other device is corrected.
        if (!destinationIsRenderDevice && !destinationIsBluetooth)
        {
            // Only a device that is neither the render device nor Bluetooth gets drift correction.
            // Either flag alone keeps the route Fixed.
            return RouteClockChoice.Speaker;
        }

        return RouteClockChoice.Fixed;
    }

    /// <summary>
    /// Why the choice is what it is, for the console's sentence.
    /// </summary>
    public static string Reason(
        RouteClockMode mode,
        bool destinationIsBluetooth,
        bool destinationIsRenderDevice)
    {
        if (mode != RouteClockMode.Auto)
        {
            return "set in Route Clock";
        }

        // The render device is worded before Bluetooth, so a Bluetooth render device reads "same
        // device the app plays to". Both give Fixed, so the order changes only the wording.
        if (destinationIsRenderDevice)
        {
            return "same device the app plays to";
        }

        if (destinationIsBluetooth)
        {
            return "Bluetooth";
        }

        return "automatic";
    }

    /// <summary>
    /// The clock choice and its reason, as one line for the console.
    /// </summary>
    public static string Summary(RouteClockChoice choice, string reason) => reason.Length == 0
        ? Label(choice)
        : Label(choice) + " (" + reason + ")";

    /// <summary>
    /// Whether a transport name is Bluetooth, the way the console spells it.
    /// </summary>
    public static bool IsBluetooth(string? transport)
    {
        // The comparison is ordinal and case-sensitive, so only a transport name starting with
        // lowercase "bluetooth" counts.
        return transport is not null && transport.StartsWith("bluetooth", StringComparison.Ordinal);
    }

    /// <summary>
    /// Whether <paramref name="destinationId"/> is one of the devices an app plays directly
    /// through - one of <paramref name="renderDevices"/> when any are given, otherwise the
    /// console's own default device. A null or empty destination is never one.
    /// </summary>
    public static bool IsRenderDevice(
        string? destinationId,
        IReadOnlyCollection<string>? renderDevices,
        string? defaultOutputId)
    {
        // A null or empty destination returns before either comparison, so it never matches an
        // empty default id.
        if (string.IsNullOrEmpty(destinationId))
        {
            return false;
        }

        // A non-empty list replaces the default device entirely. The default id is then not
        // consulted at all.
        if (renderDevices is { Count: > 0 })
        {
            return renderDevices.Contains(destinationId);
        }

        // Compared exactly, case included. IsClockMaster, by contrast, ignores case.
        return !string.IsNullOrEmpty(defaultOutputId) && destinationId == defaultOutputId;
    }

    /// <summary>
    /// Whether the choice is the drift-correcting one.
    /// </summary>
    public static bool DriftOn(RouteClockChoice choice) => choice == RouteClockChoice.Speaker;

    /// <summary>
    /// True when <paramref name="destinationId"/> is the endpoint that drives the virtual
    /// speaker ring. It is the one destination whose clock is the graph's own, so a tap read at
    /// it needs no drift correction at all. A null or empty id is never the clock.
    /// </summary>
    public static bool IsClockMaster(string? destinationId, string? clockMasterId) =>
        !string.IsNullOrEmpty(destinationId)
        && !string.IsNullOrEmpty(clockMasterId)
        && string.Equals(destinationId, clockMasterId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// What one route reads the tap at: the device the app plays to and the clock master stay
    /// Fixed, as does Bluetooth (a drift correction there would rebuild the endpoint), and
    /// Speaker everywhere else.
    /// </summary>
    public static RouteClockChoice ChooseForRoute(
        RouteClockMode mode,
        string? destinationId,
        string? transport,
        string? clockMasterId,
        string? renderDeviceId)
    {
        // A null list makes renderDeviceId the only render comparison. The clock master is folded
        // into the same flag, so in Auto it stays Fixed just like the render device.
        var isRenderDevice = IsRenderDevice(destinationId, null, renderDeviceId)
            || IsClockMaster(destinationId, clockMasterId);
        return Choose(mode, IsBluetooth(transport), isRenderDevice);
    }

    /// <summary>
    /// The same decision, worded for the line the console prints.
    /// </summary>
    public static string ReasonForRoute(
        RouteClockMode mode,
        string? destinationId,
        string? transport,
        string? clockMasterId,
        string? renderDeviceId)
    {
        if (mode != RouteClockMode.Auto)
        {
            return "set in Route Clock";
        }

        // The render device is checked before the clock master and Bluetooth. All three give Fixed
        // in ChooseForRoute, so this order decides only the wording.
        if (IsRenderDevice(destinationId, null, renderDeviceId))
        {
            return "same device the app plays to";
        }

        if (IsClockMaster(destinationId, clockMasterId))
        {
            return "Clock Master output";
        }

        if (IsBluetooth(transport))
        {
            return "Bluetooth";
        }

        return "automatic";
    }

    /// <summary>
    /// The choices in menu order.
    /// </summary>
    public static IReadOnlyList<RouteClockMode> AllModes { get; } =
        new[] { RouteClockMode.Auto, RouteClockMode.Speaker, RouteClockMode.Fixed };
}
