/*
 * Shows a launch logo that flies in, holds and flies out, then reports completion once. The
 * constructor builds a full-width transparent strip holding the logo in its start pose;
 * OnSourceInitialized adds extended styles so the window ignores the mouse, is not activated and
 * stays out of the task switcher. Run shows it and schedules Arrive, Leave and Finish on
 * DispatcherTimers, plus a four-second fail-safe. Finish is the single exit: it stops pending
 * timers, closes the window and calls the callback. With reduced motion the moves are replaced by
 * opacity fades.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace PelleRix.Win.UI
{
    /// <summary>
    /// The launch logo: a borderless, click-through, non-activating strip across the work area
    /// whose logo flies in from the left, holds, and flies out to the right.
    /// </summary>
    internal sealed class SplashWindow : Window
    {
        /// <summary>
        /// Strip height in device-independent pixels; the values below up to Blur are seconds,
        /// except Blur, a radius.
        /// </summary>
        private const double SplashHeight = 340d;
        private const double Delay = 0.05;
        private const double FlyIn = 0.75;
        private const double FlyOut = 0.6;
        private const double Fade = 0.3;
        private const double Blur = 10d;
        /// <summary>
        /// Measured from Run: with hold 1 the normal Finish fires at 0.05 + 0.75 + 1 + 0.6 = 2.4 s,
        /// but any hold above 2.6 s is cut off by this fail-safe first.
        /// </summary>
        private const double FailSafeSeconds = 4d;

        /// <summary>
        /// Win32 GWL_EXSTYLE index and extended styles: mouse pass-through, tool window (kept out
        /// of Alt+Tab) and no activation.
        /// </summary>
        private const int GwlExStyle = -20;
        private const long WsExTransparent = 0x20L;
        private const long WsExToolWindow = 0x80L;
        private const long WsExNoActivate = 0x08000000L;

        /// <summary>
        /// Horizontal distance of the fly-in and fly-out: a 1920-wide work area gives min(700, 960)
        /// = 700, a 1200-wide one gives 600.
        /// </summary>
        private readonly double _travel;
        private readonly StackPanel _logo;
        private readonly Action<string> _log;
        private Action _done;
        private bool _finished;

        private readonly bool _reduceMotion = ConsoleModel.ReduceMotion;
        private readonly TranslateTransform _shift = new TranslateTransform();
        private readonly ScaleTransform _scale = new ScaleTransform();
        /// <summary>
        /// Pending timers, kept so Finish can stop any that have not fired yet.
        /// </summary>
        private readonly List<DispatcherTimer> _timers = new List<DispatcherTimer>();

        /// <summary>
        /// GetWindowLongPtrW is exported only by 64-bit user32, so the 32-bit pair below is used in
        /// 32-bit processes.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW", ExactSpelling = true)]
        private static extern nint GetWindowLongPtrW(nint hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW", ExactSpelling = true)]
        private static extern nint SetWindowLongPtrW(nint hWnd, int nIndex, nint dwNewLong);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongW", ExactSpelling = true)]
        private static extern int GetWindowLongW(nint hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongW", ExactSpelling = true)]
        private static extern int SetWindowLongW(nint hWnd, int nIndex, int dwNewLong);

        public SplashWindow(Action<string> log)
        {
            _log = log;
            Rect area = SystemParameters.WorkArea;
            _travel = Math.Min(700d, area.Width / 2d);

            Title = "PelleRix";
            AutomationProperties.SetName(this, "PelleRix is starting");
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            Topmost = true;
            ShowInTaskbar = false;
            ShowActivated = false;
            Focusable = false;
            IsHitTestVisible = false;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = area.Left;
            Width = area.Width;
            Height = SplashHeight;
            // Centres the strip vertically: a 1040-high work area at top 0 gives Top = 350.
            Top = area.Top + (area.Height - SplashHeight) / 2d;

            _logo = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(40d),
                RenderTransformOrigin = new Point(0.5, 0.5),
                IsHitTestVisible = false,
            };
            var transforms = new TransformGroup();
            transforms.Children.Add(_scale);
            transforms.Children.Add(_shift);
            _logo.RenderTransform = transforms;

            ImageSource icon = LoadIcon(log);
            if (icon != null)
            {
                var image = new DecorativeImage
                {
                    Source = icon,
                    Width = 96d,
                    Height = 96d,
                    Margin = new Thickness(0d, 0d, 18d, 0d),
                    VerticalAlignment = VerticalAlignment.Center,
                    Effect = new DropShadowEffect
                    {
                        Color = Colors.Black,
                        Opacity = 0.7,
                        BlurRadius = 28d,
                        ShadowDepth = 12d,
                        Direction = 270d,
                    },
                };
                RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
                _logo.Children.Add(image);
            }

            var name = new DecorativeText
            {
                Text = "PelleRix",
                FontSize = 58d,
                VerticalAlignment = VerticalAlignment.Center,
            };
            name.SetResourceReference(TextBlock.FontFamilyProperty, "ScriptFont");
            name.SetResourceReference(TextBlock.ForegroundProperty, "Text");
            _logo.Children.Add(name);

            Content = _logo;
            // Start pose: invisible; unless reduced motion is on, also shifted one travel to the
            // left, scaled to 0.6 (the value of FlyOut) and blurred.
            _logo.Opacity = 0d;
            if (!_reduceMotion)
            {
                _shift.X = -_travel;
                _scale.ScaleX = _scale.ScaleY = FlyOut;
                _logo.Effect = new BlurEffect { Radius = Blur };
            }

            // A close from anywhere else still reaches Finish, so the callback is not lost.
            Closed += (_, _) => Finish();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The handle exists here, before the window is first shown, so the styles apply before
            // it appears.
            nint hwnd = new WindowInteropHelper(this).Handle;
            long style = GetExStyle(hwnd);
            SetExStyle(hwnd, style | WsExTransparent | WsExNoActivate | WsExToolWindow);
        }

        /// <summary>
        /// Shows the logo, holds it for <paramref name="hold"/> seconds once it has arrived, and
        /// calls <paramref name="done"/> exactly once when it has gone (or could not be shown).
        /// </summary>
        public void Run(double hold, Action done)
        {
            _done = done;
            // Armed before Show, so completion is guaranteed even if a later timer never gets to
            // run.
            After(FailSafeSeconds, Finish);
            try
            {
                Show();
            }
            catch (Exception e)
            {
                _log?.Invoke($"launch logo: not shown ({e.GetType().Name}: {e.Message})");
                Finish();
                return;
            }
            // Timeline with hold 1: Arrive at 0.05 s, Leave at 1.8 s, Finish at 2.4 s.
            After(Delay, Arrive);
            After(Delay + FlyIn + hold, Leave);
            After(Delay + FlyIn + hold + FlyOut, Finish);
        }

        private void Arrive()
        {
            if (_reduceMotion)
            {
                Animate(_logo, UIElement.OpacityProperty, 1d, Fade,
                    new QuadraticEase { EasingMode = EasingMode.EaseInOut });
                return;
            }

            IEasingFunction ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            Animate(_logo, UIElement.OpacityProperty, 1d, FlyIn, ease);
            Animate(_shift, TranslateTransform.XProperty, 0d, FlyIn, ease);
            Animate(_scale, ScaleTransform.ScaleXProperty, 1d, FlyIn, ease);
            Animate(_scale, ScaleTransform.ScaleYProperty, 1d, FlyIn, ease);

            // After the fade the effect is removed, but only if it is still this blur; Leave may
            // already have installed a new one.
            if (_logo.Effect is BlurEffect blur)
            {
                var unblur = new DoubleAnimation(0d, TimeSpan.FromSeconds(FlyIn)) { EasingFunction = ease };
                unblur.Completed += (_, _) =>
                {
                    if (_logo.Effect == blur)
                    {
                        _logo.Effect = null;
                    }
                };
                blur.BeginAnimation(BlurEffect.RadiusProperty, unblur);
            }
        }

        private void Leave()
        {
            if (_finished)
            {
                return;
            }
            if (_reduceMotion)
            {
                Animate(_logo, UIElement.OpacityProperty, 0d, Fade,
                    new QuadraticEase { EasingMode = EasingMode.EaseInOut });
                return;
            }

            IEasingFunction ease = new QuadraticEase { EasingMode = EasingMode.EaseIn };
            Animate(_logo, UIElement.OpacityProperty, 0d, FlyOut, ease);
            Animate(_shift, TranslateTransform.XProperty, _travel, FlyOut, ease);
            Animate(_scale, ScaleTransform.ScaleXProperty, 1.2, FlyOut, ease);
            Animate(_scale, ScaleTransform.ScaleYProperty, 1.2, FlyOut, ease);

            // A fresh effect is needed because Arrive may have set Effect to null.
            var blur = new BlurEffect { Radius = 0d };
            _logo.Effect = blur;
            blur.BeginAnimation(BlurEffect.RadiusProperty,
                new DoubleAnimation(Blur, TimeSpan.FromSeconds(FlyOut)) { EasingFunction = ease });
        }

        private void Finish()
        {
            if (_finished)
            {
                return;
            }
            _finished = true;

            // Stopping the timers keeps Arrive or Leave from running after the window is gone.
            foreach (DispatcherTimer timer in _timers)
            {
                timer.Stop();
            }
            _timers.Clear();

            try
            {
                Close();
            }
            catch (InvalidOperationException)
            {
                // Already closing: Finish was reached from the Closed event.
            }

            // Cleared before invoking so the callback is dropped and cannot be reached again.
            Action done = _done;
            _done = null;
            done?.Invoke();
        }

        private void After(double seconds, Action action)
        {
            // Each timer fires once: it stops itself, leaves the list and skips its action once
            // finished.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                _timers.Remove(timer);
                if (!_finished)
                {
                    action();
                }
            };
            _timers.Add(timer);
            timer.Start();
        }

        /// <summary>
        /// With no From value the animation starts at the current animated value, so a Leave that
        /// interrupts Arrive continues without a jump.
        /// </summary>
        private static void Animate(IAnimatable target, DependencyProperty property, double to,
            double seconds, IEasingFunction ease)
        {
            target.BeginAnimation(property,
                new DoubleAnimation(to, TimeSpan.FromSeconds(seconds)) { EasingFunction = ease });
        }

        private static ImageSource LoadIcon(Action<string> log)
        {
            try
            {
                // OnLoad decodes the frames at once; the widest frame is kept so the 96-unit image
                // stays sharp at high DPI.
                BitmapDecoder decoder = BitmapDecoder.Create(
                    new Uri("pack://application:,,,/UI/AppIcon.ico", UriKind.Absolute),
                    BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                BitmapFrame largest = null;
                foreach (BitmapFrame frame in decoder.Frames)
                {
                    if (largest == null || frame.PixelWidth > largest.PixelWidth)
                    {
                        largest = frame;
                    }
                }
                // Null when the icon has no frames, which the constructor treats like a load
                // failure.
                return largest;
            }
            catch (Exception e)
            {
                log?.Invoke($"launch logo: no icon ({e.GetType().Name}: {e.Message})");
                return null;
            }
        }

        private static long GetExStyle(nint hwnd)
        {
            // A pointer size of 8 means a 64-bit process.
            if (IntPtr.Size != 8)
            {
                return GetWindowLongW(hwnd, GwlExStyle);
            }
            return GetWindowLongPtrW(hwnd, GwlExStyle).ToInt64();
        }

        private static void SetExStyle(nint hwnd, long style)
        {
            if (IntPtr.Size == 8)
            {
                SetWindowLongPtrW(hwnd, GwlExStyle, (nint)style);
                return;
            }
            // Narrowing to int loses nothing here, since every style bit set above fits in 32
            // bits.
            SetWindowLongW(hwnd, GwlExStyle, (int)style);
        }
    }
}
