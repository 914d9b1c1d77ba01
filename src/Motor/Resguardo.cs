/*
 * Tests and supports a quarantine that removes files, folders, registry values and other items and
 * can later put them back, together with the settings the app keeps between runs. Autoprueba
 * drives Remediacion.Aplicar, finds the resulting entry with Cuarentena.Listar, undoes it with
 * Cuarentena.Restaurar and checks each step. Config stores its JSON under the same local folder
 * that holds the quarantine. Each quarantine entry is a subfolder named by its Id with an
 * info.json and, depending on Tipo, contenido.bin, carpeta or respaldo.bin. Restaurar dispatches
 * on Tipo and then deletes the entry, and registry values travel as text through LeerValor and
 * EscribirValor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace Resguardo.Motor
{
    /// <summary>
    /// Prueba de que cuarentena y acciones del panel funcionan, y de que la firma se lee bien.
    /// </summary>
    public static class Autoprueba
    {
        /// <summary>
        /// Runs the checks in order and returns one line per check, prefixed BIEN or FALLA; an
        /// exception stops the remaining checks and adds a single FALLA line, while the finally
        /// block always removes the test registry key and folder.
        /// </summary>
        public static List<string> Ejecutar()
        {
            var log = new List<string>();
            // Every check goes through this helper, so the log order matches the order of the
            // checks below.
            Action<bool, string> Ok = (cond, que) => log.Add((cond ? "BIEN  " : "FALLA ") + que);

            string dir = Path.Combine(Util.Temp, "ResguardoAutoprueba");
            Directory.CreateDirectory(dir);
            try
            {
                // --- archivo ---
                string falso = Path.Combine(dir, "falso_malware.exe");
                // Fixed seed 7 makes the 50,000 bytes the same on every run; the first two bytes
                // are then set to 'M','Z' so the file starts like an executable header.
                var bytes = new byte[50000];
                new Random(7).NextBytes(bytes);
                bytes[0] = 0x4D; bytes[1] = 0x5A;
                File.WriteAllBytes(falso, bytes);
                // Hashed before quarantine so both the entry's Sha256 and the restored bytes can
                // be compared against the original.
                string huella = Reputacion.Sha256(falso);

                var r = Remediacion.Aplicar(new Hallazgo
                {
                    Titulo = "Autoprueba archivo",
                    Accion = Accion.Cuarentena,
                    Datos = { ["cuarentena"] = falso }
                });
                Ok(r.Ok && !File.Exists(falso), "El archivo se apartó y ya no está en su lugar (" + r.Mensaje + ")");

                var e = Cuarentena.Listar().FirstOrDefault(x => Util.Igual(x.RutaOriginal, falso));
                Ok(e != null && e.Sha256 == huella, "La cuarentena lo registra con su SHA-256");

                // Stays null when no entry was found, so the next check reports FALLA instead of
                // throwing.
                string copia = e == null ? null : Path.Combine(Cuarentena.Carpeta, e.Id, "contenido.bin");
                // With key 0xA7 the stored header becomes 0xEA 0xFD (0x4D^0xA7, 0x5A^0xA7), so any
                // copy still starting with 0x4D 0x5A means the content was not transformed.
                Ok(copia != null && File.Exists(copia) && !File.ReadAllBytes(copia).Take(2).SequenceEqual(new byte[] { 0x4D, 0x5A }),
                    "El contenido guardado está alterado (no empieza por MZ, no se puede ejecutar)");

                if (e != null) Cuarentena.Restaurar(e);
                Ok(File.Exists(falso) && Reputacion.Sha256(falso) == huella, "Restaurado byte por byte");
                // Restaurar deletes the entry folder, so Listar must no longer return it.
                Ok(!Cuarentena.Listar().Any(x => Util.Igual(x.RutaOriginal, falso)), "La cuarentena queda vacía tras restaurar");

                // --- registro ---
                using (var k = Registry.CurrentUser.CreateSubKey(@"Software\ResguardoAutoprueba"))
                {
                    // One value per kind, including a quoted path with spaces, an unexpanded
                    // variable and a negative DWord, so the text round trip is checked for each
                    // kind.
                    k.SetValue("Texto", "\"C:\\Ruta con espacios\\x.exe\" --arg", RegistryValueKind.String);
                    k.SetValue("Expandible", "%LOCALAPPDATA%\\x.exe", RegistryValueKind.ExpandString);
                    k.SetValue("Multi", new[] { "kerberos", "msv1_0" }, RegistryValueKind.MultiString);
                    k.SetValue("Numero", -16, RegistryValueKind.DWord);
                    k.SetValue("Binario", new byte[] { 3, 0, 0, 0, 0x09 }, RegistryValueKind.Binary);
                }
                foreach (var valor in new[] { "Texto", "Expandible", "Multi", "Numero", "Binario" })
                {
                    var h = new Hallazgo { Titulo = "Autoprueba " + valor, Accion = Accion.QuitarValorRegistro };
                    // These Datos keys are the same ones Restaurar reads for "registro" entries.
                    h.Datos["raiz"] = "HKCU"; h.Datos["vista"] = "64";
                    h.Datos["clave"] = @"Software\ResguardoAutoprueba"; h.Datos["valor"] = valor;

                    object valorAntes; RegistryValueKind tipoAntes;
                    using (var k = Registry.CurrentUser.OpenSubKey(@"Software\ResguardoAutoprueba"))
                    {
                        // DoNotExpandEnvironmentNames keeps %LOCALAPPDATA% literal so the before
                        // and after values are compared in raw form.
                        valorAntes = k.GetValue(valor, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                        tipoAntes = k.GetValueKind(valor);
                    }

                    var rr = Remediacion.Aplicar(h);
                    using (var k = Registry.CurrentUser.OpenSubKey(@"Software\ResguardoAutoprueba"))
                        Ok(rr.Ok && k.GetValue(valor) == null, "Valor " + valor + " quitado");

                    var q = Cuarentena.Listar().FirstOrDefault(x =>
                        x.Tipo == "registro" && x.Datos.TryGetValue("valor", out var vid) && vid == valor);
                    if (q != null) Cuarentena.Restaurar(q);

                    using (var k = Registry.CurrentUser.OpenSubKey(@"Software\ResguardoAutoprueba"))
                    {
                        var valorDespues = k.GetValue(valor, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                        // Arrays (string[] for Multi, byte[] for Binario) are compared element by
                        // element because Equals on arrays only compares references; the value
                        // kind must match as well.
                        bool igual = valorDespues != null && k.GetValueKind(valor) == tipoAntes &&
                            (valorAntes is Array a && valorDespues is Array c
                                ? a.Cast<object>().SequenceEqual(c.Cast<object>())
                                : Equals(valorAntes, valorDespues));
                        Ok(igual, $"Valor {valor} restaurado con su tipo ({tipoAntes})");
                    }
                }

                // --- acceso directo ---
                string lnk = Path.Combine(dir, "Navegador.lnk");
                // The shortcut is created through the WScript.Shell COM object with late binding
                // via dynamic.
                dynamic wsh = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                dynamic atajo = wsh.CreateShortcut(lnk);
                atajo.TargetPath = Path.Combine(Util.Windows, "explorer.exe");
                // After cleaning, only "--profile-directory=Default" is expected to remain; the
                // extension flag and the URL must be gone.
                atajo.Arguments = "--profile-directory=Default --load-extension=C:\\x\\ext https://ejemplo.invalid/inicio";
                atajo.Save();

                var r2 = Remediacion.Aplicar(new Hallazgo
                {
                    Titulo = "Autoprueba acceso",
                    Accion = Accion.LimpiarAccesoDirecto,
                    Datos = { ["acceso"] = lnk }
                });
                string leido = Accesos.Leer(lnk).argumentos;
                Ok(r2.Ok && leido == "--profile-directory=Default", "Acceso directo limpio: «" + leido + "»");
                // Restoring an "acceso" entry copies its respaldo.bin back over the shortcut.
                var aq = Cuarentena.Listar().FirstOrDefault(x => x.Tipo == "acceso" && Util.Igual(x.RutaOriginal, lnk));
                if (aq != null) Cuarentena.Restaurar(aq);
                Ok(Util.Contiene(Accesos.Leer(lnk).argumentos, "--load-extension"), "Acceso directo restaurado");

                // --- firma ---
                InfoFirma firmaNotepad = Firmas.Verificar(Path.Combine(Util.System32, "notepad.exe"), true);
                Ok(firmaNotepad.Estado == EstadoFirma.Valida && firmaNotepad.EsMicrosoft,
                    "notepad.exe firmado por Microsoft (" + firmaNotepad.Firmante + (firmaNotepad.PorCatalogo ? ", catálogo" : "") + ")");
                InfoFirma firmaSistema = Firmas.Verificar(Path.Combine(Util.System32, "kernel32.dll"), true);
                Ok(firmaSistema.Estado == EstadoFirma.Valida && firmaSistema.EsMicrosoft,
                    "kernel32.dll firmado por Microsoft (" + firmaSistema.Firmante + (firmaSistema.PorCatalogo ? ", catálogo" : "") + ")");
                // The test file still exists here because it was restored earlier in this method.
                Ok(Firmas.Verificar(falso, true).Estado == EstadoFirma.SinFirma, "El falso ejecutable figura sin firma");
            }
            catch (Exception ex) { log.Add("FALLA excepción: " + ex); }
            finally
            {
                // Each cleanup step has its own try so a failure in one does not skip the other;
                // false avoids an error when the key is missing.
                try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\ResguardoAutoprueba", false); } catch { }
                try { Directory.Delete(dir, true); } catch { }
            }
            return log;
        }
    }

    /// <summary>
    /// Lo que guarda la app entre ejecuciones.
    /// </summary>
    public sealed class Config
    {
        public bool Vigilancia { get; set; }
        public bool IniciarConWindows { get; set; }
        /// <summary>
        /// Property initializers give the defaults both when Cargar falls back to a new Config and
        /// for properties absent from the JSON, since the serializer builds the object first and
        /// then sets properties.
        /// </summary>
        public bool ReputacionEnLinea { get; set; } = true;
        public List<string> Ignorados { get; set; } = new List<string>();
        public DateTime? UltimoAnalisis { get; set; }
        public string UltimoModo { get; set; }
        public int UltimosProblemas { get; set; } = -1;
        public bool AvisoBandejaMostrado { get; set; }

        /// <summary>
        /// Root folder shared with Cuarentena.Carpeta, so moving it moves the quarantine too.
        /// </summary>
        public static string Carpeta => Path.Combine(Util.LocalAppData, NombreInicio);
        static string Ruta => Path.Combine(Carpeta, "config.json");

        /// <summary>
        /// A missing file, an unreadable or malformed file, or a JSON null all yield the defaults;
        /// errors are swallowed.
        /// </summary>
        public static Config Cargar()
        {
            try
            {
                if (File.Exists(Ruta))
                    return new JavaScriptSerializer().Deserialize<Config>(File.ReadAllText(Ruta)) ?? new Config();
            }
            catch { }
            return new Config();
        }
        public void Guardar()
        {
            // Failures are ignored, so the caller cannot tell whether the settings were written.
            try { Directory.CreateDirectory(Carpeta); File.WriteAllText(Ruta, new JavaScriptSerializer().Serialize(this)); }
            catch { }
        }

        const string ClaveRun = @"Software\Microsoft\Windows\CurrentVersion\Run";
        public const string NombreInicio = "Resguardo";
        /// <summary>
        /// The executable path is quoted so a path with spaces stays a single argument; deleting
        /// with false does nothing when the value is absent.
        /// </summary>
        public static void RegistrarInicio(bool activar)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(ClaveRun))
            {
                if (activar) k.SetValue(NombreInicio, "\"" + Util.RutaPropia + "\" --segundo-plano");
                else k.DeleteValue(NombreInicio, false);
            }
        }
    }

    /// <summary>
    /// Cuarentena: mueve lo que se decide quitar a una carpeta propia, con el contenido alterado para que no se
    /// pueda ejecutar, y guarda lo necesario para poder volver a ponerlo sin ayuda.
    /// </summary>
    public sealed class ElementoCuarentena
    {
        /// <summary>
        /// Also the name of the entry's subfolder, which is how Dir, Eliminar and Restaurar find
        /// its files.
        /// </summary>
        public string Id { get; set; }
        public string Tipo { get; set; }
        public string Nombre { get; set; }
        public string RutaOriginal { get; set; }
        public string Motivo { get; set; }
        public DateTime Fecha { get; set; }
        public string Sha256 { get; set; }
        public long Tamano { get; set; }
        /// <summary>
        /// Type-specific strings, e.g. atributos for files, raiz/vista/clave/valor/tipoValor/dato
        /// for registry values, tarea, or servicio/inicio.
        /// </summary>
        public Dictionary<string, string> Datos { get; set; } = new Dictionary<string, string>();
    }

    public static class Cuarentena
    {
        /// <summary>
        /// Applying the same XOR twice gives back the original byte, so Transformar both stores and
        /// restores.
        /// </summary>
        const byte ClaveXor = 0xA7; // no es cifrado: sólo hace que nadie pueda lanzarlo tal cual estaba

        public static string Carpeta => Path.Combine(Config.Carpeta, "Cuarentena");

        /// <summary>
        /// Local time to the second plus six hex characters of a new GUID, so two entries created
        /// in the same second get different folders.
        /// </summary>
        static string NuevoId() => DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
        static string Dir(ElementoCuarentena e) => Path.Combine(Carpeta, e.Id);
        /// <summary>
        /// MaxJsonLength is raised so large Datos, such as Base64 registry data, do not exceed the
        /// serializer's default limit.
        /// </summary>
        static JavaScriptSerializer Json() => new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>
        /// Listar only sees entries whose folder contains this info.json.
        /// </summary>
        static void Guardar(ElementoCuarentena e)
        {
            Directory.CreateDirectory(Dir(e));
            File.WriteAllText(Path.Combine(Dir(e), "info.json"), Json().Serialize(e));
        }

        /// <summary>Aplica XOR a cada byte, así el archivo guardado no se puede ejecutar aunque alguien entre a la carpeta.</summary>
        static void Transformar(string origen, string destino)
        {
            // FileShare.ReadWrite lets a file still open elsewhere be read; CreateNew throws if
            // the destination already exists.
            using (var entrada = new FileStream(origen, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var salida = new FileStream(destino, FileMode.CreateNew, FileAccess.Write))
            {
                var buffer = new byte[65536]; int n;
                while ((n = entrada.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < n; i++) buffer[i] ^= ClaveXor;
                    salida.Write(buffer, 0, n);
                }
            }
        }

        /// <summary>
        /// Order matters: hash and size are taken first, the transformed copy is written,
        /// attributes are saved and cleared so read-only or hidden files can be deleted, then the
        /// original is deleted. On any failure the entry folder is removed and the exception
        /// rethrown, and info.json is only written after the original is gone.
        /// </summary>
        public static ElementoCuarentena ApartarArchivo(string ruta, string motivo)
        {
            if (!File.Exists(ruta)) throw new FileNotFoundException("El archivo ya no existe.", ruta);
            var e = new ElementoCuarentena
            {
                Id = NuevoId(), Tipo = "archivo", Nombre = Util.Nombre(ruta), RutaOriginal = ruta, Motivo = motivo,
                Fecha = DateTime.Now, Tamano = Util.Tamano(ruta), Sha256 = Reputacion.Sha256(ruta)
            };
            string dir = Dir(e);
            Directory.CreateDirectory(dir);
            try
            {
                Transformar(ruta, Path.Combine(dir, "contenido.bin"));
                // Stored as integer text so Restaurar can reapply them with int.TryParse.
                e.Datos["atributos"] = ((int)File.GetAttributes(ruta)).ToString(CultureInfo.InvariantCulture);
                File.SetAttributes(ruta, FileAttributes.Normal);
                File.Delete(ruta);
            }
            catch { try { Directory.Delete(dir, true); } catch { } throw; }
            Guardar(e);
            return e;
        }

        /// <summary>
        /// Unlike files, folders are moved as they are, with no transformation, hash or size.
        /// </summary>
        public static ElementoCuarentena ApartarCarpeta(string ruta, string motivo)
        {
            if (!Directory.Exists(ruta)) throw new DirectoryNotFoundException("La carpeta ya no existe.");
            var e = new ElementoCuarentena { Id = NuevoId(), Tipo = "carpeta", Nombre = Util.Nombre(ruta), RutaOriginal = ruta, Motivo = motivo, Fecha = DateTime.Now };
            Directory.CreateDirectory(Dir(e));
            string dest = Path.Combine(Dir(e), "carpeta");
            // When the copy already stands (the source may be partly deleted), info.json is still
            // written, so Listar shows the entry and the files can be restored.
            try { Mover(ruta, dest); }
            catch { try { if (!Directory.Exists(dest)) Directory.Delete(Dir(e), true); else Guardar(e); } catch { } throw; }
            Guardar(e);
            return e;
        }

        /// <summary>
        /// Same root, e.g. C:\ and C:\, uses Directory.Move; a different root, e.g. C:\ and D:\,
        /// copies recursively and then deletes the source.
        /// </summary>
        static void Mover(string origen, string destino)
        {
            var raiz1 = Path.GetPathRoot(origen);
            var raiz2 = Path.GetPathRoot(destino);
            if (Util.Igual(raiz1, raiz2))
                Directory.Move(origen, destino);
            else
            {
                Copiar(origen, destino);
                Directory.Delete(origen, true);
            }
        }
        /// <summary>
        /// File.Copy without overwrite throws if a target file exists; only files and subfolders
        /// are copied, not folder attributes.
        /// </summary>
        static void Copiar(string origen, string destino)
        {
            Directory.CreateDirectory(destino);
            foreach (var f in Directory.GetFiles(origen)) File.Copy(f, Path.Combine(destino, Path.GetFileName(f)));
            foreach (var d in Directory.GetDirectories(origen)) Copiar(d, Path.Combine(destino, Path.GetFileName(d)));
        }

        /// <summary>Guarda el dato para poder rehacerlo (tarea, valor de registro, hosts, proxy, servicio).</summary>
        public static ElementoCuarentena Respaldar(string tipo, string nombre, string rutaOriginal, string motivo,
            Dictionary<string, string> datos, string copiarArchivo = null)
        {
            // A null datos becomes an empty dictionary so Dato and Restaurar can read it without
            // null checks.
            var e = new ElementoCuarentena { Id = NuevoId(), Tipo = tipo, Nombre = nombre, RutaOriginal = rutaOriginal, Motivo = motivo, Fecha = DateTime.Now, Datos = datos ?? new Dictionary<string, string>() };
            Directory.CreateDirectory(Dir(e));
            // The copy is named respaldo.bin, which Restaurar copies back for "hosts" and "acceso"
            // entries.
            if (copiarArchivo != null) File.Copy(copiarArchivo, Path.Combine(Dir(e), "respaldo.bin"));
            Guardar(e);
            return e;
        }

        public static List<ElementoCuarentena> Listar()
        {
            var lista = new List<ElementoCuarentena>();
            if (!Directory.Exists(Carpeta)) return lista;
            // Folders without a readable or valid info.json are skipped silently.
            foreach (var d in Directory.GetDirectories(Carpeta))
            {
                try
                {
                    var e = Json().Deserialize<ElementoCuarentena>(File.ReadAllText(Path.Combine(d, "info.json")));
                    // JavaScriptSerializer returns DateTime values as UTC, so Fecha is converted
                    // back to local time before sorting newest first.
                    if (e != null) { e.Fecha = e.Fecha.ToLocalTime(); lista.Add(e); }
                }
                catch { }
            }
            return lista.OrderByDescending(e => e.Fecha).ToList();
        }

        public static void Eliminar(ElementoCuarentena e)
        {
            string dir = Dir(e);
            if (!Directory.Exists(dir)) return;
            // Attributes are cleared first because Directory.Delete fails on read-only files.
            foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)) File.SetAttributes(f, FileAttributes.Normal);
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Returns null when Datos is null or the key is absent.
        /// </summary>
        static string Dato(ElementoCuarentena e, string k) => e.Datos != null && e.Datos.TryGetValue(k, out var v) ? v : null;

        /// <summary>Lo vuelve a dejar donde estaba y lo saca de la cuarentena. Devuelve el texto a mostrar.</summary>
        public static string Restaurar(ElementoCuarentena e)
        {
            // Each case puts the item back before Eliminar runs, so if restoring throws the entry
            // stays and can be retried; an unknown Tipo throws without deleting anything.
            string dir = Dir(e);
            string texto;
            switch (e.Tipo)
            {
                case "archivo":
                {
                    string destino = e.RutaOriginal;
                    // If something now stands at the path, e.g. C:\a\x.exe, the file is restored
                    // as C:\a\x (restaurado).exe.
                    if (File.Exists(destino))
                        destino = Path.Combine(Path.GetDirectoryName(destino), Path.GetFileNameWithoutExtension(destino) + " (restaurado)" + Path.GetExtension(destino));
                    Directory.CreateDirectory(Path.GetDirectoryName(destino));
                    Transformar(Path.Combine(dir, "contenido.bin"), destino);
                    // Missing or non-numeric attributes are skipped, and a failure to set them is
                    // ignored.
                    if (int.TryParse(Dato(e, "atributos"), out int atr))
                    {
                        try { File.SetAttributes(destino, (FileAttributes)atr); } catch { }
                    }
                    texto = "El archivo volvió a " + destino;
                    break;
                }
                case "carpeta":
                {
                    string destino = e.RutaOriginal;
                    // For folders the suffix is appended to the whole name, e.g. C:\a\b becomes
                    // C:\a\b (restaurado).
                    if (Directory.Exists(destino)) destino += " (restaurado)";
                    Directory.CreateDirectory(Path.GetDirectoryName(destino));
                    Mover(Path.Combine(dir, "carpeta"), destino);
                    texto = "La carpeta volvió a " + destino;
                    break;
                }
                case "registro":
                {
                    // The key is created if it no longer exists, and the value is rebuilt with its
                    // stored kind.
                    using (var k = RegistryKeyEscritura(Dato(e, "raiz"), Dato(e, "vista"), Dato(e, "clave")))
                    {
                        EscribirValor(k, Dato(e, "valor"), Dato(e, "tipoValor"), Dato(e, "dato"));
                        texto = "Se restauró el valor del registro.";
                    }
                    break;
                }
                case "tarea":
                    Tareas.Activar(Dato(e, "tarea"), true);
                    texto = "Se volvió a activar la tarea.";
                    break;
                case "hosts":
                case "acceso":
                    // Overwrites the current file with the saved copy.
                    File.Copy(Path.Combine(dir, "respaldo.bin"), e.RutaOriginal, true);
                    texto = e.Tipo == "hosts" ? "Se restauró el archivo hosts." : "Se restauró el acceso directo.";
                    break;
                case "proxy":
                    Red.RestaurarProxy(e.Datos);
                    texto = "Se restauró la configuración del proxy.";
                    break;
                case "servicio":
                    using (var k = RegistryKeyEscritura("HKLM", "64", @"SYSTEM\CurrentControlSet\Services\" + Dato(e, "servicio")))
                    {
                        // Start is written back as a DWord from the invariant-culture text saved
                        // under "inicio".
                        k.SetValue("Start", int.Parse(Dato(e, "inicio"), CultureInfo.InvariantCulture), RegistryValueKind.DWord);
                        texto = "El servicio volverá a arrancar con Windows.";
                    }
                    break;
                default:
                    throw new InvalidOperationException("Esto no se puede deshacer automáticamente.");
            }
            Eliminar(e);
            return texto;
        }

        /// <summary>
        /// Persistencia.Raiz maps the texts to a hive and view; the base key is disposed here,
        /// while the returned writable subkey must be disposed by the caller.
        /// </summary>
        public static RegistryKey RegistryKeyEscritura(string raiz, string vista, string clave)
        {
            var (hive, view) = Persistencia.Raiz(raiz, vista);
            using (var @base = RegistryKey.OpenBaseKey(hive, view)) return @base.CreateSubKey(clave, true);
        }

        /// <summary>
        /// Turns a value into a kind name and text: Binary and None become Base64 (None with no
        /// bytes becomes empty), MultiString is joined with \n, and other kinds use invariant text,
        /// so a DWord of -16 becomes "-16" and ExpandString stays unexpanded.
        /// </summary>
        public static (string tipo, string dato) LeerValor(RegistryKey k, string nombre)
        {
            var kind = k.GetValueKind(nombre);
            var v = k.GetValue(nombre, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            string dato;
            switch (kind)
            {
                case RegistryValueKind.Binary: dato = Convert.ToBase64String((byte[])v); break;
                case RegistryValueKind.MultiString: dato = string.Join("\n", (string[])v); break;
                case RegistryValueKind.None: dato = Convert.ToBase64String(v as byte[] ?? new byte[0]); break;
                default: dato = Convert.ToString(v, CultureInfo.InvariantCulture); break;
            }
            return (kind.ToString(), dato);
        }

        public static void EscribirValor(RegistryKey k, string nombre, string tipo, string dato)
        {
            // Empty tipo means String; otherwise the name must be a RegistryValueKind name such as
            // those produced by LeerValor.
            var kind = string.IsNullOrEmpty(tipo) ? RegistryValueKind.String : (RegistryValueKind)Enum.Parse(typeof(RegistryValueKind), tipo);
            object v;
            switch (kind)
            {
                case RegistryValueKind.Binary: v = Convert.FromBase64String(dato ?? ""); break;
                // "kerberos\nmsv1_0" gives two elements; empty elements are dropped, so an empty
                // string inside the original list does not come back.
                case RegistryValueKind.MultiString: v = (dato ?? "").Split('\n').Where(x => x.Length > 0).ToArray(); break;
                // Parsed as long and then truncated without overflow checking, so "-16" gives -16
                // and "4294967280" also gives -16.
                case RegistryValueKind.DWord: v = unchecked((int)long.Parse(dato, CultureInfo.InvariantCulture)); break;
                case RegistryValueKind.QWord: v = long.Parse(dato, CultureInfo.InvariantCulture); break;
                case RegistryValueKind.None: v = Convert.FromBase64String(dato ?? ""); break;
                default: v = dato ?? ""; break;
            }
            // None values are written back as Binary, and a null name writes the key's default
            // value.
            k.SetValue(nombre ?? "", v, kind == RegistryValueKind.None ? RegistryValueKind.Binary : kind);
        }
    }
}
