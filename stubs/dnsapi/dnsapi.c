/*
 * Stand-in for Windows' dnsapi.dll, for running Resguardo's Team Cymru lookups under Mono on
 * Linux (Mono loads libdnsapi.so for "dnsapi.dll"). It is not Windows' DNS client and asks no
 * server: DnsQuery_W answers a TXT query from the zone file named by DNSAPI_ZONA, one
 * "<name> <text>" per line, building each answer in the DNS_RECORD layout that
 * Reputacion.ConsultarDns reads. A name that is not in the zone gets 9003
 * (DNS_ERROR_RCODE_NAME_ERROR), as a name unknown to the server does.
 *
 *   gcc -shared -fPIC -o libdnsapi.so dnsapi.c
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define DNS_TYPE_TEXT 16
#define DNS_ERROR_RCODE_NAME_ERROR 9003

/* DNS_RECORD with TXT data: the two pointers, the type and its fixed fields (16 bytes), then
   the string count and one UTF-16 string pointer per piece. */
typedef struct Registro {
    struct Registro *siguiente;
    uint16_t *nombre;
    uint16_t tipo, largo;
    uint32_t banderas, ttl, reservado;
    uint32_t piezas;
    uint16_t *texto[1];
} Registro;

static uint16_t *Ancho(const char *s)
{
    size_t n = strlen(s);
    uint16_t *w = calloc(n + 1, sizeof *w);
    for (size_t i = 0; i < n; i++) w[i] = (unsigned char)s[i];
    return w;
}

int DnsQuery_W(const uint16_t *nombre, uint16_t tipo, uint32_t opciones, void *extra,
               Registro **resultado, void *reservado)
{
    char buscado[256], linea[1024];
    size_t n = 0;
    Registro **final = resultado;
    *resultado = NULL;
    while (nombre && nombre[n] && n < sizeof buscado - 1) { buscado[n] = (char)nombre[n]; n++; }
    buscado[n] = 0;

    const char *zona = getenv("DNSAPI_ZONA");
    FILE *f = zona ? fopen(zona, "r") : NULL;
    if (!f) return DNS_ERROR_RCODE_NAME_ERROR;
    while (fgets(linea, sizeof linea, f))
    {
        linea[strcspn(linea, "\r\n")] = 0;
        char *texto = strchr(linea, ' ');
        if (!texto) continue;
        *texto++ = 0;
        if (tipo != DNS_TYPE_TEXT || strcasecmp(linea, buscado) != 0) continue;
        Registro *r = calloc(1, sizeof *r);
        r->nombre = Ancho(linea);
        r->tipo = DNS_TYPE_TEXT;
        r->largo = sizeof r->piezas + sizeof r->texto;
        r->piezas = 1;
        r->texto[0] = Ancho(texto);
        *final = r;
        final = &r->siguiente;
    }
    fclose(f);
    return *resultado ? 0 : DNS_ERROR_RCODE_NAME_ERROR;
}

void DnsRecordListFree(Registro *lista, int tipoLiberacion)
{
    while (lista)
    {
        Registro *siguiente = lista->siguiente;
        free(lista->nombre);
        free(lista->texto[0]);
        free(lista);
        lista = siguiente;
    }
}
