using System;
using System.IO;
using System.Text;
using Resguardo.Motor;
using Xunit;

namespace Resguardo.Tests;

public class LineaYHeuristicaTests
{
    [Fact]
    public void Analizar_separa_programa_y_argumentos_como_Windows()
    {
        var d = Entorno.CarpetaNueva();
        string app = Entorno.Archivo(d, "Mi App/app.exe");
        Assert.Null(Linea.Analizar("  "));

        var c = Linea.Analizar($"\"{app}\" /S");
        Assert.Equal((app, "/S"), (c.Ejecutable, c.Argumentos));
        Assert.Equal("", Linea.Analizar($"\"{app}\"").Argumentos);

        // Sin comillas gana el primer prefijo que existe, también sin ".exe".
        c = Linea.Analizar($"{d}/Mi App/app -x y");
        Assert.Equal((app, "-x y"), (c.Ejecutable, c.Argumentos));
        Assert.Equal($"{d}/Otra", Linea.Analizar($"{d}/Otra App/b.exe").Ejecutable);

        Environment.SetEnvironmentVariable("RESGUARDO_PRUEBA", d);
        try { Assert.Equal(app, Linea.Analizar(@"\??\%RESGUARDO_PRUEBA%/Mi App/app.exe").Ejecutable); }
        finally { Environment.SetEnvironmentVariable("RESGUARDO_PRUEBA", null); }
    }

    [Fact]
    public void Analizar_busca_en_el_PATH_y_ve_la_carga_de_los_anfitriones()
    {
        var d = Entorno.CarpetaNueva();
        string rundll = Entorno.Archivo(d, "rundll32.exe"), dll = Entorno.Archivo(d, "x y/lib.dll"), hta = Entorno.Archivo(d, "a.hta");
        string path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", d + Path.PathSeparator + path);
        try
        {
            var c = Linea.Analizar($"rundll32 \"{dll}\",Entrada 1");
            Assert.Equal((rundll, dll), (c.Ejecutable, c.Carga));
            Assert.Equal(hta, Linea.Analizar($"mshta {hta}").Carga);
            Assert.Null(Linea.Analizar("mshta https://malo.example/a.hta").Carga);
            Assert.Null(Linea.Analizar(@"rundll32 javascript:""\..\mshtml,RunHTMLApplication """).Carga);
            Assert.Equal(hta, Linea.Analizar($"powershell -NoProfile -File \"{hta}\"").Carga);
            Assert.Null(Linea.Analizar("notepad a.txt").Carga);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public void EvaluarArchivo_nombre_imitado_y_archivo_que_falta()
    {
        // A una letra de un programa de Windows, o con su nombre exacto fuera de Windows; a dos, no.
        int Puntos(string nombre) => Heuristica.EvaluarArchivo(Entorno.Archivo(Util.AppData, "WinHelper/" + nombre), true, false).Puntos;
        Assert.Equal((60, 60, 10), (Puntos("svch0st.exe"), Puntos("svchost.exe"), Puntos("svchost32.exe")));
        Assert.Contains("Su nombre imita al de svchost.exe, un programa de Windows.",
            Heuristica.EvaluarArchivo(Path.Combine(Util.AppData, "WinHelper", "svch0st.exe"), true, false).Motivos);

        var falta = Heuristica.EvaluarArchivo(Path.Combine(Util.AppData, "WinHelper", "borrado.exe"), true, true);
        Assert.True(falta.Falta);
        Assert.Equal(new[] { "El archivo ya no existe." }, falta.Motivos);
    }

    [Fact]
    public void EvaluarComando_powershell_codificado_con_descarga_es_Alta()
    {
        string b64 = Convert.ToBase64String(Encoding.Unicode.GetBytes("IEX (New-Object Net.WebClient).DownloadString('http://malo.example/p')"));
        var e = new Evaluacion();
        Heuristica.EvaluarComando(Linea.Analizar("powershell.exe -w hidden -enc " + b64), e);
        Assert.Equal(Severidad.Alta, Heuristica.SeveridadDe(e.Puntos));
        Assert.Equal(new[]
        {
            "Ejecuta PowerShell con un comando escondido en Base64.", "Abre PowerShell en una ventana oculta.",
            "Descarga algo de internet cada vez que se ejecuta.",
        }, e.Motivos);

        // Un Base64 roto no se decodifica; sin PowerShell, las mismas opciones no cuentan.
        e = new Evaluacion();
        Heuristica.EvaluarComando(Linea.Analizar("pwsh -ExecutionPolicy Bypass -e !!no-es-base64!!"), e);
        Assert.Equal(60, e.Puntos);
        e = new Evaluacion();
        Heuristica.EvaluarComando(Linea.Analizar("notepad.exe -w hidden -enc " + b64), e);
        Assert.Equal(0, e.Puntos);
    }

    [Fact]
    public void EvaluarComando_navegador_puntua_lo_que_LimpiarArgumentos_quita()
    {
        string args = "--profile-directory=Default --load-extension=\"mi ext\" --proxy-pac-url=http://p.example/a.pac https://buscador.example";
        var e = new Evaluacion();
        Heuristica.EvaluarComando(new Comando { Ejecutable = "chrome.exe", Argumentos = args }, e);
        Assert.Equal(95, e.Puntos);

        string limpios = Navegadores.LimpiarArgumentos(args);
        Assert.Equal("--profile-directory=Default", limpios);
        e = new Evaluacion();
        Heuristica.EvaluarComando(new Comando { Ejecutable = "msedge.exe", Argumentos = limpios }, e);
        Assert.Equal(0, e.Puntos);
    }

    [Fact]
    public void SeveridadDe_respeta_los_tramos()
    {
        var tramos = new[] { (24, Severidad.Info), (25, Severidad.Baja), (49, Severidad.Baja), (50, Severidad.Media),
            (79, Severidad.Media), (80, Severidad.Alta), (119, Severidad.Alta), (120, Severidad.Critica) };
        foreach (var (puntos, severidad) in tramos) Assert.Equal(severidad, Heuristica.SeveridadDe(puntos));
    }
}
