using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Windows.Shapes;
using System.Windows.Media.Imaging;
using System.Reflection;

namespace CytaVo.Isla;

partial class Isla : Window
{
    /// <summary>
    /// Logo height, and the width-to-height factor that ArmarLogo and DibujarLogo multiply it by:
    /// 13 × 6.426 gives a full-size width of about 83.5.
    /// </summary>
    const double LogoAlto = 13, LogoProporcion = 6.42603550295858;
    /// <summary>
    /// LuzDuracion is how long the streak takes to sweep the outline, and LuzEspera is the delay
    /// before it appears, both in the units of the dt passed to AvanzarLuz.
    /// </summary>
    const double LuzDuracion = 1.7, LuzEspera = 0.25;
    public const string Version = "1.5";

    /// <summary>
    /// WPF path-markup strings used as icon geometry; IcBajar and IcAlerta are passed into alerts
    /// further down.
    /// </summary>
    const string IcCamara = "M3,7.5 H15.5 V16.5 H3 Z M15.5,10.5 L21,7.5 V16.5 L15.5,13.5";
    const string IcMicro = "M12,3.5 A2.8,2.8 0 0 1 14.8,6.3 V11.5 A2.8,2.8 0 0 1 9.2,11.5 V6.3 A2.8,2.8 0 0 1 12,3.5 Z M6.5,11 A5.5,5.5 0 0 0 17.5,11 M12,16.5 V20.5";
    const string IcAudifonos = "M4.5,15 V12 A7.5,7.5 0 0 1 19.5,12 V15 M4.5,14 H7.5 V19.5 H4.5 Z M16.5,14 H19.5 V19.5 H16.5 Z";
    const string IcBluetooth = "M7,7.5 L17,16.5 L12,20.5 V3.5 L17,7.5 L7,16.5";
    const string IcEngranaje = "M12,5.5 A6.5,6.5 0 1 1 11.99,5.5 Z M12,9.8 A2.2,2.2 0 1 1 11.99,9.8 Z M12,5.5 V2.8 M12,18.5 V21.2 M5.5,12 H2.8 M18.5,12 H21.2 M7.4,7.4 L5.5,5.5 M16.6,16.6 L18.5,18.5 M7.4,16.6 L5.5,18.5 M16.6,7.4 L18.5,5.5";
    const string IcLuna = "M20,14.5 A8.5,8.5 0 1 1 9.5,4 A7,7 0 0 0 20,14.5 Z";

    /// <summary>
    /// Same height and width factor as the logo constants, kept separately for logoInerte.
    /// </summary>
    const double InerteAlto = 13, InerteProporcion = 6.42603550295858;

    /// <summary>
    /// Window size; Cx and the full-window velo rectangle are derived from these values.
    /// </summary>
    const double VAncho = 860, VAlto = 440;
    /// <summary>
    /// Width of the flared top corners in ContornoAbierto; the outline starts this far to the left
    /// of the island body and ends this far to its right.
    /// </summary>
    const double Oreja = 10;
    /// <summary>
    /// Horizontal centre of the window.
    /// </summary>
    const double Cx = VAncho / 2;

    const double AbAncho = 660, AbAlto = 214, AbRadio = 38;
    const double MuAncho = 300;
    const double ReAncho = 250;
    const double Fila = 32;
    const double FiRadio = 12;
    const double BuAncho = 600;
    const double BarrasAlto = 18, BarrasAncho = 23;
    const double BurAncho = 46;
    /// <summary>
    /// Update-check timer. The first tick is three minutes after start, and each later tick is six
    /// hours apart.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? relojActualizacion;
    /// <summary>
    /// Stays true from the start of an install until a download or launch fails, so a second tap
    /// cannot start another download.
    /// </summary>
    private bool actualizando = false;
    /// <summary>
    /// Last release found by BuscarActualizacion; it is exposed as ActualizacionDisponible and is
    /// never cleared here.
    /// </summary>
    private Actualizacion.Nueva? hayNueva = null;

    const string IcBajar = "M12,4 V15 M7,10.5 L12,15.5 L17,10.5 M5,19.5 H19";
    const string IcListo = "M5,12.5 L10,17 L19,7.5";

