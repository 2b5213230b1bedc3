using System.Windows;

namespace NoNameDropApp
{
    public partial class App : Application
    {
    }
}
