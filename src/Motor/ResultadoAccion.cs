namespace Resguardo.Motor;

/// <summary>Resultado de aplicar una acción: qué se hizo y si hubo que pedir admin.</summary>
public sealed class ResultadoAccion
{
    public bool Ok { get; set; }
    public string Mensaje { get; set; }
    public bool RequiereAdmin { get; set; }

    public static ResultadoAccion Bien(string m) => new() { Ok = true, Mensaje = m };
    public static ResultadoAccion Mal(string m) => new() { Ok = false, Mensaje = m };
    /// <summary>
    /// RequiereAdmin keeps a permission problem apart from any other failure. Ok stays false.
    /// </summary>
    public static ResultadoAccion Admin() =>
        new() { Ok = false, RequiereAdmin = true, Mensaje = "Hace falta abrir Resguardo como administrador." };
}
