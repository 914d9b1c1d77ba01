/*
 * Sends a finding to the remediation that matches its action and turns every outcome into a
 * ResultadoAccion. Permission failures become the administrator result and other exceptions become
 * failure messages. Most remediations read their parameters from the finding's named data entries
 * and record a backup through Cuarentena.Respaldar before they change the registry, a file, the
 * proxy, a task, a service or a WMI subscription. Neutralizar chains several steps: it closes the
 * process, removes the startup entry for its origin, and then moves the file into quarantine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using Microsoft.Win32;

namespace Resguardo.Motor;

/// <summary>
/// Aplica la remediación de un hallazgo.
/// </summary>
public static class Remediacion
{
    /// <summary>
    /// Exceptions from any branch are caught below, including the UnauthorizedAccessException that
    /// the registry helpers throw on purpose when a key cannot be opened, so callers always get a
    /// result and never an exception.
    /// </summary>
    public static ResultadoAccion Aplicar(Hallazgo h)
    {
        try
        {
            // The Defender branches take their failure text from the out parameter, so the user
            // sees Defender's own message.
            return h.Accion switch
            {
                Accion.Neutralizar            => Neutralizar(h),
                Accion.Cuarentena             => Apartar(h),
                Accion.RemediarDefender       => RemediarDefender(h),
                Accion.QuitarValorRegistro    => QuitarValores(h),
                Accion.RestablecerValorRegistro => Restablecer(h),
                Accion.LimpiarAccesoDirecto   => LimpiarAcceso(h),
                Accion.QuitarLineasHosts      => QuitarLineasHosts(h),
                Accion.DesactivarProxy        => DesactivarProxyConRespaldo(h),
                Accion.Desinstalar            => AbrirDesinstalador(h),
                Accion.ActivarPua             => Defender.ActivarPua(out string msgPua)
                    ? ResultadoAccion.Bien("Microsoft Defender ya bloquea los programas no deseados.")
                    : ResultadoAccion.Mal(msgPua),
                Accion.ActualizarFirmas       => Defender.ActualizarFirmas(out string msgF)
                    ? ResultadoAccion.Bien("Las definiciones de virus están al día.")
                    : ResultadoAccion.Mal(msgF),
                Accion.QuitarExclusion        => Defender.QuitarExclusion(h.Dato("tipoExclusion"), h.Dato("exclusion"), out string msgE)
                    ? ResultadoAccion.Bien("Se quitó la exclusión.")
                    : ResultadoAccion.Mal(msgE),
                Accion.AbrirSeguridadWindows  => AbrirDefender(),
                Accion.EliminarConsumidorWmi  => EliminarWmi(h),
                _ => ResultadoAccion.Mal("Esto se resuelve a mano: " + (h.AccionTexto ?? "revísalo tú."))
            };
        }
        catch (UnauthorizedAccessException) { return ResultadoAccion.Admin(); }
        catch (System.Security.SecurityException) { return ResultadoAccion.Admin(); }
        catch (System.Runtime.InteropServices.COMException ex) when ((uint)ex.HResult == 0x80070005)
        { return ResultadoAccion.Admin(); } // acceso denegado
        catch (ManagementException mgx) when (mgx.ErrorCode == ManagementStatus.AccessDenied)
        { return ResultadoAccion.Admin(); } // sin permiso para el repositorio WMI
        catch (IOException ex)
        { return ResultadoAccion.Mal("El archivo está en uso o no se puede mover: " + ex.Message); }
        catch (Exception ex)
        { return ResultadoAccion.Mal(ex.Message); }
    }

    /// <summary>Desactiva el proxy guardando antes su configuración.</summary>
    private static ResultadoAccion DesactivarProxyConRespaldo(Hallazgo h)
    {
        // GuardarProxy fills this dictionary, and it becomes the backup data, so it must run
        // before anything is changed.
        var respaldo = new Dictionary<string, string>();
        Red.GuardarProxy(respaldo);
        Cuarentena.Respaldar("proxy", "Configuración del proxy",
            @"HKCU\Software\Microsoft\Windows\CurrentVersion\Internet Settings",
            h.Titulo, respaldo);

        // The proxy is disabled only after the backup is recorded; if Respaldar throws, the
        // settings stay as they were and Aplicar reports the failure.
        Red.DesactivarProxy();
        return ResultadoAccion.Bien("Se desactivó el proxy.");
    }

    /// <summary>Cerrar el proceso y sacar del inicio antes de apartar el archivo.</summary>
    private static ResultadoAccion Neutralizar(Hallazgo h)
    {
        // Collects one message per completed step; its count also decides Ok when the final move
        // fails.
        var hecho = new List<string>();
        string? origen = h.Dato("origen");
        string? cuarentena = h.Dato("cuarentena");

        // If the finding names a file to quarantine, that path's process is closed; otherwise only
        // findings that came from a process close h.Archivo.
        if (cuarentena != null) Procesos.Cerrar(cuarentena);
        else if (origen == "proceso" && h.Archivo != null) Procesos.Cerrar(h.Archivo);

        // The origin picks how the startup entry is removed; a null or unknown origin skips
        // straight to the quarantine step.
        switch (origen)
        {
            case "registro":
                // Relies on registry-origin findings carrying raiz, vista, clave and valor.
                QuitarValor(h.Dato("raiz")!, h.Dato("vista")!, h.Dato("clave")!, h.Dato("valor")!, h.Titulo);
                hecho.Add("Se quitó del inicio de Windows.");
                break;

            case "carpeta":
                string? acceso = h.Dato("acceso");
                // The shortcut is moved only when it is not the same path as the quarantine file,
                // so the final step does not try to move the same file twice.
                if (acceso != null && File.Exists(acceso) && !Util.Igual(acceso, cuarentena))
                {
                    Cuarentena.ApartarArchivo(acceso, h.Titulo);
                    hecho.Add("Se quitó de la carpeta de inicio.");
                }
                break;

            case "tarea":
                // The task is disabled before the backup is written; the backup keeps the task
                // name so it can be re-enabled later.
                Tareas.Activar(h.Dato("tarea")!, false);
                Cuarentena.Respaldar("tarea", Util.Nombre(h.Dato("tarea")!), h.Dato("tarea")!,
                    h.Titulo, new() { ["tarea"] = h.Dato("tarea")! });
                hecho.Add("Se desactivó la tarea programada.");
                break;

            case "servicio":
                string svc = h.Dato("servicio")!;
                // Services are always opened in the 64-bit HKLM view.
                using (var k = Cuarentena.RegistryKeyEscritura("HKLM", "64", @"SYSTEM\CurrentControlSet\Services\" + svc))
                {
                    // The original Start value is read before it is overwritten, and 2 is recorded
                    // when it is missing. Example: a service with Start=3 gets 4 (disabled) and
                    // "3" stored as inicio.
                    string original = (k.GetValue("Start") ?? 2).ToString()!;
                    k.SetValue("Start", 4, RegistryValueKind.DWord);
                    Cuarentena.Respaldar("servicio", svc,
                        @"HKLM\SYSTEM\CurrentControlSet\Services\" + svc, h.Titulo,
                        new() { ["servicio"] = svc, ["inicio"] = original });
                }
                // Quotes are stripped from the name so it cannot break the quoted argument. A
                // failed stop is ignored because the service is already disabled for the next
                // start.
                try { Util.Ejecutar("sc.exe", "stop \"" + svc.Replace("\"", "") + "\"", System.Threading.CancellationToken.None); } catch { }
                hecho.Add("Se desactivó el servicio.");
                break;
        }

        if (cuarentena != null && File.Exists(cuarentena))
        {
            try
            {
                Cuarentena.ApartarArchivo(cuarentena, h.Titulo);
                hecho.Add("El archivo quedó en cuarentena.");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Ok is true only if another step also succeeded. A registry removal plus this
                // message gives a count of 2 and Ok; an unknown origin gives a count of 1 and
                // failure.
                hecho.Add(ex is UnauthorizedAccessException
                    ? "El archivo no se pudo mover sin permisos de administrador."
                    : "El archivo sigue en uso; reinicia la computadora y vuelve a analizar.");
                return new ResultadoAccion
                {
                    Ok = hecho.Count > 1,
                    Mensaje = string.Join(" ", hecho),
                    RequiereAdmin = ex is UnauthorizedAccessException
                };
            }
        }

        // When no step added a message, the result reports only the process close.
        if (hecho.Count == 0)
            hecho.Add("Se cerró el proceso.");
        return ResultadoAccion.Bien(string.Join(" ", hecho));
    }

    private static ResultadoAccion Apartar(Hallazgo h)
    {
        // A folder entry takes precedence over any file.
        string? carpeta = h.Dato("carpeta");
        if (carpeta != null)
        {
            // A target that is already gone counts as success, so repeating the action is
            // harmless.
            if (!Directory.Exists(carpeta))
                return ResultadoAccion.Bien("La carpeta ya no existe.");
            Cuarentena.ApartarCarpeta(carpeta, h.Titulo);
            return ResultadoAccion.Bien("La carpeta quedó en cuarentena.");
        }

        // The cuarentena entry is preferred over the finding's main file.
        string? archivo = h.Dato("cuarentena") ?? h.Archivo;
        if (archivo == null || !File.Exists(archivo))
            return ResultadoAccion.Bien("El archivo ya no existe.");

        // Closed first so the running process does not hold the file during the move.
        Procesos.Cerrar(archivo);
        Cuarentena.ApartarArchivo(archivo, h.Titulo);
        return ResultadoAccion.Bien("El archivo quedó en cuarentena.");
    }

    private static void QuitarValor(string raiz, string vista, string clave, string valor, string motivo)
    {
        // A null key becomes UnauthorizedAccessException, which Aplicar reports as needing
        // administrator rights.
        using var k = Persistencia.Abrir(raiz, vista, clave, true)
            ?? throw new UnauthorizedAccessException();
        // Returns without a backup only when the value is absent both by data and by name; an
        // empty name refers to the key's default value.
        if (k.GetValue(valor) == null && !k.GetValueNames().Contains(valor)) return;

        // Type and data are saved so the value can be recreated. For the default value, the label
        // falls back to the key path.
        var (tipo, dato) = Cuarentena.LeerValor(k, valor);
        Cuarentena.Respaldar("registro", string.IsNullOrEmpty(valor) ? clave : valor,
            raiz + @"\" + clave, motivo, new()
            {
                ["raiz"] = raiz, ["vista"] = vista, ["clave"] = clave, ["valor"] = valor,
                ["tipoValor"] = tipo, ["dato"] = dato
            });
        // throwOnMissingValue is false, so a value that vanished after the backup does not raise
        // an error.
        k.DeleteValue(valor, false);
    }

    private static ResultadoAccion QuitarValores(Hallazgo h)
    {
        // "valores" lleva varias líneas separadas por saltos, y "valor" una sola.
        var valores = h.Dato("valores")?.Split('\n') ?? new[] { h.Dato("valor") ?? "" };
        // Each name is removed and backed up separately, so "a\nb" removes two values. With
        // neither entry present, the empty name targets the default value.
        foreach (string v in valores)
            QuitarValor(h.Dato("raiz")!, h.Dato("vista")!, h.Dato("clave")!, v, h.Titulo);
        return ResultadoAccion.Bien("Se quitó la entrada del registro.");
    }

    private static ResultadoAccion Restablecer(Hallazgo h)
    {
        string raiz = h.Dato("raiz")!, vista = h.Dato("vista")!, clave = h.Dato("clave")!, valor = h.Dato("valor")!;
        using var k = Persistencia.Abrir(raiz, vista, clave, true)
            ?? throw new UnauthorizedAccessException();

        // The current value is backed up before it is overwritten.
        var (tipo, dato) = Cuarentena.LeerValor(k, valor);
        Cuarentena.Respaldar("registro", valor, raiz + @"\" + clave, h.Titulo,
            new() { ["raiz"] = raiz, ["vista"] = vista, ["clave"] = clave, ["valor"] = valor,
                    ["tipoValor"] = tipo, ["dato"] = dato });

        // The type from the finding wins over the current type, and a missing restablecer entry
        // writes an empty string.
        Cuarentena.EscribirValor(k, valor, h.Dato("tipoValor") ?? tipo, h.Dato("restablecer") ?? "");
        return ResultadoAccion.Bien("Se restableció el valor original de Windows.");
    }

    private static ResultadoAccion LimpiarAcceso(Hallazgo h)
    {
        string acceso = h.Dato("acceso")!;
        if (!File.Exists(acceso)) return ResultadoAccion.Bien("El acceso directo ya no existe.");

        // Only the arguments are rewritten; the original arguments go into the backup data.
        string original = Accesos.Leer(acceso).argumentos;
        string limpio = Navegadores.LimpiarArgumentos(original);

        // Comprobar que se puede escribir antes de respaldarlo.
        using (new FileStream(acceso, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite)) { }
        // The backup also copies the shortcut file itself, after the write check has passed.
        Cuarentena.Respaldar("acceso", Util.Nombre(acceso), acceso, h.Titulo,
            new() { ["argumentos"] = original }, copiarArchivo: acceso);

        if (!Accesos.CambiarArgumentos(acceso, limpio))
            return ResultadoAccion.Mal("No se pudo modificar el acceso directo.");
        return ResultadoAccion.Bien("El acceso directo vuelve a abrir el navegador sin nada añadido.");
    }

    private static ResultadoAccion QuitarLineasHosts(Hallazgo h)
    {
        string ruta = Red.RutaHosts;
        // Lines are compared as whole exact strings. With no lineas entry the set holds only the
        // empty string, so only blank lines are dropped.
        var quitar = new HashSet<string>((h.Dato("lineas") ?? "").Split('\n'));
        string[] actual = File.ReadAllLines(ruta);

        // Opening for write checks access before the backup, so a denied or locked file aborts
        // before anything changes.
        using (new FileStream(ruta, FileMode.Open, FileAccess.ReadWrite, FileShare.Read)) { }
        Cuarentena.Respaldar("hosts", "Archivo hosts", ruta, h.Titulo, null, copiarArchivo: ruta);
        // Writes back every line not in the set, in the original order.
        File.WriteAllLines(ruta, actual.Where(l => !quitar.Contains(l)));
        return ResultadoAccion.Bien("Se quitaron las líneas del archivo hosts.");
    }

    private static ResultadoAccion AbrirDesinstalador(Hallazgo h)
    {
        // A null result means no usable command was found in the uninstall entry.
        var c = Linea.Analizar(h.Dato("desinstalar"));
        if (c == null) return ResultadoAccion.Mal("No se encontró el desinstalador.");
        // The uninstaller is started without waiting, so success only means that it was launched.
        System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(c.Ejecutable, c.Argumentos) { UseShellExecute = true });
        return ResultadoAccion.Bien("Se abrió el desinstalador: sigue sus pasos y rechaza cualquier oferta que te haga.");
    }

    private static ResultadoAccion EliminarWmi(Hallazgo h)
    {
        string? ruta = h.Dato("wmi");
        if (ruta == null) return ResultadoAccion.Mal("No se encontró la suscripción.");
        // Get loads the object's properties and fails if the path no longer resolves.
        using var o = new ManagementObject(ruta);
        o.Get();

        // Se anota antes de borrar: sin ello no hay modo de volver a crearla.
        var datos = new Dictionary<string, string>();
        // Properties with null values are skipped; the rest are stored as strings for the backup.
        foreach (PropertyData p in o.Properties)
            if (p.Value != null) datos[p.Name] = Convert.ToString(p.Value)!;
        Cuarentena.Respaldar("wmi", h.Titulo, ruta, h.Titulo, datos);

        o.Delete();
        return ResultadoAccion.Bien("Se eliminó la suscripción WMI (sus datos quedaron anotados en la cuarentena).");
    }

    private static ResultadoAccion RemediarDefender(Hallazgo h)
    {
        // The cuarentena entry is preferred, as in Apartar.
        string? archivo = h.Dato("cuarentena") ?? h.Archivo;
        if (archivo != null && File.Exists(archivo))
        {
            Procesos.Cerrar(archivo);
            return Defender.Remediar(archivo, out string msg)
                ? ResultadoAccion.Bien("Microsoft Defender lo eliminó (queda en su cuarentena, en Seguridad de Windows).")
                : ResultadoAccion.Mal(msg);
        }
        // With no file on disk, Defender is asked to clean all of its active threats instead.
        return Defender.QuitarAmenazasActivas(out string msg2)
            ? ResultadoAccion.Bien("Microsoft Defender limpió las amenazas activas.")
            : ResultadoAccion.Mal(msg2);
    }

    private static ResultadoAccion AbrirDefender()
    {
        // Opens the threat settings page; the user must finish the change there.
        Defender.AbrirSeguridadWindows("threatsettings");
        return ResultadoAccion.Bien("Se abrió Seguridad de Windows; actívalo desde allí.");
    }
}
