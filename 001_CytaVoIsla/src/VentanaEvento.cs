/*
 * Builds a form for a new event on a given day, reusing the sheet, colours, text boxes, switch and
 * buttons from VentanaAjustes. Guardar checks the title and the hour, then hands the event to
 * Calendario.AgregarLocal, which saves agenda.txt, rebuilds the event list and raises Cambio. Foto
 * renders the same form for today as a PNG.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CytaVo.Isla
{
    // Agregar un evento a la agenda de esta PC: título, hora, todo el día y un enlace si hay.
    // Misma hoja, colores, cajas y botones que los Ajustes.
    internal class VentanaEvento : Window
    {
        private readonly Calendario calendario;
        /// <summary>
        /// Date only (the constructor drops the time), so Guardar can add the chosen hour to it.
        /// </summary>
        private readonly DateTime dia;
        private readonly TextBox titulo, hora, enlace;
        private readonly TextBlock mensaje;
        /// <summary>
        /// Set by the switch, which also disables the hour box while it is on.
        /// </summary>
        private bool todoElDia;

        public VentanaEvento(Calendario calendario, DateTime dia)
        {
            this.calendario = calendario;
            this.dia = dia.Date;
            bool oscuro = VentanaAjustes.ModoOscuro();
            Color cFondo, cTexto, cTexto2, cLinea;
            VentanaAjustes.Colores(oscuro, out cFondo, out _, out _, out cTexto, out cTexto2, out cLinea, out _);

            var p = VentanaAjustes.Chica(this, "Agregar evento", oscuro, cFondo);
            // Encima de todo, como la isla desde donde se abre. La hoja visible mide 360 x 380.
            Topmost = true;
            Width = 400; Height = 420;

            p.Children.Add(new TextBlock { Text = "Nuevo evento", FontSize = 21, FontWeight = FontWeights.SemiBold, Foreground = Piezas.Pincel(cTexto) });
            // The date is formatted in Spanish, and only its first character is uppercased on the
            // next line.
            string fecha = this.dia.ToString("dddd d 'de' MMMM", new CultureInfo("es-ES"));
            p.Children.Add(new TextBlock { Text = char.ToUpper(fecha[0]) + fecha.Substring(1), FontSize = 12.5,
                Foreground = Piezas.Pincel(cTexto2), Margin = new Thickness(0, 2, 0, 10) });

            Action<string> rotulo = t => p.Children.Add(new TextBlock { Text = t, FontSize = 12.5, Foreground = Piezas.Pincel(cTexto), Margin = new Thickness(0, 8, 0, 4) });
            rotulo("Título");
            titulo = VentanaAjustes.Caja("", 312, oscuro, cTexto, cLinea);
            p.Children.Add(titulo);

            rotulo("Hora");
            var fila = new StackPanel { Orientation = Orientation.Horizontal };
            // Hoy se propone la próxima hora en punto; otro día, las 9.
            hora = VentanaAjustes.Caja((this.dia == DateTime.Today ? DateTime.Now.AddHours(1) : this.dia.AddHours(9)).ToString("H:00"), 80, oscuro, cTexto, cLinea);
            fila.Children.Add(hora);
            fila.Children.Add(new TextBlock { Text = "Todo el día", FontSize = 12.5, Foreground = Piezas.Pincel(cTexto),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(24, 0, 10, 0) });
            var interruptor = (FrameworkElement)VentanaAjustes.Interruptor(false, delegate(bool v) { todoElDia = v; hora.IsEnabled = !v; }, oscuro);
            interruptor.VerticalAlignment = VerticalAlignment.Center;
            fila.Children.Add(interruptor);
            p.Children.Add(fila);

            rotulo("Enlace de la reunión (opcional)");
            enlace = VentanaAjustes.Caja("", 312, oscuro, cTexto, cLinea);
            p.Children.Add(enlace);

            mensaje = new TextBlock { FontSize = 12, Foreground = Piezas.Pincel(Piezas.Rojo), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
            p.Children.Add(mensaje);

            p.Children.Add(VentanaAjustes.Botones("Guardar", Guardar, Close, oscuro, cTexto));

            Loaded += delegate { titulo.Focus(); };
        }

        private void Guardar()
        {
            // h starts as the bare day, so for an all-day event h.TimeOfDay is zero and the event
            // starts at midnight.
            DateTime h = dia;
            if (titulo.Text.Trim().Length == 0) { mensaje.Text = "Escribe un título."; return; }
            // "H:mm" accepts "9:30" or "14:00" but rejects "9" or "9.30". It is checked only when
            // the event is not all day.
            if (!todoElDia && !DateTime.TryParseExact(hora.Text.Trim(), "H:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out h))
            { mensaje.Text = "Escribe la hora así: 9:30 o 14:00."; return; }
            // A blank link becomes "", which is what Evento.Enlace expects.
            calendario.AgregarLocal(titulo.Text.Trim(), dia + h.TimeOfDay, todoElDia, enlace.Text.Trim());
            Close();
        }

        // La ventana como PNG, igual que las secciones de los Ajustes.
        public static void Foto(Calendario calendario, string archivo)
        {
            // The window is built but never shown, and the picture uses the same 400 x 420 size
            // the constructor sets.
            VentanaAjustes.Foto(new VentanaEvento(calendario, DateTime.Today), 400, 420, archivo);
        }
    }
}
