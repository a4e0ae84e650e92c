using System.Windows;

namespace CAExpiryInstaller;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
}