    const string IcEscudo = "M12,3 L19.5,6 V11.5 C19.5,16 16.3,19.6 12,21 C7.7,19.6 4.5,16 4.5,11.5 V6 Z M9,12 L11.2,14.2 L15.2,10";
    const string IcAlerta = "M12,3.5 L21,19.5 H3 Z M12,9.5 V14 M12,16.8 V17";
    const string IcIncognito = "M3,12 C5.5,7.5 8.5,5.5 12,5.5 C15.5,5.5 18.5,7.5 21,12 C18.5,16.5 15.5,18.5 12,18.5 C8.5,18.5 5.5,16.5 3,12 Z M4,4 L20,20";
    const string IcMensaje = "M4,6.5 A2.5,2.5 0 0 1 6.5,4 H17.5 A2.5,2.5 0 0 1 20,6.5 V14 A2.5,2.5 0 0 1 17.5,16.5 H10 L5.5,20 V16.5 A2.5,2.5 0 0 1 4,14 Z";

    private static System.Windows.Media.ImageSource? sobre;
    private System.Windows.Controls.Border? indicador;
    /// <summary>
    /// Two springs for the pill's edges. The edge leading the move gets the stiffer indRapido, and
    /// the trailing edge follows on indLento, so the pill stretches and then catches up.
    /// </summary>
    private readonly Resorte indRapido = new Resorte(6, 0.6);
    private readonly Resorte indLento = new Resorte(4.2, 0.78);
    /// <summary>
    /// True when indRapido currently holds the right edge and indLento the left; DibujarPestanas
    /// uses it to tell which spring value is which edge.
    /// </summary>
    private bool rapidoEsDerecho = false;

    /// <summary>
    /// Horizontal offset of the selected sheet; it is kicked to ±46 on a tab change and springs
    /// back to 0.
    /// </summary>
    private readonly Resorte hojaX = new Resorte(8, 0.62);
    /// <summary>
    /// One transform per sheet, matching the six entries in hojas and pestanas; only the selected
    /// sheet's X is set to a value other than 0.
    /// </summary>
    private readonly System.Windows.Media.TranslateTransform[] hojaMov =
    {
        new TranslateTransform(), new TranslateTransform(), new TranslateTransform(),
        new TranslateTransform(), new TranslateTransform(), new TranslateTransform()
    };
    /// <summary>
    /// A single blur shared by the sheets; DibujarPestanas attaches it only to the selected sheet
    /// while that sheet is moving.
    /// </summary>
    private readonly System.Windows.Media.Effects.BlurEffect hojaBlur = new BlurEffect();

    private System.Windows.Controls.Image? logo;
    private readonly Resorte fLogo = new Resorte(7, 0.52);
    private const string IcEnlace = "M10,14 L14,10 M8.5,11.5 L6.5,13.5 A3.5,3.5 0 0 0 11.5,18.5 L13.5,16.5 M15.5,12.5 L17.5,10.5 A3.5,3.5 0 0 0 12.5,5.5 L10.5,7.5";

    /// <summary>
    /// Index 0 is a blurred blue glow and index 1 a white core, both drawn along the same outline.
    /// </summary>
    private readonly Path[] luces = new Path[2];
    /// <summary>
    /// Light clock. It is negative during the LuzEspera delay and ends at LuzDuracion.
    /// </summary>
    private double luzT = 0;
    private bool luzActiva = false;

    private readonly Clima clima = new Clima();
    private System.Windows.Controls.Viewbox? iconoClima;
    private System.Windows.Controls.TextBlock? textoClima;

    private readonly Ellipse punto = new Ellipse { Width = 9, Height = 9 };
    private readonly Resorte fPunto = new Resorte(10, 0.7);
    private System.Windows.Controls.Viewbox? luna;

    private readonly Aparatos aparatos = new Aparatos();
    private readonly Camara camara = new Camara();
    private Capa? capaChip;
    private System.Windows.Controls.Grid? chipIcono;
    private System.Windows.Controls.TextBlock? chipIzq, chipDer;

    private readonly Border[] tarjetas = new Border[5];
    private readonly TextBlock[] tarjetaTexto = new TextBlock[5];
    private readonly TextBlock[] tarjetaHora = new TextBlock[5];
    private readonly List<Recorte> recortes = new List<Recorte>();
    private bool ignorarCopia = false;
    private string? usoCamara, usoMicro;
    private TextBlock? copiadoVacio;
    private TextBlock? camaraMensaje;
    private WriteableBitmap? camaraImagen;
    private Rectangle? camaraVista;

    private Capa? capaReposo;
    private TextBlock? horaReposo, tempReposo;
    private Grid? iconoReposo;
    private StackPanel? climaReposo;
    private Image? logoInerte;
    private int vueltaPrivacidad = 99;
    private readonly bool modoFotos;

