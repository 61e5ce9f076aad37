/*
 * Holds the small state types the island animates and displays. They are a damped spring
 * integrated in fixed sub-steps, a layer that pairs a Canvas with its own spring, blur and scale,
 * an alert whose type string fixes its priority, transience and duration, and a music-state
 * snapshot.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace CytaVo.Isla
{
    // Resorte con inercia, integrado en sub-pasos de 1/240 s.
    class Resorte
    {
        public double Valor, Meta, Vel;
        readonly double k, c, quieto;
        /// <summary>
        /// Stiffness is (2π/respuesta)² and damping is 4π·amortiguacion/respuesta; for a layer's
        /// .36 and .92 that gives k ≈ 304.6 and c ≈ 32.1.
        /// </summary>
        public Resorte(double v, double respuesta, double amortiguacion, double quieto)
        { Valor = Meta = v; k = Math.Pow(2*Math.PI/respuesta,2); c = 4*Math.PI*amortiguacion/respuesta; this.quieto = quieto; }
        // frecuencia es la angular (rad/s): la respuesta es 2π/frecuencia. Quieto a 0.002, como las capas.
        public Resorte(double frecuencia, double amortiguacion, double valorInicial = 0)
            : this(valorInicial, 2*Math.PI/frecuencia, amortiguacion, .002) { }
        public void Paso(double dt)
        {
            // Long frames are split so no sub-step exceeds 1/240 s: dt = 1/60 gives n = 4, and dt
            // = 0 still runs one step of length 0.
            int n = Math.Max(1, (int)Math.Ceiling(dt*240));
            double h = dt/n;
            // Velocity is updated before position, so each position step uses the new velocity.
            for (int i=0;i<n;i++) { double a = -k*(Valor-Meta)-c*Vel; Vel += a*h; Valor += Vel*h; }
        }
        /// <summary>
        /// With quieto .002 the spring counts as settled within 0.002 of the target and below 0.012
        /// in speed.
        /// </summary>
        public bool Quieto => Math.Abs(Valor-Meta)<quieto && Math.Abs(Vel)<quieto*6;
        /// <summary>
        /// Returns false and leaves the motion untouched when the target moves by less than 1e-6.
        /// </summary>
        public bool Apuntar(double m) { if (Math.Abs(m-Meta)<1e-6) return false; Meta = m; return true; }
        public void Asentar() { Valor = Meta; Vel = 0; }
    }

    // Un piso de la isla: su Canvas, con resorte, desenfoque y escala propios.
    class Capa
    {
        public Canvas G;
        public readonly Resorte F = new Resorte(0, .36, .92, .002);
        public readonly BlurEffect Blur = new BlurEffect { Radius = 0, RenderingBias = RenderingBias.Performance };
        public readonly ScaleTransform Escala = new ScaleTransform(1, 1);
        public bool Anclada;                 // esta capa no se mueve
    }

    class Alerta
    {
        public string Tipo;
        public DateTime Hasta;
        public Aviso Aviso;
        public Evento Evento;
        public string Icono, Izq, Der;
        public System.Windows.Media.Color ColorIcono;
        public Action Accion;
        public double Segundos;               // duración a medida; >0 manda sobre la del tipo
        /// <summary>
        /// The higher value wins, and any type not listed, such as cancion, ranks 1.
        /// </summary>
        public int Prioridad => Tipo== "tiempo" ? 6 : Tipo=="aviso" ? 5 : Tipo=="evento" ? 4 : Tipo=="carga" ? 3 : (Tipo=="volumen"||Tipo=="brillo"||Tipo=="chip") ? 2 : 1;
        public bool Pasajera => Tipo=="cancion" || Tipo=="volumen" || Tipo=="brillo" || Tipo=="carga" || Tipo=="chip";
        /// <summary>
        /// Types not listed here, such as cancion, fall through to 3.2 s.
        /// </summary>
        public TimeSpan Duracion
            => Segundos > 0 ? TimeSpan.FromSeconds(Segundos)
            : Tipo== "tiempo" ? TimeSpan.FromSeconds(60)
            : Tipo== "aviso" ? TimeSpan.FromSeconds(5.5)
            : Tipo== "evento" ? TimeSpan.FromSeconds(9)
            : Tipo== "carga" ? TimeSpan.FromSeconds(2.8)
            : Tipo== "chip" ? TimeSpan.FromSeconds(2.8)
            : Tipo== "volumen" || Tipo== "brillo" ? TimeSpan.FromSeconds(1.7) : TimeSpan.FromSeconds(3.2);
    }

    class EstadoMusica
    {
        public bool Hay;
        public bool Sonando;
        public string Titulo="", Artista="", App="";
        public byte[] Caratula;
        public TimeSpan Posicion, Duracion;
        public DateTime Medida;
        // Nada sonando: el estado con que arranca la isla.
        public static readonly EstadoMusica Reposo = new EstadoMusica();
    }
}
