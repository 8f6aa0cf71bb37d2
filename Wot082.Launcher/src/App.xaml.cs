using System.Windows;

namespace Wot082.Launcher;

public partial class App : Application
{
}
