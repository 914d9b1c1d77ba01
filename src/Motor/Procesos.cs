using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;

namespace Resguardo.Motor;

/// <summary>Un proceso en ejecución.</summary>
public sealed class InfoProceso
{
    public int Pid { get; set; }
    public string Nombre { get; set; }
    /// <summary>Su ejecutable; null cuando Windows no deja leerlo.</summary>
    public string Ruta { get; set; }
    /// <summary>Su línea de comandos.</summary>
    public string Linea { get; set; }
}

/// <summary>
/// Los procesos en ejecución: la lista para el análisis y el cierre de los que corren desde un
/// archivo antes de apartarlo.
/// </summary>
public static class Procesos
{
    /// <summary>
    /// Todos los procesos, leídos de WMI (Win32_Process) como el resto de Windows. WMI gives the
    /// path and command line of other users' and 64-bit processes, which Process.MainModule can't
    /// read. A failing query throws: the analysis turns it into a warning.
    /// </summary>
    public static List<InfoProceso> Listar()
    {
        var lista = new List<InfoProceso>();
        using var busqueda = new ManagementObjectSearcher("SELECT ProcessId, Name, ExecutablePath, CommandLine FROM Win32_Process");
        foreach (ManagementObject o in busqueda.Get())
            using (o)
                lista.Add(new InfoProceso
                {
                    Pid = Convert.ToInt32(o["ProcessId"]),
                    Nombre = o["Name"] as string,
                    Ruta = o["ExecutablePath"] as string,
                    Linea = o["CommandLine"] as string,
                });
        return lista;
    }

    /// <summary>
    /// Cierra todo proceso cuyo ejecutable es ese archivo, salvo el propio Resguardo, y espera un
    /// poco a que termine. Never throws: a process it can't read or end is passed over, and the
    /// move that follows reports the file in use.
    /// </summary>
    public static void Cerrar(string ruta)
    {
        if (string.IsNullOrEmpty(ruta)) return;
        try
        {
            int propio;
            using (var yo = Process.GetCurrentProcess()) propio = yo.Id;
            foreach (var p in Process.GetProcesses())
                using (p)
                {
                    // MainModule throws for protected processes and, from a 32-bit process, for
                    // 64-bit ones; those are skipped.
                    try
                    {
                        if (p.Id == propio || !Util.Igual(p.MainModule?.FileName, ruta)) continue;
                        p.Kill();
                        p.WaitForExit(3000);
                    }
                    catch { }
                }
        }
        catch { }
    }
}
