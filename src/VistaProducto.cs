namespace MultienviosPortable
{
    /// <summary>
    /// Preview settings from the command line (--vista, --tema, --compacta). Render draws views to
    /// files without showing them, saving preferences or starting the browser.
    /// </summary>
    public static class VistaProducto
    {
        public static bool Render;
        public static string Tema = "", Compacta = "";
    }
}
