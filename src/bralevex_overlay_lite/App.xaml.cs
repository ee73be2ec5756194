namespace bralevex_overlay_lite;

public partial class App : System.Windows.Application
{
}
