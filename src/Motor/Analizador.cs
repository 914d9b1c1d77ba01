/*
 * Runs a security scan as a fixed sequence of up to eight phases and returns one Informe with
 * deduplicated, sorted findings. Ejecutar drives every phase through Paso, which reports progress,
 * times the phase and turns a failing phase into a warning so the later phases still run; only
 * cancellation stops the run early. Phases 0 to 5 (Defender settings, autostart entries,
 * processes, browsers, network, installed programs) run in quick and complete mode only, while
 * phase 6 walks folders with Recorrer and scores files. Phase 7 then hands folders, quick-mode
 * candidates and the files behind earlier findings to the Defender engine. The report, the
 * counters and the throttle timestamp are shared by all phases, including their parallel workers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Resguardo.Motor;

/// <summary>
/// Analiza el equipo por fases: estado de Microsoft Defender, programas que arrancan solos,
/// procesos en ejecución, navegadores, red, programas instalados, archivos y, al final, el
/// motor de Microsoft Defender sobre las carpetas y archivos que se le señalan.
/// </summary>
public sealed class Analizador
{
    // Reparto del progreso de cada modo de análisis, por fases.
    public static readonly string[] Fases =
    {
        "Estado de Microsoft Defender", "Programas que arrancan solos", "Procesos en ejecución", "Navegadores",
        "Red y archivo hosts", "Programas instalados", "Reputación de archivos", "Motor de Microsoft Defender"
    };

    /// <summary>
    /// Weights per phase, in the order of Fases, which Porcentaje turns into an overall percentage;
    /// they add up to 100, so finishing phase 1 in quick mode reads (3 + 25) / 100 = 28%.
    /// </summary>
    private static readonly double[] PesoRapido   = { 3, 25, 10, 8, 2, 2, 25, 25 };
    /// <summary>
    /// Complete mode gives most of the bar to file reputation and the engine, because those walk
    /// whole trees; the weights also add up to 100.
    /// </summary>
    private static readonly double[] PesoCompleto = { 1, 8, 3, 3, 1, 1, 45, 38 };
    /// <summary>
    /// Folder mode runs only phases 6 and 7, so the skipped phases add nothing and the bar starts
    /// at 0%.
    /// </summary>
    private static readonly double[] PesoCarpeta  = { 0, 0, 0, 0, 0, 0, 55, 45 };

    /// <summary>
    /// Matched against the last segment of each subfolder path, case-insensitively, at any depth
    /// Recorrer reaches.
    /// </summary>
    private static readonly HashSet<string> CarpetasOmitidas = new(StringComparer.OrdinalIgnoreCase) { "WinSxS" };

    /// <summary>
    /// May be null: every report goes through a null-conditional call, so a null progress just
    /// turns reporting off.
    /// </summary>
    private readonly IProgress<Avance> progreso;
    private readonly CancellationToken ct;
    /// <summary>
    /// Keys of findings the user chose to ignore; they are compared with Hallazgo.Clave, ignoring
    /// case, only after deduplication in Ejecutar.
    /// </summary>
    private readonly HashSet<string> ignorados;
    /// <summary>
    /// The single report filled by all phases: they append warnings to Avisos and timings to
    /// Tiempos, and Ejecutar completes it at the end.
    /// </summary>
    private readonly Informe inf = new();
    /// <summary>
    /// Filled only in quick mode by FaseArchivos and read by Ejecutar after phase 6, so phase 6
    /// must run before the engine targets are chosen.
    /// </summary>
    private List<string> candidatosMotor = new();

    public Analizador(IProgress<Avance>? progreso, CancellationToken ct, IEnumerable<string>? ignorados)
    {
        this.progreso = progreso;
        this.ct = ct;
        // A null list of ignored keys becomes an empty set, so the later Contains needs no null
        // check.
        this.ignorados = new HashSet<string>(ignorados ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Set by Ejecutar before the first report, so every percentage uses the weights of the chosen
    /// mode.
    /// </summary>
    private double[] pesos = PesoRapido;
    private int faseActual;
    /// <summary>
    /// Shared counters: parallel workers raise them with Interlocked, and the browser, network and
    /// program modules raise elementos through a ref.
    /// </summary>
    private int elementos;
    private int archivos;

    /// <summary>
    /// Reports a phase change and sets faseActual, which Texto uses; "hecho" counts the whole phase
    /// as done, and any other state counts it as just started.
    /// </summary>
    private void Fase(int i, string estado)
    {
        faseActual = i;
        progreso?.Report(new Avance
        {
            Fase = i, Estado = estado, Porcentaje = Porcentaje(i, estado == "hecho" ? 1 : 0),
            Elementos = elementos, Archivos = archivos, Consultas = Reputacion.Consultas
        });
    }

    // Porcentaje total según la fase y lo que lleva de ella, con el peso del modo.
    private double Porcentaje(int fase, double dentro)
    {
        // Adds the weights of all earlier phases and the done fraction of the current one; for
        // example complete mode, phase 6, half done: 1+8+3+3+1+1 = 17, plus 45 × 0.5 = 22.5, gives
        // 39.5%.
        double total = pesos.Sum();
        double hecho = 0;
        for (int k = 0; k < fase; k++) hecho += pesos[k];
        // The fraction is clamped to the range 0..1, so an overshooting count can never push the
        // bar past the next phase.
        hecho += pesos[fase] * Math.Max(0, Math.Min(1, dentro));
        return total <= 0 ? 0 : hecho / total * 100;
    }

    private long ultimoAviso;

    /// <summary>
    /// A dentro of -1 means no percentage is known, and the Avance carries -1 so the receiver keeps
    /// its last value.
    /// </summary>
    private void Texto(string t, double dentro = -1, bool forzar = false)
    {
        // Con miles de archivos no tiene sentido repintar la pantalla más de unas
        // diez veces por segundo. Los cambios de fase siempre se avisan.
        long ahora = Stopwatch.GetTimestamp();
        // Elapsed milliseconds are ticks × 1000 / Frequency; with a Frequency of 10,000,000,
        // 1,000,000 ticks is 100 ms, under 120, so the message is dropped unless forzar is set.
        if (!forzar && (ahora - Interlocked.Read(ref ultimoAviso)) * 1000 / Stopwatch.Frequency < 120) return;
        // Read and Exchange use Interlocked because up to eight workers call Texto at once.
        Interlocked.Exchange(ref ultimoAviso, ahora);
        progreso?.Report(new Avance
        {
            Fase = faseActual, Texto = t,
            Porcentaje = dentro >= 0 ? Porcentaje(faseActual, dentro) : -1,
            Elementos = elementos, Archivos = archivos, Consultas = Reputacion.Consultas
        });
    }

    /// <summary>
    /// carpeta is only read in Personalizado mode, where it is both the tree that is walked and the
    /// engine target.
    /// </summary>
    public Informe Ejecutar(ModoAnalisis modo, string? carpeta = null)
    {
        inf.Modo = modo switch
        {
            ModoAnalisis.Completo => "Análisis completo",
            ModoAnalisis.Personalizado => "Análisis de carpeta",
            _ => "Análisis rápido",
        };
        inf.Inicio = DateTime.Now;
        inf.Administrador = Util.EsAdmin();
        pesos = modo switch
        {
            ModoAnalisis.Completo => PesoCompleto,
            ModoAnalisis.Personalizado => PesoCarpeta,
            _ => PesoRapido,
        };

        // Collects findings of every phase in order; the same item can show up in several phases
        // and is merged after the run.
        var encontrados = new List<Hallazgo>();
        var objetivos = new List<string>();      // lo que recibe el motor de Microsoft Defender
        try
        {
            // Order matters: FaseProcesos merges into the findings of phases 0 and 1, so it must
            // run after them.
            if (modo != ModoAnalisis.Personalizado)
            {
                Paso(0, () => encontrados.AddRange(FaseDefender()));
                Paso(1, () => encontrados.AddRange(FaseInicio()));
                Paso(2, () => FaseProcesos(encontrados));
                // The browser, network and program modules count what they check straight into
                // elementos through a ref.
                Paso(3, () => encontrados.AddRange(Navegadores.Revisar(t => Texto(t), ref elementos)));
                Paso(4, () => encontrados.AddRange(Red.Revisar(inf.Avisos, ref elementos)));
                Paso(5, () => encontrados.AddRange(Programas.Revisar(ref elementos)));
            }
            else
            {
                // Reports each skipped phase so the display shows it as skipped; with folder
                // weights all of them add 0%.
                for (int k = 0; k < 6; k++) Fase(k, "omitida");
            }
            Paso(6, () => encontrados.AddRange(FaseArchivos(modo, carpeta)));

            // Engine targets per mode: the chosen folder, the whole profile plus ProgramData in
            // complete mode, or the recent quick-mode candidates.
            if (modo == ModoAnalisis.Personalizado) objetivos.Add(carpeta!);
            else if (modo == ModoAnalisis.Completo) { objetivos.Add(Util.Perfil); objetivos.Add(Util.ProgramData); }
            else objetivos.AddRange(candidatosMotor);

            // Files behind earlier findings are added too when they still exist, unless they sit
            // under Windows or either Program Files folder.
            foreach (var h in encontrados)
                if (h.Archivo is not null && File.Exists(h.Archivo)
                    && !Util.DentroDe(h.Archivo, Util.Windows)
                    && !Util.DentroDe(h.Archivo, Util.ProgramFiles)
                    && !Util.DentroDe(h.Archivo, Util.ProgramFilesX86))
                    objetivos.Add(h.Archivo);
            // FaseMotor drops targets already covered by a larger folder, so overlaps here cost
            // nothing twice.
            Paso(7, () => encontrados.AddRange(FaseMotor(objetivos)));
        }
        catch (OperationCanceledException) { inf.Cancelado = true; }

        // Cancellation lands just above, so what was found before it is still merged, filtered and
        // returned with Cancelado set.
        var hallazgos = new List<Hallazgo>();
        // One finding per key, keeping the highest severity; a finding without a key gets a new
        // Guid, so it forms its own group and is never merged.
        foreach (var g in encontrados.GroupBy(h => h.Clave ?? Guid.NewGuid().ToString()))
            hallazgos.Add(g.OrderByDescending(x => x.Severidad).First());

        // RemoveAll returns how many it removed, and that count is what the report shows as
        // ignored.
        inf.Ignorados = hallazgos.RemoveAll(h => ignorados.Contains(h.Clave!));
        // Most severe first, then grouped by category and title for a stable display order.
        inf.Hallazgos = hallazgos
            .OrderByDescending(h => h.Severidad)
            .ThenBy(h => h.Categoria)
            .ThenBy(h => h.Titulo)
            .ToList();
        inf.Elementos = elementos;
        inf.Archivos = archivos;
        inf.Consultas = Reputacion.Consultas;
        inf.Fin = DateTime.Now;
        return inf;
    }

    /// <summary>
    /// Checks for cancellation before each phase, so a cancel between phases stops before the next
    /// one starts.
    /// </summary>
    private void Paso(int fase, Action accion)
    {
        ct.ThrowIfCancellationRequested();
        Fase(fase, "curso");
        var cronometro = Stopwatch.StartNew();
        // Cancellation is rethrown so Ejecutar stops the run; any other exception becomes a
        // warning, and the phase is still reported as done.
        try { accion(); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Only the exception message is kept, and the phase name comes from Fases by the same
            // index as the weights.
            inf.Avisos.Add($"La fase «{Fases[fase]}» falló: {ex.Message}");
        }
        finally { inf.Tiempos[Fases[fase]] = Math.Round(cronometro.Elapsed.TotalSeconds, 1); }
        Fase(fase, "hecho");
    }

    /// <summary>
    /// Revisa cómo está configurado Microsoft Defender: tiempo real, definiciones, bloqueo de
    /// programas no deseados, protección contra alteraciones, exclusiones peligrosas y
    /// amenazas que quedaron sin limpiar.
    /// </summary>
    private List<Hallazgo> FaseDefender()
    {
        // Settings findings and active threats are collected here and returned together.
        var lista = new List<Hallazgo>();

        // Local helper that builds a settings finding, adds it to lista and returns it so the
        // caller can add reasons and data.
        Hallazgo Ajuste(string clave, Severidad severidad, string titulo, string detalle, Accion accion, string accionTexto)
        {
            var h = new Hallazgo
            {
                Clave = $"defender|{clave}", Severidad = severidad, Categoria = Categorias.Configuracion,
                Titulo = titulo, Detalle = detalle, Accion = accion, AccionTexto = accionTexto, Motor = "Microsoft Defender",
            };
            lista.Add(h);
            return h;
        }

        // The key holds the type and the value in lowercase, so the same exclusion written with
        // different case merges in Ejecutar.
        void Exclusion(string tipo, string valor, string motivo)
        {
            var h = Ajuste($"exclusion|{tipo}|{valor.ToLowerInvariant()}", Severidad.Alta, $"Microsoft Defender no revisa «{valor}»",
                "El malware agrega exclusiones así para que el antivirus no lo vea. Si no la agregaste tú, quítala.",
                Accion.QuitarExclusion, "Quitar la exclusión (requiere administrador)");
            h.Motivos.Add(motivo);
            h.Datos["tipoExclusion"] = tipo;
            h.Datos["exclusion"] = valor;
        }

        Texto("Leyendo el estado de Microsoft Defender", -1, true);
        var estado = Defender.Estado();
        // The Defender state counts as one checked item.
        elementos++;
        // When Defender does not answer, only a warning is added and the function returns, so
        // active threats are not queried either.
        if (!estado.Disponible)
        {
            inf.Avisos.Add(estado.OtroAntivirus is not null
                ? $"Microsoft Defender no responde; tu antivirus principal es {estado.OtroAntivirus}."
                : "No se pudo leer el estado de Microsoft Defender.");
            return lista;
        }

        // Real-time protection being off is flagged only when no other antivirus is reported.
        if (!estado.TiempoReal && estado.OtroAntivirus is null)
            Ajuste("tiemporeal", Severidad.Critica, "La protección en tiempo real de Microsoft Defender está apagada",
                "Sin ella nada revisa los archivos al abrirlos o descargarlos. Resguardo no la sustituye: actívala en Seguridad de Windows.",
                Accion.AbrirSeguridadWindows, "Abrir Seguridad de Windows para activarla");

        // Definitions three or more days old raise a medium finding with the age in the title.
        if (estado.EdadFirmasDias >= 3)
            Ajuste("firmas", Severidad.Media, $"Las definiciones de virus tienen {estado.EdadFirmasDias} días",
                "Cada día aparecen amenazas nuevas; con definiciones viejas Defender no las reconoce.",
                Accion.ActualizarFirmas, "Actualizar las definiciones ahora");

        // Only a value of exactly 0 counts as off; any other value raises nothing.
        if (estado.Pua == 0)
            Ajuste("pua", Severidad.Media, "El bloqueo de programas no deseados está desactivado",
                "Microsoft Defender puede bloquear adware, barras de herramientas y programas que llegan escondidos en otros instaladores, pero en Windows viene apagado.",
                Accion.ActivarPua, "Activarlo (requiere administrador)");

        if (estado.Alteraciones == false)
            Ajuste("alteraciones", Severidad.Baja, "La protección contra alteraciones está apagada",
                "Impide que un programa malicioso apague el antivirus. Solo se puede activar a mano en Seguridad de Windows.",
                Accion.AbrirSeguridadWindows, "Abrir Seguridad de Windows");

        // Without the rights to read exclusions a warning is added instead, and none of the
        // exclusion checks run.
        if (estado.ExclusionesSinPermiso)
        {
            inf.Avisos.Add("Sin permisos de administrador no se pueden revisar las exclusiones de Microsoft Defender, un lugar donde el malware se esconde.");
        }
        else
        {
            // Folders where excluding the folder itself, or any folder that contains it, leaves a
            // common hiding place unwatched.
            var sensibles = new[]
            {
                Util.Perfil, Util.AppData, Util.LocalAppData, Util.Temp, Util.Descargas,
                Util.Escritorio, Util.ProgramData, Util.Windows, Util.Publico
            };
            foreach (var ruta in estado.ExclusionesRuta ?? new List<string>())
            {
                // Environment variables are expanded and trailing backslashes cut so a stored
                // value with a variable or trailing slash compares equal to the resolved folder.
                var x = Environment.ExpandEnvironmentVariables(ruta).TrimEnd('\\');
                // A length of 3 or less catches drive roots such as "C:"; a path matches if it
                // equals a sensitive folder or contains one, so excluding a parent of the profile
                // is also flagged.
                if (x.Length <= 3 || sensibles.Any(c => Util.Igual(c.TrimEnd('\\'), x) || Util.DentroDe(c, x)))
                    Exclusion("Path", ruta, "Deja sin vigilar una carpeta completa donde suele esconderse el malware.");
                else if (Heuristica.EsEjecutable(x) || Heuristica.EsScript(x))
                    Exclusion("Path", ruta, "Deja sin vigilar un ejecutable concreto.");
            }

            foreach (var ext in estado.ExclusionesExtension ?? new List<string>())
            {
                // "*.exe", ".exe" and "exe" all become ".exe"; "a" is put in front so the
                // file-name checks get a name with that extension.
                var u = "." + ext.TrimStart('.', '*');
                if (Heuristica.EsEjecutable("a" + u) || Heuristica.EsScript("a" + u))
                    Exclusion("Extension", ext, "Deja sin vigilar todos los archivos de un tipo ejecutable.");
            }

            foreach (var proc in estado.ExclusionesProceso ?? new List<string>())
            {
                // Only these host programs are flagged, matched by file name alone, so an
                // exclusion with any folder and one of these names counts.
                bool delSistema = Util.Nombre(proc).ToLowerInvariant() switch
                {
                    "powershell.exe" or "cmd.exe" or "wscript.exe" or "cscript.exe" or "svchost.exe"
                        or "mshta.exe" or "rundll32.exe" or "regsvr32.exe" or "explorer.exe" => true,
                    _ => false,
                };
                if (delSistema)
                    Exclusion("Process", proc, "Lo que haga ese programa del sistema queda fuera de la vista del antivirus.");
            }
        }

        // Threats Defender reports as still active are always critical, whatever the exclusion
        // checks found.
        foreach (var a in Defender.AmenazasActivas())
        {
            // If the file is gone Defender cannot remove it, so the action falls back to opening
            // Windows Security.
            bool existe = a.Archivo is not null && File.Exists(a.Archivo);
            lista.Add(new Hallazgo
            {
                Clave = "defender|activa|" + (a.Nombre + "|" + a.Archivo).ToLowerInvariant(),
                Severidad = Severidad.Critica, Categoria = Categorias.Amenaza, Titulo = "Amenaza activa: " + a.Nombre,
                Detalle = "Microsoft Defender la detectó pero no pudo terminar de limpiarla.", Archivo = a.Archivo,
                Accion = existe ? Accion.RemediarDefender : Accion.AbrirSeguridadWindows,
                AccionTexto = existe ? "Eliminar con Microsoft Defender" : "Ver en Seguridad de Windows",
                Motor = Motores.Defender,
            });
        }
        return lista;
    }

    private List<Hallazgo> FaseInicio()
    {
        // Forced so the phase text shows even if a report went out within the last 120 ms.
        Texto("Buscando programas que arrancan solos", 0, true);
        var entradas = Persistencia.Todas(inf.Avisos);
        var res = new ConcurrentBag<Hallazgo>();
        int hechas = 0;
        // Up to eight entries are scored at once; results go to a ConcurrentBag, so their order is
        // not kept.
        Parallel.ForEach(entradas,
            new ParallelOptions { MaxDegreeOfParallelism = 8, CancellationToken = ct },
            e =>
            {
                var h = EvaluarEntrada(e, false);
                if (h is not null) res.Add(h);
                var n = Interlocked.Increment(ref hechas);
                Interlocked.Increment(ref elementos);
                // The fraction uses the shared count n; with no entries the body never runs, so
                // the count of 0 is never divided by.
                Texto($"{e.Tipo}: {e.Nombre}", n * 1.0 / entradas.Count);
            });
        return res.ToList();
    }

    /// <summary>
    /// Tasks show the last segment of their path, registry and folder entries keep their own name,
    /// and other origins use the file name of the parsed executable when there is one.
    /// </summary>
    private static string NombreAmigable(EntradaInicio e, Comando? c)
    {
        if (e.Origen == "tarea") return Util.Nombre(e.Nombre);
        if (e.Origen == "registro" || e.Origen == "carpeta") return e.Nombre;
        if (c?.Ejecutable is not null) return Util.Nombre(c.Ejecutable);
        return e.Nombre;
    }

    /// <summary>
    /// With siempre set, an entry that scores only Info still returns a finding with a "new at
    /// startup" title instead of null.
    /// </summary>
    public static Hallazgo? EvaluarEntrada(EntradaInicio e, bool siempre = false)
    {
        var ev = new Evaluacion();
        // Points that come from the kind of entry itself, before the command is looked at.
        if (e.PuntosBase > 0) ev.Sumar(e.PuntosBase, e.MotivoBase);

        var cmd = Linea.Analizar(e.Comando);
        string? archivo = null;
        bool deMicrosoft = false;
        // If the command cannot be parsed only the base points count and no file is linked to the
        // finding.
        if (cmd is not null && !string.IsNullOrEmpty(cmd.Ejecutable))
        {
            archivo = cmd.Ejecutable;
            // The executable's score, reasons, signature and hash go into the entry's evaluation.
            var ej = Heuristica.EvaluarArchivo(cmd.Ejecutable, false, true);
            deMicrosoft = ej.DeMicrosoft;
            ev.Absorber(ej, null);
            ev.Firma = ej.Firma;
            ev.Sha1 = ej.Sha1;
            if (ej.Falta) ev.Falta = true;
            Heuristica.EvaluarComando(cmd, ev);

            // Lo que carga de verdad (una DLL con rundll32, por ejemplo) también se mira.
            var carga = cmd.Carga ?? (e.Datos.TryGetValue("dll", out var dll) ? dll : null);
            // A loaded file such as a DLL is scored too; when it exists it becomes the reported
            // file, and its Microsoft origin decides quarantine.
            if (carga is not null && !Util.Igual(carga, cmd.Ejecutable))
            {
                var ec = Heuristica.EvaluarArchivo(carga, false, true);
                ev.Absorber(ec, "El archivo que ejecuta: ");
                if (!ec.Falta)
                {
                    archivo = carga;
                    deMicrosoft = ec.DeMicrosoft;
                }
            }
        }

        if (e.Desactivada && ev.Puntos > 0)
        {
            // A disabled entry keeps 60% of its points, for example 25 becomes 15.
            ev.Puntos = ev.Puntos * 6 / 10;
            ev.Motivos.Add("Ahora mismo está desactivada.");
        }

        var severidad = Heuristica.SeveridadDe(ev.Puntos);
        // Known malware is always critical, whatever the points say.
        if (ev.MalwareConocido) severidad = Severidad.Critica;
        // A missing file with no base points and a low score drops to Info, which in the normal
        // case means no finding.
        if (ev.Falta && !ev.MalwareConocido && e.PuntosBase == 0 && severidad < Severidad.Media) severidad = Severidad.Info;
        if (severidad == Severidad.Info && !siempre) return null;

        var nombre = NombreAmigable(e, cmd);
        var h = new Hallazgo
        {
            Clave = e.Clave, Severidad = severidad, Categoria = Categorias.Inicio,
            Titulo = e.Origen switch
            {
                "tarea" => $"Tarea programada «{nombre}»",
                "servicio" => $"Servicio «{nombre}»",
                "registro" or "carpeta" => $"«{nombre}» arranca con Windows",
                _ => $"{e.Tipo}: {nombre}",
            },
            Detalle = ev.MalwareConocido
                ? "Es malware conocido y Windows lo ejecuta automáticamente."
                : e.Origen switch
                {
                    "registro" or "carpeta" => "Se ejecuta cada vez que inicias sesión.",
                    "tarea" => "Windows la ejecuta según un calendario o un evento.",
                    "servicio" => "Se ejecuta en segundo plano con permisos elevados al encender la computadora.",
                    _ => "Windows lo ejecuta automáticamente.",
                },
            Archivo = archivo, Ubicacion = $"{e.Ubicacion} → {e.Nombre}", Motivos = ev.Motivos,
            Motor = ev.MalwareConocido ? Motores.Reputacion : Motores.Heuristica,
        };
        // Entry data is copied first, so origen and comando overwrite any key of the same name.
        foreach (var kv in e.Datos) h.Datos[kv.Key] = kv.Value;
        h.Datos["origen"] = e.Origen;
        h.Datos["comando"] = e.Comando;
        if (ev.Firma?.Firmante is not null)
            h.Motivos.Add("Firmado por: " + ev.Firma.Firmante + (ev.Firma.Estado == EstadoFirma.Valida ? "" : " (firma no válida)"));

        // A file is offered for quarantine only if it exists, is not from Microsoft and is not
        // under the Windows folder.
        bool apartar = archivo is not null && File.Exists(archivo) && !deMicrosoft && !Util.DentroDe(archivo, Util.Windows);
        if (apartar) h.Datos["cuarentena"] = archivo!;

        // The action follows the origin of the entry; an origin not listed keeps the default
        // action.
        switch (e.Origen)
        {
            case "registro":
            case "carpeta":
            case "tarea":
                h.Accion = Accion.Neutralizar;
                h.AccionTexto = (e.Origen == "tarea" ? "Desactivar la tarea" : "Quitar del inicio") + (apartar ? " y apartar el archivo" : "");
                break;
            case "servicio":
                h.Accion = Accion.Neutralizar;
                h.AccionTexto = "Desactivar el servicio" + (apartar ? " y apartar el archivo" : "") + " (requiere administrador)";
                break;
            case "winlogon":
            case "appinit":
            case "lsa":
                h.Accion = Accion.RestablecerValorRegistro;
                h.AccionTexto = "Restablecer el valor de Windows (requiere administrador)";
                break;
            case "ifeo":
                h.Accion = Accion.QuitarValorRegistro;
                h.AccionTexto = "Quitar el desvío (requiere administrador)";
                break;
            case "entorno":
            case "com":
            case "secuestro":
                h.Accion = Accion.QuitarValorRegistro;
                h.AccionTexto = "Quitar la entrada del registro";
                break;
            case "wmi":
                h.Accion = Accion.EliminarConsumidorWmi;
                h.AccionTexto = "Eliminar la suscripción (requiere administrador)";
                break;
        }

        // Replaces title and detail only for the Info case that siempre lets through.
        if (siempre && severidad == Severidad.Info)
        {
            h.Titulo = "Nuevo programa al iniciar Windows: " + nombre;
            h.Detalle = "Se agregó al inicio automático. Si lo acabas de instalar, es normal.";
        }
        return h;
    }

    /// <summary>
    /// Processes are grouped by executable path, so several instances of one program are scored
    /// once and listed together.
    /// </summary>
    private void FaseProcesos(List<Hallazgo> hallazgos)
    {
        Texto("Revisando procesos en ejecución", 0, true);
        var procs = Procesos.Listar().Where(p => p.Ruta is not null).ToList();
        // Processes without a known path were dropped just above and are never scored.
        var porRuta = procs.GroupBy(p => p.Ruta!, StringComparer.OrdinalIgnoreCase).ToList();
        var nuevos = new ConcurrentBag<Hallazgo>();
        int hechos = 0;
        string propia = Util.RutaPropia;
        Parallel.ForEach(porRuta,
            new ParallelOptions { MaxDegreeOfParallelism = 8, CancellationToken = ct },
            g =>
            {
                Interlocked.Increment(ref elementos);
                var n = Interlocked.Increment(ref hechos);
                Texto($"Proceso: {Util.Nombre(g.Key)}", n * 1.0 / porRuta.Count);
                // The scanner's own process is counted but never scored.
                if (Util.Igual(g.Key, propia)) return;

                var p = g.First();
                var e = Heuristica.EvaluarArchivo(p.Ruta!, false, true);
                Heuristica.EvaluarComando(Linea.Analizar(p.Linea), e);
                var severidad = Heuristica.SeveridadDe(e.Puntos);
                if (e.MalwareConocido) severidad = Severidad.Critica;
                // Processes below medium severity raise nothing.
                if (severidad < Severidad.Media) return;

                var h = new Hallazgo
                {
                    Clave = $"proceso|{p.Ruta}".ToLowerInvariant(), Severidad = severidad, Categoria = Categorias.Proceso,
                    Titulo = $"«{p.Nombre}» está en ejecución",
                    Detalle = e.MalwareConocido
                        ? "Es malware conocido y está funcionando ahora mismo."
                        : "Es un programa en marcha con rasgos sospechosos.",
                    Archivo = p.Ruta, Ubicacion = p.Linea ?? p.Ruta, Motivos = e.Motivos,
                    Accion = e.DeMicrosoft ? Accion.Ninguna : Accion.Neutralizar,
                    AccionTexto = e.DeMicrosoft ? "Revisa qué lo lanzó" : "Cerrar el proceso y apartar el archivo",
                    Motor = e.MalwareConocido ? Motores.Reputacion : Motores.Heuristica,
                };
                h.Datos["origen"] = "proceso";
                // Every process ID of the group is kept, joined with commas.
                h.Datos["pid"] = string.Join(",", g.Select(x => x.Pid));
                // Quarantine is offered only for files outside Windows that are not from
                // Microsoft.
                if (!e.DeMicrosoft && !Util.DentroDe(p.Ruta!, Util.Windows))
                    h.Datos["cuarentena"] = p.Ruta!;
                nuevos.Add(h);
            });

        // El que ya figura como amenaza en otra capa, reforzado con lo que corre.
        foreach (var h in nuevos)
        {
            // Runs after the parallel loop, so the shared list is changed by one thread only; a
            // match on the same file merges into the existing finding.
            var existente = hallazgos.FirstOrDefault(x => x.Archivo is not null && Util.Igual(x.Archivo, h.Archivo));
            if (existente is not null)
            {
                // The check keeps the running note from being added twice to one finding.
                if (!existente.Motivos.Contains("Está en ejecución ahora mismo."))
                    existente.Motivos.Add("Está en ejecución ahora mismo.");
                // The merged finding takes the higher of the two severities.
                if (h.Severidad > existente.Severidad) existente.Severidad = h.Severidad;
            }
            else hallazgos.Add(h);
        }
    }

    /// <summary>
    /// Recorre una carpeta sin extenderse: sin enlaces de marca, sin lo de Windows y sin la
    /// cuarentena. Llega por iterador, así que no guarda miles de rutas de golpe.
    /// </summary>
    private IEnumerable<string> Recorrer(string? raiz, int profundidadMax, Func<string, bool> filtro)
    {
        // Depth-first walk with an explicit stack: the root is depth 0 and subfolders are pushed
        // only while depth is below the limit, so a limit of 1 reads the root and its direct
        // subfolders.
        if (string.IsNullOrEmpty(raiz) || !Directory.Exists(raiz)) yield break;
        string cuarentena = Config.Carpeta;

        var pila = new Stack<(string Dir, int Prof)>();
        pila.Push((raiz, 0));
        while (pila.Count > 0)
        {
            // Being an iterator, cancellation and the walk itself happen while the caller
            // enumerates, so a Take stops the walk early.
            ct.ThrowIfCancellationRequested();
            var (dir, prof) = pila.Pop();
            // The quarantine folder and anything inside it are skipped.
            if (Util.DentroDe(dir, cuarentena) || Util.Igual(dir, cuarentena)) continue;

            string[]? archivos = null;
            string[]? subdirs = null;
            // Folders that cannot be read yield no files and no subfolders instead of stopping the
            // walk.
            try { archivos = Directory.GetFiles(dir); } catch { }
            try { subdirs = Directory.GetDirectories(dir); } catch { }

            if (archivos is not null)
                foreach (var f in archivos)
                    if (filtro(f)) yield return f;

            if (subdirs is not null && prof < profundidadMax)
                foreach (var sub in subdirs)
                {
                    // Los enlaces de marca llevan a otros sitios (o a lugares sin fin); no se
                    // siguen ni se cuentan a cuenta de nadie.
                    try { if ((File.GetAttributes(sub) & FileAttributes.ReparsePoint) != 0) continue; }
                    catch { continue; }
                    // Skips the names in CarpetasOmitidas.
                    if (CarpetasOmitidas.Contains(Util.Nombre(sub))) continue;
                    pila.Push((sub, prof + 1));
                }
        }
    }

    // Archivos que los motores del sistema pueden abrir y marcar: programas y lo que llevan
    // o se abre con ellos.
    private static readonly HashSet<string> ExtMotor = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".dll", ".scr", ".com", ".pif", ".cpl", ".msi", ".js", ".jse", ".vbs",
        ".vbe", ".wsf", ".hta", ".ps1", ".bat", ".cmd", ".lnk", ".jar",
        ".zip", ".rar", ".7z", ".iso", ".img", ".cab", ".docm", ".xlsm", ".pptm", ".doc", ".xls",
    };

    /// <summary>
    /// Matches on extension only, case-insensitively.
    /// </summary>
    private static bool ParaMotor(string f) => ExtMotor.Contains(Util.Ext(f));

    private static DateTime Modificado(string f)
    {
        // Uses the later of write and creation time; if the file cannot be read it returns
        // MinValue, which the 90-day cutoff then drops.
        try { var fi = new FileInfo(f); return fi.LastWriteTime > fi.CreationTime ? fi.LastWriteTime : fi.CreationTime; }
        catch { return DateTime.MinValue; }
    }

    private List<Hallazgo> FaseArchivos(ModoAnalisis modo, string? carpeta)
    {
        // Deep or broad walks use only executables, while the places where downloads and drops
        // land also take scripts.
        bool Ejecutable(string f) => Heuristica.EsEjecutable(f);
        bool Cualquiera(string f) => Heuristica.EsEjecutable(f) || Heuristica.EsScript(f);

        Texto("Buscando archivos ejecutables", 0, true);
        var rutas = new List<string>();
        if (modo == ModoAnalisis.Personalizado)
        {
            rutas.AddRange(Recorrer(carpeta, 64, Cualquiera));
        }
        else
        {
            // Each of these three walks stops after 1500 matches.
            rutas.AddRange(Recorrer(Util.Descargas, 3, Cualquiera).Take(1500));
            rutas.AddRange(Recorrer(Util.Escritorio, 2, Cualquiera).Take(1500));
            rutas.AddRange(Recorrer(Util.Temp, 2, Cualquiera).Take(1500));
            rutas.AddRange(Recorrer(Util.AppData, 1, Cualquiera));
            rutas.AddRange(Recorrer(Util.LocalAppData, 1, Cualquiera));
            rutas.AddRange(Recorrer(Util.ProgramData, 1, Ejecutable));
            rutas.AddRange(Recorrer(Util.Publico, 3, Cualquiera));
            // Complete mode adds deep walks that repeat some shallow ones; the Distinct below
            // removes the repeats.
            if (modo == ModoAnalisis.Completo)
            {
                rutas.AddRange(Recorrer(Util.Perfil, 64, Ejecutable));
                rutas.AddRange(Recorrer(Util.ProgramData, 64, Ejecutable));
                rutas.AddRange(Recorrer(Util.ProgramFiles, 64, Ejecutable));
                // Program Files (x86) is walked only when it resolves to a different folder.
                if (!Util.Igual(Util.ProgramFilesX86, Util.ProgramFiles))
                    rutas.AddRange(Recorrer(Util.ProgramFilesX86, 64, Ejecutable));
            }
        }

        // En el análisis rápido el motor solo recibe lo reciente de las carpetas de llegada.
        if (modo == ModoAnalisis.Rapido)
        {
            // Quick-mode engine candidates: files changed in the last 90 days, at most 300 MB,
            // newest first, at most 300.
            var desde = DateTime.Now.AddDays(-90);
            candidatosMotor = Recorrer(Util.Descargas, 3, ParaMotor)
                .Concat(Recorrer(Util.Escritorio, 2, ParaMotor))
                .Concat(Recorrer(Util.Temp, 2, ParaMotor))
                .Concat(Recorrer(Util.Publico, 3, ParaMotor))
                .Select(f => (Ruta: f, Fecha: Modificado(f)))
                .Where(x => x.Fecha >= desde && Util.Tamano(x.Ruta) <= 300L * 1024 * 1024)
                .OrderByDescending(x => x.Fecha)
                .Take(300)
                .Select(x => x.Ruta)
                .ToList();
        }

        string propia = Util.RutaPropia;
        // Repeated paths are compared ignoring case, and the scanner's own file is left out.
        var lista = rutas.Distinct(StringComparer.OrdinalIgnoreCase).Where(f => !Util.Igual(f, propia)).ToList();
        var res = new ConcurrentBag<Hallazgo>();
        int hechos = 0;
        Parallel.ForEach(lista,
            new ParallelOptions { MaxDegreeOfParallelism = 8, CancellationToken = ct },
            f =>
            {
                var n = Interlocked.Increment(ref hechos);
                Interlocked.Increment(ref archivos);
                // Math.Max keeps the fraction defined even for an empty list.
                Texto(f, n * 1.0 / Math.Max(1, lista.Count));
                long tamano = Util.Tamano(f);
                // Files of zero or negative size, or over 200 MB, are counted but not scored.
                if (tamano <= 0 || tamano > 200L * 1024 * 1024) return;

                var e = Heuristica.EvaluarArchivo(f, true, true);
                var severidad = Heuristica.SeveridadDe(e.Puntos);
                // Known malware is always critical and filed as a threat; otherwise the file is
                // filed as unwanted.
                if (e.MalwareConocido) severidad = Severidad.Critica;
                if (severidad < Severidad.Media) return;

                var h = new Hallazgo
                {
                    Clave = $"archivo|{f}".ToLowerInvariant(), Severidad = severidad,
                    Categoria = e.MalwareConocido ? Categorias.Amenaza : Categorias.NoDeseado,
                    Titulo = e.MalwareConocido ? $"Malware conocido: {Util.Nombre(f)}" : $"Archivo sospechoso: {Util.Nombre(f)}",
                    Detalle = e.MalwareConocido
                        ? "Varios antivirus ya identificaron este archivo exacto como malicioso."
                        : "Usa trucos para hacerse pasar por otra cosa.",
                    Archivo = f, Ubicacion = Util.Carpeta(f), Motivos = e.Motivos,
                    Accion = Accion.Cuarentena, AccionTexto = "Poner en cuarentena",
                    Motor = e.MalwareConocido ? Motores.Reputacion : Motores.Heuristica,
                };
                h.Datos["origen"] = "archivo";
                h.Datos["cuarentena"] = f;
                res.Add(h);
            });
        // ConcurrentBag gives no order; Ejecutar sorts everything at the end.
        return res.ToList();
    }

    /// <summary>
    /// Pasa el motor de Microsoft Defender por las carpetas señaladas (sin repetir las que
    /// ya contiene otra) y por los archivos sueltos que quedan fuera de ellas.
    /// </summary>
    private List<Hallazgo> FaseMotor(List<string> objetivos)
    {
        // ConcurrentBag because loose files are scanned in parallel below.
        var hallazgos = new ConcurrentBag<Hallazgo>();
        // Without the Defender command-line engine the phase only leaves a warning.
        if (Defender.MpCmdRun is null)
        {
            inf.Avisos.Add("No se encontró el motor de Microsoft Defender en esta computadora.");
            return hallazgos.ToList();
        }

        var carpetas = new List<string>();
        // Sorted by length so a parent comes before its subfolders; for example C:\Data and
        // C:\Data\Sub keep only C:\Data.
        foreach (var c in objetivos.Where(x => !string.IsNullOrEmpty(x) && Directory.Exists(x))
                     .Select(x => x.TrimEnd('\\'))
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .OrderBy(x => x.Length))
            if (!carpetas.Any(u => Util.DentroDe(c, u))) carpetas.Add(c);

        // Loose files that lie inside a kept folder are dropped, since that folder's scan already
        // covers them.
        var sueltos = objetivos
            .Where(x => !string.IsNullOrEmpty(x) && File.Exists(x) && !carpetas.Any(c => Util.DentroDe(x, c)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        int total = carpetas.Count + sueltos.Count;
        int hechos = 0;
        // Folders are scanned one at a time, each with its own timing entry.
        foreach (var carp in carpetas)
        {
            ct.ThrowIfCancellationRequested();
            // The fraction shows folders finished before this one, so it lags by one folder.
            Texto($"El motor de Microsoft analiza {carp}", hechos * 1.0 / Math.Max(1, total), true);
            var sw = Stopwatch.StartNew();
            foreach (var a in Defender.Analizar(carp, ct, null)) hallazgos.Add(DeDefender(a));
            inf.Tiempos[$"  motor: {carp}"] = Math.Round(sw.Elapsed.TotalSeconds, 1);
            hechos++;
        }

        var cronometro = Stopwatch.StartNew();
        // At most four engine runs for loose files at once; hechos keeps counting on from the
        // folders.
        Parallel.ForEach(sueltos,
            new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct },
            f =>
            {
                var n = Interlocked.Increment(ref hechos);
                Texto($"El motor de Microsoft analiza {f}", n * 1.0 / Math.Max(1, total));
                foreach (var a in Defender.Analizar(f, ct, null)) hallazgos.Add(DeDefender(a));
            });
        if (sueltos.Count > 0)
            inf.Tiempos[$"  motor: {sueltos.Count} archivos sueltos"] = Math.Round(cronometro.Elapsed.TotalSeconds, 1);
        return hallazgos.ToList();
    }

    /// <summary>
    /// Threat names starting with PUA, Adware, BrowserModifier or SoftwareBundler are filed as
    /// unwanted and high; everything else as a critical threat.
    /// </summary>
    private static Hallazgo DeDefender(AmenazaDefender a)
    {
        bool noDeseado = Util.Empieza(a.Nombre, "PUA") || Util.Empieza(a.Nombre, "Adware")
            || Util.Empieza(a.Nombre, "BrowserModifier") || Util.Empieza(a.Nombre, "SoftwareBundler");
        // Dentro de un comprimido Defender da «contenedor->interno»; se aparta el contenedor.
        string? contenedor = a.Contenedor
            ?? (a.Archivo is not null && a.Archivo.Contains("->") ? a.Archivo.Substring(0, a.Archivo.IndexOf("->")) : a.Archivo);
        // The key uses the container, so the same threat found inside one archive merges into one
        // finding.
        var h = new Hallazgo
        {
            Clave = $"defender|{a.Nombre}|{contenedor}".ToLowerInvariant(),
            Severidad = noDeseado ? Severidad.Alta : Severidad.Critica,
            Categoria = noDeseado ? Categorias.NoDeseado : Categorias.Amenaza,
            Titulo = (noDeseado ? "Programa no deseado: " : "Amenaza: ") + a.Nombre,
            Detalle = noDeseado
                ? "El motor de Microsoft lo clasifica como programa potencialmente no deseado."
                : "El motor de Microsoft Defender identificó este archivo como malicioso.",
            Archivo = contenedor, Ubicacion = a.Archivo,
            Accion = Accion.RemediarDefender, AccionTexto = "Eliminar con Microsoft Defender",
            Motor = Motores.Defender,
        };
        // For "x.zip->a.exe" the container is "x.zip", and this reason names the inner "a.exe".
        if (a.Archivo is not null && a.Archivo.Contains("->"))
            h.Motivos.Add("Está dentro de un archivo comprimido: " + a.Archivo.Substring(a.Archivo.IndexOf("->") + 2));
        h.Datos["origen"] = "archivo";
        // Quarantine targets the container, since the inner file cannot be moved on its own.
        h.Datos["cuarentena"] = contenedor!;
        return h;
    }
}
