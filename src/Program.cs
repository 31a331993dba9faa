/*
 * Entry point that either opens the main window or, for a first argument starting with "--", runs
 * a self-check mode that writes a report file, or renders a preview. DialogosWeb routes WebView2
 * script dialogs to a callback instead of the browser's own popups.
 */
using System;
using Microsoft.Web.WebView2.Core;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Multienvios.Tests")]

namespace MultienviosPortable
{
    public static class DialogosWeb
    {
        public static void Configurar(CoreWebView2 core, Action<string> aviso)
        {
            // Default popups are turned off, so each dialog request goes through the handler
            // below.
            core.Settings.AreDefaultScriptDialogsEnabled = false;
            core.ScriptDialogOpening += (sender, e) =>
            {
                // Beforeunload prompts are accepted automatically; other kinds pass their message
                // to aviso, or are ignored when aviso is null.
                if (e.Kind == CoreWebView2ScriptDialogKind.Beforeunload) e.Accept();
                else if (aviso != null) aviso(e.Message);
            };
        }
    }
}
namespace MultienviosPortable
{
    public static class Program
    {
        /// <summary>
        /// No argument or a file opens the main window. The self-checks write their report to
        /// SALIDA and exit 0, or write "ERROR: …" and exit 1. --vista renders a preview PNG.
        /// </summary>
        [System.STAThread]
        public static int Main(string[] args)
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            ComponentesIntegrados.Preparar();
            return Ejecutar(args);
        }

        // Kept apart from Main so that no WebView2 type is loaded before Preparar has run.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static int Ejecutar(string[] args)
        {
            string modo = args.Length > 0 ? args[0] : "";
            // No argument yields "", which opens the main window with an empty path, as a file
            // argument would.
            if (!modo.StartsWith("--"))
            {
                System.Windows.Forms.Application.Run(new Ventana(modo));
                return 0;
            }
            // Second argument is the report file for test modes and the output name for --vista.
            string salida = args.Length > 1 ? args[1] : "";
            try
            {
                // The old report is removed first so a leftover file cannot decide this run's exit
                // code; --vista writes no report.
                if (modo != "--vista") System.IO.File.Delete(salida);
                if (modo == "--pruebas-interfaz") PruebasInterfaz.Ejecutar(salida);
                else if (modo == "--pruebas-edicion") PruebasEdicion.Ejecutar(salida);
                else if (modo == "--pruebas-licencias") PruebasLicencias.Ejecutar(salida, args.Length > 2 ? args[2] : "");
                else if (modo == "--pruebas-motor") PruebasMotorWeb.Ejecutar(salida);
                else if (modo == "--prueba-navegador") PruebaNavegador.Ejecutar(salida);
                else if (modo == "--vista") return Vista(args);
                else throw new System.Exception("Modo desconocido: " + modo);
                // The exit code comes from the report itself: a report starting with "ERROR" gives
                // 1.
                return System.IO.File.ReadAllText(salida).StartsWith("ERROR") ? 1 : 0;
            }
            catch (System.Exception ex)
            {
                // Writes the short message first, then the full exception text, so the report
                // still starts with "ERROR".
                System.IO.File.WriteAllText(salida, "ERROR: " + ex.Message + System.Environment.NewLine + ex);
                return 1;
            }
        }

        static int Vista(string[] args)
        {
            VistaProducto.Render = true;
            // Options start at the fourth argument as name/value pairs. For example, "--vista
            // out.png licencia --tema X" sets Tema to "X"; an unpaired trailing name is skipped.
            for (int i = 3; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--tema") VistaProducto.Tema = args[i + 1];
                else if (args[i] == "--compacta") VistaProducto.Compacta = args[i + 1];
            }
            using (var ventana = new Ventana(""))
            {
                // The third argument chooses between the license render and a polished render of
                // that view.
                if (args[2] == "licencia") ventana.RenderizarLicencia(args[1]);
                else ventana.RenderizarPulido(args[1], args[2]);
            }
            return 0;
        }
    }
}