    private int pestana = 0;
    private readonly Musica musica = new Musica();
    private readonly Volumen volumen = new Volumen();
    private readonly Brillo brillo = new Brillo();
    private readonly Avisos avisos = new Avisos();
    private readonly Temporizador temporizador = new Temporizador();
    private readonly Calendario calendario = new Calendario();
    private readonly Buscador buscador = new Buscador();
    private readonly Correo correo = new Correo();
    private Bateria bateria;
    private EstadoMusica estado = EstadoMusica.Reposo;
    private DateTime ultimaVezSonando = DateTime.MinValue;
    private DateTime encimaDesde = DateTime.MinValue;
    private DateTime fueraDesde = DateTime.UtcNow;
    private bool abierta = false, encima = false, oculta = false, buscando = false, tieneImagen = false, animando = false;
    private bool arrastrandoArchivo = false;
    private Alerta? alerta = null;
    private readonly List<Alerta> cola = new List<Alerta>();
    private readonly HashSet<string> eventosAvisados = new HashSet<string>();
    private nint miVentana = 0;
    private int vueltas = 0;
    private double ultimoCuadro = 0;
    private bool soloBarras = false;
    // Cubre toda la ventana sin quitarle los clics a nadie; ArmarNavegador le pone el degradado.
    private readonly Rectangle velo = new Rectangle { Width = VAncho, Height = VAlto, IsHitTestVisible = false };
    private Capa capaTimer, capaCancion, capaHud, capaCarga, capaAviso, capaEvento, capaTiempo, capaAbierta, capaBuscar;
    private System.Media.SoundPlayer? alarma;

    private readonly Dictionary<string, DescargaNav> descargasNav = new Dictionary<string, DescargaNav>();
    private Capa? capaDescarga;
    private Path? arcoDescarga;
    private TextBlock? descargaNombre;
    private TextBlock? descargaPorc;
    private Border? insigniaLeer;
    private TextBlock? insigniaTexto;
    private readonly Dictionary<nint, bool> incognitoNav = new Dictionary<nint, bool>();
    private readonly Dictionary<string, int> sinLeerNav = new Dictionary<string, int>();
    private readonly HashSet<nint> unidaNav = new HashSet<nint>();
    private string enlaceRevisando = "";
    private DateTime enlaceDesde = DateTime.MinValue;

    /// <summary>
    /// Springs for the island's width, height and corner radius; MoverIndicador adds to the first
    /// two velocities to make the island bump on a tab change.
    /// </summary>
    private readonly Resorte ancho = new Resorte(14, 0.85, VAncho);
    private readonly Resorte alto = new Resorte(16.5, 0.7, VAlto);
    private readonly Resorte radio = new Resorte(16.5, 0.74, 400);

    private readonly Resorte artX = new Resorte(12, 0.66);
    private readonly Resorte artY = new Resorte(12, 0.66);
    private readonly Resorte artT = new Resorte(12, 0.66, 0.9);
    private readonly Resorte artR = new Resorte(7, 0.55);

    private readonly Resorte barX = new Resorte(12, 0.66);
    private readonly Resorte barY = new Resorte(12, 0.66);
    private readonly Resorte barT = new Resorte(12, 0.66, 0.9);

    private readonly Resorte fArte = new Resorte(10, 0.78);
    private readonly Resorte fBarras = new Resorte(9.5, 0.78);
    private readonly Resorte burSep = new Resorte(11, 0.68, BurAncho);
    private readonly Resorte fBurbuja = new Resorte(10, 0.8);
    /// <summary>
    /// Every spring registered here by ArmarIndicador and ArmarLogo, among others.
    /// </summary>
    private readonly List<Resorte> todos = new List<Resorte>();
    private readonly List<Capa> capas = new List<Capa>();

