using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;

namespace MultienviosPortable.Pruebas
{
    /// <summary>
    /// What the tests share: the program's folder (the test bin), a window built as the program
    /// builds it, reflection on its private members, a message pump and answers to modal dialogs.
    /// </summary>
    static class Apoyo
    {
        static bool preparado;
        public static string Bin => AppDomain.CurrentDomain.BaseDirectory;
        public static string Proyectos => Path.Combine(Bin, "Proyectos");

        /// <summary>Empties the projects, preferences and history the program keeps beside it.</summary>
        public static void Limpiar()
        {
            foreach (var d in new[] { Proyectos, Path.Combine(Bin, ".Datos", "Historial"), Path.Combine(Bin, ".Datos", "Cache") })
                if (Directory.Exists(d)) Directory.Delete(d, true);
            File.Delete(Path.Combine(Bin, ".Datos", "Preferencias.xml"));
            File.Delete(Path.Combine(Bin, "Mi-lista.mwp"));
        }

        public static Form Ventana(string archivo = "", bool mostrar = true)
        {
            if (!preparado) { ComponentesIntegrados.Preparar(); preparado = true; }
            var v = Crear(archivo);
            if (mostrar) { v.Show(); Bombear(300); }
            return v;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        static Form Crear(string archivo) => new Ventana(archivo);

        public static T Campo<T>(object o, string nombre) =>
            (T)o.GetType().GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        public static object Llamar(object o, string nombre, params object[] args) =>
            o.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
                .First(m => m.Name == nombre && m.GetParameters().Length == args.Length).Invoke(o, args);

        public static void Bombear(int ms)
        {
            var reloj = Stopwatch.StartNew();
            while (reloj.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(15); }
        }

        public static void Esperar(Func<bool> condicion, int ms = 30000, string que = "")
        {
            var reloj = Stopwatch.StartNew();
            while (!condicion())
            {
                if (reloj.ElapsedMilliseconds > ms) throw new TimeoutException("No se cumplió a tiempo: " + que);
                Application.DoEvents(); Thread.Sleep(15);
            }
        }

        /// <summary>
        /// Runs accion on every modal dialog that opens while the returned timer lives, as a user
        /// answering it would (the dialog's own loop keeps the timer ticking).
        /// </summary>
        public static System.Windows.Forms.Timer Responder(Action<Form> accion)
        {
            var vistos = new System.Collections.Generic.HashSet<Form>();
            var t = new System.Windows.Forms.Timer { Interval = 150 };
            t.Tick += (s, e) =>
            {
                foreach (var f in Application.OpenForms.Cast<Form>().ToList())
                    if (f.Modal && vistos.Add(f)) accion(f);
            };
            t.Start();
            return t;
        }

        public static void Cerrar(Form v) { v.Close(); v.Dispose(); Bombear(200); }

        /// <summary>Runs the program itself with the given arguments and returns its exit code.</summary>
        public static int Programa(params string[] args)
        {
            var psi = new ProcessStartInfo("mono", "Multienvios.exe " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            { WorkingDirectory = Bin, UseShellExecute = false };
            using (var p = Process.Start(psi)) { p.WaitForExit(180000); return p.ExitCode; }
        }
    }
}
