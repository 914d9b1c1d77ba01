/*
 * End-to-end tests for each job the app offers, run through the same Analizador, Remediacion and
 * Cuarentena calls that serve the user. Tests plant suspicious files, registry values under the
 * current user, browser preferences or hash records. They then run an analysis or an evaluation,
 * apply the fix, and often restore from quarantine to check the original bytes and registry values
 * come back. Config, Reputacion.Habilitada and the Run key are shared state, so tests reset or
 * delete what they changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Resguardo.Motor;
using Xunit;

namespace Resguardo.Tests;

/// <summary>Una prueba por cada cosa que hace Resguardo, por el camino que siguen la ventana y el modo de consola.</summary>
public class TrabajosTests
{
    /// <summary>
    /// Registry paths under the current user that tests create and then clean up; Run is also used
    /// by several tests at once.
    /// </summary>
    const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string Internet = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    const string Desinstalar = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\WaveBrowser";

    /// <summary>
    /// Builds an Analizador with no first argument, no cancellation and an optional list of ignored
    /// keys, then runs the given mode, optionally on one folder.
    /// </summary>
    static Informe Analizar(ModoAnalisis modo, string? carpeta = null, IEnumerable<string>? ignorados = null)
        => new Analizador(null, CancellationToken.None, ignorados).Ejecutar(modo, carpeta);

    [Fact]
    public void AnalisisDeCarpeta_InformaElArchivoDisfrazadoYRespetaLosIgnorados()
    {
        string dir = Entorno.CarpetaNueva();
        string disfrazado = Entorno.Archivo(dir, "factura.pdf.exe");
        // A plain setup.exe in the same folder must not be reported; Assert.Single allows only the
        // disguised file.
        Entorno.Archivo(dir, "setup.exe");

        var h = Assert.Single(Analizar(ModoAnalisis.Personalizado, dir).Hallazgos);
        Assert.Equal(disfrazado, h.Archivo);
        Assert.Equal(Accion.Cuarentena, h.Accion);
        Assert.Contains("Tiene doble extensión para hacerse pasar por un documento.", h.Motivos);

        // Passing the finding's own Clave as ignored removes it from the results and counts it in
        // Ignorados instead.
        var otra = Analizar(ModoAnalisis.Personalizado, dir, new[] { h.Clave });
        Assert.Empty(otra.Hallazgos);
        Assert.Equal(1, otra.Ignorados);
    }

    [Fact]
    public void AnalisisRapido_EncuentraInicioProxyProgramaYExtension()
    {
        string exe = Entorno.Archivo(Path.Combine(Util.AppData, "WinHelper"), "svch0st.exe");
        string ext = Path.Combine(Util.LocalAppData, "SearchTab", "ext");
        Directory.CreateDirectory(ext);
        string perfil = Path.Combine(Util.LocalAppData, "Google", "Chrome", "User Data", "Default");
        Directory.CreateDirectory(perfil);
        // A browser Preferences file with one extension entry: location 8, a path to the created
        // folder, and a manifest with a name and the <all_urls> permission.
        File.WriteAllText(Path.Combine(perfil, "Preferences"),
            "{\"extensions\":{\"settings\":{\"abcdefghijklmnopabcdefghijklmnop\":{\"location\":8,\"path\":\"" + ext +
            "\",\"manifest\":{\"name\":\"Search Tab Pro\",\"permissions\":[\"<all_urls>\"]}}}}}");
        using (var k = Registry.CurrentUser.CreateSubKey(Run)) k.SetValue("WinHelper", "\"" + exe + "\"");
        using (var k = Registry.CurrentUser.CreateSubKey(Internet))
        {
            k.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
            k.SetValue("ProxyServer", "127.0.0.1:8899");
        }
        using (var k = Registry.CurrentUser.CreateSubKey(Desinstalar))
        {
            k.SetValue("DisplayName", "Wave Browser");
            k.SetValue("UninstallString", "\"" + Path.Combine(Util.LocalAppData, "WaveBrowser", "uninstall.exe") + "\"");
        }
        try
        {
            // A single quick analysis must report all four planted items by their titles.
            var titulos = Analizar(ModoAnalisis.Rapido).Hallazgos.Select(h => h.Titulo).ToList();
            Assert.Contains("«WinHelper» arranca con Windows", titulos);
            Assert.Contains("Tu conexión a internet pasa por un proxy", titulos);
            Assert.Contains("Wave Browser está instalado", titulos);
            Assert.Contains("Extensión «Search Tab Pro» en Google Chrome", titulos);
        }
        finally
        {
            // Only the planted value is removed, not the Run key, because other tests write to Run
            // as well.
            using (var k = Registry.CurrentUser.CreateSubKey(Run)) k.DeleteValue("WinHelper", false);
            Registry.CurrentUser.DeleteSubKeyTree(Internet, false);
            Registry.CurrentUser.DeleteSubKeyTree(Desinstalar, false);
            Directory.Delete(Path.Combine(Util.LocalAppData, "Google"), true);
            Directory.Delete(Path.Combine(Util.AppData, "WinHelper"), true);
        }
    }

    [Fact]
    public void MotorDeDefender_DetectaEicarYLoElimina()
    {
        string dir = Entorno.CarpetaNueva();
        string eicar = Entorno.Eicar(Path.Combine(dir, "prueba.com"));

        var h = Assert.Single(Analizar(ModoAnalisis.Personalizado, dir).Hallazgos);
        Assert.Equal("Amenaza: Virus:DOS/EICAR_Test_File", h.Titulo);
        Assert.Equal(Severidad.Critica, h.Severidad);
        Assert.Equal(Accion.RemediarDefender, h.Accion);

        // Applying RemediarDefender has to delete the file itself.
        Assert.True(Remediacion.Aplicar(h).Ok);
        Assert.False(File.Exists(eicar));
    }

    [Fact]
    public void Reputacion_ReconoceUnaHuellaConocidaYApagadaNoPregunta()
    {
        string dir = Entorno.CarpetaNueva();
        string archivo = Entorno.Archivo(dir, "juego_gratis.exe");
        string sha1 = Reputacion.Sha1(archivo)!;
        // DNSAPI_ZONA names a file of records that the lookup reads; each line here is the hash
        // under the lookup zone, a Unix timestamp and a percentage.
        File.AppendAllText(Environment.GetEnvironmentVariable("DNSAPI_ZONA")!, sha1 + ".malware.hash.cymru.com 1700000000 61\n");

        var r = Reputacion.Consultar(sha1);
        Assert.True(r.Conocido);
        Assert.Equal(61, r.Porcentaje);
        // The timestamp is read as Unix seconds and compared in local time.
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1700000000).LocalDateTime, r.UltimaVez);

        var h = Assert.Single(Analizar(ModoAnalisis.Personalizado, dir).Hallazgos);
        Assert.Equal("Malware conocido: juego_gratis.exe", h.Titulo);
        Assert.Equal(Severidad.Critica, h.Severidad);
        Assert.Contains("Es un archivo malicioso conocido: lo detecta el 61 % de los antivirus según el registro de Team Cymru.", h.Motivos);

        // Consultas counts real lookups; with lookups turned off, Consultar reports unknown
        // without adding to the count.
        int consultas = Reputacion.Consultas;
        Reputacion.Habilitada = false;
        try { Assert.False(Reputacion.Consultar(sha1).Conocido); }
        finally { Reputacion.Habilitada = true; }
        Assert.Equal(consultas, Reputacion.Consultas);
    }

    [Fact]
    public void EntradaDeInicio_SeNeutralizaYSeRestaura()
    {
        string exe = Entorno.Archivo(Path.Combine(Util.AppData, "MediaUpdater"), "svch0st.exe");
        // The original bytes are kept to compare against after the restore.
        byte[] bytes = File.ReadAllBytes(exe);
        string comando = "\"" + exe + "\" --silencio";
        using (var k = Registry.CurrentUser.CreateSubKey(Run)) k.SetValue("MediaUpdater", comando);
        try
        {
            // The entry is read back from the Run key by Persistencia.Basicas, and the look-alike
            // name must earn the Neutralizar action.
            var h = Analizador.EvaluarEntrada(Persistencia.Basicas().Single(e => e.Nombre == "MediaUpdater"))!;
            Assert.Equal(Accion.Neutralizar, h.Accion);
            Assert.True(Remediacion.Aplicar(h).Ok);
            Assert.False(File.Exists(exe));
            Assert.Null(Entorno.Valor(Registry.CurrentUser, Run, "MediaUpdater"));

            var respaldos = Cuarentena.Listar().Where(e => e.Motivo == h.Titulo).ToList();
            // Neutralizing leaves two quarantine entries under the finding's title, one for the
            // file and one for the Run value; restoring both brings back the same bytes and the
            // exact command, quotes and argument included.
            Assert.Equal(2, respaldos.Count);
            foreach (var e in respaldos) Cuarentena.Restaurar(e);
            Assert.Equal(bytes, File.ReadAllBytes(exe));
            Assert.Equal(comando, Entorno.Valor(Registry.CurrentUser, Run, "MediaUpdater"));
        }
        finally
        {
            using (var k = Registry.CurrentUser.CreateSubKey(Run)) k.DeleteValue("MediaUpdater", false);
        }
    }

    [Fact]
    public void Cuarentena_ApartaListaRestauraYEliminaParaSiempre()
    {
        string dir = Entorno.CarpetaNueva();
        string archivo = Entorno.Archivo(dir, "crack.exe");
        string carpeta = Path.Combine(dir, "extension");
        string dentro = Entorno.Archivo(carpeta, "fondo.js");
        byte[] bytes = File.ReadAllBytes(dentro);

        // The "cuarentena" data key moves a file and the "carpeta" key moves a whole folder.
        Assert.True(Remediacion.Aplicar(new Hallazgo { Titulo = "Prueba archivo", Accion = Accion.Cuarentena, Datos = { ["cuarentena"] = archivo } }).Ok);
        Assert.True(Remediacion.Aplicar(new Hallazgo { Titulo = "Prueba carpeta", Accion = Accion.Cuarentena, Datos = { ["carpeta"] = carpeta } }).Ok);
        Assert.False(File.Exists(archivo));
        Assert.False(Directory.Exists(carpeta));

        var lista = Cuarentena.Listar();
        var delArchivo = lista.Single(e => e.RutaOriginal == archivo);
        var deCarpeta = lista.Single(e => e.RutaOriginal == carpeta);

        Cuarentena.Restaurar(deCarpeta);
        Assert.Equal(bytes, File.ReadAllBytes(dentro));
        // Eliminar removes an entry for good, so the file stays gone; the restored folder's entry
        // is also absent from the list afterwards.
        Cuarentena.Eliminar(delArchivo);
        Assert.DoesNotContain(Cuarentena.Listar(), e => e.Id == delArchivo.Id || e.Id == deCarpeta.Id);
        Assert.False(File.Exists(archivo));
    }

    [Fact]
    public void Proxy_SeDesactivaYSeRestauraConSusTipos()
    {
        // Quitar y restablecer valores del registro los cubren la autoprueba y PersistenciaTests.
        using (var k = Registry.CurrentUser.CreateSubKey(Internet))
        {
            k.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
            k.SetValue("ProxyServer", "127.0.0.1:8899");
            // Three values are planted so the test can check that remediation sets ProxyEnable to
            // 0 and deletes AutoConfigURL, and that the restore brings back all three.
            k.SetValue("AutoConfigURL", "http://203.0.113.9/proxy.pac");
        }
        try
        {
            int elementos = 0;
            var h = Red.Revisar(new List<string>(), ref elementos).Single(x => x.Accion == Accion.DesactivarProxy);
            Assert.Contains("Todo tu tráfico web pasa por 127.0.0.1:8899.", h.Motivos);
            Assert.True(Remediacion.Aplicar(h).Ok);
            Assert.Equal(0, Entorno.Valor(Registry.CurrentUser, Internet, "ProxyEnable"));
            Assert.Null(Entorno.Valor(Registry.CurrentUser, Internet, "AutoConfigURL"));

            Cuarentena.Restaurar(Cuarentena.Listar().Single(e => e.Tipo == "proxy" && e.Motivo == h.Titulo));
            using var k = Registry.CurrentUser.OpenSubKey(Internet)!;
            // The restore has to keep the value kind, DWord here, not just the value.
            Assert.Equal(RegistryValueKind.DWord, k.GetValueKind("ProxyEnable"));
            Assert.Equal(1, k.GetValue("ProxyEnable"));
            Assert.Equal("127.0.0.1:8899", k.GetValue("ProxyServer"));
            Assert.Equal("http://203.0.113.9/proxy.pac", k.GetValue("AutoConfigURL"));
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(Internet, false); }
    }

    [Fact]
    public void Autoprueba_PasaSusPartesDeArchivoYRegistro()
    {
        // Cinco comprobaciones del archivo y dos por cada uno de los cinco valores; el acceso
        // directo y la firma, que siguen, necesitan Windows.
        var partes = Autoprueba.Ejecutar().Take(15).ToList();
        // Only the first 15 lines are checked, and each one must start with "BIEN".
        Assert.Equal(15, partes.Count);
        Assert.All(partes, l => Assert.StartsWith("BIEN", l));
    }

    [Fact]
    public void Ajustes_SeGuardanYElInicioConWindowsSeRegistra()
    {
        // A non-default Config is saved and loaded again; ignored keys use the same "kind|path"
        // form as finding keys.
        var cfg = new Config { Vigilancia = true, ReputacionEnLinea = false, Ignorados = { @"archivo|c:\x\a.exe" } };
        cfg.Guardar();
        var leida = Config.Cargar();
        Assert.True(leida.Vigilancia);
        Assert.False(leida.ReputacionEnLinea);
        Assert.Equal(cfg.Ignorados, leida.Ignorados);

        Config.RegistrarInicio(true);
        // The Run value is the app's own path in quotes followed by --segundo-plano.
        Assert.Equal("\"" + Util.RutaPropia + "\" --segundo-plano", Entorno.Valor(Registry.CurrentUser, Run, Config.NombreInicio));
        Config.RegistrarInicio(false);
        Assert.Null(Entorno.Valor(Registry.CurrentUser, Run, Config.NombreInicio));
        // Saving a fresh Config puts the default settings back for the tests that follow.
        new Config().Guardar();
    }

    [Fact]
    public void Vigilancia_AvisaUnaVezDeUnaDescargaDisfrazada()
    {
        // The downloads folder must exist before the watcher starts on it.
        Directory.CreateDirectory(Util.Descargas);
        var alertas = new List<Hallazgo>();
        string archivo;
        using (var vigilancia = new Vigilancia())
        {
            // The handler adds under a lock on the list, so each addition made by the watcher is
            // serialized.
            vigilancia.Alerta += h => { lock (alertas) alertas.Add(h); };
            vigilancia.Iniciar();
            archivo = Entorno.Archivo(Util.Descargas, "factura_octubre.pdf.exe");
            // Polls for up to 100 × 200 ms = 20 s for the first alert.
            for (int i = 0; i < 100 && alertas.Count == 0; i++) Thread.Sleep(200);
            // Un poco más, por si la misma descarga avisara dos veces.
            Thread.Sleep(3000);
        }
        File.Delete(archivo);
        // Disposing the watcher stops it, so no alert can arrive after this point; Single then
        // requires that the file produced exactly one alert.
        var alerta = Assert.Single(alertas);
        Assert.Equal("Descarga sospechosa: factura_octubre.pdf.exe", alerta.Titulo);
    }
}
