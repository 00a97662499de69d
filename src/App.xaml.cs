using System.Windows;
using DicomEditor.ViewModels;
using DicomEditor.Views;
using Microsoft.Extensions.DependencyInjection;
using DicomEditor.Utility;

namespace DicomEditor;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{

}
