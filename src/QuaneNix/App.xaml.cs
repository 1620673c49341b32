using System.Windows;

namespace QuaneNix;

public partial class App : Application
{
}
