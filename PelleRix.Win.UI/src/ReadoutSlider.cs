using System;
using System.Globalization;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;

namespace PelleRix.Win.UI;

/// <summary>
/// A Slider that speaks what it shows: a screen reader hears the readout text (for example a
/// dB gain) instead of a bare number. With no readout it is a plain Slider.
/// </summary>
public sealed class ReadoutSlider : Slider
{
    /// <summary>null = plain Slider.</summary>
    public Func<double, string>? ValueText { get; set; }

    /// <summary>
    /// The raw fallback uses invariant culture, so 0.5 reads "0.5" in every locale.
    /// </summary>
    public string Describe() => ValueText is { } t ? t(Value) : Value.ToString(CultureInfo.InvariantCulture);

    protected override AutomationPeer OnCreateAutomationPeer() => new ReadoutSliderPeer(this);
}

/// <summary>IValueProvider carries the readout sentence (RangeValue would speak the raw number).</summary>
internal sealed class ReadoutSliderPeer : SliderAutomationPeer, IValueProvider
{
    private readonly ReadoutSlider _slider;

    public ReadoutSliderPeer(ReadoutSlider owner) : base(owner) => _slider = owner;

    /// <summary>
    /// The Value pattern is answered here, while RangeValue still comes from the base slider peer.
    /// </summary>
    public override object? GetPattern(PatternInterface patternInterface)
        => patternInterface == PatternInterface.Value ? this : base.GetPattern(patternInterface);

    string IValueProvider.Value => _slider.Describe();
    /// <summary>
    /// The value becomes read-only while the slider is disabled.
    /// </summary>
    bool IValueProvider.IsReadOnly => !_slider.IsEnabled;

    void IValueProvider.SetValue(string value)
    {
        // Accept the readout form: a Unicode minus and a "dB" suffix are tolerated.
        var number = (value ?? "").Replace('−', '-').Replace("dB", "").Trim();
        if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
            throw new ArgumentException("Not a number: " + value);
        // Out-of-range input is clamped to Minimum..Maximum rather than rejected.
        _slider.Value = Math.Clamp(v, _slider.Minimum, _slider.Maximum);
    }
}
