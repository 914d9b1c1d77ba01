using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Resguardo.Motor
{
    /// <summary>
    /// Lee y modifica accesos directos (.lnk) a través de WScript.Shell, sin
    /// dependencias externas.
    /// </summary>
    public static class Accesos
    {
        /// <summary>Destino y argumentos de un acceso, o (null, null) si no
        /// puede leerse.</summary>
        public static (string destino, string argumentos) Leer(string lnk)
        {
            // Declared before the try so the finally block can release whichever COM objects were
            // actually created, even if a later step throws.
            object shell = null, acceso = null;
            try
            {
                // Late-bound through the ProgID and dynamic, so no interop assembly is needed; any
                // failure here falls to the catch and yields (null, null).
                shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                dynamic sc = shell;
                dynamic a = sc.CreateShortcut(lnk);
                acceso = a;
                string destino = a.TargetPath;
                string argumentos = a.Arguments;
                // An empty target becomes null so callers test one value; on success the arguments
                // are never null, only possibly empty.
                return (string.IsNullOrEmpty(destino) ? null : destino, argumentos ?? "");
            }
            catch { return (null, null); }
            finally
            {
                // The shortcut is released before the shell that created it; release errors are
                // swallowed so they cannot replace the result already returned.
                if (acceso != null) try { Marshal.FinalReleaseComObject(acceso); } catch { }
                if (shell != null) try { Marshal.FinalReleaseComObject(shell); } catch { }
            }
        }

        /// <summary>Sustituye los argumentos de un acceso directo, dejando
        /// intacto el destino y el resto. Devuelve si se pudo guardar.</summary>
        public static bool CambiarArgumentos(string lnk, string argumentos)
        {
            object shell = null, acceso = null;
            try
            {
                shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                dynamic sc = shell;
                dynamic a = sc.CreateShortcut(lnk);
                acceso = a;
                // Null clears the arguments rather than failing the COM assignment.
                a.Arguments = argumentos ?? "";
                // Only the argument field was assigned, so the target and the other shortcut
                // fields are written back as they were read.
                a.Save();
                return true;
            }
            catch { return false; }
            finally
            {
                if (acceso != null) try { Marshal.FinalReleaseComObject(acceso); } catch { }
                if (shell != null) try { Marshal.FinalReleaseComObject(shell); } catch { }
            }
        }
    }
}
