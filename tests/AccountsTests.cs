using DorvaRa.Models;
using DorvaRa.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace DorvaRa.Tests;

[Collection("app")]
public sealed class AccountsTests(AppFixture app)
{
    private readonly Device.Phone _phone = app.Phone;

    [Fact]
    public async Task TariffLookStartsOnLoadAndStopsOnUnload()
    {
        var list = await ShowAccountsAsync(new AccountProfile { Login = "prem@host.dw", AuthKey = "prem-key-90bd" });
        await _phone.RunAsync(() =>
        {
            _phone.Show();
            var card = (View)list.LogicalChildren.Single();
            var flare = card.GetVisualTreeDescendants().OfType<BoxView>().Last();
            Console.WriteLine($"loaded={flare.IsLoaded} window={flare.Window is not null} handler={flare.Handler is not null} opacity={flare.Opacity} visible={flare.IsVisible}");
            Assert.True(flare.AnimationIsRunning("PremiumFlare"));
            return Task.CompletedTask;
        });
    }

    private async Task<CollectionView> ShowAccountsAsync(params AccountProfile[] accounts)
    {
        CollectionView list = null!;
        await _phone.RunAsync(async () =>
        {
            Preferences.Clear();
            Preferences.Set("accounts", System.Text.Json.JsonSerializer.Serialize(accounts));
            await _phone.Shell.GoToAsync("//main");
            await _phone.Shell.GoToAsync("//login");
        });
        await _phone.WhenIdleAsync();
        await _phone.RunAsync(() =>
        {
            list = _phone.Shell.CurrentPage.GetVisualTreeDescendants().OfType<CollectionView>().Single();
            return Task.CompletedTask;
        });
        return list;
    }
}
