namespace VirtualDevice
{
    public partial class App : System.Windows.Application
    {
    }
}
