using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

// The tests share the process's folders, registry and environment, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Resguardo.Tests;

/// <summary>Lo que comparten las pruebas: carpetas nuevas dentro del HOME temporal de tests/run.</summary>
internal static class Entorno
{
    public static string CarpetaNueva()
    {
        string dir = Path.Combine(Path.GetTempPath(), "resguardo-prueba-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Un ejecutable falso con contenido propio, para que su huella no coincida con otra.</summary>
    public static string Archivo(string dir, string nombre)
    {
        string ruta = Path.Combine(dir, nombre);
        Directory.CreateDirectory(Path.GetDirectoryName(ruta));
        File.WriteAllText(ruta, "MZ" + Guid.NewGuid());
        return ruta;
    }

    /// <summary>El archivo de prueba EICAR, escrito en dos trozos para que el código no lo contenga.</summary>
    public static string Eicar(string ruta)
    {
        File.WriteAllText(ruta, @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS" + "-TEST-FILE!$H+H*");
        return ruta;
    }

    /// <summary>Un valor del registro, o null si falta el valor o su clave.</summary>
    public static object? Valor(RegistryKey raiz, string clave, string nombre)
    {
        using var k = raiz.OpenSubKey(clave);
        return k?.GetValue(nombre);
    }
}
