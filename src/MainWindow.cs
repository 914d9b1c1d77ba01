/*
 * Drives the application's single window: it loads settings once, binds the scan phases and the
 * findings to their lists, and switches panels through radio-button navigation. A scan runs the
 * Analizador on a pool thread, reports progress back on the UI thread through Progress<Avance>,
 * and its Informe replaces the result rows. Background watching adds rows one by one through
 * RecibirAlerta. The fields informe, alertas and resultados feed the results, home and badge
 * painters, so changes to them are followed by PintarResultados or ActualizarInicio. With --demo,
 * data comes from Demo, settings are not written, and actions such as scanning, restoring and
 * starting watching skip their work.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Forms = System.Windows.Forms;           // bandeja (NotifyIcon)
using Resguardo.Motor;

namespace Resguardo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Spanish (Spain) culture used for the dates and counts formatted in this window, so they
        /// look the same whatever the machine's regional settings are.
        /// </summary>
        static readonly CultureInfo Es = new CultureInfo("es-ES");

        /// <summary>
        /// Settings are read as the window is created and written back through GuardarConfig after
        /// each change the user makes.
        /// </summary>
        readonly Config cfg = Config.Cargar();
        /// <summary>
        /// Filtered view over resultados that the results list binds to; its filter is Filtrar, so
        /// it has to be refreshed whenever filtro changes.
        /// </summary>
        readonly ICollectionView vistaResultados;
        /// <summary>
        /// One row per finding, from the last Informe or from watch alerts; rows leave the list
        /// when ignored or replaced by a new scan, while resolved rows stay and show their outcome.
        /// </summary>
        readonly ObservableCollection<HallazgoVista> resultados = new ObservableCollection<HallazgoVista>();
        /// <summary>
        /// Phase rows for the progress panel, built once from Analizador.Fases; Avance.Fase is an
        /// index into this list.
        /// </summary>
        readonly ObservableCollection<FaseVista> fases = new ObservableCollection<FaseVista>();
        /// <summary>
        /// Set once from the command line; checked before every action that would touch the system
        /// or the saved settings.
        /// </summary>
        readonly bool demo;

        // Lo que queda por resolver: los asuntos del último análisis más los que
        // la vigilancia detecta por su cuenta.
        readonly List<Hallazgo> alertas = new List<Hallazgo>();
        /// <summary>
        /// Report of the last scan in this session; null until a scan finishes or the demo loads
        /// one.
        /// </summary>
        Informe informe;
        /// <summary>
        /// Last Defender status read; while it is null, ActualizarInicio does not treat real-time
        /// protection as off.
        /// </summary>
        EstadoDefender estadoDefender;

        // Análisis en curso.
        CancellationTokenSource cts;
        string filtro = "todo";

        // Protección en segundo plano.
        Vigilancia vigilancia;
        /// <summary>
        /// Start-up task of the current watcher; DetenerVigilancia chains the watcher's disposal
        /// onto it.
        /// </summary>
        Task arranqueVigilancia;
        /// <summary>
        /// Tray icon, shown only while watching is on; null once Salir has run.
        /// </summary>
        Forms.NotifyIcon bandeja;
        /// <summary>
        /// Timer that hides the toast; each Notificar replaces it.
        /// </summary>
        DispatcherTimer temporizadorToast;
        /// <summary>
        /// analizando blocks a second scan and makes navigation show the progress panel; saliendo
        /// lets Closing through during Salir; inicioVaAResultados turns the home button into a
        /// shortcut to results.
        /// </summary>
        bool analizando, saliendo, inicioVaAResultados;
        /// <summary>
        /// Quarantine items shown in demo mode instead of reading the real quarantine.
        /// </summary>
        List<ElementoVista> elementosDemo;

        /// <summary>
        /// Order matters: the named controls only exist after InitializeComponent, and the tray is
        /// created before IniciarVigilancia so the icon can be shown when watching starts.
        /// </summary>
        public MainWindow(string[] args)
        {
            InitializeComponent();
            // "--demo" anywhere among the arguments switches the whole window to demo data.
            demo = args.Contains("--demo");
            // The online reputation switch is global, so it is set from the settings before any
            // scan can start.
            Reputacion.Habilitada = cfg.ReputacionEnLinea;

            foreach (var f in Analizador.Fases) fases.Add(new FaseVista { Nombre = f });
            ListaFases.ItemsSource = fases;

            // The default view is the one the collection shares, so the filter set here is the one
            // the list applies.
            vistaResultados = CollectionViewSource.GetDefaultView(resultados);
            vistaResultados.Filter = Filtrar;
            ListaResultados.ItemsSource = vistaResultados;

            var version = typeof(MainWindow).Assembly.GetName().Version;
            TextoVersion.Text = $"Versión {version.Major}.{version.Minor}.{version.Build} · gratuito";
            AcercaVersion.Text = $"Resguardo {version.Major}.{version.Minor}.{version.Build}";

            // If the icon resource cannot be loaded the window simply keeps the default icon.
            try { Icon = BitmapFrame.Create(new Uri("pack://application:,,,/resguardo.ico")); } catch { }
            StateChanged += (s, e) => AjustarMaximizado();
            Closing += Ventana_Closing;

            // Two switches, one on the home panel and one on the protection panel, mirror the same
            // setting.
            InterruptorVigilancia.IsChecked = InterruptorVigilanciaInicio.IsChecked = cfg.Vigilancia;
            InterruptorInicio.IsChecked = cfg.IniciarConWindows;
            InterruptorReputacion.IsChecked = cfg.ReputacionEnLinea;
            ActualizarAdmin();
            CrearBandeja();

            // The demo path paints everything from fixed data and never queries Defender or starts
            // watching.
            if (demo) CargarDemo();
            else
            {
                // With no report and no alerts this paints the "no scan in this session" state.
                MostrarResultados(null);
                // Home is painted first from the saved last-scan data; RefrescarDefender repaints
                // it once the Defender status arrives.
                ActualizarInicio();
                RefrescarDefender();
                if (cfg.Vigilancia) IniciarVigilancia();
            }
            RefrescarCuarentena();
            RefrescarIgnorados();
            ActualizarVigilanciaTexto();
        }

        /// <summary>
        /// Writes the settings except in demo mode, so demo values such as the last scan time never
        /// reach disk.
        /// </summary>
        void GuardarConfig()
        {
            if (!demo) cfg.Guardar();
        }

        // ===================== ventana ======================================

        void Minimizar_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        /// <summary>
        /// Toggles between maximized and normal; AjustarMaximizado then adapts the frame through
        /// the StateChanged handler.
        /// </summary>
        void Maximizar_Click(object sender, RoutedEventArgs e) =>
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        void Cerrar_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Maximized, the root gets a 7-unit margin and no border; restored, no margin and a 1-unit
        /// border; the tooltip names the action the button will do next.
        /// </summary>
        void AjustarMaximizado()
        {
            Raiz.Margin = WindowState == WindowState.Maximized ? new Thickness(7) : new Thickness(0);
            Raiz.BorderThickness = WindowState == WindowState.Maximized ? new Thickness(0) : new Thickness(1);
            BtnMaximizar.ToolTip = WindowState == WindowState.Maximized ? "Restaurar" : "Maximizar";
        }

        /// <summary>
        /// Runs for every close request, including the one raised by Application.Shutdown inside
        /// Salir.
        /// </summary>
        void Ventana_Closing(object sender, CancelEventArgs e)
        {
            // Salir sets this flag first, so its own shutdown is not cancelled or turned into
            // hiding.
            if (saliendo) return;
            // Con la vigilancia activa la ventana solo se oculta: Resguardo sigue
            // funcionando junto al reloj y avisando si entra algo raro.
            if (cfg.Vigilancia && !demo)
            {
                // Closing is cancelled so the process and the watcher keep running with only the
                // tray icon visible.
                e.Cancel = true;
                Hide();
                // The tray balloon explaining this is shown once ever: the flag is saved right
                // away so later closes skip it.
                if (!cfg.AvisoBandejaMostrado)
                {
                    bandeja.ShowBalloonTip(6000, "Resguardo sigue vigilando",
                        "Está junto al reloj. Para cerrarlo del todo, usa «Salir» en su menú.",
                        Forms.ToolTipIcon.Info);
                    cfg.AvisoBandejaMostrado = true;
                    GuardarConfig();
                }
                return;
            }
            // Without watching, closing still goes through Salir so a running scan is cancelled
            // and the tray icon removed before shutdown.
            e.Cancel = true;
            Salir();
        }

        /// <summary>
        /// Single exit path used by the close button, the tray menu, the elevation restart and
        /// Capturar.
        /// </summary>
        public void Salir()
        {
            saliendo = true;
            // Failures while cancelling or disposing are swallowed so shutdown always goes ahead.
            try { cts?.Cancel(); } catch { }
            try { vigilancia?.Dispose(); } catch { }
            // The icon is hidden and disposed before shutdown, and the field cleared so later uses
            // such as RecibirAlerta's balloon skip it.
            if (bandeja != null)
            {
                bandeja.Visible = false;
                bandeja.Dispose();
                bandeja = null;
            }
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Brings the window back from the tray or the taskbar: shows it if hidden, restores it if
        /// minimized, then activates it.
        /// </summary>
        public void MostrarVentana()
        {
            if (!IsVisible) Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
            Topmost = true;                 // truco para traerla delante
            Topmost = false;                // y dejarla donde estaba
            Focus();
        }

        /// <summary>
        /// Builds the tray icon and its menu once; it stays hidden until IniciarVigilancia makes it
        /// visible.
        /// </summary>
        void CrearBandeja()
        {
            bandeja = new Forms.NotifyIcon { Text = "Resguardo", Visible = false };
            try
            {
                // The application icon is loaded at the small system icon size; if that fails the
                // stock shield icon is used.
                var recurso = Application.GetResourceStream(new Uri("pack://application:,,,/resguardo.ico"));
                bandeja.Icon = new System.Drawing.Icon(recurso.Stream,
                    System.Windows.Forms.SystemInformation.SmallIconSize);
            }
            catch { bandeja.Icon = System.Drawing.SystemIcons.Shield; }

            var menu = new Forms.ContextMenuStrip();
            menu.Items.Add("Abrir Resguardo", null, (s, e) => MostrarVentana());
            // The window is shown before scanning so the progress panel is visible; if a scan is
            // already running, Analizar just navigates to it.
            menu.Items.Add("Análisis rápido", null, (s, e) => { MostrarVentana(); Analizar(ModoAnalisis.Rapido); });
            menu.Items.Add(new Forms.ToolStripSeparator());
            menu.Items.Add("Salir", null, (s, e) => Salir());
            bandeja.ContextMenuStrip = menu;
            bandeja.DoubleClick += (s, e) => MostrarVentana();
            // A balloon click opens the window and goes to Resultados only when there is a report
            // or an alert to look at.
            bandeja.BalloonTipClicked += (s, e) =>
            {
                MostrarVentana();
                if (alertas.Count > 0 || informe != null) Ir(NavResultados);
            };
        }

        // ===================== administrador ================================

        void ActualizarAdmin()
        {
            // Reads the elevation state once per call; the button to restart as administrator is
            // hidden when already elevated.
            var admin = Util.EsAdmin();
            AdminTitulo.Text = admin ? "Modo administrador" : "Modo usuario";
            AdminIcono.Foreground = admin ? Pinceles.De("Verde") : Pinceles.De("Tenue");
            AdminTexto.Text = admin
                ? "Resguardo puede revisar y reparar también las partes protegidas del sistema."
                : "Algunas revisiones y arreglos del sistema piden permisos de administrador.";
            BtnAdmin.Visibility = admin ? Visibility.Collapsed : Visibility.Visible;
        }

        void Admin_Click(object sender, RoutedEventArgs e) => ReiniciarComoAdmin();

        /// <summary>
        /// Starts a new copy of the program with "--esperar" through the shell's "runas" verb,
        /// which makes Windows ask for elevation. If the user declines, Process.Start throws
        /// Win32Exception and this instance keeps running; only a successful start leads to Salir.
        /// In demo mode nothing happens.
        /// </summary>
        void ReiniciarComoAdmin()
        {
            if (demo) return;
            try
            {
                Process.Start(new ProcessStartInfo(Util.RutaPropia, "--esperar")
                {
                    UseShellExecute = true,
                    Verb = "runas",          // el administrador lo pide Windows aquí
                });
                Salir();
            }
            catch (Win32Exception)
            {
                Notificar("No se concedieron los permisos de administrador.", error: true);
            }
        }

        // ===================== navegación ===================================

        void Mostrar(UIElement panel)
        {
            // Exactly one of the seven panels is visible; every other one is collapsed.
            foreach (var p in new UIElement[] { PanelInicio, PanelAnalisis, PanelProgreso,
                PanelResultados, PanelCuarentena, PanelProteccion, PanelAcerca })
                p.Visibility = ReferenceEquals(p, panel) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Maps each navigation button to its panel; the analysis entry shows the progress panel
        /// while a scan runs, and Cuarentena and Protección reload their lists on every visit.
        /// </summary>
        void Nav_Checked(object sender, RoutedEventArgs e)
        {
            if (PanelInicio == null) return;          // al cargar el XAML
            if (ReferenceEquals(sender, NavInicio)) Mostrar(PanelInicio);
            else if (ReferenceEquals(sender, NavAnalisis))
                Mostrar(analizando ? (UIElement)PanelProgreso : PanelAnalisis);
            else if (ReferenceEquals(sender, NavResultados)) Mostrar(PanelResultados);
            else if (ReferenceEquals(sender, NavCuarentena)) { RefrescarCuarentena(); Mostrar(PanelCuarentena); }
            else if (ReferenceEquals(sender, NavProteccion)) { RefrescarIgnorados(); Mostrar(PanelProteccion); }
            else if (ReferenceEquals(sender, NavAcerca)) Mostrar(PanelAcerca);
        }

        /// <summary>
        /// Checking a radio button that is already checked raises no Checked event, so the handler
        /// is called directly to still refresh and show its panel.
        /// </summary>
        void Ir(RadioButton nav)
        {
            if (nav.IsChecked == true) Nav_Checked(nav, null);
            else nav.IsChecked = true;
        }

        // ===================== avisos pequeños ==============================

        void Notificar(string texto, bool error = false)
        {
            // One toast at a time: a new message overwrites the text and icon of any visible one.
            ToastTexto.Text = texto;
            ToastIcono.Tag = Pinceles.Icono(error ? "IcoAlerta" : "IcoCirculoBien");
            ToastIcono.Foreground = Pinceles.De(error ? "Naranja" : "Verde");
            Toast.Visibility = Visibility.Visible;
            // The previous timer is stopped before a new one is made so an older toast cannot hide
            // a newer one early; errors stay 8 seconds, other messages 5.
            temporizadorToast?.Stop();
            temporizadorToast = new DispatcherTimer { Interval = TimeSpan.FromSeconds(error ? 8 : 5) };
            temporizadorToast.Tick += (s, e) => { Toast.Visibility = Visibility.Collapsed; temporizadorToast.Stop(); };
            temporizadorToast.Start();
        }

        // ===================== INICIO: estado de Defender ===================

        async void RefrescarDefender()
        {
            // The status read runs on a pool thread; the await returns here on the UI thread,
            // where the field is stored and home repainted.
            if (demo) return;
            var estado = await Task.Run(() => Defender.Estado());
            estadoDefender = estado;
            PintarDefender(estado);
            ActualizarInicio();
        }

        /// <summary>
        /// A null or unavailable status shows only a summary and "Sin datos" for the two Defender
        /// switches.
        /// </summary>
        void PintarDefender(EstadoDefender e)
        {
            if (e == null || !e.Disponible)
            {
                // When another antivirus is reported, its name is shown instead of the generic "No
                // responde".
                DefEstado.Text = e?.OtroAntivirus != null
                    ? "Reemplazado por " + e.OtroAntivirus : "No responde";
                DefEstado.Foreground = Pinceles.De("Naranja");
                DefDetalle.Text = "No se pudo leer su estado.";
                PuaEstado.Text = AltEstado.Text = "Sin datos";
                return;
            }
            var proteccion = e.TiempoReal;
            DefEstado.Text = proteccion ? "Protección en tiempo real activa"
                : e.OtroAntivirus != null ? "Apagado: lo reemplaza " + e.OtroAntivirus
                : "Protección en tiempo real apagada";
            DefEstado.Foreground = Pinceles.De(proteccion ? "Verde" : (e.OtroAntivirus != null ? "Tenue" : "Rojo"));

            // For definitions updated three hours ago this reads "Definiciones de hace 3 h."; the
            // protection panel adds the platform version when known.
            var firmas = e.FirmasActualizadas == null ? "No se sabe cuándo se actualizaron las definiciones."
                : "Definiciones de " + Hace(e.FirmasActualizadas.Value) + ".";
            DefDetalle.Text = firmas;
            ProtFirmas.Text = firmas + (e.Version != null ? " Plataforma " + e.Version + "." : "");

            // Pua is 1 for enabled, 2 for audit-only, any other non-null value for disabled, and
            // null when unknown; only 1 counts as on.
            bool pua = e.Pua == 1;
            PuaEstado.Text = e.Pua == 1 ? "Activado" : e.Pua == 2 ? "Solo registra, no bloquea" : e.Pua != null ? "Desactivado" : "Sin datos";
            // Anything but fully enabled shows amber and offers the enable buttons on both panels.
            PuaEstado.Foreground = Pinceles.De(pua ? "Verde" : "Ambar");
            BtnPua.Visibility = pua ? Visibility.Collapsed : Visibility.Visible;
            BtnPua2.Visibility = BtnPua.Visibility;
            ProtPua.Text = pua
                ? "Activado: Defender bloquea adware y programas que llegan escondidos en otros instaladores."
                : "Viene apagado en Windows. Al activarlo, Defender bloquea adware y programas que llegan escondidos en otros instaladores. Pide permiso de administrador.";

            // Tamper protection is tri-state: true, false or unknown, and the enable button is
            // offered unless it is true.
            AltEstado.Text = e.Alteraciones == true ? "Activada" : e.Alteraciones == false ? "Desactivada" : "Sin datos";
            AltEstado.Foreground = Pinceles.De(e.Alteraciones == true ? "Verde" : "Ambar");
            BtnAlteraciones.Visibility = e.Alteraciones == true ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Rough Spanish "time ago" text: 90 seconds gives "hace un momento", 45 minutes "hace 45
        /// min", 30 hours "ayer", 3.5 days "hace 3 días"; a time in the future counts as a moment
        /// ago.
        /// </summary>
        static string Hace(DateTime t)
        {
            var transcurrido = DateTime.Now - t;
            if (transcurrido.TotalMinutes < 2) return "hace un momento";
            if (transcurrido.TotalHours < 1) return $"hace {(int)transcurrido.TotalMinutes} min";
            if (transcurrido.TotalHours < 24) return $"hace {(int)transcurrido.TotalHours} h";
            if (transcurrido.TotalDays < 2) return "ayer";
            return $"hace {(int)transcurrido.TotalDays} días";
        }

        /// <summary>
        /// Today and yesterday show only the time; older moments show the day, the month name in
        /// Spanish and the time.
        /// </summary>
        static string Cuando(DateTime t)
        {
            var hoy = DateTime.Today;
            if (t.Date == hoy) return "hoy a las " + t.ToString("HH:mm", Es);
            if (t.Date == hoy.AddDays(-1)) return "ayer a las " + t.ToString("HH:mm", Es);
            return t.ToString("d 'de' MMMM 'a las' HH:mm", Es);
        }

        /// <summary>
        /// Counts unresolved rows whose severity is Aviso or higher, relying on the order of the
        /// Severidad values.
        /// </summary>
        int Pendientes() => resultados.Count(r => !r.Resuelto && r.H.Severidad >= Severidad.Aviso);

        /// <summary>
        /// Chooses one of four home states in order of importance: real-time protection off, never
        /// scanned, issues pending, all clear.
        /// </summary>
        void ActualizarInicio()
        {
            // With no report and no alerts in this session, the count saved by the last scan is
            // used instead, never below 0.
            int pendientes = informe != null || alertas.Count > 0 ? Pendientes() : Math.Max(0, cfg.UltimosProblemas);
            // The report's end time wins; otherwise the saved time, stored in UTC terms, is
            // converted to local time.
            var cuando = informe?.Fin ?? cfg.UltimoAnalisis?.ToLocalTime();
            inicioVaAResultados = false;

            // Tres estados posibles, en orden de importancia: Defender apagado, algo
            // por resolver, o todo en orden.
            string color, icono, titulo, texto;
            // Counted as off only when the status is known and available, real-time protection is
            // off, and no other antivirus has taken over.
            bool tiempoRealApagado = estadoDefender != null && estadoDefender.Disponible
                && !estadoDefender.TiempoReal && estadoDefender.OtroAntivirus == null;
            if (tiempoRealApagado)
            {
                color = "Rojo"; icono = "IcoEscudoAlerta";
                titulo = "La protección en tiempo real está apagada";
                texto = "Microsoft Defender no está revisando lo que abres ni lo que descargas. Actívalo en Seguridad de Windows.";
            }
            else if (cuando == null)
            {
                color = "Acento"; icono = "IcoEscudo";
                titulo = "Aún no has analizado tu computadora";
                texto = "Un análisis rápido tarda un par de minutos y revisa los lugares donde se esconde el malware.";
            }
            else if (pendientes > 0)
            {
                // Red when any unresolved row is Importante or higher, otherwise amber.
                color = resultados.Any(r => !r.Resuelto && r.H.Severidad >= Severidad.Importante) ? "Rojo" : "Ambar";
                icono = "IcoEscudoAlerta";
                titulo = pendientes == 1 ? "Hay 1 asunto por resolver" : $"Hay {pendientes} asuntos por resolver";
                texto = "Encontrados en el " + (informe?.Modo ?? cfg.UltimoModo ?? "último análisis").ToLowerInvariant() + " de " + Cuando(cuando.Value) + ".";
                // The button only becomes a shortcut to results when this session has rows to
                // show; with only a saved count it still offers a scan.
                inicioVaAResultados = informe != null || alertas.Count > 0;
            }
            else
            {
                color = "Verde"; icono = "IcoEscudoBien";
                titulo = "No hay amenazas pendientes";
                texto = "Último " + (informe?.Modo ?? cfg.UltimoModo ?? "análisis").ToLowerInvariant()
                    + ": " + Cuando(cuando.Value) + ".";
            }
            var c = Pinceles.De(color);
            EstadoHalo.Fill = c;
            EstadoAro.Stroke = c;
            EstadoIcono.Foreground = c;
            EstadoIcono.Tag = Pinceles.Icono(icono);
            EstadoTitulo.Text = titulo;
            EstadoTexto.Text = texto;
            ((TextBlock)((StackPanel)BtnAnalizarAhora.Content).Children[1]).Text = inicioVaAResultados ? "Ver resultados" : "Analizar ahora";
            ActualizarInsignia();
        }

        /// <summary>
        /// The badge uses the same pending count and red/amber rule as home, and is hidden when
        /// nothing is pending.
        /// </summary>
        void ActualizarInsignia()
        {
            int pendientes = Pendientes();
            InsigniaResultados.Visibility = pendientes > 0 ? Visibility.Visible : Visibility.Collapsed;
            InsigniaTexto.Text = pendientes.ToString(Es);
            InsigniaResultados.Background = Pinceles.De(resultados.Any(r => !r.Resuelto && r.H.Severidad >= Severidad.Importante) ? "Rojo" : "Ambar");
        }

        // ===================== INICIO: acciones de Defender =================

        async void ActualizarFirmas_Click(object sender, RoutedEventArgs e)
        {
            // The update runs on a pool thread; on failure the message from Defender is shown as
            // an error toast, and the status is reread either way.
            if (demo) return;
            Notificar("Actualizando las definiciones de Microsoft Defender…");
            string error = null;
            bool ok = await Task.Run(() => Defender.ActualizarFirmas(out error));
            Notificar(ok ? "Las definiciones están al día." : error, !ok);
            RefrescarDefender();
        }

        /// <summary>
        /// Turning on PUA protection can need elevation; the outcome and any error text come back
        /// from Defender.ActivarPua.
        /// </summary>
        async void ActivarPua_Click(object sender, RoutedEventArgs e)
        {
            if (demo) return;
            string error = null;
            bool ok = await Task.Run(() => Defender.ActivarPua(out error));
            Notificar(ok ? "Microsoft Defender ya bloquea los programas no deseados." : error, !ok);
            RefrescarDefender();
        }

        void AbrirSeguridad_Click(object sender, RoutedEventArgs e) => Defender.AbrirSeguridadWindows("threatsettings");

        /// <summary>
        /// The confirmation is asked even in demo mode; the scan itself is only started outside it
        /// and runs inside Defender, not here.
        /// </summary>
        void DefenderCompleto_Click(object sender, RoutedEventArgs e)
        {
            if (!Dialogo.Preguntar(this, "Análisis completo de Microsoft Defender",
                "Defender revisará todo el disco en segundo plano. Puede tardar varias horas y "
                + "hacer más lenta la computadora mientras tanto. Lo que encuentre aparecerá en "
                + "Seguridad de Windows.", "Iniciar", "Cancelar")) return;
            if (demo) return;
            bool ok = Defender.AnalisisCompletoEnSegundoPlano(out string error);
            Notificar(ok ? "Microsoft Defender empezó el análisis completo en segundo plano." : error, error != null);
        }

        // ===================== ANÁLISIS =====================================

        void AnalizarRapido_Click(object sender, RoutedEventArgs e)
        {
            // The home button doubles as a shortcut to results when ActualizarInicio has set that
            // mode.
            if (ReferenceEquals(sender, BtnAnalizarAhora) && inicioVaAResultados) { Ir(NavResultados); return; }
            Analizar(ModoAnalisis.Rapido);
        }
        void AnalizarCompleto_Click(object sender, RoutedEventArgs e) => Analizar(ModoAnalisis.Completo);

        void AnalizarCarpeta_Click(object sender, RoutedEventArgs e)
        {
            var carpeta = SelectorCarpeta.Elegir(this, "Elige la carpeta o unidad que quieres analizar");
            if (carpeta != null) Analizar(ModoAnalisis.Personalizado, carpeta);
        }

        /// <summary>
        /// Only requests cancellation; Analizar regains control when the background run returns,
        /// and the button stays disabled until the next scan resets it.
        /// </summary>
        void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            cts?.Cancel();
            BtnCancelar.IsEnabled = false;
            BtnCancelar.Content = "Cancelando…";
        }

        /// <summary>
        /// Runs one scan at a time: resets the progress panel, runs the Analizador on a pool
        /// thread, then stores the report, updates the saved summary and shows the results.
        /// </summary>
        async void Analizar(ModoAnalisis modo, string carpeta = null)
        {
            // A second request while scanning just brings the progress panel forward.
            if (analizando) { Ir(NavAnalisis); return; }
            if (demo) return;
            analizando = true;
            // A fresh token per scan; the field stays set so Salir and the cancel button can reach
            // it.
            cts = new CancellationTokenSource();

            foreach (var f in fases) f.Estado = "pendiente";
            Barra.Value = 0;
            ProgresoPorcentaje.Text = "0 %";
            ProgresoTexto.Text = " ";
            ProgresoFase.Text = "Preparando…";
            CuentaElementos.Text = CuentaArchivos.Text = CuentaConsultas.Text = "0";
            ProgresoTitulo.Text = modo == ModoAnalisis.Completo ? "Análisis completo"
                : modo == ModoAnalisis.Personalizado ? "Análisis de carpeta" : "Análisis rápido";
            ProgresoSub.Text = carpeta ?? "Puedes seguir usando la computadora mientras tanto.";
            BtnCancelar.IsEnabled = true;
            BtnCancelar.Content = "Cancelar análisis";
            Ir(NavAnalisis);

            // Progress<T> captures the UI thread's context when created, so MostrarAvance always
            // runs on the UI thread.
            var progreso = new Progress<Avance>(MostrarAvance);
            // The ignore list is copied so the background scan never shares the settings list with
            // later UI changes.
            var ignorados = cfg.Ignorados.ToList();
            Informe inf = null;
            // Any exception ends the scan with an error toast and leaves inf null.
            try { inf = await Task.Run(() => new Analizador(progreso, cts.Token, ignorados).Ejecutar(modo, carpeta)); }
            catch (Exception ex) { Notificar("El análisis falló: " + ex.Message, true); }

            analizando = false;
            // On failure the previous report and rows stay; with analizando already false,
            // navigation shows the scan options again.
            if (inf == null) { Ir(NavAnalisis); return; }

            informe = inf;
            // A new report supersedes earlier watch alerts, so they are dropped along with the old
            // rows.
            alertas.Clear();
            cfg.UltimoAnalisis = inf.Fin;
            cfg.UltimoModo = inf.Modo;
            // The saved pending count covers findings at Aviso or higher, which is what home shows
            // on the next start.
            cfg.UltimosProblemas = inf.Hallazgos.Count(h => h.Severidad >= Severidad.Aviso);
            GuardarConfig();
            MostrarResultados(inf);
            ActualizarInicio();
            Ir(NavResultados);
            // If the window is hidden in the tray when the scan ends, a balloon gives the outcome.
            if (!IsVisible && bandeja != null)
                bandeja.ShowBalloonTip(6000, "Análisis terminado",
                    inf.Hallazgos.Count == 0 ? "No se encontró nada sospechoso."
                    : $"Se encontraron {inf.Hallazgos.Count} asuntos.", Forms.ToolTipIcon.Info);
        }

        /// <summary>
        /// Each Avance field is optional: an out-of-range phase or null state is ignored, a
        /// negative percentage means none, and null text keeps the previous line.
        /// </summary>
        void MostrarAvance(Avance a)
        {
            if (a.Fase >= 0 && a.Fase < fases.Count && a.Estado != null)
            {
                fases[a.Fase].Estado = a.Estado;
                if (a.Estado == "curso") ProgresoFase.Text = fases[a.Fase].Nombre;
            }
            if (a.Porcentaje >= 0)
            {
                // The bar never goes backwards and stops at 100: after 40, a report of 35 leaves
                // 40, and 120 shows 100.
                Barra.Value = Math.Max(Barra.Value, Math.Min(100, a.Porcentaje));
                ProgresoPorcentaje.Text = ((int)Barra.Value).ToString(Es) + " %";
            }
            if (a.Texto != null) ProgresoTexto.Text = a.Texto;
            CuentaElementos.Text = a.Elementos.ToString("N0", Es);
            CuentaArchivos.Text = a.Archivos.ToString("N0", Es);
            CuentaConsultas.Text = a.Consultas.ToString("N0", Es);
        }

        /// <summary>
        /// Short durations: 0.4 s gives "1 s", 75 s gives "1 min 15 s", 3725 s gives "1 h 2 min".
        /// </summary>
        static string Duracion(TimeSpan d)
        {
            if (d.TotalSeconds < 60) return $"{Math.Max(1, (int)d.TotalSeconds)} s";
            if (d.TotalMinutes < 60) return $"{(int)d.TotalMinutes} min {d.Seconds} s";
            return $"{(int)d.TotalHours} h {d.Minutes} min";
        }

        // ===================== RESULTADOS ===================================

        bool Filtrar(object o)
        {
            // Only HallazgoVista rows are ever added to resultados, so the cast always holds.
            var h = (HallazgoVista)o;
            return filtro == "todo" || h.Grupo == filtro;
        }

        void Filtro_Checked(object sender, RoutedEventArgs e)
        {
            if (vistaResultados == null) return;
            // Any sender other than the three group filters, which here means FiltroTodo, resets
            // to showing everything.
            filtro = ReferenceEquals(sender, FiltroAmenazas) ? "amenazas"
                : ReferenceEquals(sender, FiltroRevisar) ? "revisar"
                : ReferenceEquals(sender, FiltroConfig) ? "config" : "todo";
            vistaResultados.Refresh();
        }

        /// <summary>
        /// Replaces every row with the findings of the given report; null leaves the list empty.
        /// </summary>
        void MostrarResultados(Informe inf)
        {
            resultados.Clear();
            if (inf != null) foreach (var h in inf.Hallazgos) resultados.Add(new HallazgoVista(h));
            PintarResultados();
        }

        /// <summary>
        /// Repaints the heading, summary, empty notice, filter counts and badge from informe,
        /// alertas and the current rows.
        /// </summary>
        void PintarResultados()
        {
            var inf = informe;
            int total = resultados.Count;

            if (inf == null && alertas.Count == 0)
            {
                ResTitulo.Text = "Resultados";
                ResResumen.Text = "Todavía no has hecho ningún análisis en esta sesión.";
            }
            else if (inf == null)
            {
                ResTitulo.Text = "Avisos de la vigilancia";
                ResResumen.Text = "Lo que Resguardo detectó mientras vigilaba en segundo plano.";
            }
            else
            {
                ResTitulo.Text = total == 0 ? "Todo en orden"
                    : total == 1 ? "1 asunto encontrado" : $"{total} asuntos encontrados";
                // Summary items are joined with a middle dot: mode, plus "(cancelado)" when
                // cancelled, start time, duration, and items plus files checked.
                var partes = new List<string>
                {
                    inf.Modo + (inf.Cancelado ? " (cancelado)" : ""),
                    Cuando(inf.Inicio),
                    "duró " + Duracion(inf.Fin - inf.Inicio),
                    (inf.Elementos + inf.Archivos).ToString("N0", Es) + " elementos revisados"
                };
                if (inf.Ignorados > 0) partes.Add(inf.Ignorados + " ignorados");
                ResResumen.Text = string.Join("  ·  ", partes);
            }

            ListaAvisos.ItemsSource = inf?.Avisos;
            bool vacio = total == 0;
            // The "all clear" notice appears only after a report; an empty list with no report
            // just hides the list and its bars.
            ResVacio.Visibility = vacio && inf != null ? Visibility.Visible : Visibility.Collapsed;
            ResVacioTexto.Text = inf != null && inf.Cancelado
                ? "Cancelaste el análisis antes de terminar; lo revisado hasta entonces estaba bien."
                : "Tu computadora pasó todas las revisiones.";
            ListaResultados.Visibility = vacio ? Visibility.Collapsed : Visibility.Visible;
            BarraFiltros.Visibility = vacio ? Visibility.Collapsed : Visibility.Visible;
            BarraAcciones.Visibility = vacio ? Visibility.Collapsed : Visibility.Visible;

            int nAmenazas = resultados.Count(r => r.Grupo == "amenazas");
            int nRevisar = resultados.Count(r => r.Grupo == "revisar");
            int nConfig = resultados.Count(r => r.Grupo == "config");
            FiltroTodo.Content = $"Todo  {total}";
            FiltroAmenazas.Content = $"Amenazas  {nAmenazas}";
            FiltroRevisar.Content = $"Para revisar  {nRevisar}";
            FiltroConfig.Content = $"Configuración  {nConfig}";
            // A group's filter is hidden when it has no rows, so a hidden filter can never be left
            // active with nothing to show.
            FiltroAmenazas.Visibility = nAmenazas > 0 ? Visibility.Visible : Visibility.Collapsed;
            FiltroRevisar.Visibility = nRevisar > 0 ? Visibility.Visible : Visibility.Collapsed;
            FiltroConfig.Visibility = nConfig > 0 ? Visibility.Visible : Visibility.Collapsed;
            FiltroTodo.IsChecked = true;
            SeleccionarTodo.IsChecked = false;
            ActualizarInsignia();
        }

        /// <summary>
        /// Enumerates the filtered view, so "select all" marks only the rows currently visible.
        /// </summary>
        void SeleccionarTodo_Click(object sender, RoutedEventArgs e)
        {
            bool marcar = SeleccionarTodo.IsChecked == true;
            foreach (HallazgoVista r in vistaResultados) r.Seleccionado = marcar;
        }

        /// <summary>
        /// Resolves the marked, unresolved rows one after another, each on a pool thread, updating
        /// each row as its result comes back.
        /// </summary>
        async void Aplicar_Click(object sender, RoutedEventArgs e)
        {
            var sel = resultados.Where(r => r.Seleccionado && !r.Resuelto).ToList();
            if (sel.Count == 0) { Notificar("Marca primero lo que quieres resolver.", true); return; }
            if (!Dialogo.Preguntar(this, sel.Count == 1 ? "Resolver 1 asunto" : $"Resolver {sel.Count} asuntos",
                "Resguardo quitará del inicio, cerrará y pondrá en cuarentena lo que marcaste. "
                + "Todo queda guardado en Cuarentena por si necesitas deshacerlo.", "Resolver", "Cancelar")) return;

            // Both action buttons are disabled for the whole run so the same rows cannot be sent
            // twice.
            BtnAplicar.IsEnabled = BtnIgnorar.IsEnabled = false;
            bool pideAdmin = false;
            int bien = 0;
            foreach (var r in sel)
            {
                // Demo mode reports success without touching the system.
                ResultadoAccion res = demo ? ResultadoAccion.Bien("Resuelto.")
                    : await Task.Run(() => Remediacion.Aplicar(r.H));
                r.MarcarEstado(res.Mensaje, res.Ok, resuelto: res.Ok);
                if (res.Ok) bien++;
                if (res.RequiereAdmin) pideAdmin = true;
            }
            BtnAplicar.IsEnabled = BtnIgnorar.IsEnabled = true;

            // The saved count is recomputed from the rows so home stays right after a restart.
            cfg.UltimosProblemas = Pendientes();
            GuardarConfig();
            RefrescarCuarentena();
            RefrescarDefender();
            ActualizarInicio();

            // Un arreglo puede fallar simplemente porque no se tienen permisos.
            if (pideAdmin && !Util.EsAdmin())
            {
                // When a fix needed elevation and the process is not elevated, it offers a
                // restart, and the summary toast is skipped.
                if (Dialogo.Preguntar(this, "Faltan permisos de administrador",
                    "Algunos arreglos tocan partes protegidas de Windows. ¿Reiniciar Resguardo "
                    + "como administrador? Después tendrás que volver a analizar.",
                    "Reiniciar como administrador", "Ahora no"))
                    ReiniciarComoAdmin();
                return;
            }
            // The toast is an error unless every marked row was resolved, for example "Se
            // resolvieron 2 de 3.".
            Notificar(bien == sel.Count ? "Listo: todo lo marcado quedó resuelto."
                : $"Se resolvieron {bien} de {sel.Count}. Revisa los mensajes en cada asunto.", bien != sel.Count);
        }

        /// <summary>
        /// Marked rows leave the list even if already resolved; only rows with a Clave are
        /// remembered, so a row without one can come back on the next scan.
        /// </summary>
        void Ignorar_Click(object sender, RoutedEventArgs e)
        {
            var sel = resultados.Where(r => r.Seleccionado).ToList();
            if (sel.Count == 0) { Notificar("Marca primero lo que quieres ignorar.", true); return; }
            if (!Dialogo.Preguntar(this, "Ignorar en adelante",
                "Lo marcado no volverá a aparecer en los análisis. Puedes revertirlo en "
                + "Protección > Elementos ignorados.", "Ignorar", "Cancelar")) return;
            foreach (var r in sel)
            {
                // Keys already in the list are not added again.
                if (r.H.Clave != null && !cfg.Ignorados.Contains(r.H.Clave)) cfg.Ignorados.Add(r.H.Clave);
                resultados.Remove(r);
            }
            GuardarConfig();
            RefrescarIgnorados();
            PintarResultados();
            ActualizarInicio();
        }

        /// <summary>
        /// Writes the current rows and the report notices as a UTF-8 text file with a byte-order
        /// mark, using the summary line already shown on screen.
        /// </summary>
        void Exportar_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Guardar informe",
                FileName = "Informe de Resguardo " + DateTime.Now.ToString("yyyy-MM-dd HH-mm", Es) + ".txt",
                Filter = "Texto (*.txt)|*.txt",
            };
            if (dlg.ShowDialog(this) != true) return;

            var sb = new StringBuilder();
            sb.AppendLine("Informe de Resguardo");
            sb.AppendLine(ResResumen.Text);
            sb.AppendLine(new string('=', 72));
            foreach (var r in resultados)
            {
                sb.AppendLine();
                // Each finding gets its severity in brackets, title, optional detail, file and
                // location, its reasons, engine, action and outcome.
                sb.AppendLine("[" + r.NombreSeveridad + "] " + r.Titulo);
                if (!string.IsNullOrEmpty(r.Detalle)) sb.AppendLine("  " + r.Detalle);
                if (!string.IsNullOrEmpty(r.H.Archivo)) sb.AppendLine("  Archivo: " + r.H.Archivo);
                if (!string.IsNullOrEmpty(r.H.Ubicacion)) sb.AppendLine("  Ubicación: " + r.H.Ubicacion);
                foreach (var m in r.Motivos) sb.AppendLine("  - " + m);
                sb.AppendLine("  Detectado por: " + r.H.Motor);
                sb.AppendLine("  Acción: " + r.AccionTexto);
                if (r.Estado != null) sb.AppendLine("  Resultado: " + r.Estado);
            }
            if (informe?.Avisos.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Avisos:");
                foreach (var a in informe.Avisos) sb.AppendLine("  - " + a);
            }
            File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true));
            Notificar("Informe guardado.");
        }

        // ===================== CUARENTENA ===================================

        void RefrescarCuarentena()
        {
            List<ElementoVista> lista;
            // Demo mode shows the fixed demo items, or an empty list if none were loaded.
            if (demo) lista = elementosDemo ?? new List<ElementoVista>();
            else
            {
                try { lista = Cuarentena.Listar().Select(x => new ElementoVista(x)).ToList(); }
                catch (Exception ex)
                {
                    // A quarantine that cannot be read is not an empty one: the error is shown
                    // and neither the list nor the empty notice.
                    Notificar("No se pudo leer la cuarentena: " + ex.Message, true);
                    ListaCuarentena.ItemsSource = null;
                    CuarentenaVacia.Visibility = ListaCuarentena.Visibility = Visibility.Collapsed;
                    return;
                }
            }
            // Exactly one of the list and the empty notice is visible after a successful read.
            ListaCuarentena.ItemsSource = lista;
            CuarentenaVacia.Visibility = lista.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            ListaCuarentena.Visibility = lista.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// The item comes from the clicked button's Tag; restoring brings back something that may
        /// be active, hence the explicit confirmation.
        /// </summary>
        void Restaurar_Click(object sender, RoutedEventArgs e)
        {
            var v = (ElementoVista)((FrameworkElement)sender).Tag;
            if (!Dialogo.Preguntar(this, "Restaurar «" + v.Nombre + "»",
                "Volverá a su lugar tal como estaba. Si era malware, volverá a estar activo: "
                + "hazlo solo si estás seguro de que es legítimo.", "Restaurar", "Cancelar")) return;
            if (demo) return;
            // The message returned by Cuarentena.Restaurar is shown as a success toast; permission
            // failures get their own advice to reopen as administrator.
            try { Notificar(Cuarentena.Restaurar(v.E)); }
            catch (UnauthorizedAccessException) { Notificar("Para restaurar esto hace falta abrir Resguardo como administrador.", true); }
            catch (System.Security.SecurityException) { Notificar("Para restaurar esto hace falta abrir Resguardo como administrador.", true); }
            catch (Exception ex) { Notificar("No se pudo restaurar: " + ex.Message, true); }
            // The list is reread whatever happened, so it reflects what is actually left in
            // quarantine.
            RefrescarCuarentena();
        }

        void EliminarCuarentena_Click(object sender, RoutedEventArgs e)
        {
            var v = (ElementoVista)((FrameworkElement)sender).Tag;
            // Files and folders are deleted for good; other kinds only lose their backup, so the
            // warning text differs.
            bool esArchivo = v.E.Tipo == "archivo" || v.E.Tipo == "carpeta";
            if (!Dialogo.Preguntar(this, "Eliminar «" + v.Nombre + "» para siempre",
                (esArchivo ? "El archivo se borrará definitivamente y ya no se podrá restaurar."
                : "Se descartará la copia de seguridad: el cambio ya no se podrá deshacer."),
                "Eliminar", "Cancelar")) return;
            if (demo) return;
            try { Cuarentena.Eliminar(v.E); Notificar("Eliminado."); }
            catch (Exception ex) { Notificar("No se pudo eliminar: " + ex.Message, true); }
            RefrescarCuarentena();
        }

        // ===================== PROTECCIÓN ===================================

        void Vigilancia_Click(object sender, RoutedEventArgs e)
        {
            bool activa = ((CheckBox)sender).IsChecked == true;
            InterruptorVigilancia.IsChecked = InterruptorVigilanciaInicio.IsChecked = activa;
            cfg.Vigilancia = activa;
            GuardarConfig();
            // In demo mode only the label changes; no watcher is started or stopped.
            if (demo) { ActualizarVigilanciaTexto(); return; }
            if (activa) IniciarVigilancia();
            else DetenerVigilancia();
            ActualizarVigilanciaTexto();
            Notificar(activa ? "La vigilancia está activa. Al cerrar la ventana, Resguardo seguirá junto al reloj."
                : "La vigilancia está apagada.");
        }

        /// <summary>
        /// The label follows the saved setting, not whether a watcher object currently exists.
        /// </summary>
        void ActualizarVigilanciaTexto()
        {
            bool on = cfg.Vigilancia;
            VigEstado.Text = on ? "Activa" : "Apagada";
            VigEstado.Foreground = Pinceles.De(on ? "Verde" : "Tenue");
        }

        /// <summary>
        /// Starts at most one watcher; a second call while one exists does nothing.
        /// </summary>
        void IniciarVigilancia()
        {
            if (vigilancia != null) return;
            var v = vigilancia = new Vigilancia();
            // Alerts may come from the watcher's own threads, so they are marshalled to the UI
            // thread with BeginInvoke.
            v.Alerta += h => Dispatcher.BeginInvoke(new Action(() => RecibirAlerta(h)));
            // Start-up runs on a pool thread so the constructor and the toggle click do not wait
            // for it. The task starts its own watcher, not whatever the field holds by then.
            arranqueVigilancia = Task.Run(() => v.Iniciar());
            // The tray icon is what lets the user reach the window once it is hidden while
            // watching.
            if (bandeja != null) bandeja.Visible = true;
        }

        void DetenerVigilancia()
        {
            // The watcher is released once its start-up has ended, so turning watching off right
            // after turning it on leaves nothing running.
            var v = vigilancia;
            if (v != null) arranqueVigilancia.ContinueWith(_ => v.Dispose());
            // The field is cleared at once so a new watcher can be started while the old one is
            // still finishing its start-up.
            vigilancia = null;
            if (bandeja != null) bandeja.Visible = false;
        }

        /// <summary>
        /// Alerts whose Clave is on the ignore list are dropped entirely, neither recorded nor
        /// shown.
        /// </summary>
        void RecibirAlerta(Hallazgo h)
        {
            if (h.Clave != null && cfg.Ignorados.Contains(h.Clave)) return;
            alertas.Add(h);
            // The alert is always recorded, but it only gets a row if no existing row has the same
            // Clave. New alerts go to the top; one without a Clave always gets its own row.
            if (h.Clave == null || !resultados.Any(r => r.H.Clave == h.Clave)) resultados.Insert(0, new HallazgoVista(h));
            // The results heading switches to "Avisos de la vigilancia" when no scan report exists
            // in this session.
            PintarResultados();
            ActualizarInicio();

            // Findings at Aviso or higher get a warning balloon; milder ones an information
            // balloon.
            var iconoBandeja = h.Severidad >= Severidad.Aviso ? Forms.ToolTipIcon.Warning : Forms.ToolTipIcon.Info;
            bandeja?.ShowBalloonTip(8000, Corta(h.Titulo, 63), Corta(h.Detalle + " Haz clic para revisarlo.", 250), iconoBandeja);
        }

        /// <summary>
        /// Cuts text to at most n characters including the ellipsis: "abcdef" with n = 4 gives
        /// "abc…"; null gives an empty string.
        /// </summary>
        static string Corta(string s, int n) => s == null ? "" : (s.Length > n ? s.Substring(0, n - 1) + "…" : s);

        /// <summary>
        /// The setting is saved even if changing the startup entry then fails; the failure is only
        /// reported in a toast.
        /// </summary>
        void IniciarConWindows_Click(object sender, RoutedEventArgs e)
        {
            bool activo = InterruptorInicio.IsChecked == true;
            cfg.IniciarConWindows = activo;
            GuardarConfig();
            if (demo) return;
            try { Config.RegistrarInicio(activo); }
            catch (Exception ex) { Notificar("No se pudo cambiar: " + ex.Message, true); }
        }

        /// <summary>
        /// The global switch changes immediately, so the next scan already follows it.
        /// </summary>
        void Reputacion_Click(object sender, RoutedEventArgs e)
        {
            cfg.ReputacionEnLinea = InterruptorReputacion.IsChecked == true;
            Reputacion.Habilitada = cfg.ReputacionEnLinea;
            GuardarConfig();
        }

        /// <summary>
        /// Wraps each ignored key in a row object for the list; the empty notice shows when there
        /// are none.
        /// </summary>
        void RefrescarIgnorados()
        {
            var lista = cfg.Ignorados.Select(c => new IgnoradoVista { Clave = c }).ToList();
            ListaIgnorados.ItemsSource = lista;
            IgnoradosVacio.Visibility = lista.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The key comes from the button's Tag; removing it lets that finding appear again on the
        /// next scan.
        /// </summary>
        void DejarIgnorar_Click(object sender, RoutedEventArgs e)
        {
            var clave = (string)((FrameworkElement)sender).Tag;
            cfg.Ignorados.Remove(clave);
            GuardarConfig();
            RefrescarIgnorados();
            Notificar("Volverá a aparecer en el próximo análisis.");
        }

        // ===================== demostración (pantallas para el manual) ======

        void CargarDemo()
        {
            // Demo values go into cfg only in memory, since GuardarConfig never writes in demo
            // mode.
            informe = Demo.Informe();
            cfg.UltimoAnalisis = informe.Fin;
            cfg.UltimoModo = informe.Modo;
            cfg.Vigilancia = true;
            InterruptorVigilancia.IsChecked = InterruptorVigilanciaInicio.IsChecked = true;
            InterruptorInicio.IsChecked = true;
            MostrarResultados(informe);
            estadoDefender = Demo.Estado();
            PintarDefender(estadoDefender);
            elementosDemo = Demo.Cuarentena().Select(x => new ElementoVista(x)).ToList();
            AdminTitulo.Text = "Modo usuario";
            ActualizarInicio();
        }

        // Toma una captura de cada pestaña y cierra: sirve para actualizar las
        // imágenes del manual con «Resguardo.exe --captura <carpeta>».
        public async void Capturar(string[] args)
        {
            // The folder comes from the argument after "--captura"; without one, a "capturas"
            // folder under the current directory is used.
            int i = Array.IndexOf(args, "--captura");
            string dir = i >= 0 && i + 1 < args.Length
                ? args[i + 1]
                : Path.Combine(Environment.CurrentDirectory, "capturas");
            Directory.CreateDirectory(dir);

            ShowActivated = false;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.Manual;
            // The window is placed far off-screen and not activated, so it renders without showing
            // up to the user.
            Left = -20000; Top = 0;               // fuera de la vista mientras se renderiza
            Show();
            // The delays give the layout and any loading time to finish before each capture.
            await Task.Delay(900);

            foreach (var (nombre, nav) in new[]
            {
                ("inicio", NavInicio), ("resultados", NavResultados), ("analizar", NavAnalisis),
                ("cuarentena", NavCuarentena), ("proteccion", NavProteccion), ("acerca", NavAcerca),
            })
            {
                Ir(nav);
                UpdateLayout();
                await Task.Delay(350);
                GuardarPng(Raiz, Path.Combine(dir, nombre + ".png"));
            }

            // Una captura del progreso del análisis.
            analizando = true;
            ProgresoTitulo.Text = "Análisis rápido";
            // Phases 0 to 3 are marked done, 4 in progress and the rest pending, so at least five
            // phases must exist.
            for (int k = 0; k < fases.Count; k++) fases[k].Estado = k < 4 ? "hecho" : k == 4 ? "curso" : "pendiente";
            MostrarAvance(new Avance { Porcentaje = 58, Texto = @"C:\Users\Usuario\AppData\Roaming\Microsoft\Windows\Start Menu\Programs\Startup",
                Elementos = 1204, Archivos = 318, Consultas = 96 });
            // Set directly, since MostrarAvance only names a phase when an Avance carries its
            // state.
            ProgresoFase.Text = fases[4].Nombre;
            Ir(NavAnalisis);
            UpdateLayout();
            await Task.Delay(350);
            GuardarPng(Raiz, Path.Combine(dir, "progreso.png"));

            // Closes through the normal exit path once all seven images are written.
            Salir();
        }

        /// <summary>
        /// Renders at 192 DPI with double the pixel size, so a 1000 by 700 element gives a 2000 by
        /// 1400 PNG, overwriting any file at the path.
        /// </summary>
        static void GuardarPng(FrameworkElement el, string ruta)
        {
            var bmp = new RenderTargetBitmap((int)(el.ActualWidth * 2), (int)(el.ActualHeight * 2), 192, 192,
                System.Windows.Media.PixelFormats.Pbgra32);
            bmp.Render(el);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bmp));
            using (var f = File.Create(ruta)) png.Save(f);
        }
    }
}
