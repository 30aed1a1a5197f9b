/*
 * Page code-behind that only loads its XAML-defined content through InitializeComponent.
 */
using Microsoft.AspNetCore.Components.WebView.Maui;
using EtwMonitor.Desktop.Components;

namespace EtwMonitor.Desktop;

public partial class MainPage : ContentPage
{
    public MainPage()
    {
        InitializeComponent();
    }
}
