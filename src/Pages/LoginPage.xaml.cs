/*
 * Drives a login page that takes its LoginViewModel from App.Services as binding context, loads
 * accounts each time the page appears and then polls account status silently every five seconds
 * until the page disappears. The timer is built once on the current application dispatcher and
 * only stopped on disappear, so later appearances restart the same timer. Decorative elements get
 * looping opacity and scale pulses from their Loaded handlers through StartGlowPulse. Each pulse
 * runs under a named key, which the Unloaded handlers use to abort it and reset the element.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using DorvaRa.ViewModels;

namespace DorvaRa.Pages;

public partial class LoginPage : ContentPage
{
    /// <summary>
    /// Set once in the constructor, which throws rather than leave it null.
    /// </summary>
    private readonly LoginViewModel _viewModel;
    /// <summary>
    /// Null until the page first appears with a dispatcher available, and kept across appearances
    /// after that.
    /// </summary>
    private IDispatcherTimer? _autoRefreshTimer;

    public LoginPage()
    {
        InitializeComponent();
        // GetService returns null for an unregistered type, so the throw makes a missing
        // registration fail at page construction.
        _viewModel = App.Services.GetService<LoginViewModel>()
            ?? throw new InvalidOperationException("LoginViewModel not registered.");
        BindingContext = _viewModel;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        if (_viewModel is not null)
        {
            // Awaited before StartAutoRefresh, so no silent refresh starts until the initial
            // account load has finished.
            await _viewModel.LoadAccountsAsync();
        }

        StartAutoRefresh();
    }

    protected override void OnDisappearing()
    {
        StopAutoRefresh();
        base.OnDisappearing();
    }

    private void StartAutoRefresh()
    {
        // The Tick handler is attached only when the timer is created, so repeated appearances
        // never add duplicate handlers.
        if (_autoRefreshTimer == null)
        {
            var dispatcher = Application.Current?.Dispatcher;
            // With no dispatcher, auto refresh is skipped for this appearance; the next
            // OnAppearing tries again.
            if (dispatcher == null)
            {
                return;
            }

            _autoRefreshTimer = dispatcher.CreateTimer();
            _autoRefreshTimer.Interval = TimeSpan.FromSeconds(5);
            _autoRefreshTimer.IsRepeating = true;
            _autoRefreshTimer.Tick += async (_, _) => await RefreshStatusesAsync();
        }

        // Skips Start when the timer is already running.
        if (!_autoRefreshTimer.IsRunning)
        {
            _autoRefreshTimer.Start();
        }
    }

    private void StopAutoRefresh()
    {
        // Stops without discarding the timer, so StartAutoRefresh can simply restart it.
        if (_autoRefreshTimer?.IsRunning == true)
        {
            _autoRefreshTimer.Stop();
        }
    }

    private async Task RefreshStatusesAsync()
    {
        if (_viewModel is null)
        {
            return;
        }

        await _viewModel.RefreshStatusesSilentlyAsync();
    }

    private void OnMiniGlowLoaded(object? sender, EventArgs e)
    {
        if (sender is VisualElement visualElement)
        {
            // The glow handlers share the "GlowPulse" key and differ only in ranges and speed, so
            // OnGlowUnloaded aborts any of them with one call.
            StartGlowPulse(visualElement, "GlowPulse", minOpacity: 0.15, maxOpacity: 0.55, minScale: 0.98, maxScale: 1.03, durationMs: 900);
        }
    }

    private void OnPremiumGlowLoaded(object? sender, EventArgs e)
    {
        if (sender is VisualElement visualElement)
        {
            StartGlowPulse(visualElement, "GlowPulse", minOpacity: 0.2, maxOpacity: 0.65, minScale: 0.97, maxScale: 1.04, durationMs: 800);
        }
    }

    private void OnPremiumFlareLoaded(object? sender, EventArgs e)
    {
        if (sender is VisualElement visualElement)
        {
            StartGlowPulse(visualElement, "PremiumFlare", minOpacity: 0.1, maxOpacity: 0.55, minScale: 0.98, maxScale: 1.06, durationMs: 650);
        }
    }

    private void OnStandardGlowLoaded(object? sender, EventArgs e)
    {
        if (sender is VisualElement visualElement)
        {
            StartGlowPulse(visualElement, "GlowPulse", minOpacity: 0.12, maxOpacity: 0.5, minScale: 0.98, maxScale: 1.03, durationMs: 700);
        }
    }

    /// <summary>
    /// Aborts the "GlowPulse" and "PremiumFlare" keys of the glows hooked here.
    /// Opacity 0 hides the glow once it is gone.
    /// </summary>
    private void OnGlowUnloaded(object? sender, EventArgs e)
    {
        if (sender is VisualElement visualElement)
        {
            visualElement.AbortAnimation("GlowPulse");
            visualElement.AbortAnimation("PremiumFlare");
            visualElement.Opacity = 0;
            visualElement.Scale = 1;
        }
    }

    private void OnLightningLoaded(object? sender, EventArgs e)
    {
        if (sender is VisualElement visualElement)
        {
            StartGlowPulse(visualElement, "LightningFlash", minOpacity: 0.1, maxOpacity: 1, minScale: 0.9, maxScale: 1.1, durationMs: 500);
        }
    }

    private void OnStandardLightningLoaded(object? sender, EventArgs e)
    {
        if (sender is VisualElement visualElement)
        {
            StartGlowPulse(visualElement, "StandardLightning", minOpacity: 0.2, maxOpacity: 1, minScale: 0.9, maxScale: 1.15, durationMs: 420);
        }
    }

    private void OnPremiumFlameLoaded(object? sender, EventArgs e)
    {
        if (sender is VisualElement visualElement)
        {
            StartGlowPulse(visualElement, "PremiumFlame", minOpacity: 0.15, maxOpacity: 1, minScale: 0.9, maxScale: 1.18, durationMs: 380);
        }
    }

    /// <summary>
    /// Aborts the "LightningFlash", "StandardLightning" and "PremiumFlame" keys. The element is left
    /// fully visible at normal scale rather than hidden like a glow.
    /// </summary>
    private void OnLightningUnloaded(object? sender, EventArgs e)
    {
        if (sender is VisualElement visualElement)
        {
            visualElement.AbortAnimation("LightningFlash");
            visualElement.AbortAnimation("StandardLightning");
            visualElement.AbortAnimation("PremiumFlame");
            visualElement.Opacity = 1;
            visualElement.Scale = 1;
        }
    }

    /// <summary>
    /// Runs one cycle per durationMs, rising from min to max in the first half and falling back in
    /// the second, and repeats it until aborted by key. For example, 900 ms gives 450 ms up and 450
    /// ms down, with frames every 16 ms.
    /// </summary>
    private static void StartGlowPulse(
        VisualElement target,
        string key,
        double minOpacity,
        double maxOpacity,
        double minScale,
        double maxScale,
        uint durationMs)
    {
        // Setting the start values first keeps the element from jumping when the first frame
        // lands.
        target.Opacity = minOpacity;
        target.Scale = minScale;

        var animation = new Animation
        {
            { 0.0, 0.5, new Animation(v => target.Opacity = v, minOpacity, maxOpacity, Easing.SinInOut) },
            { 0.0, 0.5, new Animation(v => target.Scale = v, minScale, maxScale, Easing.SinInOut) },
            { 0.5, 1.0, new Animation(v => target.Opacity = v, maxOpacity, minOpacity, Easing.SinInOut) },
            { 0.5, 1.0, new Animation(v => target.Scale = v, maxScale, minScale, Easing.SinInOut) }
        };

        // The outer easing is Linear so that each half follows its own SinInOut curve, and
        // returning true from the repeat callback restarts the cycle until AbortAnimation is
        // called with this key.
        target.Animate(
            key,
            animation,
            16,
            durationMs,
            Easing.Linear,
            null,
            () => true);
    }
}
