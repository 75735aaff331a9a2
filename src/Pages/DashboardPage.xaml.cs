/*
 * Binds the page to a dashboard view model taken from the app's service provider, and has it load
 * only on the page's first appearance.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using DorvaRa.ViewModels;

namespace DorvaRa.Pages
{
    public partial class DashboardPage : ContentPage
    {
        private readonly DashboardViewModel _viewModel;
        private bool _hasLoaded;

        public DashboardPage()
        {
            InitializeComponent();

            _viewModel = App.Services.GetService<DashboardViewModel>()
                ?? throw new InvalidOperationException("DashboardViewModel not registered.");

            BindingContext = _viewModel;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            if (_hasLoaded)
                return;

            // Set before the await, so an appearance during the load doesn't start a second load;
            // later appearances skip loading.
            _hasLoaded = true;
            await _viewModel.LoadAsync(true, true);
        }
    }
}