    private readonly Grid raiz = new Grid();
    // La isla y la burbuja de al lado, negras; Dibujar les pone la figura.
    private readonly Path forma = new Path { Fill = Brushes.Black }, burbuja = new Path { Fill = Brushes.Black };
    // Dibujar le ajusta el difuminado, la distancia y la opacidad.
    private readonly DropShadowEffect sombra = new DropShadowEffect { Color = Colors.Black, Direction = 270 };
    /// <summary>
    /// capa holds the logo; raiz holds the light paths, so the streak sits outside that canvas.
    /// </summary>
    private readonly Canvas capa = new Canvas(), capaBurbuja = new Canvas();
    private readonly Border arte = new Border();
    private Viewbox? notaArte;
    private readonly Image brilloArte = new Image();
    private readonly Canvas barras = new Canvas { Width = BarrasAncho, Height = BarrasAlto };
    private readonly ScaleTransform escalaBarras = new ScaleTransform();
    /// <summary>
    /// The bar arrays all share the length Piezas.Palos, one entry per bar.
    /// </summary>
    private readonly Rectangle[] palos = new Rectangle[Piezas.Palos];
    private readonly double[] alturaPalo = new double[Piezas.Palos];
    private readonly double[] metaPalo = new double[Piezas.Palos];
    private double relojBarras = 0, proximoSalto = 0;
    private readonly Random azar = new Random();
    private double ultAncho, ultAlto, ultRadio, ultBurbuja;
    private readonly SolidColorBrush acento = new SolidColorBrush(Piezas.Rosa);
    private Canvas? anilloBurbuja;
    private Path? arcoBurbuja, arcoTimer, arcoTiempo;
    private TextBlock? timerCompacto;
    private TextBlock? tituloV, artistaV, hudValor, cargaTexto, cargaPorc, avisoApp, avisoTitulo, avisoTexto, tiempoSub, eventoCuando, eventoTitulo, eventoDia, eventoMes;
    private Viewbox? hudParlante, hudSol, cargaRayo;
    private Border? hudRelleno, avisoLogo;
    private Rectangle? cargaPila;
    /// <summary>
    /// Six tabs and six sheets, indexed by pestana.
    /// </summary>
    private readonly Border[] pestanas = new Border[6];
    private readonly Canvas[] hojas = new Canvas[6];
    private TextBlock? horaCabecera, porcCabecera, tituloA, artistaA, tiempoIzq, tiempoDer;
    private Canvas? pilaCabecera;
    private Canvas? progreso;
    private Rectangle? pilaRelleno;
    private Rectangle? relleno;
    private Viewbox? iconoPlay, iconoPausa;
    private readonly FrameworkElement[] botones = new FrameworkElement[3];
    private Deslizador? deslizVolumen, deslizBrillo;
    private Viewbox? volParlante, volMudo;
    private UIElement? filaBrillo;
    private TextBlock? proxEtiqueta, proxTitulo, proxHora, timerGrande, mesCal, avisoCal;
    private readonly Border[] chips = new Border[3];
    /// <summary>
    /// One minute value per entry in chips; both arrays have three entries.
    /// </summary>
    private readonly int[] minutosChip = { 5, 10, 15 };
    private Border? botonIniciar, botonPegar;
    private TextBlock? textoIniciar;
    private readonly TextBlock[] diaLetra = new TextBlock[7], diaNumero = new TextBlock[7];
    private readonly Ellipse[] diaHoy = new Ellipse[7], diaPunto = new Ellipse[7];
    private readonly List<string> bandeja = new List<string>();
    private Canvas? mosaico;
    private Rectangle? zona;
    private UIElement? zonaVacia;
    public string Atajo = "Alt + Espacio";
    private uint mensajeFranja = 0;
    private bool franjaPuesta = false;
    private int cuadrosDiag = 0;
    private readonly Dictionary<string, double> tiemposDiag = new Dictionary<string, double>();
    private double relojSacudida = 0;
    private bool burbujaEsDescarga = false;

    private TextBox? cajaBuscar;
    private TextBlock? pistaBuscar;
    private Rectangle? lineaBuscar;
    private readonly Border[] filas = new Border[5];
    private readonly Image[] filaIcono = new Image[5];
    private readonly TextBlock[] filaNombre = new TextBlock[5], filaDetalle = new TextBlock[5];
    private List<Resultado> resultados = new List<Resultado>();
    private int seleccion = 0;
    private readonly FrameworkElement[] evQuitar = new FrameworkElement[4];
    private readonly TextBlock[] evHora = new TextBlock[4], evTitulo = new TextBlock[4];
    private readonly string[] evId = new string[4];

    // Win32: el atajo de teclado, el estilo de la ventana, los mensajes que llegan y la franja.
    const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_NOREPEAT = 0x4000, VK_SPACE = 0x20;
    /// <summary>
    /// Window-style, message and app-bar constants for the Win32 calls declared below.
    /// </summary>
    const int GWL_EXSTYLE = -20, WS_EX_NOACTIVATE = 0x08000000;
    const int WM_HOTKEY = 0x0312, WM_CLIPBOARDUPDATE = 0x031D, WM_COPYDATA = 0x004A, ABN_POSCHANGED = 1;
    const uint ABM_NEW = 0, ABM_REMOVE = 1, ABM_QUERYPOS = 2, ABM_SETPOS = 3, ABE_TOP = 1;
    const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOACTIVATE = 0x10;

