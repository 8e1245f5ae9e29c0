namespace MotoTaller.Cliente;
/// <summary>What the WinForms project template generates: visual styles on, compatible text rendering off.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize(){Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);}
}
