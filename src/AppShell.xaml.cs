/*
 * Colors the shell's title and foreground by tariff type: the constructor applies the saved
 * "tariff_type" preference, and ApplyTariffStyle can be called again later to recolor for another
 * tariff.
 */
namespace DorvaRa;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();
        ApplyTariffStyle(Preferences.Get("tariff_type", string.Empty));
    }

    public void ApplyTariffStyle(string? tariffType)
    {
        // Any tariff other than the three known strings, including the empty default from
        // preferences or null, falls back to the muted color key.
        var colorKey = tariffType switch
        {
            "mini" => "PixelAccent",
            "standart" => "PixelTariffStandard",
            "premium" => "PixelTariffPremium",
            _ => "PixelMuted"
        };

        // If the resource is missing or is not a Color, the shell keeps its current colors.
        if (Application.Current?.Resources.TryGetValue(colorKey, out var value) == true && value is Color color)
        {
            SetForegroundColor(this, color);
            SetTitleColor(this, color);
        }
    }
}
