using System;

namespace CytaVo.IslaInstalador {
    /// <summary>
    /// El resorte de la isla, con inercia e integrado en sub-pasos de 1/240 s, sin su tolerancia de reposo.
    /// </summary>
    class Resorte {
        public double Valor, Meta;
        private double vel;
        private readonly double k, c;

        public Resorte(double valor, double respuesta, double amortiguacion) {
            Valor = Meta = valor;
            k = Math.Pow(2 * Math.PI / respuesta, 2);
            c = 4 * Math.PI * amortiguacion / respuesta;
        }

        public void Paso(double dt) {
            // Steps never exceed 1/240 s. Velocity is updated before position.
            int n = Math.Max(1, (int)Math.Ceiling(dt * 240));
            double h = dt / n;
            for (int i = 0; i < n; i++) { double a = -k * (Valor - Meta) - c * vel; vel += a * h; Valor += vel * h; }
        }
    }
}
