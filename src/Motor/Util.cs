using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;

namespace Resguardo.Motor;

/// <summary>
/// Utilidades de plataforma: texto, carpetas, permisos, archivos y procesos.
/// </summary>
public static class Util
{
    #region Texto

    public static bool Contiene(this string s, string sub) => s != null && sub != null && s.IndexOf(sub, StringComparison.OrdinalIgnoreCase) >= 0;
    public static bool Empieza(this string s, string prefijo) => s != null && prefijo != null && s.StartsWith(prefijo, StringComparison.OrdinalIgnoreCase);
    public static bool Termina(this string s, string sufijo) => s != null && sufijo != null && s.EndsWith(sufijo, StringComparison.OrdinalIgnoreCase);
    public static bool Igual(this string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    #endregion

    #region Carpetas

    /// <summary>Las carpetas de instalación se obtienen del sistema,
    /// no se codifican. Con una instalación en otra unidad o en otro idioma
    /// una ruta escrita a mano deja de ser válida.</summary>
    public static string Windows => Environment.GetFolderPath(Environment.SpecialFolder.Windows);
    public static string System32 => Path.Combine(Windows, "System32");
    public static string SysWow64 => Path.Combine(Windows, "SysWOW64");
    public static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    public static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    public static string ProgramData => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
    public static string Perfil => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    public static string Publico => Environment.GetEnvironmentVariable("PUBLIC") ?? @"C:\Users\Public";
    public static string Temp => Path.GetTempPath().TrimEnd('\\');

    /// <summary>En sistemas de 32 bits ProgramW6432 no existe.
    /// En uno de 64, ProgramFiles apunta ya a (x86) dentro de procesos de 32 bits.</summary>
    public static string ProgramFiles => Environment.GetEnvironmentVariable("ProgramW6432") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
    public static string ProgramFilesX86 => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
    public static string Escritorio => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    public static string EscritorioPublico => Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);

