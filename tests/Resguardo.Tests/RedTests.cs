/*
 * Tests for the network and cleanup checks: hosts file edits, closing processes by file path, and
 * uninstalling an unwanted program found in the registry's uninstall list. Each test builds its
 * own input, such as a hosts file, copies of sleep, or an uninstall key under the current user. It
 * runs the scanner, hands the finding to Remediacion.Aplicar and then checks the disk, the
 * processes or a marker file. The hosts test also restores the quarantine entry and expects the
 * file back byte for byte, line for line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Resguardo.Motor;
using Xunit;

namespace Resguardo.Tests;

/// <summary>El archivo hosts, el cierre de procesos y los programas no deseados instalados.</summary>
public class RedTests
{
    [Fact]
    public void Hosts_InformaDesviosYBloqueos_QuitaEsasLineasYSeRestaura()
    {
        // Under Mono Util.System32 is the relative "System32", so hosts lives under the current folder.
        string antes = Environment.CurrentDirectory;
        // The current directory is shared by the whole process, so the finally block must put it
        // back or later tests would resolve relative paths against this folder.
        Environment.CurrentDirectory = Entorno.CarpetaNueva();
        try
        {
            Directory.CreateDirectory(Path.Combine("System32", "drivers", "etc"));
            string banco = "203.0.113.9   www.mibanco.com   mibanco.com";
            string antivirus = "0.0.0.0 www.kaspersky.com # bloqueado";
            string[] original =
            {
                "# 203.0.113.9 comentada.com",
                "",
                "127.0.0.1       localhost",
                "::1             localhost",
                banco,
                "0.0.0.0 anuncios.example.net",
                antivirus,
            };
            File.WriteAllLines(Red.RutaHosts, original);

            var avisos = new List<string>();
            int elementos = 0;
            var h = Red.Revisar(avisos, ref elementos).Single(x => x.Clave == "red|hosts");
            Assert.Equal(banco + "\n" + antivirus, h.Dato("lineas"));
            Assert.Equal(Severidad.Alta, h.Severidad);
            Assert.Equal(2, h.Motivos.Count);
            // elementos is counted through ref and must cover at least every line of the file,
            // seven here.
            Assert.True(elementos >= original.Length);
            Assert.Empty(avisos);

            Assert.True(Remediacion.Aplicar(h).Ok);
            // Remediation drops just the two reported lines and keeps the rest, blank and
            // commented lines included, in their original order.
            Assert.Equal(original.Where(l => l != banco && l != antivirus), File.ReadAllLines(Red.RutaHosts));

            // Single throws unless exactly one hosts entry carries this finding's title as its
            // Motivo.
            Cuarentena.Restaurar(Cuarentena.Listar().Single(e => e.Tipo == "hosts" && e.Motivo == h.Titulo));
            Assert.Equal(original, File.ReadAllLines(Red.RutaHosts));
        }
        finally { Environment.CurrentDirectory = antes; }
    }

    [Fact]
    public void Cerrar_TerminaSoloLosProcesosDeEseArchivo()
    {
        // Two copies of sleep with the same name in different folders: only the one asked for ends.
        string uno = Path.Combine(Entorno.CarpetaNueva(), "dormir");
        string otro = Path.Combine(Entorno.CarpetaNueva(), "dormir");
        // Both copies share the file name "dormir", so closing by process name alone would end
        // both; the assertions require matching on the full path.
        File.Copy("/bin/sleep", uno);
        File.Copy("/bin/sleep", otro);
        using var p1 = Process.Start(uno, "60");
        using var p2 = Process.Start(otro, "60");
        try
        {
            // The pause gives both processes time to start before Cerrar looks for them.
            Thread.Sleep(300);
            Procesos.Cerrar(uno);
            // The check runs right after Cerrar returns, so the process must already have exited
            // by then.
            Assert.True(p1.HasExited);
            Assert.False(p2.HasExited);
        }
        finally
        {
            // Kill on a process that has already exited can throw, so each call swallows its
            // exception.
            try { p1.Kill(); } catch { }
            try { p2.Kill(); } catch { }
        }
    }

    [Fact]
    public void WaveBrowserInstalado_SeInformaYAbreSuDesinstalador()
    {
        const string clave = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ResguardoPruebaWave";
        string dir = Entorno.CarpetaNueva();
        string script = Path.Combine(dir, "desinstalar.sh");
        string marca = Path.Combine(dir, "marca");
        // The fake uninstaller writes its arguments into marca, which shows that it ran and what
        // it was given.
        File.WriteAllText(script, "echo \"$@\" > \"" + marca + "\"\n");
        using (var k = Registry.CurrentUser.CreateSubKey(clave))
        {
            k.SetValue("DisplayName", "Wave Browser");
            k.SetValue("InstallLocation", dir);
            k.SetValue("UninstallString", "/bin/sh \"" + script + "\" --silencioso");
        }
        try
        {
            int elementos = 0;
            var h = Programas.Revisar(ref elementos).First(x => x.Clave == "programa|wave browser");
            Assert.Equal("Wave Browser está instalado", h.Titulo);
            Assert.Equal(new[] { "Navegador que se instala con engaños y cambia tu buscador." }, h.Motivos);
            // Archivo is expected to come from InstallLocation.
            Assert.Equal(dir, h.Archivo);
            Assert.Equal(Accion.Desinstalar, h.Accion);

            Assert.True(Remediacion.Aplicar(h).Ok);
            // The uninstaller runs on its own, so this polls for up to 50 × 100 ms = 5 s for the
            // marker, then waits 100 ms more so echo finishes writing before the read.
            for (int i = 0; i < 50 && !File.Exists(marca); i++) Thread.Sleep(100);
            Thread.Sleep(100);
            Assert.Equal("--silencioso", File.ReadAllText(marca).Trim());
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(clave, false); }
    }
}
