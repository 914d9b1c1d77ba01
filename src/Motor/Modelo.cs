namespace Resguardo.Motor;

/// <summary>
/// The order matters: findings are sorted and compared by this value, so Critica must stay last.
/// </summary>
public enum Severidad { Info, Baja, Media, Alta, Critica, Aviso = Baja, Importante = Media }

/// <summary>Categorías de lo que Resguardo detecta,
/// tal como se guardan en Hallazgo.Categoria.</summary>
public static class Categorias
{
    /// <summary>
    /// These texts are stored in findings as they are; renaming one changes the saved and displayed
    /// category.
    /// </summary>
    public const string Amenaza = "Amenaza";
    public const string NoDeseado = "Programa no deseado";
    public const string Inicio = "Inicio automático";
    public const string Proceso = "Proceso en ejecución";
    public const string Navegador = "Navegador";
    public const string Red = "Red";
    public const string Configuracion = "Configuración de seguridad";
}

/// <summary>La acción que propone un hallazgo.</summary>
public enum Accion
{
    Ninguna,
    Neutralizar,
    Cuarentena,
    RemediarDefender,
    QuitarValorRegistro,
    RestablecerValorRegistro,
    LimpiarAccesoDirecto,
    QuitarLineasHosts,
    DesactivarProxy,
    Desinstalar,
    ActivarPua,
    ActualizarFirmas,
    QuitarExclusion,
    AbrirSeguridadWindows,
    EliminarConsumidorWmi,
}

/// <summary>Los motores de Resguardo, con los que se etiquetan los hallazgos.</summary>
public static class Motores
{
    public const string Defender = "Motor de Microsoft Defender";
    public const string Reputacion = "Reputación (Team Cymru)";
    public const string Heuristica = "Análisis de comportamiento de Resguardo";
}

public enum EstadoFirma { NoExiste, SinFirma, Valida, Invalida }

/// <summary>Alcance de un análisis.</summary>
public enum ModoAnalisis { Rapido, Completo, Personalizado }
