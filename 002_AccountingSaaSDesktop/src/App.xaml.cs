using System.Windows;

namespace AccountingSaaS.Desktop
{
    /// <summary>The program's start: App.xaml's StartupUri opens MainWindow.</summary>
    public partial class App : Application
    {
    }
}
