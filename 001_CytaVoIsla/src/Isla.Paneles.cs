/*
 * Builds the island window's visual tree: the compact layers shown while collapsed (countdown,
 * bubble, song, volume and brightness HUD, charger, alert, calendar event, finished timer) and the
 * expanded view with six tab sheets. ArmarPaneles creates each layer with NuevaCapa and places
 * pieces at fixed pixel offsets with Piezas.Poner, keeping the pieces that change in fields. It
 * then calls the chip, expanded, search and logo builders, and ArmarAbierta in turn builds each
 * sheet and selects tab 0. Tap handlers hand off to the timer, music, volume, brightness and
 * calendar objects, and most then call Refrescar to redraw.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Management;

namespace CytaVo.Isla
{
    internal partial class Isla : Window
    {
        /// <summary>
        /// Builds every panel in one pass. The two trailing numbers given to Piezas.Poner position
        /// the element inside its parent canvas. The returned element is stored in a field when its
        /// text, size or visibility must change later.
        /// </summary>
        private void ArmarPaneles()
        {
            var blanco = Brushes.White;

            // Cuenta atrás
            capaTimer = NuevaCapa(MuAncho, Fila, true);
            // Anillo hands back the ring's arc through arcoTimer, and the arc is kept in a field
            // so its progress can be redrawn without searching the tree.
            Piezas.Poner(capaTimer.G, Anillo(20, out arcoTimer), FiRadio, 6);
            timerCompacto = Piezas.Texto(13.5, FontWeights.SemiBold, Piezas.Naranja, 70);
            timerCompacto.TextAlignment = TextAlignment.Right;
            // The text is anchored 14 px from the right edge and right-aligned inside its 70 px
            // width, so the digits stay against that edge when their length changes.
            Canvas.SetRight(timerCompacto, 14); Canvas.SetTop(timerCompacto, 7);
            capaTimer.G.Children.Add(timerCompacto);

            // Notificación de burbuja
            anilloBurbuja = Anillo(20, out arcoBurbuja);
            // Unlike the other layers, the ring goes straight onto capaBurbuja, not onto a .G
            // child, and no new layer is created for it here.
            Piezas.Poner(capaBurbuja, anilloBurbuja, 0, 6);

            // Canción
            capaCancion = NuevaCapa(384, 70, false);
            // Title and artist share x 68 and width 250, so the two lines start at the same
            // column.
            tituloV = Piezas.Poner(capaCancion.G, Piezas.Texto(14, FontWeights.SemiBold, Colors.White, 250), 68, 15);
            artistaV = Piezas.Poner(capaCancion.G, Piezas.Texto(12.5, FontWeights.Normal, Piezas.Gris, 250), 68, 35);

            // HUD de volumen
            capaHud = NuevaCapa(360, 38, false);
            hudParlante = Piezas.Poner(capaHud.G, Piezas.Icono(
                Piezas.Parlante,
                Piezas.Ondas,
                19, blanco, 2), 16, 10);
            // hudSol sits at exactly the same spot as hudParlante, so the two icons overlap; which
            // one is seen depends on how their visibility is set.
            hudSol = Piezas.Poner(capaHud.G, Piezas.Icono(
                Piezas.SolCentro,
                Piezas.SolRayos,
                19, blanco, 2), 16, 10);
            // The translucent track is 240 px wide. hudRelleno is added after it at the same
            // origin, so it draws on top; its starting width of 120 shows the bar half full.
            var pista = new Border { Width = 240, Height = 6, CornerRadius = new CornerRadius(3), Background = Piezas.Pincel(56, Colors.White) };
            Piezas.Poner(capaHud.G, pista, 48, 16);
            hudRelleno = Piezas.Poner(capaHud.G, new Border { Width = 120, Height = 6, CornerRadius = new CornerRadius(3), Background = blanco }, 48, 16);
            // At x 300 with width 44 and right alignment, the value ends at 344, inside the 360 px
            // layer.
            hudValor = Piezas.Poner(capaHud.G, Piezas.Texto(13, FontWeights.SemiBold, Colors.White, 44), 300, 10);
            hudValor.TextAlignment = TextAlignment.Right;

            // Cargador
            capaCarga = NuevaCapa(340, 38, false);
            cargaRayo = Piezas.Poner(capaCarga.G, Piezas.Icono(
                Piezas.Rayo, null,
                18, Piezas.Pincel(Piezas.Verde), 2), 14, 10);
            cargaTexto = Piezas.Poner(capaCarga.G, Piezas.Texto(13.5, FontWeights.SemiBold, Colors.White, 160), 38, 10);
            // cargaTexto spans 38 to 198 and cargaPorc 220 to 284, leaving room for the battery
            // drawn at x 292.
            cargaPorc = Piezas.Poner(capaCarga.G, Piezas.Texto(13.5, FontWeights.SemiBold, Piezas.Verde, 64), 220, 10);
            cargaPorc.TextAlignment = TextAlignment.Right;
            // Piezas.Pila returns the battery outline and hands back its inner fill through
            // cargaPila, which is kept so the charge level can be changed.
            Piezas.Poner(capaCarga.G, Piezas.Pila(out cargaPila), 292, 12.5);

            // Aviso instalado
            capaAviso = NuevaCapa(440, 80, false);
            avisoLogo = Piezas.Poner(capaAviso.G, new Border { Width = 44, Height = 44, CornerRadius = new CornerRadius(11), Background = Piezas.Pincel(Piezas.Gris2) }, 16, 18);
            avisoApp = Piezas.Poner(capaAviso.G, Piezas.Texto(11.5, FontWeights.Medium, Piezas.Gris, 340), 72, 13);
            avisoTitulo = Piezas.Poner(capaAviso.G, Piezas.Texto(14, FontWeights.SemiBold, Colors.White, 350), 72, 30);
            avisoTexto = Piezas.Poner(capaAviso.G, Piezas.Texto(12.5, FontWeights.Normal, Piezas.Gris, 350), 72, 50);
            // Si el aviso es de correo, abre la bandeja de entrada de Gmail; si trae acción, la hace
            Piezas.Tocable(capaAviso.G, null, 0, () =>
            {
                // Any non-mail alert, even one with no notice, closes and runs its action, if any.
                if (alerta != null && alerta.Aviso != null && alerta.Aviso.EsCorreo)
                {
                    // If the browser fails to launch, the exception is ignored, so TocarAlerta
                    // still runs and the alert never stays stuck open.
                    try { Process.Start("https://mail.google.com/mail/u/0/#inbox"); }
                    catch (Exception) { }
                }
                TocarAlerta();
            });
            // A transparent background makes the whole layer hit-testable, so taps on the empty
            // space between the texts still reach the Tocable handler. With a null background,
            // only the drawn text would receive clicks.
            capaAviso.G.Background = Brushes.Transparent;

            // Evento de agenda
            capaEvento = NuevaCapa(420, 72, false);
            // Calendar-page icon: a white 40 px tile with a 13 px red strip whose top corners
            // match the tile's radius of 9. The month sits inside the strip, at top 1.5, and the
            // day number sits below it, at top 14.
            var fecha = new Border { Width = 40, Height = 40, CornerRadius = new CornerRadius(9), Background = blanco };
            var pagina = new Canvas { Width = 40, Height = 40 };
            pagina.Children.Add(new Border { Width = 40, Height = 13, CornerRadius = new CornerRadius(9, 9, 0, 0), Background = Piezas.Pincel(Piezas.Rojo) });
            eventoMes = Piezas.Poner(pagina, Piezas.Texto(8, FontWeights.Bold, Colors.White, 40), 0, 1.5);
            eventoMes.TextAlignment = TextAlignment.Center;
            eventoDia = Piezas.Poner(pagina, Piezas.Texto(17, FontWeights.SemiBold, Colors.Black, 40), 0, 14);
            eventoDia.TextAlignment = TextAlignment.Center;
            fecha.Child = pagina;
            Piezas.Poner(capaEvento.G, fecha, 16, 16);
            eventoCuando = Piezas.Poner(capaEvento.G, Piezas.Texto(12.5, FontWeights.Medium, Piezas.Gris, 320), 68, 15);
            eventoTitulo = Piezas.Poner(capaEvento.G, Piezas.Texto(15, FontWeights.SemiBold, Colors.White, 330), 68, 34);
            // Event taps go straight to TocarAlerta, with no special case like the mail one on the
            // alert layer.
            Piezas.Tocable(capaEvento.G, null, 0, TocarAlerta);
            // Same reason as the alert layer: the transparent background keeps the empty area
            // clickable.
            capaEvento.G.Background = Brushes.Transparent;

            // Temporizador cumplido
            capaTiempo = NuevaCapa(380, 72, false);
            // The finished-timer ring is size 40, twice the compact countdown ring.
            Piezas.Poner(capaTiempo.G, Anillo(40, out arcoTiempo), 16, 16);
            var hecho = Piezas.Poner(capaTiempo.G, Piezas.Texto(15, FontWeights.SemiBold, Colors.White, 210), 68, 15);
            hecho.Text = "Tiempo cumplido";
            tiempoSub = Piezas.Poner(capaTiempo.G, Piezas.Texto(12.5, FontWeights.Normal, Piezas.Gris, 210), 68, 38);
            // The Listo pill calls CerrarAlerta rather than TocarAlerta, so it only dismisses the
            // alert.
            var listo = Piezas.Pastilla("Listo", 70, 32, Piezas.Naranja, Colors.Black, 13.5, CerrarAlerta);
            Piezas.Poner(capaTiempo.G, listo, 294, 20);

            ArmarChip();
            ArmarAbierta();
            ArmarBuscador();
            ArmarLogo();

            // Carátula de la canción con su resplandor difuminado
            capa.Children.Add(brilloArte);
            // A blur radius of 38 turns brilloArte into a soft glow. It is added to capa before
            // arte, so WPF draws it behind the artwork.
            brilloArte.Effect = new BlurEffect { Radius = 38, RenderingBias = RenderingBias.Quality };
            // The grey music note is the placeholder shown centered inside arte.
            notaArte = Piezas.Icono(
                Piezas.Nota, null,
                40, Piezas.Pincel(Color.FromRgb(142, 142, 147)), 2);
            notaArte.HorizontalAlignment = HorizontalAlignment.Center;
            notaArte.VerticalAlignment = VerticalAlignment.Center;
            arte.Background = Piezas.Pincel(Piezas.Gris2);
            arte.Child = notaArte;
            capa.Children.Add(arte);

            // Barras del ecualizador
            for (int i = 0; i < palos.Length; i++)
            {
                // Each bar is 3 px wide and spaced 5 px apart, leaving a 2 px gap; for example,
                // bar 4 starts at x 20. All bars start 4 px tall.
                palos[i] = new Rectangle { Width = 3, Height = 4, RadiusX = 1.5, RadiusY = 1.5, Fill = acento };
                Canvas.SetLeft(palos[i], i * 5);
                barras.Children.Add(palos[i]);
            }
            // One shared scale transform covers the whole bar group, so scaling escalaBarras
            // affects every bar together.
            barras.RenderTransform = escalaBarras;
            capa.Children.Add(barras);

            // The tray is loaded before it is painted, so PintarBandeja works on the loaded
            // contents.
            CargarBandeja();
            PintarBandeja();
            ArmarLuz();
        }

        // La isla abierta: una hoja por cada pestaña del selector y una barra
        // arriba con el indicador deslizante, igual que en el Dynamic Island.
        private void ArmarAbierta()
        {
            capaAbierta = NuevaCapa(AbAncho, AbAlto, false);
            var h = capaAbierta.G;

            // The arrays pestanas, TabAncho and TabX are indexed by the same i as these six names,
            // so each needs at least six entries.
            string[] nombres = { "Inicio", "Temporizador", "Agenda", "Bandeja", "Copiado", "Cámara" };
            // The indicator is built before the tabs, so anything it adds to h is drawn beneath
            // the tab labels.
            ArmarIndicador(h);
            for (int i = 0; i < nombres.Length; i++)
            {
                // The loop variable is copied for the closure. Capturing i directly would leave
                // every tab calling Pestana(6) once the loop ends.
                int n = i;
                var t = new TextBlock
                {
                    Text = nombres[i], FontFamily = Piezas.Inter, FontSize = 12.5,
                    FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The transparent background lets the whole pill, not just the label text, receive
                // taps.
                pestanas[i] = Piezas.Poner(h, new Border
                {
                    Width = TabAncho[i], Height = 26,
                    CornerRadius = new CornerRadius(13),
                    Child = t, Background = Brushes.Transparent
                }, TabX[i], 9);
                Piezas.Tocable(pestanas[i], null, 0, () => Pestana(n));
            }

            porcCabecera = Piezas.Texto(12, FontWeights.Medium, Piezas.Gris, 50);
            // The battery sits at x 506 and the clock at x 534, right-aligned within its 50 px
            // width.
            pilaCabecera = Piezas.Poner(h, Piezas.Pila(out pilaRelleno), 486 + 20, 15.5);
            horaCabecera = Piezas.Poner(h, Piezas.Texto(12.5, FontWeights.SemiBold, Colors.White, 50), 512 + 22, 13);
            horaCabecera.TextAlignment = TextAlignment.Right;
            ArmarCabecera(h);

            for (int i = 0; i < hojas.Length; i++)
            {
                // The sheets fill the whole expanded area at 0,0 and are stacked after the tabs
                // and header, so they draw above them. Each sheet has its own hojaMov transform,
                // so it can be moved independently.
                hojas[i] = Piezas.Poner(h, new Canvas
                {
                    Width = AbAncho,
                    Height = AbAlto,
                    RenderTransform = hojaMov[i]
                }, 0, 0);
            }

            // Sheet indexes follow the order of the tab names, 0 Inicio through 5 Cámara;
            // Pestana(0) at the end selects the first sheet.
            ArmarInicio(hojas[0]);
            ArmarTemporizador(hojas[1]);
            ArmarAgenda(hojas[2]);
            ArmarBandeja(hojas[3]);
            ArmarCopiado(hojas[4]);
            ArmarCamara(hojas[5]);
            Pestana(0);
        }

        // Inicio: la tarjeta de playback y el volumen
        private void ArmarInicio(Canvas h)
        {
            tituloA = Piezas.Poner(h, Piezas.Texto(17.5, FontWeights.SemiBold, Colors.White, 240), 166, 54);
            artistaA = Piezas.Poner(h, Piezas.Texto(13.5, FontWeights.Normal, Piezas.Gris, 262), 166, 78);

            // The progress canvas is 262 wide. relleno starts at width 0 over the track, and
            // tiempoDer at x 182 with width 80 ends exactly at 262.
            progreso = Piezas.Poner(h, new Canvas { Width = 262, Height = 26 }, 166, 112);
            progreso.Children.Add(new Rectangle { Width = 262, Height = 5, RadiusX = 2.5, RadiusY = 2.5, Fill = Piezas.Pincel(56, Colors.White) });
            relleno = new Rectangle { Width = 0, Height = 5, RadiusX = 2.5, RadiusY = 2.5, Fill = Brushes.White };
            progreso.Children.Add(relleno);
            tiempoIzq = Piezas.Poner(progreso, Piezas.Texto(11, FontWeights.Medium, Piezas.Gris, 80), 0, 10);
            tiempoDer = Piezas.Poner(progreso, Piezas.Texto(11, FontWeights.Medium, Piezas.Gris, 80), 182, 10);
            tiempoDer.TextAlignment = TextAlignment.Right;

            // Centrados en X = 297
            double cx = 297;
            // The buttons are 44 wide with centers 58 px apart around cx 297: previous at
            // 297-58-22 = 217, play at 275, next at 333.
            botones[0] = Piezas.Poner(h, Piezas.BotonRedondo(
                Piezas.Anterior, null, 44, 22, 0,
                () => musica.Anterior()), cx - 58 - 22, 142);

            var botonPlay = new Grid { Width = 44, Height = 44, Background = Brushes.Transparent };
            // The circle starts fully transparent and is the only highlight element handed to
            // Tocable here, with 0.14; the other buttons pass null and 0.
            var circulo = new Ellipse { Fill = Brushes.White, Opacity = 0 };
            iconoPlay = Piezas.Icono(Piezas.Play, null, 24, Brushes.White, 2);
            // Only the play icon is shifted 2 px to the right; the pause icon has no such offset.
            iconoPlay.Margin = new Thickness(2, 0, 0, 0);
            iconoPausa = Piezas.Icono(Piezas.Pausa, null, 24, Brushes.White, 2);
            botonPlay.Children.Add(circulo);
            botonPlay.Children.Add(iconoPlay);
            botonPlay.Children.Add(iconoPausa);
            Piezas.Tocable(botonPlay, circulo, 0.14, () =>
            {
                // The playing state is read from which icon is visible: a visible pause icon
                // counts as playing. The icon is flipped before musica.Alternar is called, without
                // waiting for the player to report back.
                bool sonando = iconoPausa.Visibility == Visibility.Visible;
                MostrarPlay(!sonando);
                musica.Alternar();
            });
            botones[1] = Piezas.Poner(h, botonPlay, cx - 22, 142);

            botones[2] = Piezas.Poner(h, Piezas.BotonRedondo(
                Piezas.Siguiente, null, 44, 22, 0,
                () => musica.Siguiente()), cx + 58 - 22, 142);

            // Separador y volumen
            Piezas.Poner(h, new Rectangle { Width = 1, Height = 140, Fill = Piezas.Pincel(38, Colors.White) }, 452, 52);
            // The speaker and muted icons overlap in one 22 px grid, and tapping the grid only
            // toggles mute.
            var botonVolumen = new Grid { Width = 22, Height = 22, Background = Brushes.Transparent };
            volParlante = Piezas.Icono(Piezas.Parlante, Piezas.Ondas, 18, Brushes.White, 2);
            volMudo = Piezas.Icono(Piezas.Parlante, Piezas.Mudo, 18, Piezas.Pincel(Piezas.Gris), 2);
            botonVolumen.Children.Add(volParlante);
            botonVolumen.Children.Add(volMudo);
            Piezas.Tocable(botonVolumen, null, 0, () => volumen.AlternarSilencio());
            Piezas.Poner(h, botonVolumen, 466, 56);

            // El deslizador va a la derecha del parlante.
            deslizVolumen = Piezas.Poner(h, new Deslizador(140), 466 + 30, 55);
            // The slider value is passed to volumen.Poner as a float without rescaling.
            deslizVolumen.AlCambiar = v => volumen.Poner((float)v);

            // Brillo
            var fila = new Canvas { Width = 180, Height = 26 };
            Piezas.Poner(fila, Piezas.Icono(
                Piezas.SolCentro,
                Piezas.SolRayos,
                18, Brushes.White, 2), 2, 2);
            deslizBrillo = Piezas.Poner(fila, new Deslizador(140), 30, 1);
            // Brightness receives the slider value times 100, rounded to an int; for example,
            // 0.456 becomes 46.
            deslizBrillo.AlCambiar = v => brillo.Poner((int)Math.Round(v * 100));
            filaBrillo = Piezas.Poner(h, fila, 466, 92);

            proxEtiqueta = Piezas.Poner(h, Piezas.Texto(11, FontWeights.SemiBold, Piezas.Gris, 170), 468, 132);
            proxTitulo = Piezas.Poner(h, Piezas.Texto(13.5, FontWeights.SemiBold, Colors.White, 170), 468, 149);
            proxHora = Piezas.Poner(h, Piezas.Texto(12, FontWeights.Normal, Piezas.Gris, 170), 468, 169);

        }

        // Temporizador: números grandes y chips de minutos
        private void ArmarTemporizador(Canvas h)
        {
            var tit = Piezas.Poner(h, Piezas.Texto(12, FontWeights.SemiBold, Piezas.Gris, 200), 24, 50);
            tit.Text = "Cuenta hacia atrás";

            timerGrande = Piezas.Poner(h, Piezas.Texto(44, FontWeights.SemiBold, Colors.White, 300), 22, 64);

            // Each chip's minutes come from minutosChip and are copied into a local for the tap
            // closure. Chips are 52 wide every 58 px, so chip 3 starts at x 198.
            for (int i = 0; i < chips.Length; i++)
            {
                int minutos = minutosChip[i];
                var t = new TextBlock { Text = minutos + " min", FontFamily = Piezas.Inter, FontSize = 12, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                chips[i] = Piezas.Poner(h, new Border { Width = 52, Height = 28, CornerRadius = new CornerRadius(14), Child = t }, 24 + i * 58, 124);
                Piezas.Tocable(chips[i], null, 0, () => { temporizador.Elegir(minutos); Refrescar(); });
            }

            // The label's Text is left empty here.
            textoIniciar = new TextBlock { FontFamily = Piezas.Inter, FontSize = 13.5, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            botonIniciar = Piezas.Poner(h, new Border { Width = 110, Height = 34, CornerRadius = new CornerRadius(17), Child = textoIniciar }, 24, 166);
            Piezas.Tocable(botonIniciar, null, 0, () =>
            {
                // The same button toggles between pause and start depending on
                // temporizador.Corriendo. Refrescar and Metas then run in the same order as in the
                // Cancelar handler.
                if (temporizador.Corriendo) temporizador.Pausar(); else temporizador.Iniciar();
                Refrescar();
                Metas();
            });
            Piezas.Poner(h, Piezas.Pastilla("Cancelar", 96, 34, Piezas.Gris2, Colors.White, 13.5, () => { temporizador.Cancelar(); Refrescar(); Metas(); }), 142, 166);

            // Aviso pequeño a la derecha
            Piezas.Poner(h, new Rectangle { Width = 1, Height = 150, Fill = Piezas.Pincel(38, Colors.White) }, 340, 50);
            // The clock icon is drawn from an inline path, with no fill path.
            Piezas.Poner(h, Piezas.Icono(null, "M12,7 V12 L15,14 M12,3.5 A8.5,8.5 0 1 1 11.99,3.5 Z",
                22, Piezas.Pincel(Piezas.Naranja), 1.8), 360, 52);
            var nota = Piezas.Poner(h, Piezas.Texto(13, FontWeights.Normal, Piezas.Gris, 260), 360 + 32, 52);
            // Wrapping with no trimming lets the multi-line note show in full.
            nota.TextWrapping = TextWrapping.Wrap;
            nota.TextTrimming = TextTrimming.None;
            nota.Text = "Elige los minutos y toca Iniciar.\n\nMientras corre, lo ves arriba aunque la isla esté cerrada. Cuando termina, suena una alarma.";
        }

        // Agenda: la semana de hoy, aviso de Google Calendar y los próximos eventos
        private void ArmarAgenda(Canvas h)
        {
            mesCal = Piezas.Poner(h, Piezas.Texto(12, FontWeights.SemiBold, Piezas.Gris, 200), 26, 50);

            // Siete columnas de 42 px: letra, día, y un puntito. Hoy va encendido.
            for (int i = 0; i < 7; i++)
            {
                // Each column is 42 px wide, starting at x 22. The 28 px today circle is offset 6
                // and the 4 px dot offset 18, which centers both in the 40 px cell.
                double x = 22 + i * 42;
                diaLetra[i] = Piezas.Poner(h, Piezas.Texto(10.5, FontWeights.SemiBold, Piezas.Gris, 40), x, 72);
                diaLetra[i].TextAlignment = TextAlignment.Center;
                diaHoy[i] = Piezas.Poner(h, new Ellipse { Width = 28, Height = 28, Fill = Piezas.Pincel(Piezas.Rojo) }, x + 6, 87);
                diaNumero[i] = Piezas.Poner(h, Piezas.Texto(14, FontWeights.SemiBold, Colors.White, 40), x, 92);
                diaNumero[i].TextAlignment = TextAlignment.Center;
                diaPunto[i] = Piezas.Poner(h, new Ellipse { Width = 4, Height = 4, Fill = Piezas.Pincel(Piezas.Gris) }, x + 18, 119);
            }

            // Cada día se puede tocar: abre el editor con esa fecha ya puesta.
            for (int i = 0; i < 7; i++)
            {
                // dia is copied so each cell's closure keeps its own column index, 0 for Monday
                // through 6 for Sunday.
                int dia = i;
                var celda = Piezas.Poner(h, new Border
                {
                    Width = 40, Height = 56, CornerRadius = new CornerRadius(12),
                    Background = Brushes.Transparent, Cursor = Cursors.Hand
                }, 22 + i * 42, 68);
                // The hover layer sits above the cell but is not hit-testable, so enter, leave and
                // tap events still reach celda; it fades in on enter and out on leave.
                var luz = new Border
                {
                    Width = 40, Height = 56, CornerRadius = new CornerRadius(12),
                    Background = Piezas.Pincel(28, Colors.White),
                    Opacity = 0, IsHitTestVisible = false
                };
                Piezas.Poner(h, luz, 22 + i * 42, 68);
                celda.MouseEnter += (s, e) => Piezas.Fundir(luz, 1);
                celda.MouseLeave += (s, e) => Piezas.Fundir(luz, 0);
                Piezas.Tocable(celda, null, 0, () =>
                {
                    var hoyRef = DateTime.Today;
                    // DayOfWeek counts Sunday as 0, so (d + 6) % 7 gives the days since Monday. On
                    // a Wednesday (3) that is 2, so Monday is today minus 2 and column 4 is today
                    // plus 2. A tap on a past column, such as Monday on that Wednesday, opens the
                    // editor on today instead.
                    var lunes = hoyRef.AddDays(-(((int)hoyRef.DayOfWeek + 6) % 7) + dia);
                    // Sólo se agendan días que no han pasado.
                    AgregarEvento(lunes < hoyRef ? hoyRef : lunes);
                });
            }

            var nota = Piezas.Poner(h, Piezas.Texto(11.5, FontWeights.Normal, Piezas.Gris, 290), 26, 134);
            nota.Text = "Toca un día para anotar algo en esa fecha.";

            // The general add button always uses today's date.
            Piezas.Poner(h, Piezas.Pastilla("+  Agregar evento", 150, 34, Piezas.Azul, Colors.White, 13, () => AgregarEvento(DateTime.Today)), 24, 166);
            // The button opens the settings window with argument 3.
            botonPegar = Piezas.Poner(h, Piezas.Pastilla("Conectar Google", 130, 34, Piezas.Gris2, Colors.White, 12.5,
                () => VentanaAjustes.Mostrar(this, 3)), 182, 166);

            Piezas.Poner(h, new Rectangle { Width = 1, Height = 150, Fill = Piezas.Pincel(38, Colors.White) }, 330, 50);
            Piezas.Poner(h, Piezas.Texto(12, FontWeights.SemiBold, Piezas.Gris, 200), 348, 50).Text = "Próximos";

            // Cuatro filas deben entrar en los 150 de la agenda.
            for (int i = 0; i < 4; i++)
            {
                int f = i;
                // The rows are 30 px apart, at tops 74, 104, 134 and 164.
                evHora[i] = Piezas.Poner(h, Piezas.Texto(12, FontWeights.Medium, Piezas.Gris, 64), 348, 74 + i * 30);
                evTitulo[i] = Piezas.Poner(h, Piezas.Texto(13, FontWeights.SemiBold, Colors.White, 196), 414, 73 + i * 30);
                // f is copied for the closure. The remove button does nothing when its row has no
                // id, and otherwise removes the event only through calendario.QuitarLocal.
                evQuitar[i] = BotonMini(Piezas.Cerrar, () => { if (evId[f] != null) calendario.QuitarLocal(evId[f]); });
                Piezas.Poner(h, evQuitar[i], 614, 70 + i * 30);
            }

            // El aviso de la API toma el sitio de los eventos cuando no hay ninguno.
            avisoCal = Piezas.Poner(h, Piezas.Texto(12.5, FontWeights.Normal, Piezas.Gris, 280), 348, 74);
            // Wrapping lets the API notice span several lines in the space the event rows would
            // use.
            avisoCal.TextWrapping = TextWrapping.Wrap;
            avisoCal.TextTrimming = TextTrimming.None;
        }

        // Abre el editor de eventos para agregar uno nuevo
        private void AgregarEvento(DateTime dia)
        {
            // In modoFotos the call returns before logging or opening anything.
            if (modoFotos) return;
            Diagnostico.Anotar("agenda: agregar evento " + dia.ToString("yyyy-MM-dd"));
            var ventana = new VentanaEvento(calendario, dia);
            // ShowDialog blocks until the editor closes. Refrescar then runs whether or not an
            // event was saved.
            ventana.ShowDialog();
            Refrescar();
        }
    }
}
