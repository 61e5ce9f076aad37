/*
 * Builds the drop tray and the search panel, draws the cover art, bouncing bars and timer rings,
 * and copies shared state (estado, bateria, volumen, brillo, temporizador, calendario) into the
 * window's labels and widgets. Refrescar is the main pass: it writes the music and battery header,
 * then runs RefrescarControles, RefrescarCalendario and RefrescarReloj in that order. The search
 * box sends each edit to buscador.Buscar and posts the results back through the Dispatcher. Keys
 * and mouse both move the shared seleccion index before PintarResultados repaints. For the bars,
 * AvanzarBarras moves the heights and DibujarArteYBarras applies them along with the animated art
 * values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace CytaVo.Isla {
  // La isla. Aparece pegada arriba de la pantalla, estilo Dynamic Island.
  partial class Isla : Window {
    /// <summary>
    /// The dashed rectangle (zona) and the empty-state canvas share the origin 24, 50. The mosaic
    /// canvas is 8 px wider and sits 4 px further out, at 20, 46.
    /// </summary>
    void ArmarBandeja(Canvas h) {
      zona = h.Poner(new Rectangle {
        Width = 612, Height = 150, RadiusX = 18, RadiusY = 18,
        Stroke = Piezas.Pincel(80, Colors.White),
        StrokeThickness = 1.5, StrokeDashArray = new DoubleCollection { 5, 4 },
        Fill = Brushes.Transparent
      }, 24, 40 + 10);
      // estado vacío: invitación a arrastrar
      var vacio = new Canvas { Width = 612, Height = 150, IsHitTestVisible = false };
      // The 30 px icon at x 291 is centred in the 612 px tray: (612 − 30) / 2 = 291.
      vacio.Poner(Piezas.Icono(null, Piezas.Bandeja,
        30, Piezas.Pincel(Piezas.Gris), 1.8), 291, 40);
      // Full tray width starting at 0, so the centred alignment set below centres the text over
      // the tray.
      var info = vacio.Poner(Piezas.Texto(13, FontWeights.Medium, Piezas.Gris, 612), 0, 82);
      info.Text = "Arrastra archivos hasta la isla para tenerlos a mano";
      info.TextAlignment = TextAlignment.Center;
      zonaVacia = h.Poner(vacio, 24, 50);
      // archivos guardados: un mosaico
      mosaico = h.Poner(new Canvas { Width = 620, Height = 150 }, 20, 46);
    }

    // Un solo cuadro que busca apps, archivos y calcula: al toque, como Spotlight.
    void ArmarBuscador() {
      capaBuscar = NuevaCapa(BuAncho, VAlto, false);
      var c = capaBuscar.G;
      c.Poner(Piezas.Icono(null, Piezas.Lupa, 21, Piezas.Pincel(Piezas.Gris), 2.2),
        22, 18);
      // The hint lies under the transparent TextBox and is shown only while the box is empty (see
      // TextChanged).
      pistaBuscar = c.Poner(Piezas.Texto(19, FontWeights.Normal, Color.FromRgb(0x63, 0x63, 0x66), 500), 56, 15);
      pistaBuscar.Text = "Buscar apps, archivos o hacer cuentas";
      cajaBuscar = c.Poner(new TextBox {
        Width = 520, Height = 32, FontFamily = Piezas.Inter, FontSize = 19,
        Foreground = Brushes.White, CaretBrush = Brushes.White,
        Background = Brushes.Transparent, BorderThickness = new Thickness(0),
        FocusVisualStyle = null, SelectionBrush = Piezas.Pincel(Piezas.Azul), Padding = new Thickness(0)
      }, 54, 13);
      cajaBuscar.TextChanged += (s, e) => {
        pistaBuscar.Visibility = cajaBuscar.Text.Length == 0 ? Visibility.Visible : Visibility.Hidden;
        // Results are posted to the window's Dispatcher. The buscando check drops results that
        // arrive after the search has closed, and each new list resets the selection to its first
        // row.
        buscador.Buscar(cajaBuscar.Text, res => Dispatcher.BeginInvoke(new Action(() => {
          if (!buscando) return;
          resultados = res; seleccion = 0; PintarResultados(); Metas();
        })));
      };
      // PreviewKeyDown sees the arrows and Enter before the TextBox does, so they move the
      // selection instead of the caret. The modulo wraps around: with 3 results, Down from 2 gives
      // 0 and Up from 0 gives (0 − 1 + 3) % 3 = 2. The Count > 0 checks avoid a modulo by zero.
      cajaBuscar.PreviewKeyDown += (s, e) => {
        if (e.Key == Key.Escape) { CerrarBuscador(); e.Handled = true; return; }
        if (e.Key == Key.Down && resultados.Count > 0) { seleccion = (seleccion + 1) % resultados.Count; PintarResultados(); e.Handled = true; }
        else if (e.Key == Key.Up && resultados.Count > 0) { seleccion = (seleccion - 1 + resultados.Count) % resultados.Count; PintarResultados(); e.Handled = true; }
        else if (e.Key == Key.Enter && resultados.Count > 0) { AbrirResultado(seleccion); e.Handled = true; }
      };
      lineaBuscar = c.Poner(new Rectangle { Width = BuAncho, Height = 1, Fill = Piezas.Pincel(34, Colors.White) }, 0, 57);
      // Five fixed rows, 44 px tall and 46 px apart, starting at y 64, so the last one sits at 64
      // + 4·46 = 248. ix copies i because the loop variable is shared by every closure.
      for (int i = 0; i < 5; i++) {
        int ix = i;
        var fila = new Canvas { Width = 584, Height = 44 };
        filaIcono[i] = fila.Poner(new Image { Width = 30, Height = 30, IsHitTestVisible = false }, 12, 7);
        filaNombre[i] = fila.Poner(Piezas.Texto(15, FontWeights.Medium, Colors.White, 510), 54, 4);
        filaDetalle[i] = fila.Poner(Piezas.Texto(11.5, FontWeights.Normal, Piezas.Gris, 510), 54, 24);
        filas[i] = c.Poner(new Border {
          Width = 584, Height = 44, CornerRadius = new CornerRadius(10),
          Child = fila, Background = Brushes.Transparent, Cursor = Cursors.Hand
        }, 8, 64 + i * 46);
        // The row is repainted only when the hovered row differs from the selection.
        filas[i].MouseEnter += (s, e) => { if (seleccion != ix) { seleccion = ix; PintarResultados(); } };
        filas[i].MouseLeftButtonUp += (s, e) => AbrirResultado(ix);
      }
      PintarResultados();
    }

    // Un anillo con un arco que marca el temporizador.
    static Canvas Anillo(double tam, out Path arco) {
      // A faint ring (alpha 72) serves as the track, and the arc is drawn on top with the same
      // stroke, one eighth of the size thick.
      var c = new Canvas { Width = tam, Height = tam, IsHitTestVisible = false };
      double grosor = tam / 8;
      c.Children.Add(new Ellipse { Width = tam, Height = tam,
        Stroke = Piezas.Pincel(72, Piezas.Naranja), StrokeThickness = grosor });
      arco = new Path { Stroke = Piezas.Pincel(Piezas.Naranja), StrokeThickness = grosor,
        StrokeStartLineCap = System.Windows.Media.PenLineCap.Round, StrokeEndLineCap = System.Windows.Media.PenLineCap.Round };
      c.Children.Add(arco);
      arco.Tag = tam;   // el tamaño se guarda ahí para redibujarlo
      return c;
    }

    // Dibuja el arco desde las 12 en sentido horario.
    static void PonerArco(Path arco, double fraccion) {
      // The radius leaves out one stroke width so the stroke stays inside the canvas. With tam 40:
      // stroke 5, radius 17.5, centre 20, and the outer edge lands exactly at the border.
      double tam = (double)arco.Tag, grosor = tam / 8, radio = (tam - grosor) / 2;
      double cx = tam / 2, cy = tam / 2;
      // An ArcSegment whose end equals its start draws nothing, so a fraction of 1 is held at
      // 0.9999. The 0.001 floor leaves a round-capped dot.
      fraccion = Math.Max(0.001, Math.Min(0.9999, fraccion));
      double a = fraccion * 2 * Math.PI;
      var inicio = new Point(cx, cy - radio);
      // The angle runs clockwise from 12 o'clock. Sin gives x and cos is subtracted because screen
      // y grows downward. Fraction 0.25 gives a = π/2 and an end point of (cx + radio, cy), at 3
      // o'clock.
      var fin = new Point(cx + radio * Math.Sin(a), cy - radio * Math.Cos(a));
      var figura = new PathFigure { StartPoint = inicio, IsClosed = false };
      // Past half a turn the large-arc flag makes the segment take the long way round.
      figura.Segments.Add(new ArcSegment(fin, new Size(radio, radio), 0, fraccion > 0.5, SweepDirection.Clockwise, true));
      var geo = new PathGeometry();
      geo.Figures.Add(figura);
      arco.Data = geo;
    }

    // ============ Animaciones que solo dibujan y marcan estado ============

    void DibujarArteYBarras() {
      // Size is kept at 1 or more, and near-invisible pieces (opacity at or below 0.002) are
      // hidden outright.
      double t = Math.Max(1, artT.Valor);
      double f = Lim(fArte.Valor);
      Canvas.SetLeft(arte, artX.Valor); Canvas.SetTop(arte, artY.Valor);
      arte.Width = arte.Height = t; arte.CornerRadius = new CornerRadius(Math.Max(0, artR.Valor));
      arte.Opacity = f; arte.Visibility = f > 0.002 ? Visibility.Visible : Visibility.Hidden;
      notaArte.Width = notaArte.Height = t * 0.42;
      // halo: un resplandor de los colores de la carátula que se extiende hacia abajo
      double fb = tieneImagen ? 0.6 * Lim(capaAbierta.F.Valor) * f : 0;
      // The glow is 28 px larger, shifted 14 left and 6 up, so it overhangs 14 px on each side, 6
      // above and 22 below.
      brilloArte.Width = brilloArte.Height = t + 28;
      Canvas.SetLeft(brilloArte, artX.Valor - 14); Canvas.SetTop(brilloArte, artY.Valor - 6);
      brilloArte.Opacity = fb;
      brilloArte.Visibility = fb > 0.002 ? Visibility.Visible : Visibility.Hidden;
      Canvas.SetLeft(barras, barX.Valor); Canvas.SetTop(barras, barY.Valor);
      escalaBarras.ScaleX = escalaBarras.ScaleY = Math.Max(0.1, barT.Valor);
      double fe = Lim(fBarras.Valor);
      barras.Opacity = fe; barras.Visibility = fe > 0.002 ? Visibility.Visible : Visibility.Hidden;
      for (int i = 0; i < 4; i++) {
        // Each stick is at least 3 px tall and is centred vertically inside BarrasAlto.
        double alto = Math.Max(3, BarrasAlto * alturaPalo[i]);
        palos[i].Height = alto; Canvas.SetTop(palos[i], (BarrasAlto - alto) / 2);
      }
    }

    // Las barras saltan al ritmo: le apunta cada palo a un nivel y se desliza.
    void AvanzarBarras(double dt) {
      // While playing, every 0.10–0.20 units of relojBarras the four sticks get new random targets
      // between 0.3 and 1.0. When not playing, all targets rest at 0.2.
      relojBarras += dt;
      if (estado.Sonando) {
        if (relojBarras >= proximoSalto) {
          for (int i = 0; i < 4; i++) metaPalo[i] = 0.3 + azar.NextDouble() * 0.7;
          proximoSalto = relojBarras + 0.10 + azar.NextDouble() * 0.10;
        }
      } else {
        for (int i = 0; i < 4; i++) metaPalo[i] = 0.2;
      }
      // Each call closes the fraction min(1, dt·13) of the remaining gap. At dt = 1/60 that is
      // about 0.22, and the cap lands a large dt on the target without overshoot.
      double paso = Math.Min(1, dt * 13);
      for (int i = 0; i < 4; i++) alturaPalo[i] += (metaPalo[i] - alturaPalo[i]) * paso;
    }

    bool PalosQuietos() {
      // Settled means every stick is within 0.01 of its target.
      for (int i = 0; i < 4; i++) if (Math.Abs(alturaPalo[i] - metaPalo[i]) > 0.01) return false;
      return true;
    }

    void PonerCaratula(byte[] datos) {
      BitmapSource img = null;
      if (datos != null) {
        try {
          var b = new BitmapImage();
          b.BeginInit(); b.CacheOption = BitmapCacheOption.OnLoad;
          // OnLoad reads the whole stream during EndInit. Decoding at 256 px wide keeps the bitmap
          // small, and Freeze makes it immutable. Data that fails to decode throws and is treated
          // as no image.
          b.StreamSource = new MemoryStream(datos); b.DecodePixelWidth = 256; b.EndInit(); b.Freeze();
          img = b;
        } catch { img = null; }
      }
      tieneImagen = img != null;
      Color ambiente = Piezas.GrisClaro;
      if (img != null) {
        arte.Background = new ImageBrush(img) { Stretch = Stretch.UniformToFill };
        notaArte.Visibility = Visibility.Hidden;
        brilloArte.Source = img;
        // If the colour cannot be sampled, the light grey default stays.
        try { ambiente = ColorDe(img); } catch { }
      } else {
        arte.Background = Piezas.Pincel(Piezas.Gris2);
        notaArte.Visibility = Visibility.Visible;
        brilloArte.Source = null;
      }
      // In photo mode the accent is set at once; otherwise it fades over 450 ms.
      if (modoFotos) acento.Color = ambiente;
      else acento.BeginAnimation(SolidColorBrush.ColorProperty,
        new ColorAnimation(ambiente, TimeSpan.FromMilliseconds(450)) { EasingFunction = new CubicEase() });
    }

    // El color que manda en la carátula: los píxeles saturados pesan.
    static Color ColorDe(BitmapSource b) {
      // The bitmap is converted to BGRA32 and shrunk to about 24×24, giving roughly 576 pixels to
      // average. Bytes come in B, G, R, A order, with a stride of width·4.
      var chica = new TransformedBitmap(new FormatConvertedBitmap(b, PixelFormats.Bgra32, null, 0),
        new ScaleTransform(24.0 / b.PixelWidth, 24.0 / b.PixelHeight));
      int w = chica.PixelWidth, h = chica.PixelHeight;
      var px = new byte[w * h * 4];
      chica.CopyPixels(px, w * 4, 0);
      double r = 0, g = 0, bl = 0, pesos = 0;
      for (int i = 0; i < px.Length; i += 4) {
        double B = px[i], G = px[i + 1], R = px[i + 2];
        double max = Math.Max(R, Math.Max(G, B)), min = Math.Min(R, Math.Min(G, B));
        double saturacion = max > 0 ? (max - min) / max : 0;
        double claro = max / 255.0;
        // el color pesa si es vivo y se ve (descarta lo apagado y lo muy oscuro)
        double w2 = saturacion * saturacion * claro + 0.015;
        r += R * w2; g += G * w2; bl += B * w2; pesos += w2;
      }
      double Rm = r / pesos, Gm = g / pesos, Bm = bl / pesos;
      double m = Math.Max(Rm, Math.Max(Gm, Bm));
      // If the brightest channel of the average is under 1, the average is black, so the light
      // grey default is returned.
      if (m < 1) return Piezas.GrisClaro;
      // The brightest channel is lifted to 225 and never darkened. With m = 90 the factor is 2.5,
      // so (90, 45, 30) becomes (225, 112, 75) after the byte cast truncates 112.5.
      double subir = Math.Max(1, 225.0 / m);   // los colores se ven aunque vengan oscuros
      return Color.FromRgb((byte)Math.Min(255, Rm * subir), (byte)Math.Min(255, Gm * subir), (byte)Math.Min(255, Bm * subir));
    }

    void Refrescar() {
      EstadoMusica e = estado;
      // With nothing loaded, placeholder texts appear and the buttons are dimmed to 0.35 and
      // disabled. An empty artist falls back to the app name.
      string titulo = e.Hay ? e.Titulo : "Nada sonando";
      string artista = e.Hay ? (e.Artista.Length > 0 ? e.Artista : e.App) : "Pon música o un video y aparecerá aquí";
      tituloV.Text = titulo; artistaV.Text = artista;
      tituloA.Text = titulo; artistaA.Text = artista;
      MostrarPlay(e.Sonando);
      foreach (var boton in botones) { boton.Opacity = e.Hay ? 1 : 0.35; boton.IsEnabled = e.Hay; }
      horaCabecera.Text = DateTime.Now.ToString("H:mm", Es);
      porcCabecera.Visibility = pilaCabecera.Visibility = bateria.Hay ? Visibility.Visible : Visibility.Hidden;
      if (bateria.Hay) {
        porcCabecera.Text = bateria.Porcentaje + " %";
        // The fill is up to 20 px wide, with a floor of 1.5 px: 50 % gives 10 px and 3 % gives
        // 0.6, raised to 1.5. Charging (green) wins over the red colour used at 20 % or below.
        pilaRelleno.Width = Math.Max(1.5, 20 * bateria.Porcentaje / 100.0);
        pilaRelleno.Fill = bateria.Cargando ? Piezas.Pincel(Piezas.Verde)
          : bateria.Porcentaje <= 20 ? Piezas.Pincel(Piezas.Rojo) : Brushes.White;
      }
      RefrescarControles(); RefrescarCalendario(); RefrescarReloj();
    }

    void RefrescarControles() {
      // A null slider means the controls are not built yet. A slider being dragged keeps the
      // user's value instead of being overwritten. Brightness arrives as 0–100 and is turned into
      // a fraction.
      if (deslizVolumen == null) return;
      if (!deslizVolumen.Arrastrando) deslizVolumen.Valor = volumen.Nivel;
      volParlante.Visibility = volumen.Silencio ? Visibility.Hidden : Visibility.Visible;
      volMudo.Visibility = volumen.Silencio ? Visibility.Visible : Visibility.Hidden;
      // en las capturas la barra del brillo se ve aunque el brillo no responda
      filaBrillo.Visibility = brillo.Hay || modoFotos ? Visibility.Visible : Visibility.Hidden;
      if (!deslizBrillo.Arrastrando) deslizBrillo.Valor = brillo.Nivel / 100.0;
    }

    void RefrescarReloj() {
      Temporizador t = temporizador;
      string txt = Temporizador.Texto(t.Restante);
      // Texts are compared first so an unchanged value is not reassigned on every tick.
      if (timerCompacto.Text != txt) timerCompacto.Text = txt;
      if (timerGrande.Text != txt) timerGrande.Text = txt;
      // With no active timer the ring is full. Otherwise it shows the remaining share: Avance 0.25
      // leaves 0.75 of the ring.
      double fraccion = t.Activo ? 1 - t.Avance : 1;
      PonerArco(arcoTimer, fraccion);
      // While the bubble shows a download, its arc is left alone.
      if (!burbujaEsDescarga) PonerArco(arcoBurbuja, fraccion);
      for (int i = 0; i < 3; i++) {
        // A chip is marked when the timer's total, rounded to whole minutes, equals that chip's
        // preset. While a timer runs, every chip is disabled and the unmarked ones are dimmed.
        bool marcado = (int)Math.Round(t.Total.TotalMinutes) == minutosChip[i];
        chips[i].Background = marcado ? Brushes.White : Piezas.Pincel(Piezas.Gris2);
        ((TextBlock)chips[i].Child).Foreground = marcado ? Brushes.Black : Brushes.White;
        chips[i].Opacity = t.Activo && !marcado ? 0.4 : 1;
        chips[i].IsEnabled = !t.Activo;
      }
      // Colours are rebuilt only when the label changes: orange while running, green for Seguir or
      // Iniciar.
      string accion = t.Corriendo ? "Pausar" : t.Pausado ? "Seguir" : "Iniciar";
      if (textoIniciar.Text != accion) {
        textoIniciar.Text = accion;
        Color c = t.Corriendo ? Piezas.Naranja : Piezas.Verde;
        botonIniciar.Background = Piezas.Pincel(64, c);
        textoIniciar.Foreground = Piezas.Pincel(c);
      }
      if (horaCabecera != null && abierta) {
        string hora = DateTime.Now.ToString("H:mm", Es);
        if (horaCabecera.Text != hora) horaCabecera.Text = hora;
      }
    }

    void RefrescarCalendario() {
      DateTime hoy = DateTime.Today;
      string mes = hoy.ToString("MMMM yyyy", Es);
      mesCal.Text = char.ToUpper(mes[0]) + mes.Substring(1);
      // Steps back to this week's Monday. DayOfWeek counts Sunday as 0, so Sunday goes back (0 +
      // 6) % 7 = 6 days and Wednesday goes back (3 + 6) % 7 = 2.
      DateTime lunes = hoy.AddDays(-(((int)hoy.DayOfWeek + 6) % 7));
      string[] letras = { "L", "M", "M", "J", "V", "S", "D" };
      var eventos = calendario.Eventos;
      for (int i = 0; i < 7; i++) {
        DateTime d = lunes.AddDays(i);
        diaLetra[i].Text = letras[i];
        diaNumero[i].Text = d.Day.ToString();
        diaHoy[i].Visibility = d == hoy ? Visibility.Visible : Visibility.Hidden;
        bool ocupado = false;
        // A day gets a dot if some event starts on or before that date and ends after its
        // midnight. An event ending exactly at midnight does not mark the day.
        foreach (Evento e in eventos) if (e.Inicio.Date <= d && e.Fin > d) { ocupado = true; break; }
        diaPunto[i].Visibility = ocupado ? Visibility.Visible : Visibility.Hidden;
      }
      var futuros = new List<Evento>();
      // Takes the first four events that have not ended yet, in the order calendario.Eventos gives
      // them; no sorting happens here.
      foreach (Evento e in eventos) if (e.Fin > DateTime.Now && futuros.Count < 4) futuros.Add(e);
      bool conectado = calendario.Conectado;
      for (int i = 0; i < 4; i++) {
        bool hay = i < futuros.Count;
        evHora[i].Visibility = evTitulo[i].Visibility = hay ? Visibility.Visible : Visibility.Hidden;
        evQuitar[i].Visibility = hay && futuros[i].Local ? Visibility.Visible : Visibility.Hidden;
        // Only local events show a remove button and keep their Id in evId; the other slots hold
        // null.
        evId[i] = hay && futuros[i].Local ? futuros[i].Id : null;
        if (hay) {
          Evento e = futuros[i];
          // All-day events read "Hoy" or a short weekday and day. Timed events show just the time
          // today, otherwise the short weekday and the time.
          evHora[i].Text = e.TodoElDia
            ? (e.Inicio.Date == hoy ? "Hoy" : e.Inicio.ToString("ddd d", Es))
            : (e.Inicio.Date == hoy ? e.Inicio.ToString("H:mm", Es) : e.Inicio.ToString("ddd H:mm", Es));
          evTitulo[i].Text = e.Titulo;
        }
      }
      avisoCal.Visibility = futuros.Count > 0 ? Visibility.Hidden : Visibility.Visible;
      botonPegar.Visibility = conectado ? Visibility.Hidden : Visibility.Visible;
      // The notice shows only with no upcoming events. It is the connection error if there is one,
      // else a no-events line when connected, else the setup instructions.
      if (conectado && calendario.Error.Length > 0) avisoCal.Text = calendario.Error;
      else if (conectado) avisoCal.Text = "No tienes eventos próximos.";
      else avisoCal.Text = "Todavía no tienes eventos. Toca «Agregar evento»: se guardan en esta computadora y la isla te avisa 5 minutos antes.";
      Evento prox = null;
      // The first timed upcoming event is preferred, falling back to the first all-day one.
      foreach (Evento e in futuros) if (!e.TodoElDia) { prox = e; break; }
      if (prox == null && futuros.Count > 0) prox = futuros[0];
      if (!calendario.HayAgenda) { proxEtiqueta.Text = "AGENDA"; proxTitulo.Text = "Sin eventos"; proxHora.Text = "Agrégalos en Agenda"; return; }
      if (prox == null) { proxEtiqueta.Text = "PRÓXIMO"; proxTitulo.Text = "Nada pendiente"; proxHora.Text = "Tu agenda está libre"; return; }
      // Events in the list have not ended, so one that has already started is happening now.
      proxEtiqueta.Text = prox.Inicio <= DateTime.Now ? "AHORA" : "PRÓXIMO";
      proxTitulo.Text = prox.Titulo;
      proxHora.Text = prox.TodoElDia ? "Todo el día" :
        (prox.Inicio.Date == hoy ? "Hoy, " : prox.Inicio.ToString("dddd d", Es) + ", ") +
        prox.Inicio.ToString("H:mm", Es);
    }

    void RefrescarProgreso() {
      EstadoMusica e = estado;
      bool visible = e.Hay && e.Duracion.TotalSeconds > 1;
      progreso.Visibility = visible ? Visibility.Visible : Visibility.Hidden;
      if (!visible) return;
      TimeSpan pos = e.Posicion;
      // While playing, the position is extrapolated from the last measurement time, then clamped
      // between 0 and the duration. At 90 s of 180 s the 262 px bar fills 131 px.
      if (e.Sonando) pos += DateTime.UtcNow - e.Medida;
      if (pos > e.Duracion) pos = e.Duracion;
      if (pos < TimeSpan.Zero) pos = TimeSpan.Zero;
      relleno.Width = 262 * pos.TotalSeconds / e.Duracion.TotalSeconds;
      tiempoIzq.Text = Mmss(pos);
      tiempoDer.Text = "-" + Mmss(e.Duracion - pos);
    }

    void MostrarPlay(bool sonando) {
      iconoPlay.Visibility = sonando ? Visibility.Hidden : Visibility.Visible;
      iconoPausa.Visibility = sonando ? Visibility.Visible : Visibility.Hidden;
    }

    // Al cambiar de pestaña, la barrita del color se desliza hasta su casita.
    void Pestana(int n) {
      // The previous tab is kept so the indicator can slide from it to the new one.
      int anterior = pestana; pestana = n;
      MoverIndicador(anterior, n, capaBuscar != null);
      for (int i = 0; i < pestanas.Length; i++) {
        bool elegida = i == n;
        ((TextBlock)pestanas[i].Child).Foreground = elegida ? Brushes.White : Piezas.Pincel(Piezas.Gris);
        // Only the chosen page takes input, so pages that are fading out cannot catch clicks.
        hojas[i].IsHitTestVisible = elegida;
        var desvanece = new DoubleAnimation(elegida ? 1 : 0, TimeSpan.FromMilliseconds(elegida ? 260 : 120));
        // Passing null removes any running fade, which would otherwise override the opacity set
        // directly here.
        if (modoFotos) { hojas[i].BeginAnimation(OpacityProperty, null); hojas[i].Opacity = elegida ? 1 : 0; }
        else hojas[i].BeginAnimation(OpacityProperty, desvanece);
      }
      if (n == 2 && !modoFotos) calendario.Revisar(false);
      if (capaBuscar != null) Metas();
    }

    void PegarCalendario() {
      string texto = "";
      // A clipboard read that throws is treated as empty text. Only a link that passes
      // EnlaceValido is saved and checked; anything else gets an explanatory notice.
      try { texto = Clipboard.GetText().Trim(); } catch { }
      if (Calendario.EnlaceValido(texto)) {
        Calendario.Guardar(texto); calendario.Revisar(true); avisoCal.Text = "Conectando…";
      } else avisoCal.Text = "Lo copiado no es un enlace de calendario. Copia la «dirección secreta en formato iCal» (termina en .ics).";
    }

    public void ConectarCalendario() {
      // Can be called from any thread: off the UI thread it re-posts itself through the Dispatcher
      // and returns.
      if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(ConectarCalendario)); return; }
      PegarCalendario(); Refrescar();
    }

    public void QuitarCalendario() {
      // Clears the stored "calendario" setting, disconnects, then refreshes the widgets.
      Ajustes.Poner("calendario", ""); calendario.Desconectar(); Refrescar();
    }
  }
}
