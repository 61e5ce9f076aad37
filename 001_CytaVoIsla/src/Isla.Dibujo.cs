/*
 * Drives the island window's look: Metas turns the current mode (search box, open panel, alert,
 * music/timer/download, or rest) into target sizes, corner radius, artwork and bar placement and
 * per-layer fade levels, and hands them to animated values. Animar hooks the WPF per-frame render
 * event, where Cuadro steps those values and calls Dibujar until everything settles. Dibujar
 * rebuilds the outline with Contorno only when its size changes, then applies opacity, scale and
 * blur to each layer. Browser messages arriving through Puente update shared dictionaries of
 * incognito, joined, unread and download state and raise alerts. Most handlers that change these
 * flags end by calling Metas so the targets follow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Microsoft.Win32;
using System.Net.Sockets;
using System.Linq;
using System.Windows.Threading;
using System.Management;
using System.Globalization;
namespace CytaVo.Isla
{
internal partial class Isla : Window
{
    #region Vida y espera

    /// <summary>
    /// Recomputes every animation target from the current flags. The result of each Apuntar call is
    /// OR'd into cambio, so one changed target is enough to start the frame loop.
    /// </summary>
    void Metas()
    {
        var ahora = DateTime.UtcNow;
        // An alert whose Hasta time has passed is dropped here; only the "tiempo" kind also goes
        // through CerrarAlerta.
        if (alerta != null && alerta.Hasta < ahora)
        {
            if (alerta.Tipo == "tiempo") CerrarAlerta();
            alerta = null;
        }
        // Queued alerts are shown one at a time, oldest first, and only while nothing else is on
        // screen and neither the panel nor the search box is open; the method returns right after
        // Mostrar.
        if (alerta == null && cola.Count > 0 && !abierta && !buscando)
        {
            var siguiente = cola[0];
            cola.RemoveAt(0);
            Mostrar(siguiente);
            return;
        }
        bool sonando = HayMusica();
        bool temp = temporizador.Activo;
        bool baja = DescargaEnCurso != null;
        // While the panel or search box is open, the pending alert keeps its place in alerta but
        // is ignored for layout, so tipo becomes the empty string.
        var actual = (abierta || buscando) ? null : alerta;   // tocada o verbo, el mensaje queda diferido
        string tipo = actual == null ? "" : actual.Tipo;

        // True only in the plain resting state; the hover growth, logo, side bubble and extra
        // layers all depend on it.
        bool quietoExtras = !abierta && !buscando && actual == null;
        double anchoMeta, altoMeta, radioMeta;
        // Size priority is search box, then open panel, then alert, then the compact
        // music/timer/download row, then rest.
        if (buscando)
        {
            anchoMeta = BuAncho; altoMeta = AltoBuscador(); radioMeta = 26;
        }
        else if (abierta)
        {
            anchoMeta = AbAncho; altoMeta = AbAlto; radioMeta = AbRadio;
        }
        else if (actual != null)
        {
            MedidaAlerta(tipo, out anchoMeta, out altoMeta, out radioMeta);
        }
        else if (sonando || temp || baja)
        {
            anchoMeta = MuAncho; altoMeta = Fila; radioMeta = FiRadio;
        }
        else
        {
            // The rest width grows by 34 when there are unread messages and by 16 when the camera,
            // the microphone or incognito is in use; with both, ReAncho + 50.
            anchoMeta = ReAncho + (SinLeer > 0 ? 34 : 0) + ((usoCamara != null || usoMicro != null || HayIncognito) ? 16 : 0); altoMeta = Fila; radioMeta = FiRadio;
        }

        // Hover growth only applies at rest, so an open panel or an alert never changes size under
        // the pointer.
        if (encima && quietoExtras)
        {
            anchoMeta += 16; altoMeta += 4; radioMeta += 2;
        }

        // Arte-logo y barras: por capa, lado y tamaño según la pestaña de la tapa
        double aX, aY, aT, aR, bX, bY, bT; bool cArte, cBarras;
        // Each branch sets the artwork position, size and corner radius (aX, aY, aT, aR), the bar
        // position and scale (bX, bY, bT), and whether the artwork and the bars show.
        if (abierta && !buscando)
        {
            const double cardX = 100;
            aX = cardX + 28; aY = 50; aT = 118; aR = 18;
            bT = 1; bX = cardX + 414; bY = 58;
            cArte = pestana == 0; cBarras = pestana == 0 && estado.Hay;
        }
        else if (tipo == "cancion")
        {
            // Song alert layout: fixed offsets from aX0, with the bars right-aligned 18 units
            // inside a 384-wide area.
            const double aX0 = 238;
            bT = 1; aX = aX0 + 13; aY = 13; aT = 44; aR = 11;
            bX = aX0 + 384 - 18 - BarrasAncho; bY = 26;
            cArte = cBarras = true;
        }
        else
        {
            // At rest, the artwork sits at the left inner corner and is centred vertically. The
            // bars are scaled to 0.78 and shifted 14 left when the camera or microphone is in use.
            double izq = Cx - anchoMeta / 2;
            aT = 22; aR = 6;
            aX = izq + FiRadio; aY = (altoMeta - aT) / 2;
            bT = 0.78; bX = izq + anchoMeta - FiRadio - BarrasAncho * bT - ((usoCamara != null || usoMicro != null) ? 14 : 0); bY = (altoMeta - BarrasAlto * bT) / 2;
            cArte = cBarras = quietoExtras && sonando;
        }

        bool cambio = false;
        cambio |= ancho.Apuntar(anchoMeta);
        cambio |= alto.Apuntar(altoMeta);
        cambio |= radio.Apuntar(radioMeta);
        cambio |= artX.Apuntar(aX);
        cambio |= artY.Apuntar(aY);
        cambio |= artT.Apuntar(aT);
        cambio |= artR.Apuntar(aR);
        cambio |= barX.Apuntar(bX);
        cambio |= barY.Apuntar(bY);
        cambio |= barT.Apuntar(bT);
        cambio |= fArte.Apuntar(cArte && !buscando ? 1 : 0);
        cambio |= fBarras.Apuntar(cBarras && !buscando ? 1 : 0);

        // The side bubble appears only when two activities compete at rest. With a timer and music
        // it shows the timer; with a download plus either one it shows the download. Example: temp
        // false, sonando true, baja true gives viva true and burbujaEsD true.
        bool burbujaViva = quietoExtras && ((temp && sonando) || (baja && (temp || sonando)));
        bool burbujaEsD = burbujaViva && (!temp || !sonando);
        // Colours and the arc are re-applied only when the bubble switches kind, not on every
        // call.
        if (burbujaEsD != burbujaEsDescarga)
        {
            burbujaEsDescarga = burbujaEsD;
            arcoBurbuja.Stroke = Piezas.Pincel(burbujaEsD ? Piezas.Azul : Piezas.Naranja);
            ((Ellipse)anilloBurbuja.Children[0]).Stroke = Piezas.Pincel(72, burbujaEsD ? Piezas.Azul : Piezas.Naranja);
            if (burbujaEsD) { var d = DescargaEnCurso; PonerArco(arcoBurbuja, d.Estado == "revisando" ? 0.9999 : Math.Max(0.15, d.Avance)); }
            else RefrescarReloj();
        }
        // -66 pushes the bubble out of view; Dibujar hides it below -65.
        cambio |= burSep.Apuntar(burbujaViva ? 8 : -66);
        cambio |= fBurbuja.Apuntar(burbujaViva ? 1 : 0);

        // The logo stays at rest except when a download is the only activity, because the download
        // layer then takes its place.
        cambio |= fLogo.Apuntar(quietoExtras && !(baja && !temp && !sonando) ? 1 : 0);
        cambio |= MetasExtras(quietoExtras);

        // At most one of the timer or download layers is targeted at rest, since music takes
        // precedence over both.
        cambio |= capaTimer.F.Apuntar(quietoExtras && temp && !sonando ? 1 : 0);
        cambio |= capaDescarga.F.Apuntar(quietoExtras && baja && !temp && !sonando ? 1 : 0);
        cambio |= capaCancion.F.Apuntar(tipo == "cancion" ? 1 : 0);
        cambio |= capaHud.F.Apuntar(tipo == "volumen" || tipo == "brillo" ? 1 : 0);
        cambio |= capaCarga.F.Apuntar(tipo == "carga" ? 1 : 0);
        cambio |= capaAviso.F.Apuntar(tipo == "aviso" ? 1 : 0);
        cambio |= capaEvento.F.Apuntar(tipo == "evento" ? 1 : 0);
        cambio |= capaTiempo.F.Apuntar(tipo == "tiempo" ? 1 : 0);   // el temporizador al soltarse
        cambio |= capaAbierta.F.Apuntar(abierta && !buscando ? 1 : 0);
        cambio |= capaBuscar.F.Apuntar(buscando ? 1 : 0);

        // The open panel and search box keep the loop running even when no target moved.
        if (cambio || abierta || buscando) Animar();   // la tapa abierta nunca espera
    }

    /// <summary>
    /// Starts the per-frame loop unless it is already running or modoFotos is set; clearing
    /// soloBarras first brings back full frame rate.
    /// </summary>
    void Animar()
    {
        soloBarras = false;
        if (animando || modoFotos) return;
        animando = true;
        ultimoCuadro = -1;
        CompositionTarget.Rendering += Cuadro;
    }

    /// <summary>
    /// Per-frame handler: steps the animated values by the elapsed time, redraws, then decides
    /// whether to throttle or stop.
    /// </summary>
    void Cuadro(object s, EventArgs e)
    {
        double t = ((RenderingEventArgs)e).RenderingTime.TotalSeconds;
        cuadrosDiag++;
        // The first frame after hooking only records the time, so dt never covers the idle gap
        // before the loop started.
        if (ultimoCuadro < 0) { ultimoCuadro = t; return; }
        // Modo reposo (barras nada más, tapa quieta): a media máquina, ~24 Hz. El ojo ni lo nota.
        if (soloBarras && t - ultimoCuadro < 1.0 / 24) return;
        // dt is capped at 1/30 s (0.05 s in bars-only mode), so after a stall the animation
        // resumes in small steps instead of jumping.
        double dt = Math.Min(t - ultimoCuadro, soloBarras ? 0.05 : 1.0 / 30);
        if (dt <= 0) return;
        ultimoCuadro = t;
        Avanzar(dt);
        Dibujar();
        bool asentado = true;
        foreach (var r in todos) if (!r.Quieto) { asentado = false; break; }
        // Las barras nunca cortan la animación por su cuenta: se abandonan solo si la tapa no se mueve.
        bool barrasVivas = fBarras.Valor > 0.01 && (estado.Sonando || !PalosQuietos());
        bool tiemble = alerta != null && alerta.Tipo == "tiempo";
        // Con la luz viva no hay reposo posible: ningún cuadro basta, así que no se corta nunca.
        soloBarras = asentado && barrasVivas && !abierta && !buscando && !tiemble && !luzActiva;
        // The loop unhooks itself only when everything has settled, the bars are idle, and no
        // panel, search box, timer-end shake or light effect is active.
        if (asentado && !barrasVivas && !abierta && !buscando && !tiemble && !luzActiva)
        {
            // Asentar snaps each value to its target before the final draw.
            foreach (var r in todos) r.Asentar();
            Dibujar(); // un último estado exacto
            CompositionTarget.Rendering -= Cuadro;
            animando = false;
        }
    }

    /// <summary>
    /// Advances all animated values, the bars and the light by dt.
    /// </summary>
    void Avanzar(double dt)
    {
        foreach (var r in todos) r.Paso(dt);
        AvanzarBarras(dt);
        AvanzarLuz(dt);
        if (alerta != null && alerta.Tipo == "tiempo")
        {
            relojSacudida += dt;
            // While the timer-end alert is shown, a velocity kick of 520 is added to the width
            // every 1.4 s of accumulated time, which makes the island shake.
            if (relojSacudida > 1.4) { relojSacudida = 0; ancho.Vel += 520; }
        }
    }

    #endregion

    #region Dibujo

    void Dibujar()
    {
        // Minimum drawn size is 60 by 20, even if the animated values undershoot.
        double w = Math.Max(60, ancho.Valor), h = Math.Max(20, alto.Valor);
        // The radius is clamped to at least 4 and to at most h - Oreja - 1 and w/2 - 1, so the
        // corner curves never overlap. Example: w = 100, h = 30, Oreja = 10, radio 40 gives r =
        // min(40, 19, 49) = 19.
        double r = Math.Max(4, Math.Min(radio.Valor, Math.Min(h - Oreja - 1, w / 2 - 1)));
        // Geometry is rebuilt only when width, height or radius actually changed. The same frozen
        // geometry serves as both the outline and the clip of the content canvas.
        if (w != ultAncho || h != ultAlto || r != ultRadio)
        {
            Geometry g = Contorno(Cx - w / 2 - Oreja, w, h, Oreja, r);
            forma.Data = g;
            capa.Clip = g;
            ultAncho = w; ultAlto = h; ultRadio = r;
        }
        DibujarLogo(h);
        DibujarExtras(w, h);
        DibujarLuz(w, h, r);   // la luz va bajo las capas para que el contenido se lea siempre

        // Pestañas
        DibujarPestanas();

        // Sombra: crece con la tapa abierta o el buscador
        double pa = Lim(capaAbierta.F.Valor), pb = Lim(capaBuscar.F.Valor);
        // Shadow grows with the larger of the open-panel and search fades: from blur 12, depth 3,
        // opacity 0.28 at 0 to 42, 11, 0.55 at 1.
        double grande = Math.Max(pa, pb);
        sombra.BlurRadius = 12 + 30 * grande;
        sombra.ShadowDepth = 3 + 8 * grande;
        sombra.Opacity = 0.28 + 0.27 * grande;

        DibujarVelo(grande);

        // Burbuja lateral del temporizador
        double bx = Cx + w / 2 + Oreja + burSep.Valor - Oreja;
        // burSep starts at -66 when hidden, so -65 is the cutoff for drawing the bubble at all.
        bool vivaB = burSep.Valor > -65;
        burbuja.Visibility = capaBurbuja.Visibility = vivaB ? Visibility.Visible : Visibility.Hidden;
        if (vivaB)
        {
            // The bubble outline is rebuilt only when its x position changes; its size is fixed at
            // BurAncho by Fila with a 14 radius.
            if (bx != ultBurbuja)
            {
                Geometry gb = Contorno(bx, BurAncho, Fila, Oreja, 14);
                burbuja.Data = gb;
                capaBurbuja.Clip = gb;
                ultBurbuja = bx;
            }
            capaBurbuja.Opacity = Lim(fBurbuja.Valor);
            Canvas.SetLeft(anilloBurbuja, bx + Oreja + 13);
        }

        DibujarArteYBarras();

        // Layers are drawn in the order NuevaCapa added them.
        foreach (var c in capas) DibujarCapa(c, w, h);

        // Progress is refreshed only while the open panel is at least slightly visible.
        if (pa > 0.002) RefrescarProgreso();
    }

    /// <summary>
    /// Maps a layer's fade value o to visibility. Nothing shows below 0.35, then opacity rises
    /// linearly to 1 at o = 1. Example: o = 0.675 gives v = 0.5 and a blur radius of 7.
    /// </summary>
    void DibujarCapa(Capa c, double w, double h)
    {
        double o = c.F.Valor;
        double v = Lim((o - 0.35) / 0.65);
        c.G.Opacity = v;
        c.G.Visibility = v > 0.002 ? Visibility.Visible : Visibility.Hidden;
        // Layers only take clicks once they are more than 60 % opaque, so a fading-out layer does
        // not catch input meant for the next one.
        c.G.IsHitTestVisible = v > 0.6;
        // Anchored layers follow the island's current size; others keep their own fixed size and
        // are only centred.
        if (c.Anclada) { c.G.Width = w; c.G.Height = h; }
        Canvas.SetLeft(c.G, Cx - c.G.Width / 2);
        // The scale goes from 0.93 at o = 0 to 1 at o = 1. o is not clamped above, so values over
        // 1 scale past full size.
        double esc = 0.93 + 0.07 * Math.Max(0, o);
        c.Escala.CenterX = c.G.Width / 2;
        c.Escala.ScaleX = c.Escala.ScaleY = esc;
        // Blur is attached only mid-fade and removed at the ends, so fully shown or hidden layers
        // carry no effect.
        if (v > 0.002 && v < 0.995) { c.Blur.Radius = (1 - v) * 14; c.G.Effect = c.Blur; }
        else c.G.Effect = null;
    }

    /// <summary>
    /// Builds the island outline: a body of width w and height h with bottom corners of radius r,
    /// plus concave "ears" of radius re flaring out at the top on both sides, for a total width of
    /// w + 2*re starting at x0.
    /// </summary>
    static Geometry Contorno(double x0, double w, double h, double re, double r)
    {
        // x1 and x2 are the body's left and right edges; the ears sit outside them.
        double x1 = x0 + re, x2 = x0 + re + w;
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            // The figure starts and ends one unit above y = 0, so the top edge lies outside the
            // visible area.
            c.BeginFigure(new Point(x0, -1), true, true);
            c.LineTo(new Point(x0, 0), true, true);
            // 0.5523 is the usual control-point factor for approximating a quarter circle with a
            // cubic Bézier.
            c.BezierTo(new Point(x0 + re * 0.5523, 0), new Point(x1, re - re * 0.5523), new Point(x1, re), true, true);
            c.LineTo(new Point(x1, h - r), true, true);
            c.BezierTo(new Point(x1, h - r + r * 0.5523), new Point(x1 + r - r * 0.5523, h), new Point(x1 + r, h), true, true);
            c.LineTo(new Point(x2 - r, h), true, true);
            c.BezierTo(new Point(x2 - r + r * 0.5523, h), new Point(x2, h - r + r * 0.5523), new Point(x2, h - r), true, true);
            c.LineTo(new Point(x2, re), true, true);
            c.BezierTo(new Point(x2, re - re * 0.5523), new Point(x2 + re - re * 0.5523, 0), new Point(x2 + re, 0), true, true);
            c.LineTo(new Point(x2 + re, -1), true, true);
        }
        // Frozen so the same geometry can be assigned to both Data and Clip without further
        // changes.
        g.Freeze();
        return g;
    }

    void DibujarVelo(double grande)
    {
        // The veil fades with the open panel, but only while a browser reports itself joined and
        // the search box is not showing.
        double o = Unida && !buscando ? Lim(capaAbierta.F.Valor) : 0;
        velo.Opacity = o;
        velo.Visibility = o > 0.01 ? Visibility.Visible : Visibility.Hidden;
    }

    /// <summary>
    /// Creates a layer canvas, adds it to the shared content canvas and to capas; the call order
    /// sets the drawing order in Dibujar.
    /// </summary>
    Capa NuevaCapa(double w, double h, bool anclada)
    {
        var c = new Capa { G = new Canvas { Width = w, Height = h }, Anclada = anclada };
        // Scaling in DibujarCapa goes through this transform, so Escala must stay assigned to it.
        c.G.RenderTransform = c.Escala;
        capa.Children.Add(c.G);
        capas.Add(c);
        return c;
    }

    #endregion

    #region Buscador y verbo

    public void AbrirBuscador()
    {
        // Callable from any thread; it re-posts itself to the UI dispatcher.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(AbrirBuscador)); return; }
        // A hidden island does not open the search box.
        if (oculta) return;       // cancelado o expulso: no se despierta por su cuenta
        buscando = true; abierta = false;
        // Passing alerts are discarded rather than kept waiting behind the search box.
        if (alerta != null && alerta.Pasajera) alerta = null;   // la canción cede el paso
        // The window is allowed to take focus and brought to the front before the box is cleared
        // and prepared.
        NoRobarFoco(false);
        Activate();
        SetForegroundWindow(miVentana);
        LimpiarBuscador();
        buscador.Preparar();
        // Prioridad Input: el dictado tarda más que un pulso de Render y el foco correría detrás
        Dispatcher.BeginInvoke(new Action(() => { cajaBuscar.Focus(); Keyboard.Focus(cajaBuscar); }), DispatcherPriority.Input);
        // Metas sets the search-box targets; Animar then makes sure the loop runs even if Metas
        // found no change.
        Metas();
        Animar();
    }

    /// <summary>
    /// Does nothing when the search box is not open. Otherwise it gives focus back and lets Metas
    /// return to the previous state.
    /// </summary>
    void CerrarBuscador()
    {
        if (!buscando) return;
        buscando = false;
        NoRobarFoco(true);
        Keyboard.ClearFocus();
        Metas();
    }

    #endregion

    #region Arrastrar archivos a la bandeja

    /// <summary>
    /// Only file drops are accepted. A file drag opens the panel, drops any passing alert, switches
    /// to tab 3 and highlights the drop zone.
    /// </summary>
    void AlEntrarArchivo(object s, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            e.Effects = DragDropEffects.None;
            return;
        }
        e.Effects = DragDropEffects.Copy;
        arrastrandoArchivo = true;
        if (!abierta) { abierta = true; if (alerta != null && alerta.Pasajera) alerta = null; }
        if (pestana != 3) Pestana(3);
        MarcarZona(true);
        Metas();
    }

    /// <summary>
    /// Clears the drag state, then adds every dropped path to the tray and repaints it once at the
    /// end.
    /// </summary>
    void AlSoltarArchivo(object s, DragEventArgs e)
    {
        arrastrandoArchivo = false;
        MarcarZona(false);
        // Non-file data yields null and is ignored after the highlight is cleared.
        var rutas = e.Data.GetData(DataFormats.FileDrop) as string[];
        if (rutas == null) return;
        foreach (var r in rutas) AgregarABandeja(r);
        PintarBandeja();
    }

    #endregion

    #region Fuente

    /// <summary>
    /// Loads Inter from the "letras" folder next to the executable when Inter-Regular.ttf is there;
    /// Segoe UI is the fallback both in the family string and if anything fails.
    /// </summary>
    static FontFamily CargarInter()
    {
        try
        {
            string dir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "letras");
            // The base URI must end with a backslash so "./#Inter" resolves inside that folder.
            if (File.Exists(System.IO.Path.Combine(dir, "Inter-Regular.ttf")))
                return new FontFamily(new Uri(dir.TrimEnd('\\') + "\\"), "./#Inter, Segoe UI");
        }
        catch (Exception) { }
        return new FontFamily("Segoe UI");
    }

    #endregion

    /// <summary>
    /// Clamps v to the range 0 to 1.
    /// </summary>
    static double Lim(double v) { return v < 0 ? 0 : (v > 1 ? 1 : v); }

    // m:ss
    static string Mmss(TimeSpan t)
    {
        // Rounded to whole seconds and floored at zero. Example: 125.4 s gives "2:05"; minutes are
        // not capped, so 3700 s gives "61:40".
        int s = (int)Math.Max(0, Math.Round(t.TotalSeconds));
        return (s / 60) + ":" + (s % 60).ToString("00");
    }

    #region Navegador

    /// <summary>
    /// Handle of this window, as used when sending messages through Puente.
    /// </summary>
    public IntPtr Ventana { get { return miVentana; } }

    /// <summary>
    /// Each browser property below reports nothing (false, zero or null) when Puente is not active.
    /// </summary>
    bool HayIncognito
    {
        get { return Puente.Activo && incognitoNav.Values.Any(v => v); }
    }

    bool Unida
    {
        get { return Puente.Activo && unidaNav.Count > 0; }
    }

    /// <summary>
    /// Total unread count over all browser windows and keys.
    /// </summary>
    int SinLeer
    {
        get { return Puente.Activo ? sinLeerNav.Values.Sum() : 0; }
    }

    /// <summary>
    /// The active download, "bajando" or "revisando", with the lowest Id in string order; null when
    /// there is none.
    /// </summary>
    DescargaNav DescargaEnCurso
    {
        get
        {
            if (!Puente.Activo) return null;
            return descargasNav.Values
                .Where(d => d.Estado == "bajando" || d.Estado == "revisando")
                .OrderBy(d => d.Id)
                .FirstOrDefault();
        }
    }

    /// <summary>
    /// Builds the download layer (ring, name, percentage), the unread badge on the resting layer,
    /// and the veil gradient.
    /// </summary>
    void ArmarNavegador()
    {
        capaDescarga = NuevaCapa(MuAncho, Fila, true);
        var anillo = Anillo(20, out arcoDescarga);
        ((Ellipse)anillo.Children[0]).Stroke = Piezas.Pincel(72, Piezas.Azul);
        arcoDescarga.Stroke = Piezas.Pincel(Piezas.Azul);
        Piezas.Poner(capaDescarga.G, anillo, FiRadio, 6);
        descargaNombre = Piezas.Poner(capaDescarga.G, Piezas.Texto(12.5, FontWeights.Medium, Colors.White, 170), 40, 8);
        descargaNombre.TextTrimming = TextTrimming.CharacterEllipsis;
        descargaPorc = Piezas.Texto(13.5, FontWeights.SemiBold, Piezas.Azul, 70);
        descargaPorc.TextAlignment = TextAlignment.Right;
        Canvas.SetRight(descargaPorc, 14);
        Canvas.SetTop(descargaPorc, 7);
        capaDescarga.G.Children.Add(descargaPorc);

        insigniaTexto = new TextBlock
        {
            FontFamily = Piezas.Inter, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        insigniaLeer = new Border
        {
            Height = 17, MinWidth = 17, CornerRadius = new CornerRadius(8.5), Background = Piezas.Pincel(Piezas.Verde),
            Padding = new Thickness(5, 0, 5, 0), Child = insigniaTexto, IsHitTestVisible = false, Visibility = Visibility.Hidden
        };
        // 58 is only the starting x; RefrescarInsignia moves the badge next to the clock.
        Piezas.Poner(capaReposo.G, insigniaLeer, 58, 7.5);

        // Dark at the top centre and transparent at the edge, spread wider than the window
        // horizontally.
        velo.Fill = new RadialGradientBrush
        {
            Center = new Point(0.5, 0), GradientOrigin = new Point(0.5, 0), RadiusX = 0.55, RadiusY = 1.05,
            GradientStops =
            {
                new GradientStop(Color.FromArgb(112, 0, 0, 0), 0),
                new GradientStop(Color.FromArgb(56, 0, 0, 0), 0.55),
                new GradientStop(Color.FromArgb(0, 0, 0, 0), 1)
            }
        };
        // Inserted at index 0 so the veil sits behind everything else in raiz.
        raiz.Children.Insert(0, velo);
    }

    /// <summary>
    /// Sends "hola" to every browser window Puente lists; each reply comes back through
    /// DelNavegador.
    /// </summary>
    void SaludarNavegadores()
    {
        if (!Puente.Activo) return;
        foreach (var v in Puente.Ventanas())
            Puente.Mandar(miVentana, v, new Dictionary<string, object> { { "t", "hola" } });
    }

    /// <summary>
    /// A missing or null key gives the empty string.
    /// </summary>
    static string Txt(Dictionary<string, object> m, string k)
    {
        object v;
        if (!m.TryGetValue(k, out v) || v == null) return "";
        return Convert.ToString(v, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A missing, null or unconvertible value gives 0.
    /// </summary>
    static double Num(Dictionary<string, object> m, string k)
    {
        try
        {
            object v;
            return m.TryGetValue(k, out v) && v != null ? Convert.ToDouble(v, CultureInfo.InvariantCulture) : 0;
        }
        catch (Exception) { return 0; }
    }

    /// <summary>
    /// Trims the text and cuts it to n characters plus an ellipsis. Example: Corto("abcdef", 3) is
    /// "abc…"; null becomes "".
    /// </summary>
    static string Corto(string s, int n)
    {
        s = (s ?? "").Trim();
        return s.Length <= n ? s : s.Substring(0, n) + "…";
    }

    /// <summary>
    /// Handles one message from browser window desde, dispatching on its "t" field; every path ends
    /// in Metas.
    /// </summary>
    void DelNavegador(IntPtr desde, Dictionary<string, object> m)
    {
        if (!Puente.Activo) return;
        string t = Txt(m, "t");
        Diagnostico.Anotar("del navegador: " + t);
        switch (t)
        {
            case "hola":
                unidaNav.Remove(desde);
                // The window is first removed, then added back only if "unida" is a true bool, so
                // a missing or non-bool value counts as not joined.
                if (m.ContainsKey("unida") && m["unida"] is bool && (bool)m["unida"]) unidaNav.Add(desde);
                break;
            case "unida":
                if (m.ContainsKey("valor") && m["valor"] is bool && (bool)m["valor"]) unidaNav.Add(desde);
                else unidaNav.Remove(desde);
                break;
            case "incognito":
            {
                bool antes = HayIncognito;
                incognitoNav[desde] = m.ContainsKey("activo") && m["activo"] is bool && (bool)m["activo"];
                // The incognito chip appears only on the change from no incognito window to at
                // least one.
                if (!antes && HayIncognito)
                    Alertar(new Alerta { Tipo = "chip", Icono = IcIncognito, ColorIcono = Violeta, Izq = "Modo incógnito", Der = "Nada se guarda" });
                break;
            }
            case "contador":
            {
                // Keys are prefixed with the window handle so counters from different windows
                // never clash; LimpiarNavegadores parses that prefix.
                string clave = desde.ToInt64() + "|" + Txt(m, "clave");
                int n = (int)Num(m, "n");
                if (n > 0) sinLeerNav[clave] = n;
                else sinLeerNav.Remove(clave);
                RefrescarReposo();
                break;
            }
            case "proteccion":
                Alertar(new Alerta { Tipo = "chip", Icono = IcEscudo, ColorIcono = Piezas.Rojo, Izq = Corto(Txt(m, "texto"), 30), Der = Corto(Txt(m, "sitio"), 24) });
                break;
            case "mensaje":
            {
                object pestana = m.ContainsKey("pestana") ? m["pestana"] : null;
                object noti = m.ContainsKey("noti") ? m["noti"] : null;
                var aviso = new Aviso
                {
                    App = Corto(Txt(m, "app"), 40), Titulo = Corto(Txt(m, "titulo"), 60), Texto = Corto(Txt(m, "texto"), 120),
                    Icono = IcMensaje, ColorLogo = Piezas.Verde
                };
                // An empty title after trimming falls back to "Mensaje nuevo".
                if (aviso.Titulo.Length == 0) aviso.Titulo = "Mensaje nuevo";
                // The sender window, tab and notification are captured so tapping the alert goes
                // back to that window.
                Alertar(new Alerta { Tipo = "aviso", Aviso = aviso, Accion = () => AbrirMensaje(desde, pestana, noti) });
                break;
            }
            case "descarga":
            {
                string id = desde.ToInt64() + "|" + Txt(m, "id");
                string est = Txt(m, "estado");
                DescargaNav d;
                // The entry is created on first sight and then updated in place.
                if (!descargasNav.TryGetValue(id, out d)) descargasNav[id] = d = new DescargaNav { Id = id, Ventana = desde };
                d.Nombre = Txt(m, "nombre");
                d.Avance = Num(m, "avance");
                string antes = d.Estado;
                d.Estado = est;
                string idNav = Txt(m, "id");
                // Alerts fire only on the transition into "lista" or "peligro", so repeated
                // messages in the same state stay quiet.
                if (est == "lista" && antes != "lista")
                    Alertar(new Alerta { Tipo = "chip", Icono = IcListo, ColorIcono = Piezas.Verde, Izq = "Descarga lista", Der = Corto(d.Nombre, 22), Accion = () => AbrirDescarga(desde, idNav) });
                else if (est == "peligro" && antes != "peligro")
                    Alertar(new Alerta { Tipo = "chip", Icono = IcAlerta, ColorIcono = Piezas.Rojo, Izq = "Descarga peligrosa", Der = Corto(d.Nombre, 22) });
                // Finished downloads leave the dictionary, so DescargaEnCurso moves on to the next
                // active one.
                if (est == "lista" || est == "peligro" || est == "fin") descargasNav.Remove(id);
                RefrescarDescarga();
                break;
            }
            case "revision":
            {
                // A result is used only if it matches the URL still pending and arrives within 5 s
                // of the request; otherwise it is ignored.
                if (enlaceRevisando == null || Txt(m, "url") != enlaceRevisando || (DateTime.UtcNow - enlaceDesde).TotalSeconds > 5) break;
                string url = enlaceRevisando;
                enlaceRevisando = null;
                string sitio = "";
                // An unparsable URL leaves the site name empty.
                try { sitio = new Uri(url).Host.Replace("www.", ""); }
                catch (Exception) { }
                if (Txt(m, "resultado") == "peligrosa")
                    Alertar(new Alerta { Tipo = "chip", Icono = IcAlerta, ColorIcono = Piezas.Rojo, Izq = "Enlace peligroso", Der = Corto(sitio, 24) });
                else
                    Alertar(new Alerta { Tipo = "chip", Icono = IcEnlace, ColorIcono = Piezas.Azul, Izq = "Enlace sin alertas", Der = Corto(sitio, 24), Accion = () => AbrirEnlace(url) });
                break;
            }
        }
        Metas();
    }

    // Tocar el aviso de un mensaje: la ventana que lo mandó abre esa pestaña y pasa al frente.
    void AbrirMensaje(IntPtr desde, object pestana, object noti)
    {
        Puente.Mandar(miVentana, desde, new Dictionary<string, object> { { "t", "abrir-mensaje" }, { "pestana", pestana }, { "noti", noti } });
        SetForegroundWindow(desde);
    }

    // Tocar «Descarga lista»: la ventana que bajó el archivo lo muestra y pasa al frente.
    void AbrirDescarga(IntPtr desde, string id)
    {
        Puente.Mandar(miVentana, desde, new Dictionary<string, object> { { "t", "abrir-descarga" }, { "id", id } });
        SetForegroundWindow(desde);
    }

    /// <summary>
    /// Hands the URL to Puente.Abrir.
    /// </summary>
    void AbrirEnlace(string url)
    {
        Puente.Abrir(miVentana, url);
    }

    /// <summary>
    /// Clipboard handler: asks a browser to check a copied http or https link.
    /// </summary>
    void AlCopiarEnlace(string t)
    {
        if (!Puente.Activo) return;
        t = t.Trim();
        // Text over 2048 characters or containing spaces or newlines is not treated as a link.
        if (t.Length > 2048 || t.Contains(" ") || t.Contains("\n")) return;
        Uri u;
        if (!Uri.TryCreate(t, UriKind.Absolute, out u) || (u.Scheme != "https" && u.Scheme != "http")) return;
        // Copies made inside a browser are skipped.
        if (Puente.EsNavegador(GetForegroundWindow())) return;
        // The same link copied again within 3 s is not sent twice.
        if (t == enlaceRevisando && (DateTime.UtcNow - enlaceDesde).TotalSeconds < 3) return;
        // IntPtr.Zero is passed as the target window. Only a send that succeeds records the
        // pending URL that DelNavegador's "revision" case matches against.
        if (Puente.Mandar(miVentana, IntPtr.Zero, new Dictionary<string, object> { { "t", "revisar" }, { "url", t } }))
        {
            enlaceRevisando = t;
            enlaceDesde = DateTime.UtcNow;
            return;
        }
        // When the send fails but Puente reports itself installed, a plain "copied" chip offers to
        // open the link instead.
        if (Puente.Instalado)
        {
            Alertar(new Alerta { Tipo = "chip", Icono = IcEnlace, ColorIcono = Piezas.Azul, Izq = "Enlace copiado", Der = "Tocar para abrir", Accion = () => Puente.Abrir(miVentana, t) });
        }
    }

    /// <summary>
    /// Updates the download layer from DescargaEnCurso; it does nothing before ArmarNavegador has
    /// built the layer.
    /// </summary>
    void RefrescarDescarga()
    {
        var d = DescargaEnCurso;
        if (d == null || descargaNombre == null) return;
        descargaNombre.Text = d.Estado == "revisando" ? "Revisando · " + d.Nombre : d.Nombre;
        // A negative Avance means unknown progress: the text shows "…" and the ring a fixed 15 %
        // arc.
        descargaPorc.Text = d.Estado == "revisando" ? "" : d.Avance >= 0 ? Math.Round(d.Avance * 100) + " %" : "…";
        PonerArco(arcoDescarga, d.Estado == "revisando" ? 0.9999 : d.Avance >= 0 ? d.Avance : 0.15);
        // The bubble arc never shows less than 15 %, and shows a nearly full ring while
        // "revisando".
        if (burbujaEsDescarga) PonerArco(arcoBurbuja, d.Estado == "revisando" ? 0.9999 : Math.Max(0.15, d.Avance));
    }

    /// <summary>
    /// Shows the unread badge when SinLeer is positive, capped at "99+", and places it right after
    /// the clock.
    /// </summary>
    void RefrescarInsignia()
    {
        if (insigniaLeer == null) return;
        int n = SinLeer;
        insigniaLeer.Visibility = n > 0 ? Visibility.Visible : Visibility.Hidden;
        insigniaTexto.Text = n > 99 ? "99+" : n.ToString();
        if (horaReposo != null)
        {
            // The clock is measured first so its DesiredSize is current, and the badge goes 6
            // units past its right edge.
            horaReposo.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(insigniaLeer, Canvas.GetLeft(horaReposo) + horaReposo.DesiredSize.Width + 6);
        }
    }

    /// <summary>
    /// Drops every stored entry whose window Puente no longer lists, then refreshes only if
    /// something was removed.
    /// </summary>
    void LimpiarNavegadores()
    {
        var vivas = new HashSet<IntPtr>(Puente.Ventanas());
        bool cambio = false;
        foreach (var v in incognitoNav.Keys.ToList())
            if (!vivas.Contains(v)) { incognitoNav.Remove(v); cambio = true; }
        foreach (var v in unidaNav.ToList())
            if (!vivas.Contains(v)) { unidaNav.Remove(v); cambio = true; }
        // The window handle is read back from the part of each key before the first '|'.
        foreach (var k in sinLeerNav.Keys.ToList())
            if (!vivas.Contains(new IntPtr(long.Parse(k.Substring(0, k.IndexOf('|')))))) { sinLeerNav.Remove(k); cambio = true; }
        foreach (var d in descargasNav.Values.ToList())
            if (!vivas.Contains(d.Ventana)) { descargasNav.Remove(d.Id); cambio = true; }
        if (cambio)
        {
            RefrescarReposo();
            Metas();
        }
    }

    #endregion
}
}
