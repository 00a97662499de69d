/*
 * Settings dialog whose view model is resolved from the shared service provider, or created with
 * injected arguments if not registered; when the window closes, Properties.Settings.Default is
 * saved, keeping changes made while it was open.
 */
using System.Windows;
using System.Windows.Controls;
using DicomEditor.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace DicomEditor.Views;

/// <summary>
/// Interaction logic for SettingsView.xaml
/// </summary>
public partial class SettingsView : Window
{
    public SettingsView()
    {
        InitializeComponent();
        DataContext = ActivatorUtilities.GetServiceOrCreateInstance<SettingsViewModel>(DicomEditor.Utility.ServiceProviderFactory.ServiceProvider);
        Closed += SettingsView_Closed;
    }

    private void SettingsView_Closed(object? sender, System.EventArgs e)
    {
        Properties.Settings.Default.Save();
    }
}
