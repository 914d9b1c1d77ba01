/*
 * Scans the current user's browsers for signs of unwanted changes and turns each one into a
 * Hallazgo with a severity, reasons and a suggested action. Revisar drives the scan: it walks
 * Chromium-family profiles and Opera's data folder through Extensiones, then reads Chromium and
 * Firefox policies from the registry and Firefox's policies.json, and finally inspects browser
 * shortcuts. JSON files are read with a shared-access reader and navigated as nested dictionaries
 * with Ruta and Cadenas. The checks count the items they examine in a local counter, which Revisar
 * adds to the caller's total once, at the end. Most findings get their score from Evaluacion and
 * their severity from Heuristica.SeveridadDe.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace Resguardo.Motor
{
    /// <summary>
    /// Extensiones de navegador y directivas impuestas.
    ///
    /// Un navegador con una extensión o una página de inicio que no pusiste
    /// tú es el rastro de un programa no deseado casi seguro, y limpiarlo es
    /// lo que más deja el ordenador como estaba.
    /// </summary>
    public static class Navegadores
    {
        private static JavaScriptSerializer Json()
        {
            // JavaScriptSerializer's default length limit is far smaller than a large Preferences
            // file, which would make deserialization throw, so the limit is raised; the higher
            // recursion limit lets deeply nested settings parse. Each read gets a new instance.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 512 };
        }

        /// <summary>
        /// Runs every browser check in turn and returns all findings; progreso, when given,
        /// receives a short label before each stage. Counts go into the local contador and are
        /// added to elementos only after all stages, so a stage that throws still contributes
        /// whatever it counted before failing.
        /// </summary>
        public static List<Hallazgo> Revisar(Action<string> progreso, ref int elementos)
        {
            var resultado = new List<Hallazgo>();
            int contador = 0;

            // El formato de perfil de Chromium es el mismo en todos.
            foreach (var (navegador, carpeta) in Chromium)
            {
                // Chromium-family data lives under the local, non-roaming application data folder.
                // A browser whose folder is missing is skipped and gets no progress message.
                var datos = Util.Unir(Util.LocalAppData, carpeta);
                if (!System.IO.Directory.Exists(datos)) continue;
                progreso?.Invoke("Extensiones de " + navegador);

                foreach (var perfil in Perfiles(datos))
                {
                    // Each profile is read on its own, so an exception from one broken profile
                    // only drops that profile's findings.
                    try { resultado.AddRange(Extensiones(navegador, perfil, ref contador)); }
                    catch { /* un perfil dañado no tapa los demás */ }
                }
            }

            // Opera guarda todo junto, sin perfiles.
            foreach (var (navegador, carpeta) in new[] { ("Opera", "Opera Software\\Opera Stable"), ("Opera GX", "Opera Software\\Opera GX Stable") })
            {
                // Opera keeps Preferences directly in its roaming data folder, so that folder
                // itself is passed to Extensiones as the profile.
                var datos = Util.Unir(Util.AppData, carpeta);
                if (!System.IO.File.Exists(Util.Unir(datos, "Preferences"))) continue;
                try { resultado.AddRange(Extensiones(navegador, datos, ref contador)); } catch { }
            }

            progreso?.Invoke("Directivas de los navegadores");
            // Each source has its own try, so an error in one, such as a registry access failure,
            // doesn't stop the others.
            try { resultado.AddRange(DirectivasChromium(ref contador)); } catch { }
            try { resultado.AddRange(DirectivasFirefox(ref contador)); } catch { }

            progreso?.Invoke("Accesos directos de los navegadores");
            try { resultado.AddRange(AccesosDirectos(ref contador)); } catch { }

            elementos += contador;
            return resultado;
        }

        // ---------------------------------------------------------- perfiles

        private static IEnumerable<string> Perfiles(string datos)
        {
            // If the folder can't be listed, the sequence ends with no profiles instead of
            // throwing.
            string[] carpetas;
            try { carpetas = System.IO.Directory.GetDirectories(datos); }
            catch { yield break; }

            foreach (var carpeta in carpetas)
            {
                string nombre = Util.Nombre(carpeta);
                // Only a folder named exactly Default or one starting with "Profile ", such as
                // "Profile 3", is accepted, and it also needs a Preferences file; any other folder
                // is ignored.
                if (nombre != "Default" && !nombre.StartsWith("Profile ")) continue;
                if (System.IO.File.Exists(Util.Unir(carpeta, "Preferences"))) yield return carpeta;
            }
        }

        /// <summary>
        /// Returns the file's top-level JSON object. It returns null when the file is missing,
        /// can't be read or parsed, or when its root isn't an object, for example an array.
        /// </summary>
        private static Dictionary<string, object> LeerJson(string ruta)
        {
            try
            {
                if (!System.IO.File.Exists(ruta)) return null;
                // Sharing read, write and delete lets the file be read while the browser holds it
                // open and keeps writing to it.
                using (var fs = new System.IO.FileStream(ruta, System.IO.FileMode.Open,
                    System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete))
                using (var lector = new System.IO.StreamReader(fs))
                    return Json().DeserializeObject(lector.ReadToEnd()) as Dictionary<string, object>;
            }
            catch { return null; }
        }

        /// <summary>
        /// Walks a chain of keys through nested JSON objects, so Ruta(raiz, "extensions",
        /// "settings") returns raiz["extensions"]["settings"]. It returns null as soon as a level
        /// is missing or isn't an object, including when d itself is null. With no keys it returns
        /// d.
        /// </summary>
        private static object Ruta(Dictionary<string, object> d, params string[] claves)
        {
            object actual = d;
            foreach (var c in claves)
            {
                if (!(actual is Dictionary<string, object> diccionario)
                    || !diccionario.TryGetValue(c, out actual)) return null;
            }
            return actual;
        }

        /// <summary>
        /// Reduces a JSON value to its strings: a single string yields itself, an array yields only
        /// its string elements, and null, numbers and objects yield nothing. Objects are excluded
        /// explicitly because a deserialized dictionary is enumerable too.
        /// </summary>
        private static IEnumerable<string> Cadenas(object o)
        {
            if (o is string s) yield return s;
            else if (o is IEnumerable en && !(o is IDictionary))
                foreach (var x in en) if (x is string t) yield return t;
        }

        // -------------------------------------------------------- extensiones

        private static readonly (string Navegador, string Carpeta)[] Chromium =
        {
            ("Google Chrome", "Google\\Chrome\\User Data"),
            ("Microsoft Edge", "Microsoft\\Edge\\User Data"),
            ("Brave", "BraveSoftware\\Brave-Browser\\User Data"),
            ("Vivaldi", "Vivaldi\\User Data"),
            ("Chromium", "Chromium\\User Data"),
        };

        /// <summary>
        /// Manifest permissions that reach network traffic, native programs, other extensions or
        /// private browsing data. They are compared case-insensitively, and any number of matches
        /// adds the same 10 points.
        /// </summary>
        private static readonly HashSet<string> PermisosSensibles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "proxy", "nativeMessaging", "debugger", "management", "webRequestBlocking", "cookies", "history", "privacy", "downloads",
        };

        /// <summary>
        /// Values of the "location" field in an extension's settings. The numbers are compared
        /// directly with the integers read from JSON, so they must keep these values.
        /// </summary>
        private enum Configuracion
        {
            Invalida = 0,
            Normal = 1,
            PreferenciaExterna = 2,
            RegistroExterno = 3,
            Desarrollador = 4,
            Componente = 5,
            DescargaExterna = 6,
            DescargaPorPolitica = 7,
            DesdeComandoDeInicio = 8,
            PoliticaExterna = 9,
            ComponenteExterno = 10,
        }

        /// <summary>
        /// Builds findings for one profile. It merges the settings from both preference files,
        /// skips built-in and preinstalled extensions, scores the rest by how they were installed
        /// and what they ask for, and picks a removal action. contador grows by one for every
        /// merged entry, skipped ones included.
        /// </summary>
        private static IEnumerable<Hallazgo> Extensiones(string navegador, string perfil, ref int contador)
        {
            var resultado = new List<Hallazgo>();

            // Preferences y Secure Preferences pueden repetir la misma
            // extensión con datos distintos; se juntan, y lo de Secure
            // Preferences pisa lo de Preferences.
            var combinada = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
            // A file that is missing or can't be parsed gives null from LeerJson, which Ruta
            // passes on and the is-check skips. A profile with only one readable file is still
            // examined.
            foreach (var archivo in new[] { "Preferences", "Secure Preferences" })
            {
                var raiz = LeerJson(Util.Unir(perfil, archivo));
                if (!(Ruta(raiz, "extensions", "settings") is Dictionary<string, object> settings)) continue;
                foreach (var par in settings)
                {
                    if (!(par.Value is Dictionary<string, object> info)) continue;
                    // The first entry seen is copied into a new dictionary, so later merges write
                    // into the copy and not into the parsed settings.
                    if (!combinada.TryGetValue(par.Key, out var acumulado))
                        combinada[par.Key] = new Dictionary<string, object>(info);
                    else
                        foreach (var dato in info) acumulado[dato.Key] = dato.Value;
                }
            }

            foreach (var extension in combinada)
            {
                string id = extension.Key;
                var info = extension.Value;
                contador++;

                // Los componentes del propio navegador no cuentan.
                int configuracion = info.TryGetValue("location", out var loc) && loc is int n ? n : (int)Configuracion.Normal;
                if (configuracion == (int)Configuracion.Componente
                    || configuracion == (int)Configuracion.ComponenteExterno)
                    continue;

                // Both flags must be JSON true to count. Either one skips the extension, whatever
                // else it contains.
                bool porDefecto = info.TryGetValue("was_installed_by_default", out var pdefecto) && pdefecto is bool pd && pd;
                bool delFabricante = info.TryGetValue("was_installed_by_oem", out var poem) && poem is bool po && po;
                if (porDefecto || delFabricante) continue;

                string ruta = info.TryGetValue("path", out var rp) ? rp as string : null;
                // A relative path is resolved under the profile's Extensions folder, so
                // "abc\1.0_0" becomes profile\Extensions\abc\1.0_0. A path Util.Absoluta accepts
                // is used unchanged, and with no path dir stays null.
                string dir = ruta == null ? null : (Util.Absoluta(ruta) ? ruta : Util.Unir(Util.Unir(perfil, "Extensions"), ruta));

                // Los datos no se guardan siempre: el manifest de la
                // Preferences se queda en lo que pudo leer en su día y puede
                // faltar del todo. Leerlo del propio archivo deja ver su
                // nombre y sus permisos.
                var manifest = info.TryGetValue("manifest", out var rm) ? rm as Dictionary<string, object> : null;
                // The manifest on disk wins when it parses; if reading fails, ?? keeps the stored
                // copy.
                if (dir != null && System.IO.File.Exists(Util.Unir(dir, "manifest.json")))
                    manifest = LeerJson(Util.Unir(dir, "manifest.json")) ?? manifest;

                // Without any manifest there is no name or permission list to judge, so the
                // extension isn't reported.
                if (manifest == null) continue;

                // El nombre «de verdad» suele ser un código que el traductor
                // resuelve: hay que ir a buscarlo o el hallazgo sale capado.
                string nombre = NombreExtension(manifest, dir) ?? id;
                // Either signal is enough to count as a store install: from_webstore is true, or
                // update_url contains one of the UrlsTienda fragments.
                bool deTienda = info.TryGetValue("from_webstore", out object wsw) && wsw is bool ws && ws;
                string actualiza = manifest.TryGetValue("update_url", out var u) ? u as string : null;
                if (actualiza != null && UrlsTienda.Any(t => Util.Contiene(actualiza, t))) deTienda = true;

                bool desactivada = false;
                // state 0, a non-zero disable_reasons bitmask or a non-empty disable_reasons array
                // each mark it disabled. This only halves the score later; it doesn't drop the
                // extension.
                if (info.TryGetValue("state", out object estado) && estado is int es && es == 0) desactivada = true;
                if (info.TryGetValue("disable_reasons", out object razones) && ((razones is int mascara && mascara != 0) || razones is object[] lista && lista.Length > 0)) desactivada = true;

                var eval = new Evaluacion();
                // The install origin sets the base score: 55 for a command-line load, 45 for
                // developer mode, and 30 for installs by another program or by policy. Normal and
                // Invalida add nothing here.
                switch ((Configuracion)configuracion)
                {
                    case Configuracion.Desarrollador:
                        eval.Sumar(45, "Se cargó desempaquetada (modo de desarrollador), no desde una tienda.");
                        break;
                    case Configuracion.DesdeComandoDeInicio:
                        eval.Sumar(55, "La cargó un programa por línea de comandos (--load-extension).");
                        break;
                    case Configuracion.PreferenciaExterna:
                    case Configuracion.RegistroExterno:
                    case Configuracion.DescargaExterna:
                        eval.Sumar(30, "La instaló otro programa, no tú desde la tienda.");
                        break;
                    case Configuracion.DescargaPorPolitica:
                    case Configuracion.PoliticaExterna:
                        eval.Sumar(30, "La impone una directiva del sistema.");
                        break;
                }
                // Only Normal installs are checked for store origin. A Normal extension from a
                // store scores 0 and is dropped on the next line before its permissions are read,
                // so permissions can only raise a score that another rule has already started.
                if (!deTienda && configuracion == (int)Configuracion.Normal) eval.Sumar(25, "No proviene de una tienda oficial de extensiones.");
                if (eval.Puntos == 0) continue;

                // Lo que pide: permisos, sitios y páginas donde se mete.
                var pidio = Cadenas(manifest.TryGetValue("permissions", out var permisos) ? permisos : null)
                    .Concat(Cadenas(manifest.TryGetValue("host_permissions", out var rh) ? rh : null)).ToList();
                if (manifest.TryGetValue("content_scripts", out object cs) && cs is IEnumerable csLista)
                    foreach (var entrada in csLista)
                        if (entrada is Dictionary<string, object> m && m.TryGetValue("matches", out var coincidencias)) pidio.AddRange(Cadenas(coincidencias));

                // Only these four exact patterns count as access to every page; a pattern for a
                // single site does not.
                bool verTodo = pidio.Any(p => p == "<all_urls>" || p == "*://*/*" || p == "http://*/*" || p == "https://*/*");
                var delicados = pidio.Where(PermisosSensibles.Contains).Distinct().ToList();
                if (verTodo) eval.Sumar(15, "Puede leer y modificar todas las páginas que visitas.");
                if (delicados.Count > 0) eval.Sumar(10, "Pide permisos delicados: " + string.Join(", ", delicados) + ".");

                // Apagada y todo sigue cargándose: es un aviso sin el mismo peso.
                if (desactivada) { eval.Puntos /= 2; eval.Motivos.Add("Ahora mismo está desactivada."); }

                // Whatever SeveridadDe maps to Info isn't reported, so scores that are low or were
                // halved can drop out here.
                var sev = Heuristica.SeveridadDe(eval.Puntos);
                if (sev == Severidad.Info) continue;

                // The key joins "extension", the browser and the id in lower case; the profile
                // folder is not part of it.
                var h = new Hallazgo
                {
                    Clave = ("extension|" + navegador + "|" + id).ToLowerInvariant(),
                    Severidad = sev,
                    Categoria = Categorias.Navegador,
                    Titulo = "Extensión «" + nombre + "» en " + navegador,
                    Detalle = "Una extensión instalada fuera de la tienda puede mostrar publicidad, cambiar tus búsquedas o espiar lo que haces en la web. Si no la instalaste tú, quítala.",
                    Archivo = dir,
                    Ubicacion = perfil,
                    Motivos = eval.Motivos,
                    Motor = Motores.Heuristica,
                };
                h.Datos["origen"] = "extension";
                h.Datos["id"] = id;

                // Sólo se aparta la carpeta si la cargó un programa o si,
                // desempaquetada, está fuera del perfil o en una carpeta temporal.
                bool fueraDelPerfil = dir != null && (Util.DentroDe(dir, Util.AppData) && !Util.DentroDe(dir, perfil) || Heuristica.EnTemporal(dir));
                // && binds tighter than ||: command-line loads always qualify for quarantine,
                // unpacked developer loads only when fueraDelPerfil holds.
                if (configuracion == (int)Configuracion.DesdeComandoDeInicio
                    || configuracion == (int)Configuracion.Desarrollador && fueraDelPerfil)
                {
                    // Quarantine needs the folder to still exist. Otherwise the user is sent to
                    // the browser's extensions page, the same advice every other install origin
                    // gets.
                    if (dir != null && System.IO.Directory.Exists(dir))
                    {
                        h.Accion = Accion.Cuarentena;
                        h.AccionTexto = "Apartar la carpeta de la extensión";
                        h.Datos["carpeta"] = dir;
                    }
                    else
                    {
                        h.Accion = Accion.Ninguna;
                        h.AccionTexto = "Quítala desde la página de extensiones del navegador";
                    }
                }
                else
                {
                    h.Accion = Accion.Ninguna;
                    h.AccionTexto = "Quítala desde la página de extensiones del navegador";
                }
                resultado.Add(h);
            }
            return resultado;
        }

        /// <summary>
        /// Resolves a localized manifest name. "__MSG_appName__" loses its prefix and trailing
        /// underscores to become the key "appName", which is looked up in
        /// _locales\&lt;locale&gt;\messages.json, first for default_locale and then for es, es_419,
        /// en and en_US. The first matching entry with a string "message" wins. A plain name, a
        /// null dir or no match returns the name unchanged, and a manifest without a string name
        /// gives null.
        /// </summary>
        private static string NombreExtension(Dictionary<string, object> m, string dir)
        {
            string nombre = m.TryGetValue("name", out object v) ? v as string : null;
            if (nombre == null || !nombre.StartsWith("__MSG_")) return nombre;

            string clave = nombre.Substring(6).TrimEnd('_');
            if (dir == null) return nombre;

            var idiomas = new List<string>();
            if (m.TryGetValue("default_locale", out object dl) && dl is string di) idiomas.Add(di);
            idiomas.AddRange(new[] { "es", "es_419", "en", "en_US" });

            foreach (var idioma in idiomas)
            {
                var mensajes = LeerJson(Util.Unir(dir, "_locales\\" + idioma + "\\messages.json"));
                if (mensajes == null) continue;
                foreach (var par in mensajes)
                {
                    // Keys are compared with Util.Igual instead of a dictionary lookup, so each
                    // messages.json is scanned entry by entry.
                    if (!Util.Igual(par.Key, clave)) continue;
                    if (par.Value is Dictionary<string, object> e && e.TryGetValue("message", out object msg) && msg is string ms) return ms;
                }
            }
            return nombre;
        }

        // ---------------------------------------------------------- políticas

        private static readonly (string Nombre, string Clave)[] Politicas =
        {
            ("Google Chrome", "SOFTWARE\\Policies\\Google\\Chrome"),
            ("Microsoft Edge", "SOFTWARE\\Policies\\Microsoft\\Edge"),
            ("Brave", "SOFTWARE\\Policies\\BraveSoftware\\Brave"),
            ("Chromium", "SOFTWARE\\Policies\\Chromium"),
        };

        /// <summary>
        /// Builds a finding for one registry policy value from a single fixed score and reason, so
        /// that score alone decides severity. raiz, clave and valor in Datos give the
        /// QuitarValorRegistro action the exact value to delete.
        /// </summary>
        private static Hallazgo HallazgoPolitica(string navegador, RegistryHive h, string clave, string valor,
            string contenido, int puntos, string titulo, string motivo)
        {
            var eval = new Evaluacion();
            eval.Sumar(puntos, motivo);
            var hallazgo = new Hallazgo
            {
                Clave = ("politica|" + navegador + "|" + clave + "|" + valor).ToLowerInvariant(),
                Severidad = Heuristica.SeveridadDe(eval.Puntos),
                Categoria = Categorias.Navegador,
                Titulo = titulo,
                Detalle = "En una computadora de casa las directivas del navegador casi siempre las pone un programa no deseado para que no puedas cambiar la configuración. Si tu navegador dice «Administrado por tu organización» y no es una computadora de trabajo, quítala.",
                Ubicacion = Persistencia.NombreRaiz(h) + "\\" + clave + " → " + valor,
                Motivos = eval.Motivos,
                Accion = Accion.QuitarValorRegistro,
                AccionTexto = h == RegistryHive.LocalMachine ? "Quitar la directiva (requiere administrador)" : "Quitar la directiva",
                Datos =
                {
                    ["raiz"] = Persistencia.NombreRaiz(h),
                    ["vista"] = "64",
                    ["clave"] = clave,
                    ["valor"] = valor,
                },
                Motor = Motores.Heuristica,
            };
            // When contenido is null or empty, for example because the registry value wasn't a
            // string, no extra reason is added.
            if (!string.IsNullOrEmpty(contenido)) hallazgo.Motivos.Add("Valor: " + contenido);
            return hallazgo;
        }

        /// <summary>
        /// Fragments of the official extension update addresses. A value counts as store-based when
        /// Util.Contiene finds any one of them in it.
        /// </summary>
        private static readonly string[] UrlsTienda =
        {
            "clients2.google.com/service/update2/crx",
            "edge.microsoft.com/extensionwebstorebase",
            "extension-updates.opera.com",
        };

        /// <summary>
        /// Reads Chromium-family policies from both hives: LocalMachine in the 64-bit view and
        /// CurrentUser in the default one. contador counts each policy key that exists, not each
        /// value.
        /// </summary>
        private static IEnumerable<Hallazgo> DirectivasChromium(ref int contador)
        {
            var resultado = new List<Hallazgo>();
            foreach (var h in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            {
                foreach (var (navegador, clave) in Politicas)
                {
                    using (var raiz = Persistencia.Abrir(h, h == RegistryHive.LocalMachine ? RegistryView.Registry64 : RegistryView.Default, clave, false))
                    {
                        if (raiz == null) continue;
                        contador++;

                        // Instalar extensiones a la fuerza es la pieza clave;
                        // si no se actualiza desde una tienda, pesa más.
                        using (var forzadas = raiz.OpenSubKey("ExtensionInstallForcelist"))
                        {
                            if (forzadas != null)
                                foreach (var nombre in forzadas.GetValueNames())
                                {
                                    // Entries look like "id" or "id;update address". The id is the
                                    // text before the first semicolon, and an entry with no
                                    // semicolon is treated as coming from the store. So "abc"
                                    // scores 50, while "abc;" followed by a non-store address
                                    // scores 75. A non-string value becomes "" and counts as from
                                    // the store.
                                    string contenido = forzadas.GetValue(nombre) as string ?? "";
                                    string id = contenido.Split(new[] { ';' })[0];
                                    bool desdeLaTienda = contenido.IndexOf(';') < 0 || UrlsTienda.Any(u => Util.Contiene(contenido, u));
                                    resultado.Add(HallazgoPolitica(navegador, h, clave + "\\ExtensionInstallForcelist",
                                        nombre, contenido,
                                        desdeLaTienda ? 50 : 75,
                                        "Una directiva obliga a instalar una extensión en " + navegador,
                                        desdeLaTienda
                                            ? "Instala a la fuerza la extensión " + id + " y no te deja quitarla."
                                            : "Instala a la fuerza la extensión " + id + " desde fuera de la tienda y no te deja quitarla."));
                                }
                        }

                        // El buscador, la página de inicio… impuestos:
                        // es el rastro clásico del programa no deseado.
                        foreach (var (nombre, texto) in new[]
                        {
                            ("DefaultSearchProviderSearchURL", "El buscador de {0} está impuesto"),
                            ("HomepageLocation", "La página de inicio de {0} está impuesta"),
                            ("NewTabPageLocation", "La página de nueva pestaña de {0} está impuesta"),
                            ("ProxyServer", "{0} está obligado a usar un proxy"),
                            ("ProxyPacUrl", "{0} está obligado a usar un script de proxy"),
                        })
                        {
                            // Only non-blank string values count, so a missing value or one of
                            // another type is skipped. Each value found becomes its own finding at
                            // 50 points, and the browser name fills the {0} in the title.
                            if (!(raiz.GetValue(nombre) is string valor) || string.IsNullOrWhiteSpace(valor)) continue;
                            resultado.Add(HallazgoPolitica(navegador, h, clave, nombre, valor, 50,
                                string.Format(texto, navegador),
                                "Lo fija una directiva del sistema, así que no puedes cambiarlo desde el navegador."));
                        }

                        // Las páginas que abre al iniciar por su cuenta.
                        using (var paginas = raiz.OpenSubKey("RestoreOnStartupURLs"))
                        {
                            // Every value under RestoreOnStartupURLs becomes a separate finding at
                            // 45 points.
                            if (paginas != null)
                                foreach (var nombre in paginas.GetValueNames())
                                    resultado.Add(HallazgoPolitica(navegador, h, clave + "\\RestoreOnStartupURLs", nombre,
                                        paginas.GetValue(nombre) as string, 45,
                                        navegador + " abre una página impuesta al iniciar",
                                        "Lo fija una directiva del sistema."));
                        }
                    }
                }
            }
            return resultado;
        }

        /// <summary>Firefox y su carpeta de directivas (policies.json).</summary>
        private static IEnumerable<Hallazgo> DirectivasFirefox(ref int contador)
        {
            var resultado = new List<Hallazgo>();

            // Each forced add-on under Extensions\Install scores 50, and a string SearchEngines
            // Default scores 45. contador counts each hive where the Firefox policy key exists.
            foreach (var h in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            {
                using (var clave = Persistencia.Abrir(h, h == RegistryHive.LocalMachine ? RegistryView.Registry64 : RegistryView.Default, "SOFTWARE\\Policies\\Mozilla\\Firefox", false))
                {
                    if (clave == null) continue;
                    contador++;
                    using (var forzadas = clave.OpenSubKey("Extensions\\Install"))
                        if (forzadas != null)
                            foreach (var nombre in forzadas.GetValueNames())
                                resultado.Add(HallazgoPolitica("Firefox", h, "SOFTWARE\\Policies\\Mozilla\\Firefox\\Extensions\\Install",
                                    nombre, forzadas.GetValue(nombre) as string, 50,
                                    "Una directiva obliga a instalar un complemento en Firefox",
                                    "Instala a la fuerza un complemento."));
                    using (var buscador = clave.OpenSubKey("SearchEngines"))
                        if (buscador?.GetValue("Default") is string predeterminado)
                            resultado.Add(HallazgoPolitica("Firefox", h, "SOFTWARE\\Policies\\Mozilla\\Firefox\\SearchEngines", "Default",
                                predeterminado, 45, "El buscador de Firefox está impuesto",
                                "Lo fija una directiva del sistema."));
                }
            }

            // El archivo de directivas suelto en la carpeta de Firefox: lo
            // ponen las empresas y, a veces, un programa no deseado que no
            // toca el registro.
            foreach (var dir in new[] { Util.Unir(Util.ProgramFiles, "Mozilla Firefox"), Util.Unir(Util.ProgramFilesX86, "Mozilla Firefox") })
            {
                // Both Program Files folders are checked. contador counts every policies.json
                // found, even one that produces no finding.
                string ruta = Util.Unir(dir, "distribution\\policies.json");
                if (!System.IO.File.Exists(ruta)) continue;
                contador++;
                var json = LeerJson(ruta);
                var politicas = json != null && json.TryGetValue("policies", out object p) ? p as Dictionary<string, object> : null;
                if (politicas == null) continue;

                // Only these top-level policy names matter; a file that sets nothing but other
                // policies isn't reported.
                var delicadas = politicas.Keys.Where(c => c == "Extensions" || c == "ExtensionSettings" || c == "SearchEngines" || c == "Homepage" || c == "Proxy").ToList();
                if (delicadas.Count == 0) continue;

                // Unlike the registry policies, this finding has a fixed Media severity and is
                // handled by quarantining the file, whose path goes in Datos["cuarentena"].
                var hallazgo = new Hallazgo
                {
                    Clave = ("politica|firefox|" + ruta).ToLowerInvariant(),
                    Severidad = Severidad.Media,
                    Categoria = Categorias.Navegador,
                    Titulo = "Firefox tiene directivas impuestas",
                    Detalle = "Un archivo de directivas en la carpeta de Firefox fija extensiones, buscador o proxy. Si no es una computadora de trabajo, probablemente lo puso un programa no deseado.",
                    Archivo = ruta,
                    Ubicacion = ruta,
                    Motivos = new List<string> { "Fija: " + string.Join(", ", delicadas) + "." },
                    Accion = Accion.Cuarentena,
                    AccionTexto = "Apartar el archivo de directivas (requiere administrador)",
                    Motor = Motores.Heuristica,
                };
                hallazgo.Datos["origen"] = "archivo";
                hallazgo.Datos["cuarentena"] = ruta;
                resultado.Add(hallazgo);
            }

            return resultado;
        }

        // ----------------------------------------- accesos directos del navegador

        /// <summary>
        /// Lo que se le añade a los argumentos del acceso directo: una
        /// extensión cargada, una página o un proxy.
        /// El resto de los argumentos, los de siempre, no se tocan.
        /// </summary>
        private static readonly Regex ReArgsMalos =
            new Regex(@"--load-extension(=(""[^""]*""|\S+))?|--proxy-server(=(""[^""]*""|\S+))?|--proxy-pac-url(=(""[^""]*""|\S+))?|https?://\S+", RegexOptions.IgnoreCase);

        /// <summary>
        /// Removes every ReArgsMalos match, then collapses runs of whitespace and trims. A switch's
        /// value is removed with it, whether quoted or running to the next space, and so is any
        /// http or https address. For example, "--profile-directory=Default
        /// --proxy-server=host:8080 --new-window" becomes "--profile-directory=Default
        /// --new-window". A null input gives "".
        /// </summary>
        public static string LimpiarArgumentos(string args)
        {
            return Regex.Replace(ReArgsMalos.Replace(args ?? "", ""), @"\s{2,}", " ").Trim();
        }

        /// <summary>
        /// El truco más común del adware: el acceso directo de siempre abre
        /// el navegador con una página fija, una extensión o un proxy, y al
        /// quitarla vuelve solo.
        /// </summary>
        private static IEnumerable<Hallazgo> AccesosDirectos(ref int contador)
        {
            var resultado = new List<Hallazgo>();
            // Desktop, public desktop and the pinned taskbar folder are searched at their top
            // level only; the user's and all users' Start menu Programs trees are searched
            // recursively.
            var lugares = new List<(string carpeta, bool recursivo)>
            {
                (Util.Escritorio, false),
                (Util.EscritorioPublico, false),
                (Environment.GetFolderPath(Environment.SpecialFolder.Programs), true),
                (Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), true),
                (Util.Unir(Util.AppData, "Microsoft\\Internet Explorer\\Quick Launch\\User Pinned\\TaskBar"), false),
            };

            foreach (var (carpeta, recursivo) in lugares)
            {
                // A special folder that doesn't resolve comes back empty and is skipped, as is a
                // missing folder; a folder that can't be listed is skipped as a whole.
                if (string.IsNullOrEmpty(carpeta) || !System.IO.Directory.Exists(carpeta)) continue;
                string[] archivos;
                try
                {
                    archivos = System.IO.Directory.GetFiles(carpeta, "*.lnk",
                        recursivo ? System.IO.SearchOption.AllDirectories : System.IO.SearchOption.TopDirectoryOnly);
                }
                catch { continue; }

                foreach (var lnk in archivos)
                {
                    // Every .lnk found is counted, whether or not it points at a browser.
                    contador++;
                    var (objetivo, args) = Accesos.Leer(lnk);
                    // Only shortcuts with a target that Heuristica.EsNavegador accepts by file
                    // name, and with non-blank arguments, are scored.
                    if (objetivo == null || !Heuristica.EsNavegador(Util.Nombre(objetivo)) || string.IsNullOrWhiteSpace(args)) continue;

                    // Sólo importa lo que se ha añadido: el resto de los
                    // argumentos puede ser de perfil o de inicio legítimo.
                    var eval = new Evaluacion();
                    // The whole command line is scored by Heuristica.EvaluarComando, and a
                    // shortcut under 15 points is left alone.
                    Heuristica.EvaluarComando(new Comando { Original = objetivo + " " + args, Ejecutable = objetivo, Argumentos = args }, eval);
                    if (eval.Puntos < 15) continue;

                    var sev = Heuristica.SeveridadDe(eval.Puntos);
                    // Once past that threshold a shortcut is reported as at least Baja, even if
                    // SeveridadDe ranks its score lower.
                    if (sev < Severidad.Baja) sev = Severidad.Baja;

                    // Datos keeps the shortcut path and its current arguments for the
                    // LimpiarAccesoDirecto action.
                    var h = new Hallazgo
                    {
                        Clave = ("acceso|" + lnk).ToLowerInvariant(),
                        Severidad = sev,
                        Categoria = Categorias.Navegador,
                        Titulo = "El acceso directo «" + System.IO.Path.GetFileNameWithoutExtension(lnk) + "» abre el navegador con algo añadido",
                        Detalle = "Es un truco común del adware: el acceso directo de siempre abre el navegador con una página fija, una extensión o un proxy.",
                        Archivo = lnk,
                        Ubicacion = objetivo + " " + args,
                        Motivos = eval.Motivos,
                        Accion = Accion.LimpiarAccesoDirecto,
                        AccionTexto = "Quitar lo añadido al acceso directo",
                        Datos =
                        {
                            ["acceso"] = lnk,
                            ["argumentos"] = args,
                        },
                        Motor = Motores.Heuristica,
                    };
                    resultado.Add(h);
                }
            }
            return resultado;
        }
    }
}
