/*
 * Decides whether a file has a trusted Authenticode signature, first through WinVerifyTrust on the
 * file itself and, if it has no embedded signature, by looking for a system catalog that lists its
 * hash. Verificar is the entry point: it builds a cache key and calls Calcular only when the key
 * is not already stored. Calcular maps the wintrust code to Valida, SinFirma or Invalida. When a
 * certificate can be found, LeerFirmante fills in the signer, the organization and EsMicrosoft.
 * The cache is static and shared by all threads, and the shown code only adds entries to it.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32.SafeHandles;

namespace Resguardo.Motor
{
    // ============================================================================================
    // Verificacion de Authenticode usando la API del sistema (wintrust).
    //
    // El mismo criterio que usa Windows al mostrar "Publicado por ..." en un ejecutable: si el
    // binario esta firmado y el certificado es de confianza, se da por bueno. Nada de
    // reimplementar criptografia propia, que es justo donde viven los falsos positivos.
    //
    // No todo binario de Microsoft lleva la firma dentro: muchos van firmados por CATALOGO.
    // Por eso se prueba aparte la pertenencia a un catalogo (CryptCATAdmin*), que es lo que
    // confirmaria igualmente Windows al cargar el fichero.
    // ============================================================================================
    public static class Firmas
    {
        // Codigos de resultado de wintrust.
        private const int TRUST_E_NOSIGNATURE = unchecked((int)0x800B0100);
        /// <summary>
        /// Together with TRUST_E_NOSIGNATURE, these codes are read by Calcular as "no embedded
        /// signature". They send the file to the catalog check instead of marking it Invalida.
        /// </summary>
        private const int TRUST_E_SUBJECT_FORM_UNKNOWN = unchecked((int)0x800B0003);
        private const int TRUST_E_PROVIDER_UNKNOWN = unchecked((int)0x800B0001);
        private const int CRYPT_E_FILE_ERROR = unchecked((int)0x80092003);

        // Cache por ruta+marca de tiempo. Verificar un binario es caro (abre el fichero y
        // calcula hashes).
        private static readonly ConcurrentDictionary<string, InfoFirma> cache =
            new ConcurrentDictionary<string, InfoFirma>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// An empty or missing path returns a new NoExiste result without touching the cache.
        /// Otherwise the key has the form ruta|ticks|True, so rewriting the file changes the ticks
        /// and forces a new verification. The older entry stays in the dictionary. Paths that
        /// differ only in letter case share an entry.
        /// </summary>
        public static InfoFirma Verificar(string ruta, bool probarCatalogo = true)
        {
            if (string.IsNullOrEmpty(ruta) || !System.IO.File.Exists(ruta))
            {
                return new InfoFirma { Estado = EstadoFirma.NoExiste };
            }

            string clave;
            try
            {
                clave = ruta + "|" + System.IO.File.GetLastWriteTimeUtc(ruta).Ticks + "|" + probarCatalogo;
            }
            catch
            {
                // If the timestamp cannot be read, the bare path becomes the key.
                clave = ruta;
            }

            // Under contention ConcurrentDictionary may run Calcular more than once for the same
            // key, but only one result is stored and returned to every caller.
            return cache.GetOrAdd(clave, _ => Calcular(ruta, probarCatalogo));
        }

        /// <summary>
        /// Codigo keeps the raw wintrust result for callers to inspect, whatever Estado ends up as.
        /// </summary>
        private static InfoFirma Calcular(string ruta, bool probarCatalogo)
        {
            var info = new InfoFirma();

            int codigo;
            // An exception during the native call is treated as a missing signature, so the file
            // still gets the catalog check.
            try { codigo = VerificarArchivo(ruta); }
            catch { codigo = TRUST_E_NOSIGNATURE; }
            info.Codigo = codigo;

            // Zero means WinVerifyTrust accepted the embedded signature and its chain.
            if (codigo == 0)
            {
                info.Estado = EstadoFirma.Valida;
                LeerFirmante(ruta, info);
                return info;
            }

            // Sin firma embebida: puede estar firmado por catalogo. Es el caso normal de
            // archivos del sistema que no llevan Authenticode incrustado.
            if (codigo == TRUST_E_NOSIGNATURE || codigo == TRUST_E_SUBJECT_FORM_UNKNOWN
                || codigo == TRUST_E_PROVIDER_UNKNOWN || codigo == CRYPT_E_FILE_ERROR)
            {
                // With probarCatalogo false, a file without an embedded signature goes straight to
                // SinFirma.
                if (probarCatalogo)
                {
                    string catalogo = null;
                    int codCat;
                    try { codCat = VerificarCatalogo(ruta, out catalogo); }
                    catch { codCat = -1; }

                    if (codCat == 0)
                    {
                        info.Estado = EstadoFirma.Valida;
                        info.PorCatalogo = true;
                        // The certificate is read from the .cat file, so Firmante and EsMicrosoft
                        // describe whoever signed the catalog, not the member file.
                        if (catalogo != null)
                        {
                            LeerFirmante(catalogo, info);
                        }
                        return info;
                    }
                }

                // Also reached when the catalog lookup fails or throws.
                info.Estado = EstadoFirma.SinFirma;
                return info;
            }

            // Firma invalida (alterado) u otro fallo serio.
            info.Estado = EstadoFirma.Invalida;
            // Estado is already Invalida here, so LeerFirmante still records the signer name but
            // EsMicrosoft stays false, even for a Microsoft name on a tampered file.
            try { LeerFirmante(ruta, info); } catch { }
            return info;
        }

        /// <summary>
        /// CreateFromSignedFile pulls the signer certificate out of the signed file. Any failure
        /// leaves Firmante, Organizacion and EsMicrosoft untouched. EsMicrosoft is set only when
        /// Estado is Valida and either the organization or the simple name matches one of the
        /// listed Microsoft names through Util.Igual.
        /// </summary>
        private static void LeerFirmante(string ruta, InfoFirma info)
        {
            try
            {
                using (var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(ruta)))
                {
                    info.Firmante = cert.GetNameInfo(X509NameType.SimpleName, false);
                    info.Organizacion = Campo(cert.Subject, "O");

                    info.EsMicrosoft = info.Estado == EstadoFirma.Valida &&
                        (Util.Igual("Microsoft Corporation", info.Organizacion)
                         || Util.Igual("Microsoft Windows", info.Firmante)
                         || Util.Igual("Microsoft Corporation", info.Firmante)
                         || Util.Igual("Microsoft Windows Publisher", info.Firmante));
                }
            }
            catch { /* firma sin certificado legible */ }
        }

        /// <summary>
        /// Returns the first component of the subject whose key matches, with surrounding double
        /// quotes removed, or null if the subject is empty or has no such key. For example,
        /// "CN=Tool, O=Acme, C=US" with campo "O" gives "Acme".
        /// </summary>
        private static string Campo(string sujeto, string campo)
        {
            if (string.IsNullOrEmpty(sujeto)) return null;
            foreach (string parte in sujeto.Split(','))
            {
                string p = parte.Trim();
                // Matching on the key plus "=" keeps "O" from matching "OU=...".
                if (p.StartsWith(campo + "=", StringComparison.OrdinalIgnoreCase))
                {
                    return p.Substring(campo.Length + 1).Trim('"');
                }
            }
            return null;
        }

        // ---------------- wintrust: verificacion directa del fichero ----------------

        private static WINTRUST_DATA NuevoDatos(uint eleccion, IntPtr info)
        {
            // With WTD_STATEACTION_IGNORE, no state handle is kept after the call, so callers have
            // nothing to close. cbStruct must equal the managed size of the struct.
            return new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = WTD_UI_NONE,
                // No consultar revocacion: en equipos sin internet vuelve lento y no aporta nada
                // para nuestro proposito, que es reconocer software conocido.
                fdwRevocationChecks = WTD_REVOKE_NONE,
                dwUnionChoice = eleccion,
                pInfo = info,
                dwStateAction = WTD_STATEACTION_IGNORE,
                dwProvFlags = WTD_REVOCATION_CHECK_NONE | WTD_CACHE_ONLY_URL_RETRIEVAL
            };
        }

        /// <summary>
        /// The path string and the file-info struct are copied into unmanaged memory because
        /// WINTRUST_DATA only carries pointers. Both are freed in finally once WinVerifyTrust has
        /// returned. pInfo is checked against Zero because the allocation can throw before it is
        /// assigned.
        /// </summary>
        private static int VerificarArchivo(string ruta)
        {
            IntPtr pRuta = Marshal.StringToHGlobalUni(ruta);
            IntPtr pInfo = IntPtr.Zero;
            try
            {
                var infoArchivo = new WINTRUST_FILE_INFO
                {
                    cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                    pcwszFilePath = pRuta
                };
                pInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
                Marshal.StructureToPtr(infoArchivo, pInfo, false);

                var datos = NuevoDatos(WTD_CHOICE_FILE, pInfo);
                // The returned value is passed unchanged to Calcular: 0 for trusted, otherwise a
                // wintrust error code.
                return WinVerifyTrust(new IntPtr(-1), VERIFY_V2, ref datos);
            }
            finally
            {
                if (pInfo != IntPtr.Zero) Marshal.FreeHGlobal(pInfo);
                Marshal.FreeHGlobal(pRuta);
            }
        }

        // ---------------- wintrust: pertenencia a catalogo ----------------
        //
        // Se replica el flujo de Win32: hash del fichero en SHA256 y en SHA1 (los catalogos
        // antiguos son SHA1 y los nuevos SHA256), busqueda del catalogo que lo contiene y
        // verificacion del conjunto.

        private static int VerificarCatalogo(string ruta, out string catalogo)
        {
            // Tries SHA256 first and then SHA1. For each, it acquires an admin context, hashes the
            // file, finds a catalog holding that hash and verifies the file against that catalog.
            // The first success returns 0 along with the catalog path. If neither succeeds, it
            // returns -1. Exceptions inside one attempt are swallowed, so SHA1 is still tried
            // after a SHA256 failure.
            catalogo = null;

            foreach (string algoritmo in new[] { "SHA256", "SHA1" })
            {
                IntPtr hCatAdmin;
                if (!CryptCATAdminAcquireContext2(out hCatAdmin, IntPtr.Zero, algoritmo, IntPtr.Zero, 0))
                {
                    continue;
                }

                try
                {
                    byte[] hash;
                    uint cbHash = 0;
                    // Sharing ReadWrite and Delete lets the hash be computed while other processes
                    // hold the file open.
                    using (var stream = new System.IO.FileStream(ruta,
                        System.IO.FileMode.Open, System.IO.FileAccess.Read,
                        System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete))
                    {
                        // The first call passes a null buffer only to learn the hash size. A size
                        // of zero or above 128 bytes skips this algorithm.
                        CryptCATAdminCalcHashFromFileHandle2(hCatAdmin, stream.SafeFileHandle, ref cbHash, null, 0);
                        if (cbHash == 0 || cbHash > 128)
                        {
                            // This continue leaves the using block and the try, so the stream is
                            // closed and the finally still releases hCatAdmin.
                            continue;
                        }

                        hash = new byte[cbHash];
                        if (!CryptCATAdminCalcHashFromFileHandle2(hCatAdmin, stream.SafeFileHandle, ref cbHash, hash, 0))
                        {
                            continue;
                        }
                    }

                    // Only the first catalog found for the hash is checked, because the
                    // previous-context argument is zero.
                    IntPtr hCatInfo = CryptCATAdminEnumCatalogFromHash(hCatAdmin, hash, cbHash, 0, IntPtr.Zero);
                    if (hCatInfo == IntPtr.Zero)
                    {
                        continue;
                    }

                    try
                    {
                        var infoCat = new CATALOG_INFO { cbStruct = (uint)Marshal.SizeOf<CATALOG_INFO>() };
                        if (!CryptCATCatalogInfoFromContext(hCatInfo, ref infoCat, 0))
                        {
                            continue;
                        }

                        // The member tag is the hash in uppercase hex with no separators. For
                        // example, bytes 0A 1B produce "0A-1B" from BitConverter, and removing the
                        // dashes gives "0A1B".
                        string tag = BitConverter.ToString(hash).Replace("-", "");
                        IntPtr pCat = Marshal.StringToHGlobalUni(infoCat.wszCatalogFile);
                        IntPtr pTag = Marshal.StringToHGlobalUni(tag);
                        IntPtr pMiembro = Marshal.StringToHGlobalUni(ruta);
                        IntPtr pHash = Marshal.AllocHGlobal(hash.Length);
                        IntPtr pInfo = IntPtr.Zero;
                        try
                        {
                            Marshal.Copy(hash, 0, pHash, hash.Length);

                            var infoCatalogo = new WINTRUST_CATALOG_INFO
                            {
                                cbStruct = (uint)Marshal.SizeOf<WINTRUST_CATALOG_INFO>(),
                                pcwszCatalogFilePath = pCat,
                                pcwszMemberTag = pTag,
                                pcwszMemberFilePath = pMiembro,
                                pbCalculatedFileHash = pHash,
                                cbCalculatedFileHash = cbHash,
                                hCatAdmin = hCatAdmin
                            };

                            // The catalog struct holds pointers to pCat, pTag, pMiembro and pHash,
                            // so all of them must stay allocated until WinVerifyTrust returns.
                            pInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_CATALOG_INFO>());
                            Marshal.StructureToPtr(infoCatalogo, pInfo, false);

                            var datos = NuevoDatos(WTD_CHOICE_CATALOG, pInfo);
                            int codigo = WinVerifyTrust(new IntPtr(-1), VERIFY_V2, ref datos);

                            if (codigo == 0)
                            {
                                // The catalog path is handed back so Calcular can read the signer
                                // certificate from the catalog.
                                catalogo = infoCat.wszCatalogFile;
                                return 0;
                            }
                        }
                        finally
                        {
                            // Runs on success and on failure. pInfo is the only block that may
                            // still be unallocated at this point.
                            if (pInfo != IntPtr.Zero) Marshal.FreeHGlobal(pInfo);
                            Marshal.FreeHGlobal(pHash);
                            Marshal.FreeHGlobal(pMiembro);
                            Marshal.FreeHGlobal(pTag);
                            Marshal.FreeHGlobal(pCat);
                        }
                    }
                    finally
                    {
                        // The catalog context is released before the admin context, including when
                        // the code exits through continue or return.
                        CryptCATAdminReleaseCatalogContext(hCatAdmin, hCatInfo, 0);
                    }
                }
                catch { }
                finally
                {
                    CryptCATAdminReleaseContext(hCatAdmin, 0);
                }
            }

            // Neither SHA256 nor SHA1 matched a catalog that verifies.
            return -1;
        }

        // ---------------- firmas: wintrust.dll ----------------

        private static readonly Guid VERIFY_V2 = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");

        /// <summary>
        /// Revocation checks are disabled both in fdwRevocationChecks and in the provider flags.
        /// The cache-only URL flag keeps wintrust from fetching anything over the network.
        /// </summary>
        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_NONE = 0;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_CHOICE_CATALOG = 2;
        private const uint WTD_STATEACTION_IGNORE = 0;
        private const uint WTD_REVOCATION_CHECK_NONE = 0x10;
        private const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 0x1000;

        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WINTRUST_DATA pWVTData);

        /// <summary>
        /// CharSet.Unicode makes the algorithm name "SHA256" or "SHA1" reach the function as a wide
        /// string.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptCATAdminAcquireContext2(out IntPtr phCatAdmin, IntPtr pgSubsystem, string pwszHashAlgorithm, IntPtr pStrongHashPolicy, uint dwFlags);

        /// <summary>
        /// Taking SafeFileHandle keeps the stream's handle alive for the duration of the native
        /// call.
        /// </summary>
        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern bool CryptCATAdminCalcHashFromFileHandle2(IntPtr hCatAdmin, SafeFileHandle hFile, ref uint pcbHash, [In, Out] byte[] pbHash, uint dwFlags);

        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern IntPtr CryptCATAdminEnumCatalogFromHash(IntPtr hCatAdmin, byte[] pbHash, uint cbHash, uint dwFlags, IntPtr phPrevCatInfo);

        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern bool CryptCATCatalogInfoFromContext(IntPtr hCatInfo, ref CATALOG_INFO psCatInfo, uint dwFlags);

        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern bool CryptCATAdminReleaseCatalogContext(IntPtr hCatAdmin, IntPtr hCatInfo, uint dwFlags);

        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern bool CryptCATAdminReleaseContext(IntPtr hCatAdmin, uint dwFlags);

        // ================================================================================
        //  Estructuras nativas
        //
        //  Aqui viven los tamanos y el orden exacto de los campos del Win32 SDK. CADA UNO
        //  DE ELLOS IMPORTA: donde el SDK pide punteros (HANDLE) van IntPtr, para que el
        //  relleno en 64 bits coincida con el nativo.
        // ================================================================================

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CATALOG_INFO
        {
            /// <summary>
            /// wszCatalogFile is an inline buffer of 260 wide characters. cbStruct must be set
            /// before CryptCATCatalogInfoFromContext fills it.
            /// </summary>
            public uint cbStruct;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string wszCatalogFile;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_CATALOG_INFO
        {
            public uint cbStruct;
            public uint dwCatalogVersion;
            public IntPtr pcwszCatalogFilePath;
            public IntPtr pcwszMemberTag;
            public IntPtr pcwszMemberFilePath;
            /// <summary>
            /// hMemberFile and pcCatalogContext are never assigned, so they stay zero and the
            /// member is identified only by its path, tag and hash.
            /// </summary>
            public IntPtr hMemberFile;
            public IntPtr pbCalculatedFileHash;
            public uint cbCalculatedFileHash;
            public IntPtr pcCatalogContext;
            public IntPtr hCatAdmin;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pInfo;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public IntPtr pcwszFilePath;
            /// <summary>
            /// Only pcwszFilePath is set. hFile and pgKnownSubject stay zero, so the file is
            /// identified by its path alone.
            /// </summary>
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }
    }
}
