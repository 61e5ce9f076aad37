using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CytaVo.Isla
{
    // Conectar el correo: la cuenta y su contraseña de aplicación. Se prueba antes de guardar.
    // Misma hoja, colores, cajas y botones que los Ajustes, desde donde se abre.
    internal class VentanaCorreo : Window
    {
        /// <summary>True si la cuenta entró y quedó guardada; la isla entonces empieza a mirar el correo.</summary>
        public bool Listo;

        private readonly TextBox cuenta;
        private readonly PasswordBox clave;
        private readonly TextBlock mensaje;
        private bool cerrada;

        public VentanaCorreo()
        {
            bool oscuro = VentanaAjustes.ModoOscuro();
            Color cFondo, cTexto, cTexto2, cLinea;
            VentanaAjustes.Colores(oscuro, out cFondo, out _, out _, out cTexto, out cTexto2, out cLinea, out _);

            var p = VentanaAjustes.Chica(this, "Conectar correo", oscuro, cFondo);
            // La hoja visible mide 400 de ancho: el margen de 20 deja ver la sombra.
            Width = 440; SizeToContent = SizeToContent.Height;

            p.Children.Add(new TextBlock { Text = "Conectar tu correo", FontSize = 21, FontWeight = FontWeights.SemiBold, Foreground = Piezas.Pincel(cTexto) });
            p.Children.Add(new TextBlock { Text = "Funciona con Gmail, Yahoo e iCloud. Usa la «contraseña de aplicación» que genera tu proveedor, no la contraseña de siempre.",
                FontSize = 12.5, Foreground = Piezas.Pincel(cTexto2), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 10) });

            Action<string> rotulo = t => p.Children.Add(new TextBlock { Text = t, FontSize = 12.5, Foreground = Piezas.Pincel(cTexto), Margin = new Thickness(0, 8, 0, 4) });
            rotulo("Correo (nombre@dominio)");
            cuenta = VentanaAjustes.Caja("", 352, oscuro, cTexto, cLinea);
            p.Children.Add(cuenta);
            rotulo("Contraseña de aplicación");
            // Con el mismo aspecto que la caja de la cuenta.
            clave = new PasswordBox { Width = cuenta.Width, FontSize = cuenta.FontSize, Padding = cuenta.Padding, Foreground = cuenta.Foreground,
                Background = cuenta.Background, BorderBrush = cuenta.BorderBrush, CaretBrush = cuenta.CaretBrush };
            p.Children.Add(clave);

            mensaje = new TextBlock { FontSize = 12, Foreground = Piezas.Pincel(cTexto2), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
            p.Children.Add(mensaje);

            p.Children.Add(VentanaAjustes.Botones("Conectar", Conectar, Close, oscuro, cTexto));

            // Una prueba que responde con la ventana ya cerrada no guarda nada ni la vuelve a cerrar.
            Closed += delegate { cerrada = true; };
            Loaded += delegate { cuenta.Focus(); };
        }

        private void Conectar()
        {
            string c = cuenta.Text.Trim(), k = clave.Password;
            if (c.Length == 0 || k.Length == 0) { mensaje.Text = "Escribe tu correo y la contraseña de aplicación."; return; }
            if (Correo.Servidor(c) == null) { mensaje.Text = Correo.NoCompatible; return; }
            mensaje.Text = "Probando…";
            // Probar se conecta al servidor: fuera del hilo de la pantalla para que no se congele.
            ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                string r = Correo.Probar(c, k);
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    if (cerrada) return;
                    if (r != null) { mensaje.Text = r; return; }
                    Correo.Guardar(c, k);
                    Listo = true;
                    Close();
                }));
            });
        }
    }
}
