using System;

namespace CytaVo.Isla
{
    // Cuenta atrás de la isla. Lo que queda sale del reloj (la hora de fin), no de contar vueltas.
    class Temporizador
    {
        // Hora (UTC) en que se acaba mientras corre; las pruebas la echan atrás en vez de esperar.
        internal DateTime fin;
        // Lo que quedaba al pausar.
        TimeSpan quedaba;

        // Lo elegido; sigue después del final, porque el aviso dice «Temporizador de N minutos».
        public TimeSpan Total { get; private set; } = TimeSpan.FromMinutes(5);
        public bool Corriendo { get; private set; }
        public bool Pausado { get; private set; }
        public bool Activo => Corriendo || Pausado;

        public TimeSpan Restante
        {
            get
            {
                if (Pausado) return quedaba;
                if (!Corriendo) return Total;
                var r = fin - DateTime.UtcNow;
                return r > TimeSpan.Zero ? r : TimeSpan.Zero;
            }
        }

        // Parte ya pasada, de 0 a 1.
        public double Avance => 1 - Restante.TotalSeconds / Total.TotalSeconds;

        public void Elegir(int minutos) { Total = TimeSpan.FromMinutes(minutos); }

        // Empieza con todo el Total, o sigue desde la pausa.
        public void Iniciar()
        {
            fin = DateTime.UtcNow + (Pausado ? quedaba : Total);
            Corriendo = true; Pausado = false;
        }

        public void Pausar()
        {
            quedaba = Restante;
            Corriendo = false; Pausado = true;
        }

        public void Cancelar() { Corriendo = Pausado = false; }

        // Verdadero una sola vez: en la primera llamada después de llegar a cero.
        public bool Termino()
        {
            if (!Corriendo || fin > DateTime.UtcNow) return false;
            Corriendo = false;
            return true;
        }

        // m:ss, o h:mm:ss desde una hora; los segundos a medias cuentan enteros (el último es 0:01).
        public static string Texto(TimeSpan t)
        {
            long s = (long)Math.Ceiling(t.TotalSeconds);
            return s >= 3600 ? string.Format("{0}:{1:00}:{2:00}", s / 3600, s / 60 % 60, s % 60)
                             : string.Format("{0}:{1:00}", s / 60, s % 60);
        }
    }
}
