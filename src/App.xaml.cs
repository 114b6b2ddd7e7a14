using System.Windows;

namespace PresentSync
{
    public partial class App : Application
    {
    }
}
