using System.Windows;

namespace PetDesktop
{
    public partial class App : Application
    {
    }
}
