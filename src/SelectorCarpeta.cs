using System.Windows;
using System.Windows.Interop;
using Forms = System.Windows.Forms;

namespace Resguardo;

/// <summary>El selector de carpetas de Windows, con la ventana de Resguardo como dueña.</summary>
public static class SelectorCarpeta
{
    /// <summary>La carpeta elegida, o null si se canceló.</summary>
    public static string? Elegir(Window dueno, string descripcion)
    {
        using var dialogo = new Forms.FolderBrowserDialog { Description = descripcion, ShowNewFolderButton = false };
        var propietario = new Forms.NativeWindow();
        propietario.AssignHandle(new WindowInteropHelper(dueno).Handle);
        try { return dialogo.ShowDialog(propietario) == Forms.DialogResult.OK ? dialogo.SelectedPath : null; }
        finally { propietario.ReleaseHandle(); }
    }
}
