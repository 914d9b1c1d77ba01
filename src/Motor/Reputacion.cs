using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;

namespace Resguardo.Motor;

/// <summary>Lo que dice el servicio de reputación de un archivo a partir de su huella.</summary>
public sealed class ResultadoReputacion
{
    /// <summary>El servicio tiene registrada la huella.</summary>
    public bool Conocido { get; set; }
    /// <summary>Porcentaje que da el servicio; 0 cuando no se sabe.</summary>
    public int Porcentaje { get; set; }
    /// <summary>
    /// Set only when Conocido is true; otherwise it keeps its default value.
    /// </summary>
    public DateTime UltimaVez { get; set; }
    /// <summary>No se pudo preguntar (sin red, o el servicio no respondió).</summary>
    public bool Error { get; set; }
}

/// <summary>Consulta por DNS el registro de huellas de malware de Team Cymru y recuerda
/// la respuesta durante la sesión.</summary>
/// <remarks>
/// El servicio responde por DNS, sin web ni API key, y solo con la huella (nunca el archivo).
/// &quot;No aparece&quot; no es un error: solo quiere decir que el servicio no lo conoce.
/// </remarks>
public static class Reputacion
{
    private const ushort DNS_TYPE_TEXT = 16;
    private const int DNS_ERROR_RCODE_NAME_ERROR = 9003;
    private const int DNS_INFO_NO_RECORDS = 9501;

    /// <summary>
    /// Comparison ignores case, so upper- and lowercase hex of the same hash share one entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ResultadoReputacion> cache =
        new(StringComparer.OrdinalIgnoreCase);
    private static int consultas;

    /// <summary>Consultas que se han lanzado esta sesión (incluye las que fallaron).</summary>
    public static int Consultas => consultas;

    /// <summary>Si está desactivada, no se consulta nada.</summary>
    public static bool Habilitada { get; set; } = true;

    /// <summary>Huella de un archivo, o <c>null</c> si no se pudo leer.</summary>
    public static string? Sha1(string ruta) => Hash(ruta, SHA1.Create());
    public static string? Sha256(string ruta) => Hash(ruta, SHA256.Create());

    /// <summary>
    /// Lee el archivo por bloques, sin cargarlo entero en memoria.
    /// </summary>
    private static string? Hash(string ruta, HashAlgorithm alg)
    {
        try
        {
            // The algorithm is disposed along with the stream.
            using (alg)
            using (var fs = new FileStream(ruta, FileMode.Open, FileAccess.Read,
                       FileShare.ReadWrite | FileShare.Delete, 64 * 1024))
            {
                return Util.Hex(alg.ComputeHash(fs));
            }
        }
        catch { return null; }   // bloqueado del todo, o desapareció: no hay huella
    }

    /// <summary>
    /// Pregunta por una huella SHA-1 y <b>recuerda la respuesta mientras el programa esté
    /// abierto</b>, acertada o no.
    /// </summary>
    public static ResultadoReputacion Consultar(string sha1)
    {
        if (!Habilitada || string.IsNullOrEmpty(sha1))
            return new ResultadoReputacion();

        // Failed lookups are cached too, so they aren't retried this session. GetOrAdd can run the
        // factory twice under contention, and then Consultas counts both runs.
        return cache.GetOrAdd(sha1, h =>
        {
            Interlocked.Increment(ref consultas);
            return ConsultarDns(h + ".malware.hash.cymru.com");
        });
    }

    /// <summary>
    /// Pide el registro TXT del nombre, con el formato "&lt;momento&gt; &lt;porcentaje&gt;".
    /// Si el nombre no existe o no tiene registros, el servicio no lo conoce.
    /// </summary>
    private static ResultadoReputacion ConsultarDns(string nombre)
    {
        var r = new ResultadoReputacion();
        IntPtr lista = IntPtr.Zero;
        try
        {
            int error = DnsQuery(nombre, DNS_TYPE_TEXT, 0, IntPtr.Zero, out lista, IntPtr.Zero);
            // An unknown name or no records means the service doesn't list the hash. That is not
            // an error.
            if (error == DNS_ERROR_RCODE_NAME_ERROR || error == DNS_INFO_NO_RECORDS)
                return r;                               // no lo conoce: no es una respuesta mala
            if (error != 0) { r.Error = true; return r; }

            // Estructura DNS_RECORD: puntero al siguiente registro y al nombre, luego el tipo;
            // los datos empiezan 16 bytes después del tipo. Para un TXT: la cuenta de piezas
            // y, a continuación, un puntero por pieza.
            int desplazamientoTipo = 2 * IntPtr.Size;
            // With 8-byte pointers the type sits at offset 16 and the data at 32. With 4-byte
            // pointers they sit at 8 and 24.
            int desplazamientoDatos = 2 * IntPtr.Size + 16;
            // The first field of each record points to the next one; zero ends the list.
            for (IntPtr registro = lista; registro != IntPtr.Zero;
                 registro = Marshal.ReadIntPtr(registro))
            {
                ushort tipo = (ushort)Marshal.ReadInt16(registro, desplazamientoTipo);
                if (tipo != DNS_TYPE_TEXT) continue;
                int piezas = Marshal.ReadInt32(registro, desplazamientoDatos);
                for (int i = 0; i < piezas; i++)
                {
                    // The pointer to piece i sits right after the count. With 8-byte pointers,
                    // piece 0 is at 40 and piece 1 at 48.
                    string linea = Marshal.PtrToStringUni(
                        Marshal.ReadIntPtr(registro, desplazamientoDatos + IntPtr.Size + i * IntPtr.Size)) ?? "";
                    // For a text like "100 45", momento is 100 and porcentaje is 45. Texts that
                    // don't parse are skipped.
                    string[] partes = linea.Split(' ');
                    if (partes.Length >= 2 && long.TryParse(partes[0], out long momento)
                        && int.TryParse(partes[1], out int porcentaje))
                    {
                        r.Conocido = true;
                        r.Porcentaje = porcentaje;
                        // The first field counts seconds since the Unix epoch, shown here in local
                        // time.
                        r.UltimaVez = DateTimeOffset.FromUnixTimeSeconds(momento).LocalDateTime;
                        return r;
                    }
                }
            }
            return r;    // registro ausente o ilegible: el servicio no dice nada
        }
        catch { r.Error = true; return r; }
        finally { if (lista != IntPtr.Zero) DnsRecordListFree(lista, 1); }
    }

    [DllImport("dnsapi.dll", EntryPoint = "DnsQuery_W", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int DnsQuery(string pszName, ushort wType, uint options,
        IntPtr pExtra, out IntPtr ppQueryResults, IntPtr pReserved);

    [DllImport("dnsapi.dll")]
    private static extern void DnsRecordListFree(IntPtr pRecordList, int freeType);
}
