using System;
using System.Threading.Tasks;

namespace MultienviosPortable
{
    /// <summary>
    /// Waits for a browser task by polling it in short steps through an awaitable wait, so the UI
    /// message loop keeps running, a pause or cancel inside the wait applies, and a task that never
    /// answers ends in a TimeoutException.
    /// </summary>
    public static class RespuestaWeb
    {
        public static async Task<T> Esperar<T>(Task<T> tarea, Func<int, Task> esperar, int ms)
        {
            await Sondear(tarea, esperar, ms);
            return await tarea;
        }

        public static Task Esperar(Task tarea, int ms) { return Sondear(tarea, Task.Delay, ms); }

        /// <summary>
        /// Time is counted as the sum of the steps asked for, so time spent paused inside esperar
        /// does not use up the limit. An exception from esperar propagates as is.
        /// </summary>
        static async Task Sondear(Task tarea, Func<int, Task> esperar, int ms)
        {
            for (int t = 0; !tarea.IsCompleted; t += 50)
            {
                if (t >= ms) throw new TimeoutException("WhatsApp Web no respondió en " + ms / 1000.0 + " s.");
                await esperar(Math.Min(50, ms - t));
            }
            await tarea;
        }
    }
}
