/*
 * Holds the per-strip equalizer settings and their A/B comparison slots. SetEqualizer makes sure
 * the app has a preference and a route, stores the setting for one output or for every output,
 * then saves and reconciles. The A/B methods look up the compare state of the primary output (the
 * preference's DeviceUID) or of a matching extra output. EqualizerCompare works out the setting to
 * hear and the new compare state, and StoreCompare writes both back. It saves and reconciles only
 * when the preference accepts the setting.
 */
using PelleRix.Win.Core.Engine;
using PelleRix.Win.Core.Model;

namespace PelleRix.Win.UI;

public sealed partial class ConsoleModel
{
    /// <summary>Whether the user dismissed the permission banner.</summary>
    public bool PermissionBannerDismissed { get; set; }

    /// <summary>
    /// Built on first read with the store's default path, then kept in the backing field for every
    /// later read.
    /// </summary>
    public UserPresetStore UserPresets
        => _userPresets ??= new UserPresetStore(UserPresetStore.DefaultPath(), Log);

    public EqSuggestionDismissals EqSuggestionDismissals
        => _eqSuggestionDismissals ??= new EqSuggestionDismissals(EqSuggestionDismissals.DefaultPath(), Log);

    public bool HasPreference(StripEntry strip) => Settings.Preference(strip.Key) != null;

    public void SetEqualizer(StripEntry strip, string uid, EqualizerSetting setting, bool everywhere)
    {
        // EnsurePreference creates a preference when the app has none. EnsureRoute points an
        // output-less preference at the system default, so the setting lands on a routed app.
        var pref = EnsurePreference(strip);
        EnsureRoute(pref);
        if (everywhere) pref.SetEqualizerEverywhere(setting);
        else pref.SetEqualizer(uid, setting);
        Settings.Save(Log);
        Reconcile();
    }

    public EqualizerCompare? EqualizerCompareFor(StripEntry strip, string outputUid)
    {
        var pref = Settings.Preference(strip.Key);
        if (pref == null) return null;
        // The primary output is matched case-insensitively against DeviceUID. Any other uid is
        // looked up among the extra outputs, and an unknown one gives null.
        return IsPrimaryOutput(pref, outputUid) ? pref.Compare : ExtraOutput(pref, outputUid)?.Compare;
    }

    public void SelectEqualizerSlot(StripEntry strip, string outputUid, bool b)
    {
        var pref = Settings.Preference(strip.Key);
        if (pref == null) return;
        // Selecting takes the setting heard now and the stored compare state. It returns both the
        // setting to hear and the updated compare state.
        var (heard, compare) = EqualizerCompare.Selecting(b, pref.EqualizerFor(outputUid), EqualizerCompareOf(pref, outputUid));
        StoreCompare(pref, outputUid, heard, compare);
    }

    public void CopyEqualizerAToB(StripEntry strip, string outputUid)
    {
        var pref = Settings.Preference(strip.Key);
        if (pref == null) return;
        var (heard, compare) = EqualizerCompare.CopyingAToB(pref.EqualizerFor(outputUid), EqualizerCompareOf(pref, outputUid));
        StoreCompare(pref, outputUid, heard, compare);
    }

    /// <summary>The engine's pre-EQ spectrum surface; null on engines before API version 4.</summary>
    public IPreEqSpectrum? PreEqSpectrum => Engine.ApiVersion < 4 ? null : Engine as IPreEqSpectrum;

    /// <summary>
    /// Output uids compare with OrdinalIgnoreCase here and in ExtraOutput, so a uid differing only
    /// in case still names the same output.
    /// </summary>
    static bool IsPrimaryOutput(AppRoutePreference pref, string uid)
        => string.Equals(uid, pref.DeviceUID, StringComparison.OrdinalIgnoreCase);

    static RouteOutput? ExtraOutput(AppRoutePreference pref, string uid)
        => pref.ExtraOutputs?.FirstOrDefault(o => string.Equals(o.Uid, uid, StringComparison.OrdinalIgnoreCase));

    static EqualizerCompare? EqualizerCompareOf(AppRoutePreference pref, string uid)
        => IsPrimaryOutput(pref, uid) ? pref.Compare : ExtraOutput(pref, uid)?.Compare;

    void StoreCompare(AppRoutePreference pref, string uid, EqualizerSetting heard, EqualizerCompare compare)
    {
        if (IsPrimaryOutput(pref, uid))
        {
            // When the preference refuses the setting, the compare state is left as it was and
            // nothing is saved.
            if (!pref.SetEqualizer(uid, heard)) return;
            pref.Compare = compare;
        }
        else
        {
            var extra = ExtraOutput(pref, uid);
            // An uid that matches neither the primary output nor any extra output also stops here,
            // before any write.
            if (extra == null || !pref.SetEqualizer(uid, heard)) return;
            extra.Compare = compare;
        }
        // Saved, then reconciled so the router picks up the setting; no Refresh follows.
        Settings.Save(Log);
        Reconcile();
    }
}
