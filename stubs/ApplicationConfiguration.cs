// Stand-in for the class that .NET 8's Windows Forms generates for the project; net48 has none.
namespace ParcheadorDRV3;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