    /// <summary>La carpeta «Descargas» no es una carpeta de sistema: es una
    /// carpeta conocida con su propio identificador, y cambia
    /// si el usuario la mueve o su escritorio está redirigido a OneDrive.
    /// Si no se puede obtener, se usa %USERPROFILE%\Downloads.</summary>
    public static string Descargas
    {
        // The lookup result is cached after the first success; the fallback is not cached, so a
        // failed lookup is retried on the next read.
        get => descargas ??= CarpetaConocida(new Guid("374DE290-123F-4565-9164-39C4925E467B"))
                              ?? Path.Combine(Perfil, "Downloads");
    }
    private static string descargas;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid,
        uint dwFlags, nint hToken, out nint ppszPath);

    private static string CarpetaConocida(Guid id)
    {
        try
        {
            // A nonzero HRESULT means no path; the buffer is only freed after a successful call,
            // which is the only case where it was allocated here.
            if (SHGetKnownFolderPath(id, 0, 0, out nint ruta) != 0) return null;
            // The shell allocates the string with the COM allocator, so it has to be released with
            // FreeCoTaskMem even if the conversion throws.
            try { return Marshal.PtrToStringUni(ruta); }
            finally { Marshal.FreeCoTaskMem(ruta); }
        }
        catch { return null; }
    }

    #endregion

    #region Administrador

    /// <summary>
    /// The role check runs once per process and the answer is cached, including false when the
    /// identity cannot be read.
    /// </summary>
    public static bool EsAdmin()
    {
        if (admin.HasValue) return admin.Value;
        try
        {
            using var id = WindowsIdentity.GetCurrent();
            admin = new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { admin = false; }
        return admin.Value;
    }
    private static bool? admin;

    /// <summary>
    /// Cached on first use; used to skip startup entries whose command mentions this executable.
    /// </summary>
    public static string RutaPropia => rutaPropia ??= Process.GetCurrentProcess().MainModule.FileName;
    private static string rutaPropia;

    /// <summary>¿Esta ruta está dentro de la carpeta indicada?</summary>
    public static bool DentroDe(string ruta, string carpeta)
        => !string.IsNullOrEmpty(ruta) && !string.IsNullOrEmpty(carpeta)
           && ruta.Empieza(carpeta.TrimEnd('\\') + "\\");

    #endregion

    #region Archivos

    public static string Hex(byte[] b)
    {
        var sb = new System.Text.StringBuilder(b.Length * 2);
        foreach (var x in b) sb.Append(x.ToString("x2"));
        return sb.ToString();
    }

    public static string Ext(string ruta) { try { return (Path.GetExtension(ruta) ?? "").ToLowerInvariant(); } catch { return ""; } }
    public static string Nombre(string ruta)
    {
        if (string.IsNullOrEmpty(ruta)) return "";
        try { return Path.GetFileName(ruta.TrimEnd('\\')) ?? ""; }
        catch { int k = ruta.LastIndexOf('\\'); return k >= 0 ? ruta.Substring(k + 1) : ruta; }
    }
    public static string Carpeta(string ruta) { try { return Path.GetDirectoryName(ruta); } catch { return null; } }
    /// <summary>
    /// Only drive paths such as C:\x and UNC paths count; rooted paths like \dir without a drive
    /// are rejected.
    /// </summary>
    public static bool Absoluta(string ruta) { try { return !string.IsNullOrEmpty(ruta) && Path.IsPathRooted(ruta) && ruta.Length > 2 && (ruta[1] == ':' || ruta.StartsWith(@"\\")); } catch { return false; } }
    public static string Unir(string a, string b) { try { return Path.Combine(a, b); } catch { return a.TrimEnd('\\') + "\\" + b; } }

    public static long Tamano(string ruta) { try { return new FileInfo(ruta).Length; } catch { return -1; } }

    /// <summary>
    /// Example: 1536 gives "1.5 KB", 5368709120 gives "5 GB"; a negative size, as returned by
    /// Tamano on failure, gives an empty string.
    /// </summary>
    public static string TamanoLegible(long bytes)
    {
        if (bytes < 0) return "";
        if (bytes < 1024) return bytes + " B";
        if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.#") + " KB";
        if (bytes < 1024L * 1024 * 1024) return (bytes / 1024.0 / 1024).ToString("0.#") + " MB";
        return (bytes / 1024.0 / 1024 / 1024).ToString("0.##") + " GB";
    }

    #endregion

    #region Procesos

    /// <summary>Ejecuta y recoge salida leyendo los dos flujos mientras el proceso corre.
    /// Leer solo al final (ReadToEnd) bloquea cuando un flujo se llena y deja el programa colgado.</summary>
    /// <param name="codificacion">Codificación de la salida; null deja la predeterminada.</param>
    public static (int codigo, string salida) Ejecutar(string exe, string args, CancellationToken ct,
        int limiteMs = -1, System.Text.Encoding codificacion = null, Action<Process> alIniciar = null)
    {
        var psi = new ProcessStartInfo(exe, args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        if (codificacion != null) { psi.StandardOutputEncoding = codificacion; psi.StandardErrorEncoding = codificacion; }

        using var p = new Process { StartInfo = psi };
        var sb = new System.Text.StringBuilder();
        p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
        // The hook runs right after start and before reading begins, so a caller can record or
        // limit the process early.
        p.Start();
        alIniciar?.Invoke(p);
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();

        var sw = Stopwatch.StartNew();
        // Polling every 200 ms lets cancellation and the time limit be checked while the
        // asynchronous readers keep both pipes drained.
        while (!p.WaitForExit(200))
        {
            if (ct.IsCancellationRequested) { try { p.Kill(); } catch { } ct.ThrowIfCancellationRequested(); }
            // On timeout the exit code is -1 and whatever output was gathered so far is returned.
            if (limiteMs > 0 && sw.ElapsedMilliseconds > limiteMs) { try { p.Kill(); } catch { } lock (sb) return (-1, sb.ToString()); }
        }
        // The parameterless wait also waits for the redirected streams to reach end of file, so
        // the buffer is complete before it is read.
        p.WaitForExit();
        lock (sb) return (p.ExitCode, sb.ToString());
    }

    /// <summary>Ejecuta un comando de PowerShell y espera a que termine.</summary>
    public static bool PowerShellAdmin(string comando, out string error)
    {
        error = null;
        // -NonInteractive para que nunca se quede esperando nada: un cmdlet que pregunta
        // colgaba la aplicación.
        string args = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -Command \""
                      + comando.Replace("\"", "\\\"") + "\"";
        try
        {
            var psi = new ProcessStartInfo("powershell.exe", args) { CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
            // Without administrator rights the shell is needed for the "runas" elevation prompt;
            // that path cannot redirect output.
            if (EsAdmin()) psi.UseShellExecute = false;
            else { psi.UseShellExecute = true; psi.Verb = "runas"; }

            using var p = Process.Start(psi);
            // After 120 seconds the wait gives up, the process is closed and the command fails.
            if (!p.WaitForExit(120_000))
            { try { p.Kill(); } catch { } error = "El comando no terminó en 120 segundos."; return false; }
            if (p.ExitCode != 0) { error = "El comando terminó con el código " + p.ExitCode + "."; return false; }
            return true;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        { error = "Cancelaste el permiso de administrador."; return false; }
        catch (Exception ex) { error = ex.Message; return false; }
    }

    /// <summary>Entrecomilla para pasar a PowerShell, duplicando las comillas simples.</summary>
    public static string Comillas(string s) => "'" + (s ?? "").Replace("'", "''") + "'";

    #endregion
}
