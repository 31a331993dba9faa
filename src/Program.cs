using System;
using Microsoft.Web.WebView2.Core;

namespace MultienviosPortable
{
    public static class DialogosWeb
    {
        public static void Configurar(CoreWebView2 core, Action<string> aviso)
        {
            // Stops WebView2 from showing its own script dialogs.
            core.Settings.AreDefaultScriptDialogsEnabled = false;
            core.ScriptDialogOpening += (sender, e) =>
            {
                // Leaving the page always proceeds. Other dialogs are never accepted, and only
                // their text is passed on.
                if (e.Kind == CoreWebView2ScriptDialogKind.Beforeunload) e.Accept();
                else if (aviso != null) aviso(e.Message);
            };
        }
    }
}