    /// <summary>
    /// P/Invoke declarations for the user32 and shell32 functions used with the constants above.
    /// </summary>
    [DllImport("user32.dll")] static extern bool AddClipboardFormatListener(nint h);
    [DllImport("shell32.dll")] static extern nuint SHAppBarMessage(uint msg, ref APPBARDATA d);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern uint RegisterWindowMessage(string s);
    [DllImport("user32.dll")] static extern bool GetCursorPos(out POINT p);
    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int tecla);
    [DllImport("user32.dll")] static extern int GetWindowLong(nint h, int i);
    [DllImport("user32.dll")] static extern int SetWindowLong(nint h, int i, int v);
    [DllImport("user32.dll")] static extern bool SetWindowPos(nint h, nint despues, int x, int y, int w, int alto, uint banderas);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(nint h);
    [DllImport("user32.dll")] static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] static extern bool GetWindowRect(nint h, out RECT r);
    [DllImport("user32.dll")] static extern nint MonitorFromWindow(nint h, uint banderas);
    [DllImport("user32.dll")] static extern bool GetMonitorInfo(nint m, ref MONITORINFO mi);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(nint h, System.Text.StringBuilder sb, int n);
    [DllImport("user32.dll")] static extern bool RegisterHotKey(nint h, int id, uint mods, uint tecla);

    /// <summary>
    /// Photo mode starts no timer, so it never checks for updates on its own.
    /// </summary>
    private void IniciarActualizaciones()
    {
        if (modoFotos) return;
        relojActualizacion = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(3) };
        relojActualizacion.Tick += (s, e) =>
        {
            // Widening the interval inside the tick makes only the first check come early; every
            // later one waits six hours.
            relojActualizacion.Interval = TimeSpan.FromHours(6);
            BuscarActualizacion(false, null);
        };
        relojActualizacion.Start();
    }

    /// <summary>
    /// Checks for a release on a pool thread, then handles the result on the UI thread. The
    /// callback, when there is one, gets "nueva" with the version, "error" with an empty version if
    /// Revisar threw, or "aldia" otherwise.
    /// </summary>
    public void BuscarActualizacion(bool aMano, Action<string, string>? resultado)
    {
        System.Threading.ThreadPool.QueueUserWorkItem(_ =>
        {
            Actualizacion.Nueva? nueva = null;
            bool fallo = false;
            // An exception is logged rather than passed on, so a network failure only leads to the
            // "error" report.
            try { nueva = Actualizacion.Revisar(); }
            catch (Exception ex)
            {
                fallo = true;
                Diagnostico.Anotar("actualización: no se pudo revisar (" + ex.Message + ")");
            }
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (nueva != null) hayNueva = nueva;
                resultado?.Invoke(nueva != null ? "nueva" : fallo ? "error" : "aldia", nueva != null ? nueva.Version : "");
                // With no new version found, nothing is stored and no alert is shown.
                if (nueva == null) return;
                // The key joins the version and today's date, so automatic checks alert about a
                // given version at most once per day. A manual check still shows the alert and
                // overwrites the key.
                string clave = nueva.Version + "|" + DateTime.Today.ToString("yyyy-MM-dd");
                if (!aMano && Ajustes.Leer("actualizacion-avisada") == clave) return;
                Ajustes.Poner("actualizacion-avisada", clave);
                AvisarActualizacion(nueva);
            }));
        });
    }

    /// <summary>
    /// Shows a 12-second notice; tapping it starts Actualizar with the same release.
    /// </summary>
    private void AvisarActualizacion(Actualizacion.Nueva n)
    {
        Alertar(new Alerta { Tipo = "aviso", Segundos = 12, Aviso = new Aviso { App = "CytaVo Isla", Titulo = "Versión nueva: " + n.Version, Texto = "Toca aquí para actualizar. No pierdes tus ajustes ni tu agenda.", Icono = IcBajar, ColorLogo = Piezas.Azul }, Accion = () => Actualizar(n) });
    }

    public Actualizacion.Nueva? ActualizacionDisponible => hayNueva;

    /// <summary>
    /// Ignores a null release and any call made while an install is running. The progress chip
    /// appears at once, and the download runs on a pool thread.
    /// </summary>
    public void Actualizar(Actualizacion.Nueva? n)
    {
        if (actualizando || n == null) return;
        actualizando = true;
        Alertar(new Alerta { Tipo = "chip", Icono = IcBajar, ColorIcono = Piezas.Azul, Izq = "Bajando la versión " + n.Version, Der = "Un momento" });
        System.Threading.ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                string instalador = Actualizacion.Bajar(n);
                Diagnostico.Anotar("actualización: instalando " + n.Version);
                // The downloaded installer runs through the shell with the --actualizar argument;
                // after a successful launch, actualizando stays true.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(instalador, "--actualizar") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Diagnostico.Anotar("actualización: falló (" + ex.Message + ")");
                // The failure path clears the flag and shows its chip on the UI thread, because
                // the pool thread cannot touch window state.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    actualizando = false;
                    Alertar(new Alerta { Tipo = "chip", Icono = IcAlerta, ColorIcono = Piezas.Naranja, Izq = "No se pudo actualizar", Der = "Prueba más tarde" });
                }));
            }
        });
    }

    /// <summary>
    /// Places the pill under tab 0, 9 from the top, Fila − 6 = 26 tall, with a 13 radius so its
    /// ends are round.
    /// </summary>
    private void ArmarIndicador(Canvas g)
    {
        indicador = Piezas.Poner(g, new Border { Width = TabAncho[0], Height = Fila - 6, CornerRadius = new CornerRadius((Fila - 6) / 2), Background = Piezas.Pincel(Piezas.Gris3), IsHitTestVisible = false }, TabX[0], 9);
        todos.AddRange(new Resorte[] { indRapido, indLento, hojaX });
    }

    /// <summary>
    /// Retargets the two edge springs so the leading edge moves quickly and the trailing edge lags
    /// behind. When animar is true and the tab changes, it also slides the new sheet in and bumps
    /// the island.
    /// </summary>
    private void MoverIndicador(int desde, int hacia, bool animar)
    {
        // Reads the current left edge (rA) and right edge (rB), with their velocities, before the
        // roles may swap, so the pill continues from where it is drawn.
        double rA = rapidoEsDerecho ? indLento.Valor : indRapido.Valor, rB = rapidoEsDerecho ? indRapido.Valor : indLento.Valor;
        double vA = rapidoEsDerecho ? indLento.Vel : indRapido.Vel, vB = rapidoEsDerecho ? indRapido.Vel : indLento.Vel;
        // A move to the same tab counts as rightward.
        rapidoEsDerecho = hacia >= desde;
        Resorte rapido = indRapido, lento = indLento;
        // Example: moving from tab 1 to tab 3 makes indRapido the right edge aiming at TabX[3] +
        // TabAncho[3], while indLento keeps the left edge and heads for TabX[3], so the pill first
        // widens to the right.
        if (rapidoEsDerecho) { rapido.Valor = rB; rapido.Vel = vB; rapido.Meta = TabX[hacia] + TabAncho[hacia]; lento.Valor = rA; lento.Vel = vA; lento.Meta = TabX[hacia]; }
        else { rapido.Valor = rA; rapido.Vel = vA; rapido.Meta = TabX[hacia]; lento.Valor = rB; lento.Vel = vB; lento.Meta = TabX[hacia] + TabAncho[hacia]; }
        // Without animation, Asentar is called on both springs and the method returns before the
        // sheet slide and the size kick.
        if (!animar) { indRapido.Asentar(); indLento.Asentar(); return; }
        // Selecting the current tab again retargets the edges but does not slide the sheet.
        if (hacia == desde) return;
        int dir = hacia > desde ? 1 : -1;
        // The sheet starts 46 px toward the direction of travel (+46 when moving right) and
        // springs back to 0.
        hojaX.Valor = dir * 46; hojaX.Vel = 0; hojaX.Meta = 0;
        // Kicks the island taller and narrower for a moment.
        alto.Vel += 60; ancho.Vel -= 80;
        Animar();
    }

    /// <summary>
    /// Draws the pill from the two edge springs and the selected sheet from hojaX. It returns early
    /// until ArmarIndicador has built the pill.
    /// </summary>
    private void DibujarPestanas()
    {
        if (indicador == null) return;
        // n1 is the left edge and n2 the right, whichever spring currently holds each.
        double n1 = rapidoEsDerecho ? indLento.Valor : indRapido.Valor;
        double n2 = rapidoEsDerecho ? indRapido.Valor : indLento.Valor;
        // When the edges come closer than 12, the pill is drawn as a 12-wide pill centred
        // between them, so it never turns inside out.
        if (n2 < n1 + 12) { double centro = (n1 + n2) / 2; n1 = centro - 6; n2 = centro + 6; }
        double ancho = n2 - n1;
        // Stretch beyond the target tab's width makes the pill thinner. With a stretch of 60, the
        // height is 26 − 4.2 = 21.8 and the top is 9 + 2.1 = 11.1. The height bottoms out at 17
        // once the stretch reaches about 129.
        double estiron = Math.Max(0, ancho - TabAncho[pestana]);
        double altura = Math.Max(17, (Fila - 6) - estiron * 0.07);
        Canvas.SetLeft(indicador, n1);
        Canvas.SetTop(indicador, 9 + ((Fila - 6) - altura) / 2);
        indicador.Width = ancho; indicador.Height = altura; indicador.CornerRadius = new CornerRadius(altura / 2);
        for (int i = 0; i < hojas.Length; i++) hojaMov[i].X = i == pestana ? hojaX.Valor : 0;
        // Blur grows with how far the sheet is from rest: a 23 px offset gives 0.5 and a radius of
        // 5. It is capped at 10.
        double movimiento = Math.Min(1, Math.Abs(hojaX.Valor) / 46);
        hojaBlur.Radius = movimiento * 10;
        // The blur is attached only above 0.02, an offset of about 0.92 px, so a sheet at rest
        // carries no effect.
        for (int i = 0; i < hojas.Length; i++) hojas[i].Effect = i == pestana && movimiento > 0.02 ? hojaBlur : null;
    }

    private void ArmarLogo()
    {
        logo = new Image { Height = LogoAlto, Width = LogoAlto * LogoProporcion, Stretch = Stretch.Uniform, IsHitTestVisible = false, Source = Logo() };
        RenderOptions.SetBitmapScalingMode(logo, BitmapScalingMode.HighQuality);
        capa.Children.Add(logo);
        todos.Add(fLogo);
    }

    /// <summary>
    /// Loads the embedded logo-inerte.png decoded at 80 px tall. OnLoad reads the stream fully
    /// during EndInit, and Freeze makes the image usable from any thread. A missing resource or any
    /// exception gives null.
    /// </summary>
    private static System.Windows.Media.ImageSource? Logo()
    {
        try
        {
            System.IO.Stream? recurso = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo-inerte.png");
            if (recurso == null) return null;

            var img = new BitmapImage();
            img.BeginInit();
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.StreamSource = recurso;
            img.DecodePixelHeight = 80;
            img.EndInit();
            img.Freeze();
            return img;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Fades and scales the logo with fLogo, keeping it centred on Cx and vertically within the top
    /// min(h, 36) of the island.
    /// </summary>
    private void DibujarLogo(double h)
    {
        double v = Lim(fLogo.Valor);
        logo.Opacity = 0.92 * v;
        // Near-zero opacity is switched to Hidden so a faded logo is not drawn at all.
        logo.Visibility = v > 0.002 ? Visibility.Visible : Visibility.Hidden;
        // Scale is 0.7 at a spring value of 0 or below and 1 at a value of 1, so the height runs
        // from 9.1 to 13. Spring overshoot past 1 enlarges the logo briefly.
        double e = 0.7 + 0.3 * Math.Max(0, fLogo.Valor);
        logo.Height = LogoAlto * e; logo.Width = LogoAlto * e * LogoProporcion;
        Canvas.SetLeft(logo, Cx - logo.Width / 2);
        Canvas.SetTop(logo, (Math.Min(h, 36) - logo.Height) / 2);
    }

    /// <summary>
    /// Both paths start hidden, and DibujarLuz shows them only during a sweep. Their thicknesses
    /// come from LuzGrosor.
    /// </summary>
    private void ArmarLuz()
    {
        for (int i = 0; i < luces.Length; i++)
        {
            luces[i] = new Path
            {
                Stroke = i == 0 ? Piezas.Pincel(Color.FromRgb(100, 210, 255)) : Brushes.White,
                StrokeThickness = LuzGrosor[i], StrokeDashCap = PenLineCap.Round,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                IsHitTestVisible = false, Visibility = Visibility.Hidden
            };
            if (i == 0) luces[i].Effect = new BlurEffect { Radius = 6, RenderingBias = RenderingBias.Performance };
            raiz.Children.Add(luces[i]);
        }
    }

    /// <summary>
    /// Starting at −LuzEspera holds the streak back for that long before it moves.
    /// </summary>
    private void EncenderLuz()
    {
        luzT = -LuzEspera;
        luzActiva = true;
        Animar();
    }

    private void AvanzarLuz(double dt)
    {
        if (luzActiva) luzT += dt;
    }

    /// <summary>
    /// Draws the streak as a single dash moving along the open outline of the current island size.
    /// </summary>
    private void DibujarLuz(double w, double h, double r)
    {
        double fase = luzT / LuzDuracion;
        // Before the delay has passed and after the sweep ends, both paths are hidden. Reaching
        // the end also clears luzActiva, so AvanzarLuz stops advancing the clock.
        if (!luzActiva || fase < 0 || fase >= 1)
        {
            if (luzActiva && fase >= 1) luzActiva = false;
            foreach (var p in luces) p.Visibility = Visibility.Hidden;
            return;
        }

        // The visible stroke uses the open outline, and its length is measured with Largo on the
        // filled version of the same shape.
        Geometry path = ContornoAbierto(Cx - w / 2 - Oreja, w, h, Oreja, r, false);
        double longitud = Largo(ContornoAbierto(Cx - w / 2 - Oreja, w, h, Oreja, r, true));

        // Quadratic ease-in-out: fase 0.25 gives 0.125, 0.5 gives 0.5 and 0.75 gives 0.875.
        double posicion = fase < 0.5 ? 2 * fase * fase : 1 - Math.Pow(-2 * fase + 2, 2) / 2;
        // The head runs past the end by LuzLargo[1], so the whole streak leaves the outline before
        // the sweep ends.
        double inicio = posicion * (longitud + LuzLargo[1]);

        // Fades in and out at the ends of the sweep. At fase 0.05 the factor is sin(0.157) × 2.4 ≈
        // 0.38, and it reaches full strength between about 0.135 and 0.865.
        double fundido = Math.Min(1, Math.Sin(Math.PI * fase) * 2.4);

        for (int i = 0; i < luces.Length; i++)
        {
            double grosor = LuzGrosor[i], luz = LuzLargo[i];
            luces[i].Data = path;
            // WPF measures dash lengths in multiples of StrokeThickness, hence the division. A gap
            // longer than the path keeps a single dash visible.
            luces[i].StrokeDashArray = new DoubleCollection { luz / grosor, (longitud + 600) / grosor };
            // The negative offset shifts the dash forward so its leading end sits at inicio.
            luces[i].StrokeDashOffset = -(inicio - luz) / grosor;
            luces[i].Opacity = LuzOpacidad[i] * fundido;
            luces[i].Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Builds the island outline from the top-left flare, down the left side, along the bottom and
    /// up to the top-right flare. It leaves the top edge open, and lleno only sets whether the
    /// figure is filled. The 0.5523 factor places the Bézier control points for a quarter-circle,
    /// re for the flares and r for the bottom corners. The geometry is frozen before it is
    /// returned.
    /// </summary>
    static Geometry ContornoAbierto(double x0, double w, double h, double re, double r, bool lleno)
    {
        double a = x0 + re, b = x0 + re + w;
        var g = new StreamGeometry();
        using (StreamGeometryContext c = g.Open())
        {
            // The flares start and end at y = 0.6 rather than 0, so the stroke's ends stay inside
            // the window's top edge.
            c.BeginFigure(new Point(x0, 0.6), lleno, false);
            c.BezierTo(new Point(x0 + re * 0.5523, 0.6), new Point(a, re - re * 0.5523), new Point(a, re), true, true);
            c.LineTo(new Point(a, h - r), true, true);
            c.BezierTo(new Point(a, h - r + r * 0.5523), new Point(a + r - r * 0.5523, h), new Point(a + r, h), true, true);
            c.LineTo(new Point(b - r, h), true, true);
            c.BezierTo(new Point(b - r + r * 0.5523, h), new Point(b, h - r + r * 0.5523), new Point(b, h - r), true, true);
            c.LineTo(new Point(b, re), true, true);
            c.BezierTo(new Point(b, re - re * 0.5523), new Point(b + re - re * 0.5523, 0.6), new Point(b + re, 0.6), true, true);
        }
        g.Freeze();
        return g;
    }
}
