/*
 * Tests for single engine rules: scoring one startup entry, reading threats from a Defender scan
 * of a folder, and the reply for findings that cannot be fixed automatically. EvaluarEntrada is
 * called directly with hand-built EntradaInicio values, and Defender.Analizar runs on a folder
 * holding two EICAR test files and one clean file.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Resguardo.Motor;
using Xunit;

namespace Resguardo.Tests;

/// <summary>Las reglas del motor en las que se apoyan los análisis y las acciones.</summary>
public class ReglasTests
{
    [Fact]
    public void EvaluarEntrada_RebajaLaDesactivadaDescartaLoQueFaltaYMiraLaDllCargada()
    {
        string dir = Entorno.CarpetaNueva();
        string imitador = Entorno.Archivo(dir, "svch0st.exe");
        // The same look-alike command is scored once active and once disabled, and the disabled
        // one must score strictly lower.
        var activa = Analizador.EvaluarEntrada(new EntradaInicio { Origen = "registro", Tipo = "Registro", Nombre = "A", Comando = imitador })!;
        var apagada = Analizador.EvaluarEntrada(new EntradaInicio { Origen = "registro", Tipo = "Registro", Nombre = "B", Comando = imitador, Desactivada = true })!;
        Assert.True(activa.Severidad >= Severidad.Media);
        Assert.True(apagada.Severidad < activa.Severidad);
        Assert.Contains("Ahora mismo está desactivada.", apagada.Motivos);

        var falta = new EntradaInicio { Origen = "registro", Tipo = "Registro", Nombre = "C", Comando = Path.Combine(dir, "borrado.exe") };
        // A command whose file does not exist gives no finding by default; passing true as the
        // second argument yields a "new startup program" finding instead.
        Assert.Null(Analizador.EvaluarEntrada(falta));
        Assert.StartsWith("Nuevo programa al iniciar Windows", Analizador.EvaluarEntrada(falta, true)!.Titulo);

        string dll = Entorno.Archivo(dir, "ayuda.dll");
        // For a rundll32 command, the DLL path before the comma becomes both the reported file and
        // the quarantine target.
        var cargada = Analizador.EvaluarEntrada(new EntradaInicio { Origen = "registro", Tipo = "Registro", Nombre = "D", Comando = "rundll32.exe " + dll + ",Inicio" }, true)!;
        Assert.Equal(dll, cargada.Archivo);
        Assert.Equal(dll, cargada.Dato("cuarentena"));
    }

    [Fact]
    public void DefenderAnalizar_LeeCadaAmenazaConSuArchivoSinBorrarlos()
    {
        string dir = Entorno.CarpetaNueva();
        // The test file is detected whatever its extension, .com or .txt.
        string uno = Entorno.Eicar(Path.Combine(dir, "uno.com"));
        string dos = Entorno.Eicar(Path.Combine(dir, "dos.txt"));
        File.WriteAllText(Path.Combine(dir, "limpio.txt"), "hola");

        var amenazas = Defender.Analizar(dir, CancellationToken.None);
        // Paths are sorted so scan order does not matter; "dos" sorts before "uno".
        Assert.Equal(new[] { dos, uno }, amenazas.Select(a => a.Archivo).OrderBy(a => a));
        Assert.All(amenazas, a => Assert.Equal("Virus:DOS/EICAR_Test_File", a.Nombre));
        // Analizar only reports, so both files must still be on disk.
        Assert.True(File.Exists(uno) && File.Exists(dos));
    }

    [Fact]
    public void Remediacion_LoQueNoSePuedeAutomatizarSeDiceAMano()
    {
        // Accion.Ninguna can't be applied: Ok is false and the message is the fixed prefix
        // followed by AccionTexto.
        var r = Remediacion.Aplicar(new Hallazgo { Accion = Accion.Ninguna, AccionTexto = "Revisa qué lo lanzó" });
        Assert.False(r.Ok);
        Assert.Equal("Esto se resuelve a mano: Revisa qué lo lanzó", r.Mensaje);
    }
}
