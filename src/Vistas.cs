/*
 * View models that a WPF interface binds to, wrapping engine results: findings, cleanup phases,
 * quarantined items and skipped keys. Notificador raises property-change events, and Pinceles
 * looks up brushes and icon geometries in the application resources by key. HallazgoVista carries
 * the selection and outcome state of each finding. That state changes only through the
 * Seleccionado setter or MarcarEstado, and each then notifies the derived properties. FaseVista
 * derives its icon and colors from a plain string state.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using Resguardo.Motor;

namespace Resguardo
{
    // ==================================================================
    // Avisos para que la interfaz se actualice sola al cambiar un dato.
    // ==================================================================
    public abstract class Notificador : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills p with the calling member's name, so a setter can call Avisar()
        /// with no argument; derived properties must be named explicitly.
        /// </summary>
        protected void Avisar([CallerMemberName] string p = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }

    // ------------------------------------------------------------------
    static class Pinceles
    {
        /// <summary>
        /// Reads an application-level resource by key and casts it to Brush, so Application.Current
        /// must exist.
        /// </summary>
        public static Brush De(string clave) => (Brush)Application.Current.Resources[clave];

        /// <summary>
        /// Copies the brush's RGB and replaces its alpha with opacidad×255; the default 0.14 gives
        /// (byte)35.7 = 35. Only a SolidColorBrush passes the cast.
        /// </summary>
        public static Brush Suave(Brush b, double opacidad = 0.14)
        {
            var c = ((SolidColorBrush)b).Color;
            var s = new SolidColorBrush(Color.FromArgb((byte)(opacidad * 255), c.R, c.G, c.B));
            // Freezing makes the new brush immutable and shareable.
            s.Freeze();
            return s;
        }

        /// <summary>
        /// Any severity other than the four listed falls back to "Tenue".
        /// </summary>
        public static Brush DeSeveridad(Severidad s) => s switch
        {
            Severidad.Critica => De("Rojo"),
            Severidad.Alta    => De("Naranja"),
            Severidad.Media   => De("Ambar"),
            Severidad.Baja    => De("Azul"),
            _                 => De("Tenue")
        };

        public static System.Windows.Media.Geometry Icono(string clave)
            => (System.Windows.Media.Geometry)Application.Current.Resources[clave];
    }

    // ==================================================================
    // Envoltura de cada hallazgo con lo que necesita la interfaz.
    // ==================================================================
    public sealed class HallazgoVista : Notificador
    {
        public Hallazgo H { get; }
        private bool seleccionado;
        private string estado;
        private Brush colorEstado;

        /// <summary>
        /// The &gt;= comparison depends on the numeric order of the Severidad enum members.
        /// </summary>
        public HallazgoVista(Hallazgo h)
        {
            H = h;
            // Seleccionado si es importante, salvo los que aún dependen de elegir algo más.
            seleccionado = h.Severidad >= Severidad.Media
                           && Seleccionable && !(h.Accion == Accion.AbrirSeguridadWindows);
        }

        public string Titulo => H.Titulo;
        public string Detalle => H.Detalle;
        /// <summary>
        /// Archivo wins over Ubicacion; if both are null or empty, RutaVisible collapses the row.
        /// </summary>
        public string Ruta => H.Archivo ?? H.Ubicacion;
        public Visibility RutaVisible
            => string.IsNullOrEmpty(Ruta) ? Visibility.Collapsed : Visibility.Visible;
        /// <summary>
        /// A missing list becomes a new empty one on each read, so bindings never get null.
        /// </summary>
        public List<string> Motivos => H.Motivos ?? new List<string>();
        public Visibility MotivosVisible
            => Motivos.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        /// <summary>
        /// Only non-empty parts are joined, so with one part present no separator appears.
        /// </summary>
        public string Pie
            => string.Join("   ·   ", new[] { H.Categoria, H.Motor }
                                         .Where(x => !string.IsNullOrEmpty(x)));
        public string AccionTexto => H.AccionTexto ?? "Sin acción automática";
        public bool Seleccionable => H.Accion != Accion.Ninguna;

        public string NombreSeveridad => H.Severidad switch
        {
            Severidad.Critica => "Crítico",
            Severidad.Alta    => "Alto",
            Severidad.Media   => "Medio",
            Severidad.Baja    => "Revisar",
            _                 => "Aviso"
        };

        public Brush Color => Pinceles.DeSeveridad(H.Severidad);
        /// <summary>
        /// Each read builds a new translucent brush from the severity color.
        /// </summary>
        public Brush ColorSuave => Pinceles.Suave(Color);

        // Agrupación por el tipo de resultado
        public string Grupo
        {
            get
            {
                // Order matters: configuration is checked first, so even a critical configuration
                // finding lands in "config".
                if (H.Categoria == Categorias.Configuracion) return "config";
                if (H.Severidad >= Severidad.Alta || H.Categoria == Categorias.Amenaza) return "amenazas";
                return "revisar";
            }
        }

        public bool Seleccionado
        {
            get => seleccionado;
            // A finding can only be selected if it has an action and is not resolved; setting true
            // on a resolved one stores false but still notifies, so the bound checkbox reverts.
            set { seleccionado = value && Seleccionable && !Resuelto; Avisar(); }
        }

        public bool Resuelto { get; private set; }
        public string Estado => estado;
        public Visibility EstadoVisible => estado == null ? Visibility.Collapsed : Visibility.Visible;
        public Brush ColorEstado => colorEstado ?? Pinceles.De("Tenue");
        public System.Windows.Media.Geometry IconoEstado
            => Resuelto ? Pinceles.Icono("IcoCirculoBien") : Pinceles.Icono("IcoAlerta");

        /// <summary>
        /// Records the outcome of applying a finding's action: ok picks green or orange, and
        /// resuelto clears selection by writing the field directly. Every derived property is then
        /// notified by name because none of them has a setter.
        /// </summary>
        public void MarcarEstado(string texto, bool ok, bool resuelto)
        {
            estado = texto;
            colorEstado = ok ? Pinceles.De("Verde") : Pinceles.De("Naranja");
            Resuelto = resuelto;
            if (resuelto) seleccionado = false;
            Avisar("Estado"); Avisar("EstadoVisible"); Avisar("ColorEstado");
            Avisar("IconoEstado"); Avisar("Seleccionado"); Avisar("Resuelto"); Avisar("Opacidad");
        }
        public double Opacidad => Resuelto ? 0.55 : 1;
    }

    // ------------------------------------------------------------------
    // Fase de la parrilla de limpieza
    // ------------------------------------------------------------------
    public sealed class FaseVista : Notificador
    {
        public string Nombre { get; set; }
        private string estado = "pendiente";
        public string Estado
        {
            get => estado;
            // Icono, Color and ColorTexto read estado, so each assignment notifies them as well.
            set { estado = value; Avisar(); Avisar("Icono"); Avisar("Color"); Avisar("ColorTexto"); }
        }
        /// <summary>
        /// Only "hecho", "omitida" and "curso" are recognized; "pendiente" and any other value show
        /// the plain circle.
        /// </summary>
        public System.Windows.Media.Geometry Icono => Pinceles.Icono(estado switch
        {
            "hecho"   => "IcoCirculoBien",
            "omitida" => "IcoGuion",
            "curso"   => "IcoReloj",
            _         => "IcoCirculo"
        });
        /// <summary>
        /// "omitida" shares the Tenue2 color with pending phases.
        /// </summary>
        public Brush Color => estado switch
        {
            "hecho" => Pinceles.De("Verde"),
            "curso" => Pinceles.De("Acento"),
            _       => Pinceles.De("Tenue2")
        };
        public Brush ColorTexto => estado is "curso" or "hecho" ? Pinceles.De("Texto") : Pinceles.De("Tenue");
    }

    /// <summary>
    /// Read-only wrapper with no change notifications; each property reads E again when bound.
    /// </summary>
    public sealed class ElementoVista
    {
        public ElementoCuarentena E { get; }
        public ElementoVista(ElementoCuarentena e) { E = e; }
        public string Nombre => E.Nombre;
        public string Ruta => E.RutaOriginal;
        /// <summary>
        /// Null instead of an empty string keeps an empty reason from showing a bare "Motivo:"
        /// prefix.
        /// </summary>
        public string Motivo => string.IsNullOrEmpty(E.Motivo) ? null : "Motivo: " + E.Motivo;
        /// <summary>
        /// Spanish culture is fixed, so month names appear in Spanish whatever the system culture;
        /// the time is 24-hour.
        /// </summary>
        public string Fecha => E.Fecha.ToString("d 'de' MMMM yyyy, HH:mm", new CultureInfo("es-ES"));
        /// <summary>
        /// Only "wmi" entries are not restorable.
        /// </summary>
        public bool Restaurable => E.Tipo != "wmi";
        public string TipoTexto => E.Tipo switch
        {
            "archivo"  => "Archivo en cuarentena" + (E.Tamano > 0 ? " · " + Util.TamanoLegible(E.Tamano) : ""),
            "carpeta"  => "Carpeta en cuarentena",
            "registro" => "Valor del registro quitado",
            "tarea"    => "Tarea programada desactivada",
            "acceso"   => "Acceso directo modificado",
            "hosts"    => "Archivo hosts modificado",
            "proxy"    => "Proxy desactivado",
            "servicio" => "Servicio desactivado",
            "wmi"      => "Suscripción WMI eliminada",
            _          => E.Tipo
        };
        public System.Windows.Media.Geometry Icono
            => Pinceles.Icono(E.Tipo is "archivo" or "carpeta" ? "IcoCaja" : "IcoDeshacer");
    }

    // Fila de la lista "Anteriormente omitido"
    public sealed class IgnoradoVista
    {
        public string Clave { get; set; }
        public string Texto => Clave;
    }
}
