/*
 * Paints the island's alert views, its saved file tray and its search results, and drives an
 * offline run that captures screenshots of many states. PintarAlerta switches on the alert's type
 * string and fills that view's controls from shared state such as volumen, brillo, bateria and
 * temporizador. The tray is the most-recent-first path list in bandeja: CargarBandeja reads it
 * from a text file under Ajustes.Carpeta, AgregarABandeja and the card buttons change it and save
 * it, and PintarBandeja rebuilds the cards from it. PintarResultados fills the fixed row controls
 * (filas and its sibling arrays) from resultados, and seleccion marks the highlighted row.
 * SacarFotos loads fixed demo data, then calls Foto for each named state; Foto runs a setup,
 * advances the animation and renders raiz to a PNG.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace CytaVo.Isla
{
    internal partial class Isla : Window
    {
        /// <summary>
        /// Fills the view for a.Tipo; a type not listed here falls through the switch and paints
        /// nothing. Each case reads only its own fields: Aviso for "aviso", Evento for "evento",
        /// and the chip fields through PintarChip.
        /// </summary>
        private void PintarAlerta(Alerta a)
        {
            switch (a.Tipo)
            {
                case "volumen":
                case "brillo":
                    bool esVol = a.Tipo == "volumen";
                    // Level as a fraction from 0 to 1. Volume uses Nivel as is, or 0 when muted.
                    // Brightness Nivel runs from 0 to 100, so 75 becomes 0.75.
                    double p = esVol ? (volumen.Silencio ? 0 : volumen.Nivel) : brillo.Nivel / 100.0;
                    hudParlante.Visibility = esVol ? Visibility.Visible : Visibility.Hidden;
                    hudSol.Visibility = esVol ? Visibility.Hidden : Visibility.Visible;
                    // The bar is 240 wide at full level, so a level of 0.6 gives 144 and the label
                    // reads 60. A zero level gives 0.1 instead of 0.
                    hudRelleno.Width = Math.Max(0.1, 240.0 * p);
                    hudValor.Text = "" + Math.Round(p * 100);
                    break;

                case "carga":
                    // Low means unplugged at 20 % or below. That state is red, plugged in is
                    // green, and anything else is white; the label text itself depends only on the
                    // plug state.
                    bool queda = !bateria.Enchufada && bateria.Porcentaje <= 20;
                    Color col = queda ? Piezas.Rojo : (bateria.Enchufada ? Piezas.Verde : Colors.White);
                    cargaRayo.Visibility = bateria.Enchufada ? Visibility.Visible : Visibility.Hidden;
                    // The label starts at 38 instead of 16 whenever the bolt is shown.
                    Canvas.SetLeft(cargaTexto, bateria.Enchufada ? 38 : 16);
                    cargaTexto.Text = bateria.Enchufada ? "Cargando" : "Batería baja";
                    cargaTexto.Foreground = Piezas.Pincel(queda ? Piezas.Rojo : Colors.White);
                    cargaPorc.Text = bateria.Porcentaje + " %";
                    cargaPorc.Foreground = Piezas.Pincel(col);
                    // The battery glyph fills up to 20 wide, so 87 % gives 17.4. Math.Max keeps a
                    // 1.5 sliver at very low values such as 0 %.
                    cargaPila.Width = Math.Max(1.5, 20.0 * bateria.Porcentaje / 100);
                    cargaPila.Fill = Piezas.Pincel(col);
                    break;

                case "aviso":
                    Aviso x = a.Aviso;
                    avisoApp.Text = x.App;
                    // During a call, as decided by EnLlamada, the title and body are swapped for
                    // generic text, so only the app name of the real notice stays on screen.
                    if (EnLlamada())
                    {
                        avisoTitulo.Text = x.EsCorreo ? "Tienes un correo nuevo" : "Tienes un mensaje nuevo";
                        avisoTexto.Text = "El texto se oculta mientras estás en una llamada";
                    }
                    else
                    {
                        avisoTitulo.Text = x.Titulo;
                        avisoTexto.Text = x.Texto;
                    }
                    // El logo real de la app que avisa, no uno dibujado a mano.
                    BitmapSource logo = null;
                    // OnLoad decodes the bytes completely during EndInit, so the stream is not
                    // needed afterwards. Freeze makes the image shareable. If decoding fails, logo
                    // stays null and the fallback below uses a gray square.
                    if (x.Logo != null)
                    {
                        try
                        {
                            BitmapImage bi = new BitmapImage();
                            bi.BeginInit();
                            bi.CacheOption = BitmapCacheOption.OnLoad;
                            bi.StreamSource = new System.IO.MemoryStream(x.Logo);
                            bi.EndInit();
                            bi.Freeze();
                            logo = bi;
                        }
                        catch (Exception) { }
                    }

                    // Clears any icon child left by an earlier notice. The order of choice is the
                    // mail envelope first, then a drawn icon on ColorLogo, then the decoded logo
                    // or gray.
                    avisoLogo.Child = null;
                    if (x.EsCorreo)
                    {
                        // Un sobre, no la letra circulada: la lectura que hacía el tono
                        // era de red social, no de mensaje.
                        avisoLogo.Background = new ImageBrush(SobreDeCorreo());
                    }
                    else if (x.Icono != null)
                    {
                        // El Wi-Fi y el Bluetooth son iconos y se pintan desde sus datos,
                        // si no el aviso sale con un cuadradito azul sin nada dentro.
                        avisoLogo.Background = Piezas.Pincel(x.ColorLogo);
                        avisoLogo.Child = Piezas.Icono(null, x.Icono, 24, Brushes.White, 2);
                    }
                    else
                    {
                        avisoLogo.Background = logo != null
                            ? new ImageBrush(logo) { Stretch = Stretch.UniformToFill }
                            : Piezas.Pincel(Piezas.Gris2);
                    }
                    break;

                case "evento":
                    Evento ev = a.Evento;
                    // Month abbreviation in the Es culture, with a trailing period trimmed and
                    // then uppercased.
                    eventoMes.Text = ev.Inicio.ToString("MMM", Es).TrimEnd('.').ToUpperInvariant();
                    eventoDia.Text = "" + ev.Inicio.Day;
                    // Minutes until the start, rounded up and never below 1. An event 3.2 minutes
                    // away shows 4, and one that has already started shows 1.
                    int min = Math.Max(1, (int)Math.Ceiling((ev.Inicio - DateTime.Now).TotalMinutes));
                    eventoCuando.Text = "Empieza en " + min + (min == 1 ? " minuto" : " minutos")
                                      + " · " + ev.Inicio.ToString("H:mm", Es);
                    eventoTitulo.Text = ev.Titulo;
                    break;

                case "chip":
                    PintarChip(a);
                    break;

                case "tiempo":
                    // Timer length rounded to whole minutes. 1 takes the singular word; 0, 5 or
                    // any other value takes the plural.
                    int total = (int)Math.Round(temporizador.Total.TotalMinutes);
                    tiempoSub.Text = "Temporizador de " + total + (total == 1 ? " minuto" : " minutos");
                    // El arco de la alerta no es el del audífono ni el del temporizador:
                    // es una foto de uno que termina. Se deja cerrado, se acaba con la
                    // alerta, no hay nada que quede empezando.
                    PonerArco(arcoTiempo, 0.9999);
                    break;
            }
        }

        private static bool EnLlamada()
        {
            // Both checks are needed: the switch must be on, and the microphone or webcam must be
            // reported in use, meaning Privacidad.EnUso returned non-null.
            if (!Interruptores.Activo("ocultar-en-llamada")) return false;
            return Privacidad.EnUso("microphone") != null || Privacidad.EnUso("webcam") != null;
        }

        // La bandeja sobrevive al cierre de la isla: se guarda en un archivo.
        private static string ArchivoBandeja
        {
            // Rebuilt on every access, so it follows any change to Ajustes.Carpeta.
            get { return System.IO.Path.Combine(Ajustes.Carpeta, "bandeja.txt"); }
        }

        /// <summary>
        /// Replaces bandeja with the file's lines. Empty lines and paths that no longer exist as a
        /// file or a folder are skipped, so stale entries drop out on load. A read error leaves the
        /// tray empty.
        /// </summary>
        private void CargarBandeja()
        {
            bandeja.Clear();
            try
            {
                if (System.IO.File.Exists(ArchivoBandeja))
                {
                    foreach (string l in System.IO.File.ReadAllLines(ArchivoBandeja))
                        if (l.Length > 0 && (System.IO.File.Exists(l) || System.IO.Directory.Exists(l)))
                            bandeja.Add(l);
                }
            }
            catch (Exception) { }
        }

        private void GuardarBandeja()
        {
            // Skipped in screenshot mode, so the demo entries set by SacarFotos never overwrite
            // the saved file.
            if (modoFotos) return;
            try
            {
                // The folder is created first because WriteAllLines does not create missing
                // directories. Write errors are ignored.
                System.IO.Directory.CreateDirectory(Ajustes.Carpeta);
                System.IO.File.WriteAllLines(ArchivoBandeja, bandeja.ToArray());
            }
            catch (Exception) { }
        }

        private void AgregarABandeja(string ruta)
        {
            // Removing before inserting keeps paths unique, so adding a path that is already there
            // moves it to the front. The list is capped at 30 by dropping the oldest entries from
            // the end, then saved.
            bandeja.Remove(ruta);
            bandeja.Insert(0, ruta);
            while (bandeja.Count > 30) bandeja.RemoveAt(bandeja.Count - 1);
            GuardarBandeja();
        }

        private void MarcarZona(bool activa)
        {
            // activa means a drag is over the zone. It gets a blue outline and a light blue fill;
            // otherwise the zone has a faint white outline and no fill.
            zona.Stroke = activa ? Piezas.Pincel(Piezas.Azul) : Piezas.Pincel(80, Colors.White);
            zona.Fill = activa ? Piezas.Pincel(34, Piezas.Azul) : Brushes.Transparent;
            // Solo se ve cuando está vacía o cuando se está arrastrando encima.
            zona.Visibility = activa || bandeja.Count == 0 ? Visibility.Visible : Visibility.Hidden;
            zonaVacia.Visibility = bandeja.Count == 0 ? Visibility.Visible : Visibility.Hidden;
            // Dims the existing cards while something is dragged over them.
            mosaico.Opacity = activa ? 0.35 : 1.0;
        }

        private void PintarBandeja()
        {
            // Rebuilds every card from scratch. Only the first 7 entries get a card, placed 88
            // apart from x = 4, so the seventh card (i = 6) sits at 532.
            mosaico.Children.Clear();
            for (int i = 0; i < bandeja.Count && i < 7; i++)
            {
                string ruta = bandeja[i];
                Canvas carta = new Canvas { Width = 84, Height = 120, Background = Brushes.Transparent, Cursor = Cursors.Hand };
                Border fondo = Piezas.Poner(carta, new Border { Width = 84, Height = 112, CornerRadius = new CornerRadius(14), Background = Brushes.White, Opacity = 0, IsHitTestVisible = false }, 0, 4);
                Piezas.Poner(carta, new Image { Width = 52, Height = 52, Source = Iconos.De(ruta, 96), IsHitTestVisible = false }, 16, 14);
                TextBlock nombre = Piezas.Poner(carta, Piezas.Texto(11.5, FontWeights.Medium, Colors.White, 84 - 6), 3, 72);
                nombre.Text = System.IO.Path.GetFileName(ruta);
                nombre.TextAlignment = TextAlignment.Center;
                nombre.TextWrapping = TextWrapping.Wrap;
                nombre.MaxHeight = 32;

                // The remove action captures the path, not the index, so it still removes the
                // right entry after the list has been reordered. It saves and repaints the whole
                // tray.
                Grid quitar = BotonMini(Piezas.Cerrar, () => { bandeja.Remove(ruta); GuardarBandeja(); PintarBandeja(); });
                Grid compartir = BotonMini(Piezas.Compartir,
                    () => { if (!Compartir.Archivo(miVentana, ruta)) System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + ruta + "\""); });
                Piezas.Poner(carta, quitar, 60, 0);
                Piezas.Poner(carta, compartir, 2, 0);
                // Both buttons stay invisible until the pointer enters the card; Fundir fades them
                // and the white backing in or out.
                quitar.Opacity = compartir.Opacity = 0;
                carta.MouseEnter += (s, e) => { Piezas.Fundir(fondo, 0.08); Piezas.Fundir(quitar, 1); Piezas.Fundir(compartir, 1); };
                carta.MouseLeave += (s, e) => { Piezas.Fundir(fondo, 0); Piezas.Fundir(quitar, 0); Piezas.Fundir(compartir, 0); };

                // Un solo clic abre el archivo; arrastrado se va con él.
                Point inicio = new Point();
                // inicio and apretado are fresh locals for each card and are captured by its
                // handlers, so every card tracks its own press.
                bool apretado = false;
                // Marking the press handled keeps elements further up the route from also reacting
                // to it.
                carta.MouseLeftButtonDown += (s, e) => { inicio = e.GetPosition(carta); apretado = true; e.Handled = true; };
                carta.MouseMove += (s, e) =>
                {
                    if (!apretado || e.LeftButton != MouseButtonState.Pressed) return;
                    Point p = e.GetPosition(carta);
                    // A drag starts only once the pointer has moved 6 or more in summed X and Y
                    // distance; 4 right plus 3 down makes 7 and starts it. apretado is cleared
                    // before DoDragDrop, so the button release after a drag does not also open the
                    // file.
                    if (Math.Abs(p.X - inicio.X) + Math.Abs(p.Y - inicio.Y) < 6) return;
                    apretado = false;
                    try
                    {
                        DataObject datos = new DataObject(DataFormats.FileDrop, new[] { ruta });
                        System.Windows.DragDrop.DoDragDrop(carta, datos, DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link);
                    }
                    catch (Exception) { }
                };
                carta.MouseLeftButtonUp += (s, e) =>
                {
                    // A release counts as a click only if no drag started since the press.
                    if (!apretado) return;
                    apretado = false;
                    // UseShellExecute opens the path with its default handler. Failures are
                    // ignored.
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ruta) { UseShellExecute = true }); }
                    catch (Exception) { }
                };

                // Placement runs last, after the card and all its handlers are set up.
                Piezas.Poner(mosaico, carta, 4 + i * 88, 0);
            }
            // Refreshes the drop zone so it matches the new tray count.
            MarcarZona(false);
        }

        private static Grid BotonMini(string linea, Action accion)
        {
            // A 22 by 22 round gray button with a white stroked icon. Piezas.Tocable wires it to
            // run accion.
            Grid g = new Grid { Width = 22, Height = 22 };
            g.Children.Add(new Ellipse { Fill = Piezas.Pincel(Piezas.Gris3) });
            g.Children.Add(Piezas.Icono(null, linea, 13, Brushes.White, 2.4));
            Piezas.Tocable(g, null, 0, accion);
            return g;
        }

        private double AltoBuscador()
        {
            int n = resultados.Count;
            // 58 with no results, otherwise 66 plus 46 per row plus 6. Three results give 210.
            return n == 0 ? 58 : (66 + n * 46 + 6);
        }

        private void LimpiarBuscador()
        {
            // Resetting the text, the list and the selection and then repainting hides every row.
            cajaBuscar.Text = "";
            resultados = new List<Resultado>();
            seleccion = 0;
            PintarResultados();
        }

        private void PintarResultados()
        {
            lineaBuscar.Visibility = resultados.Count > 0 ? Visibility.Visible : Visibility.Hidden;
            // Rows beyond resultados.Count are hidden. If there are more results than rows, the
            // extra results are not shown.
            for (int i = 0; i < filas.Length; i++)
            {
                bool hay = i < resultados.Count;
                filas[i].Visibility = hay ? Visibility.Visible : Visibility.Hidden;
                if (!hay) continue;
                Resultado r = resultados[i];
                bool sel = i == seleccion;
                // The selected row gets a blue background, and its detail text turns light instead
                // of gray.
                filas[i].Background = sel ? Piezas.Pincel(Piezas.Azul) : Brushes.Transparent;
                filaNombre[i].Text = r.Nombre;
                filaDetalle[i].Text = r.Detalle;
                filaDetalle[i].Foreground = sel ? Piezas.Pincel(208, Colors.White) : Piezas.Pincel(Piezas.Gris);
                // App and file results show the shell icon for Ruta. Web results get the
                // magnifier, and every other type gets the other drawn stroke.
                if (r.Tipo == "app" || r.Tipo == "archivo")
                    filaIcono[i].Source = Iconos.De(r.Ruta, 64);
                else
                    // Web y cuenta no tienen archivo: se les dibuja un icono propio.
                    filaIcono[i].Source = IconoDibujado(r.Tipo == "web" ? Piezas.Lupa : "M5,9 H19 M5,15 H19");
            }
        }

        // El sobre de correo no se podía hacer con figuras de WPF: una línea de burbuja
        // mal fusionada asomaba por abajo y parecía un puntito. Se pinta una sola vez.
        private static ImageSource SobreDeCorreo()
        {
            // Built once into the static sobre and frozen, so every caller shares the same image.
            if (sobre != null) return sobre;
            DrawingGroup dg = new DrawingGroup();
            dg.Children.Add(new GeometryDrawing(
                new LinearGradientBrush(Color.FromRgb(30, 161, 255), Color.FromRgb(10, 111, 232), 90),
                null, new RectangleGeometry(new Rect(0, 0, 44, 44), 11, 11)));
            // The white pen draws the given path over a 44 by 44 rounded blue gradient square.
            Pen lapiz = new Pen(Brushes.White, 2.4) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            dg.Children.Add(new GeometryDrawing(null, lapiz,
                Geometry.Parse("M10,14 H34 V30 H10 Z M10,14.5 L22,23.5 L34,14.5")));
            sobre = new DrawingImage(dg);
            sobre.Freeze();
            return sobre;
        }

        // Un trazo blanco sobre un cuadrado gris redondeado; se guarda por trazo.
        private static ImageSource IconoDibujado(string linea)
        {
            ImageSource img;
            // Cached in dibujados, keyed by the path string itself.
            if (dibujados.TryGetValue(linea, out img)) return img;
            DrawingGroup dg = new DrawingGroup();
            dg.Children.Add(new GeometryDrawing(Piezas.Pincel(Piezas.Gris3), null,
                new RectangleGeometry(new Rect(0, 0, 24, 24), 6, 6)));
            Pen lapiz = new Pen(Brushes.White, 1.8) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
            Geometry trazo = Geometry.Parse(linea).Clone();
            // Scales the stroke by 0.62 and shifts it by 4.6 so a 24-unit path fits inside the
            // square: 0 maps to 4.6 and 24 maps to 19.48.
            trazo.Transform = new MatrixTransform(0.62, 0, 0, 0.62, 4.6, 4.6);
            dg.Children.Add(new GeometryDrawing(null, lapiz, trazo));
            img = new DrawingImage(dg);
            img.Freeze();
            dibujados[linea] = img;
            return img;
        }

        private void AbrirResultado(int i)
        {
            // An index outside the list does nothing. The search is closed before the result is
            // handed to Buscador.Abrir.
            if (i < 0 || i >= resultados.Count) return;
            Resultado r = resultados[i];
            CerrarBuscador();
            Buscador.Abrir(r);
        }

        /// <summary>
        /// Each capture builds on the state left by the ones before it, so their order matters.
        /// Most alert steps set alerta to null first so the new alert replaces the previous one.
        /// </summary>
        public void SacarFotos(string dir)
        {
            System.IO.Directory.CreateDirectory(dir);
            // Un fondo liso y claro quita el contraste con el buscador oscuro y los
            // hace parecer transparentes. Un degradado de colores deja ver dónde
            // termina la isla.
            raiz.Background = new LinearGradientBrush(Color.FromRgb(58, 91, 158), Color.FromRgb(155, 107, 184), 20);
            // Replaces the battery object as a whole with fixed demo values.
            bateria = new Bateria { Hay = true, Porcentaje = 87, Enchufada = true, Cargando = true };
            volumen.Nivel = 0.6f;
            brillo.Nivel = 75;
            DateTime hoy = DateTime.Today;
            calendario.Eventos = new List<Evento> {
                new Evento { Titulo = "Reunión con la alcaldía", Inicio = DateTime.Now.AddMinutes(4), Fin = DateTime.Now.AddMinutes(64) },
                new Evento { Titulo = "Entrega de GobDigital V4", Inicio = hoy.AddDays(1).AddHours(10), Fin = hoy.AddDays(1).AddHours(11) },
                new Evento { Titulo = "Cumpleaños de Lucía", Inicio = hoy.AddDays(3), Fin = hoy.AddDays(4), TodoElDia = true }
            };
            clima.Hay = true; clima.Temp = 14; clima.Codigo = 2; clima.Dia = true;
            RefrescarReposo();

            // An empty setup just lets the idle view settle for 2 seconds.
            Foto(dir, "01-reposo", () => { }, 2.0);

            Foto(dir, "02-con-musica", () => {
                EstadoMusica prueba = new EstadoMusica { Hay = true, Sonando = true, Titulo = "Canción de prueba con un nombre largo", Artista = "Artista de prueba", App = "Spotify",
                    Duracion = TimeSpan.FromSeconds(240), Posicion = TimeSpan.FromSeconds(83), Medida = DateTime.UtcNow, Caratula = CaratulaDePrueba() };
                PonerCaratula(prueba.Caratula);
                estado = prueba; ultimaVezSonando = DateTime.UtcNow;
                Refrescar();
            }, 2.0);

            Foto(dir, "03-cancion-nueva", () => Mostrar(new Alerta { Tipo = "cancion" }), 2.0);

            Foto(dir, "04-volumen", () => { alerta = null; Mostrar(new Alerta { Tipo = "volumen" }); }, 2.0);

            Foto(dir, "05-cargando", () => { alerta = null; Mostrar(new Alerta { Tipo = "carga" }); }, 2.0);

            Foto(dir, "06-aviso", () => { alerta = null; Mostrar(new Alerta { Tipo = "aviso", Aviso = new Aviso { App = "WhatsApp", Titulo = "Lucía", Texto = "Pedro, ¿ya está lista la isla? Quiero verla" } }); }, 2.0);

            // Captured 0.75 s into the mail notice. The next call adds 0.3 s to the same animation
            // without changing anything, giving a second frame of it.
            Foto(dir, "06b-luz", () => { alerta = null; Mostrar(new Alerta { Tipo = "aviso", Aviso = new Aviso { App = "Correo nuevo", Titulo = "Remitente de prueba", Texto = "Asunto de un correo de prueba", EsCorreo = true } }); }, 0.75);
            Foto(dir, "06c-luz", () => { }, 0.3);

            Foto(dir, "07-reunion", () => { alerta = null; Mostrar(new Alerta { Tipo = "evento", Evento = calendario.Eventos[0] }); }, 2.0);

            Foto(dir, "08-tiempo-cumplido", () => { alerta = null; Mostrar(new Alerta { Tipo = "tiempo" }); }, 2.0);

            Foto(dir, "09-dos-burbujas", () =>
            {
                alerta = null;
                temporizador.Elegir(5);
                temporizador.Iniciar();
                RefrescarReloj();
            }, 2.0);

            // 0.13 s catches the island partway through opening.
            Foto(dir, "10-abriendose", () => { abierta = true; Refrescar(); }, 0.13);

            Foto(dir, "11-inicio", () => { }, 2.0);

            // These two short captures take successive frames of the tab change, in the same way
            // as the mail notice above.
            Foto(dir, "11b-gota-de-agua", () => Pestana(1), 0.11);
            Foto(dir, "11c-gota-de-agua", () => { }, 0.07);

            Foto(dir, "12-temporizador", () => { Pestana(1); Refrescar(); }, 2.0);

            Foto(dir, "12b-agenda-vacia", () => { Pestana(2); Refrescar(); }, 2.0);
            // VentanaEvento.Foto writes its own PNG straight to the folder.
            VentanaEvento.Foto(calendario, System.IO.Path.Combine(dir, "12d-agregar-evento.png"));
            Foto(dir, "12c-agenda", () =>
            {
                calendario.AgregarLocal("Reunión con la alcaldía", DateTime.Today.AddHours(11).AddMinutes(30), false, "");
                calendario.AgregarLocal("Entrega de GOB DIGITAL V4", DateTime.Today.AddDays(2).AddHours(10), false, "");
                calendario.AgregarLocal("Cumpleaños de Elena", DateTime.Today.AddDays(1), true, "");
                Refrescar();
            }, 2.0);

            Foto(dir, "13-bandeja", () =>
            {
                Ajustes.Poner("calendario", "");
                bandeja.Clear();
                // Archivos que sí existen en el equipo.
                foreach (string c in new[] { System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DortaLia.exe"),
                                             @"C:\Windows\notepad.exe",
                                             System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "letras", "Inter-LICENSE.txt") })
                    if (System.IO.File.Exists(c)) bandeja.Add(c);
                PintarBandeja();
                Pestana(3);
            }, 2.0);

            // MarcarZona(true) after the repaint shows the drag state over an empty tray.
            Foto(dir, "14-bandeja-vacia", () => { bandeja.Clear(); PintarBandeja(); MarcarZona(true); }, 2.0);

            Foto(dir, "15-buscador", () =>
            {
                abierta = false; buscando = true;
                cajaBuscar.Text = "not";
                resultados = new List<Resultado> {
                    new Resultado { Nombre = "Bloc de notas", Detalle = "Aplicación", Ruta = @"C:\Windows\notepad.exe", Tipo = "app" },
                    new Resultado { Nombre = "notas-reunion.docx", Detalle = "~\\Documents", Ruta = @"C:\Windows\notepad.exe", Tipo = "archivo" },
                    new Resultado { Nombre = "Buscar «not» en internet", Detalle = "Google", Tipo = "web" }
                };
                seleccion = 0;
                PintarResultados();
            }, 2.0);

            Foto(dir, "16-cuenta", () =>
            {
                cajaBuscar.Text = "1250*12";
                resultados = new List<Resultado> { new Resultado { Nombre = "= 15.000", Detalle = "Cuenta · Enter para copiar", Tipo = "cuenta" } };
                PintarResultados();
            }, 2.0);

            Foto(dir, "17-copiado", () =>
            {
                buscando = false; abierta = true;
                recortes.Add(new Recorte { Texto = "https://empresa.example", Hora = DateTime.Now.AddMinutes(-2) });
                recortes.Add(new Recorte { Texto = "Reunión con la alcaldía el viernes a las 10:00", Hora = DateTime.Now.AddMinutes(-15) });
                recortes.Add(new Recorte { Texto = "Texto de prueba copiado", Hora = DateTime.Now });
                PintarCopiado(); Pestana(4);
            }, 2.0);

            Foto(dir, "18-camara", () => { Pestana(5); }, 2.0);

            // El Bluetooth y el Wi-Fi vienen del propio chip, no de la función de
            // privacidad. Así no llega con el micrófono ni la cámara a la vez.
            Foto(dir, "19-bluetooth", () => { abierta = false; alerta = null;
                Mostrar(new Alerta { Tipo = "chip", Icono = IcAudifonos, ColorIcono = Piezas.Azul, Izq = "Conectado", Der = "Audífonos de prueba" }); }, 2.0);

            Foto(dir, "20-privacidad", () => { alerta = null; usoCamara = "Zoom"; temporizador.Cancelar(); }, 2.0);

            // Clears the camera use and the music state. The do-not-disturb flag is switched back
            // off right after this capture, so it does not carry into later ones.
            Foto(dir, "21-no-molestar", () => { usoCamara = null; estado = new EstadoMusica(); Interruptores.NoMolestar = true; RefrescarReposo(); }, 2.0);

            Interruptores.NoMolestar = false;

            // ----- lo que llega del navegador remoto -----
            // Estos datos son los mismos que manda el navegador por el canal. La isla
            // no decide nada de eso: solo lo pinta.
            IntPtr nav = new IntPtr(7);
            // Turns single-quoted text into a dictionary by swapping every apostrophe for a double
            // quote. Any apostrophe inside a value is swapped too.
            Func<string, Dictionary<string, object>> M = (j) =>
                (Dictionary<string, object>)new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(j.Replace('\'', '"'));

            // Both download messages share the id d1, so the second one updates the same download.
            Foto(dir, "23-descarga", () => { alerta = null; DelNavegador(nav, M("{'t':'descarga','id':'d1','nombre':'Informe de ventas 2026.pdf','estado':'bajando','avance':0.45}")); }, 2.0);
            Foto(dir, "24-descarga-lista", () => { DelNavegador(nav, M("{'t':'descarga','id':'d1','nombre':'Informe de ventas 2026.pdf','estado':'lista','avance':1}")); }, 2.0);

            Foto(dir, "25-mensaje", () => { alerta = null; DelNavegador(nav, M("{'t':'mensaje','pestana':3,'noti':1,'app':'WhatsApp','titulo':'Elena','texto':'¿Mañana a qué hora es la reunión con la alcaldía?'}")); }, 2.0);

            Foto(dir, "26-proteccion", () => { alerta = null; DelNavegador(nav, M("{'t':'proteccion','texto':'Página peligrosa bloqueada','sitio':'sitio-peligroso.example'}")); }, 2.0);

            Foto(dir, "27-incognito", () => { alerta = null; DelNavegador(nav, M("{'t':'incognito','activo':true}")); }, 2.0);

            Foto(dir, "28-sin-leer-e-incognito", () => { alerta = null; DelNavegador(nav, M("{'t':'contador','clave':'web.whatsapp.com','app':'WhatsApp','n':3,'pestana':3}")); }, 2.0);

            // Reset right after the capture, so later code starts with the island closed.
            Foto(dir, "29-abierta-sobre-el-navegador", () => { DelNavegador(nav, M("{'t':'unida','valor':true}")); abierta = true; Refrescar(); }, 2.0);
            abierta = false;

            // ----- ajustes, una captura por página -----
            for (int p = 0; p < 7; p++)
                VentanaAjustes.Foto(this, System.IO.Path.Combine(dir, "22-ajustes-" + p + ".png"), p);
        }

        private void Foto(string dir, string nombre, Action preparar, double segundos)
        {
            // The setup runs first, then Metas before the animation steps.
            preparar();
            Metas();
            // Todo el recorrido junto, para que los efectos suaves queden en mitad
            // de camino y no ya terminados.
            for (double t = 0; t < segundos; t += 1.0 / 120) Avanzar(1.0 / 120);
            Dibujar();
            // Dos vueltas: algunos vectores terminan de componerse en la segunda.
            Dibujar();

            // Forces layout at the VAncho by VAlto size before rendering.
            raiz.Measure(new Size(VAncho, VAlto));
            raiz.Arrange(new Rect(0, 0, VAncho, VAlto));
            raiz.UpdateLayout();

            // At 144 dpi each unit is 1.5 pixels, so the 1290 by 660 bitmap covers 860 by 440
            // units of raiz.
            RenderTargetBitmap rtb = new RenderTargetBitmap(1290, 660, 144, 144, PixelFormats.Pbgra32);
            rtb.Render(raiz);
            PngBitmapEncoder enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(rtb));
            // File.Create overwrites a capture of the same name.
            using (var fs = System.IO.File.Create(System.IO.Path.Combine(dir, nombre + ".png"))) enc.Save(fs);
        }
    }
}
