using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace PelleRix.Win.UI;

/// <summary>
/// Wraps a child and raises a red halo around it while the signal is in the red zone. The volume
/// is never turned down here; the control only tells you. A clip lamp in the top-right corner
/// lights while clipped, and clicking it raises <see cref="ClipCleared"/>.
/// </summary>
[ContentProperty(nameof(Child))]
public sealed class RedZoneGlow : Grid
{
    private readonly Border _ring;
    private readonly DropShadowEffect _halo;
    private readonly Button _lampHit;
    private UIElement? _child;

    /// <summary>Raised when the clip lamp is clicked to clear it.</summary>
    public event Action? ClipCleared;

    /// <summary>The lamp's accessible name.</summary>
    public string ClipName
    {
        set => AutomationProperties.SetName(_lampHit, value);
    }

    /// <summary>
    /// Replaces the default button chrome so only the dot shows. The transparent Border makes the
    /// whole 20x20 box clickable, not just the dot.
    /// </summary>
    private const string LampTemplate = @"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'><Border Background='Transparent'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border></ControlTemplate>";

    public RedZoneGlow()
    {
        _halo = new DropShadowEffect { ShadowDepth = 0, BlurRadius = 14, Opacity = 0.85 };
        _ring = new Border
        {
            BorderThickness = new Thickness(1.5),
            IsHitTestVisible = false,
            Visibility = Visibility.Hidden,
            Effect = _halo,
        };
        _ring.SetResourceReference(Border.BorderBrushProperty, "MeterRed");

        // 9px dot: enough to see the lamp come on without needing the halo.
        var dot = new Ellipse { Width = 9, Height = 9, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        dot.SetResourceReference(Shape.FillProperty, "MeterRed");
        _lampHit = new Button
        {
            Width = 20,
            Height = 20,
            Padding = new Thickness(0),
            Content = dot,
            Cursor = Cursors.Hand,
            Template = (ControlTemplate)XamlReader.Parse(LampTemplate),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 1, 0),
            Visibility = Visibility.Collapsed,
            ToolTip = "Clipped (reached the limiter's ceiling). Click to clear.",
        };
        AutomationProperties.SetName(_lampHit, "Clipped. Clear the clip lamp.");
        // Marking the click handled stops it bubbling on to the wrapped child or its ancestors.
        _lampHit.Click += (_, e) => { e.Handled = true; ClipCleared?.Invoke(); };

        // The order sets the stacking: the ring draws over the child, and the lamp draws over the
        // ring.
        Children.Add(_ring);
        Children.Add(_lampHit);
    }

    public UIElement? Child
    {
        get => _child;
        set
        {
            // The child always goes in at index 0 so it stays beneath the ring and the lamp.
            if (_child != null) Children.Remove(_child);
            _child = value;
            if (value != null) Children.Insert(0, value);
        }
    }

    /// <summary>Corner radius of the halo ring.</summary>
    public CornerRadius CornerRadius
    {
        get => _ring.CornerRadius;
        set => _ring.CornerRadius = value;
    }

    /// <summary>0..1 with hold and fall already applied; the glow blooms at 1.</summary>
    public void Show(float intensity, bool clipped)
    {
        // Anything at or below 0.001 counts as no signal, and the ring is hidden.
        if (intensity > 0.001f)
        {
            // The theme brush is frozen, so the shadow gets its own copy of the colour.
            if (TryFindResource("MeterRedColor") is Color c) _halo.Color = c;
            // Intensity above 1 is clamped, so the ring never goes past full opacity.
            _ring.Opacity = Math.Clamp(intensity, 0f, 1f);
            _ring.Visibility = Visibility.Visible;
        }
        else _ring.Visibility = Visibility.Hidden;

        // A collapsed lamp takes no space and cannot be clicked, so a clear only happens while
        // clipped.
        _lampHit.Visibility = clipped ? Visibility.Visible : Visibility.Collapsed;
    }
}
