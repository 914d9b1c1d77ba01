/*
 * Shows a modal question in a borderless window styled from the application resources and returns
 * whether the confirm button was pressed. The click handlers share the local resultado. Only the
 * confirm click sets it to true, so cancelling, pressing Escape or closing the window any other
 * way returns false. Passing null for no leaves a single acknowledge button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;

namespace Resguardo;

/// <summary>
/// Pregunta con el estilo de Resguardo: ventana sin marco, con los botones abajo a la derecha.
/// </summary>
public static class Dialogo
{
    /// <summary>Muestra la pregunta y devuelve si se pulsó el botón <paramref name="si"/>.</summary>
    public static bool Preguntar(Window? dueno, string titulo, string texto,
        string si, string? no = "Cancelar")
    {
        var r = Application.Current.Resources;
        var ventana = new Window
        {
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.Height,
            Width = 470,
            ShowInTaskbar = false,
            Background = (Brush)r["Superficie"],
            Foreground = (Brush)r["Texto"],
            FontFamily = (System.Windows.Media.FontFamily)r["Fuente"],
            FontSize = 14,
            UseLayoutRounding = true,
            Title = titulo
        };
        // An owner is set only when it is visible. A hidden main window, for example after
        // starting with --segundo-plano, cannot own a dialog, so the dialog is centered on the
        // screen instead.
        if (dueno is { IsVisible: true }) { ventana.Owner = dueno; ventana.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        else ventana.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // A caption height of zero and no resize border make the whole window client area. The
        // Border below draws its one-pixel edge.
        WindowChrome.SetWindowChrome(ventana, new WindowChrome
        { CaptionHeight = 0, ResizeBorderThickness = new Thickness(0), GlassFrameThickness = new Thickness(0), UseAeroCaptionButtons = false });

        bool resultado = false;
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = titulo, Style = (Style)r["H2"], FontSize = 17, TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(new TextBlock
        {
            Text = texto, Style = (Style)r["Suave"], FontSize = 13.5, LineHeight = 20,
            Margin = new Thickness(0, 10, 0, 0)
        });
        var botones = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 24, 0, 0)
        };
        // Without this button there is no IsCancel button. Escape is then handled by the KeyDown
        // handler.
        if (no is not null)
        {
            var cancelar = new Button { Content = no, Style = (Style)r["BotonSecundario"], Margin = new Thickness(0, 0, 10, 0), IsCancel = true };
            cancelar.Click += (_, _) => { resultado = false; ventana.Close(); };
            botones.Children.Add(cancelar);
        }
        var aceptar = new Button { Content = si, Style = (Style)r["BotonPrimario"], IsDefault = true };
        aceptar.Click += (_, _) => { resultado = true; ventana.Close(); };
        botones.Children.Add(aceptar);
        panel.Children.Add(botones);

        ventana.Content = new Border
        {
            BorderBrush = (Brush)r["Borde2"], BorderThickness = new Thickness(1),
            Padding = new Thickness(26, 22, 26, 22), Child = panel
        };
        // DragMove throws if the left button is no longer down when it runs. That exception is
        // swallowed.
        ventana.MouseLeftButtonDown += (_, _) => { try { ventana.DragMove(); } catch { } };
        ventana.KeyDown += (_, e) => { if (e.Key == Key.Escape) ventana.Close(); };
        // ShowDialog blocks until the window closes, so resultado holds its final value when it is
        // returned.
        ventana.ShowDialog();
        return resultado;
    }
}
