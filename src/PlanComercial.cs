using System;
using System.Linq;

namespace MultienviosPortable
{
    /// <summary>
    /// The plans on sale. Meses 0 means permanent.
    /// </summary>
    public class PlanComercial
    {
        public string Nombre { get; private set; }
        public string Vigencia { get; private set; }
        public string Precio { get; private set; }
        public int Meses { get; private set; }

        PlanComercial(string nombre, int meses, string vigencia, string precio) { Nombre = nombre; Meses = meses; Vigencia = vigencia; Precio = precio; }

        public static readonly PlanComercial[] Todos =
        {
            new PlanComercial("Estándar", 1, "1 mes", "4.99"),
            new PlanComercial("Plus", 12, "12 meses", "20"),
            new PlanComercial("Pro", 0, "Permanente", "30"),
        };

        /// <summary>
        /// WhatsApp link to the sales contact with the plan and its price in the text.
        /// </summary>
        public string Enlace()
        {
            return "https://wa.me/50555550100?text=" + Uri.EscapeDataString("Hola, quiero contratar Code MWSP " + Nombre + " (" + Vigencia + ") por US$" + Precio + ".");
        }

        /// <summary>
        /// Free sees every plan, monthly sees the longer ones, annual or temporary sees only the
        /// permanent one, and a permanent licence sees none.
        /// </summary>
        public static PlanComercial[] Disponibles(EstadoLicencia estado)
        {
            if (!estado.Completa) return Todos;
            if (!estado.VenceUtc.HasValue && estado.DuracionMeses == 0) return new PlanComercial[0];
            return Todos.Where(p => estado.DuracionMeses == 1 ? p.Meses != 1 : p.Meses == 0).ToArray();
        }

        public static string NombreActivo(EstadoLicencia estado)
        {
            return (estado.DuracionMeses == 1 ? Todos[0] : estado.DuracionMeses == 12 ? Todos[1] : Todos[2]).Nombre;
        }
    }
}
