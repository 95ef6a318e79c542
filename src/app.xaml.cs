using System.Windows;

namespace RadioPresets;

public partial class App : Application
{
}
