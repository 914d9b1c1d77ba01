/*
 * Enables or disables a Task Scheduler task given by its full path, through late-bound calls on
 * the Schedule.Service COM object.
 */
using System;

namespace Resguardo.Motor
{
    /// <summary>Tareas programadas vía Schedule.Service COM (no requiere PowerShell).</summary>
    public static class Tareas
    {
        public static void Activar(string ruta, bool activar)
        {
            dynamic servicio = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));
            servicio.Connect();
            // Splits at the last backslash. "\Carpeta\Tarea" gives folder "\Carpeta" and name
            // "Tarea", while "\Tarea" or "Tarea" use the root folder "\".
            int corte = ruta.LastIndexOf('\\');
            string carpeta = corte <= 0 ? "\\" : ruta.Substring(0, corte);
            string nombre = ruta.Substring(corte + 1);
            dynamic tarea = servicio.GetFolder(carpeta).GetTask(nombre);
            if (!activar)
            {
                // When disabling, any running instance is stopped first, and errors from that stop
                // are ignored.
                try { tarea.Stop(0); } catch { }
            }
            tarea.Enabled = activar;
        }
    }
}
