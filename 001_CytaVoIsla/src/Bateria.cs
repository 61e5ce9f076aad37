using System;
using System.Windows.Forms;

namespace CytaVo.Isla
{
    /// <summary>
    /// La batería del equipo, tal como la cuenta Windows. Hay es false si no tiene batería.
    /// </summary>
    internal struct Bateria
    {
        public bool Hay, Enchufada, Cargando;
        public int Porcentaje;

        public static Bateria Leer()
        {
            PowerStatus p = SystemInformation.PowerStatus;
            return new Bateria
            {
                Hay = (p.BatteryChargeStatus & BatteryChargeStatus.NoSystemBattery) == 0,
                Enchufada = p.PowerLineStatus == PowerLineStatus.Online,
                Cargando = (p.BatteryChargeStatus & BatteryChargeStatus.Charging) != 0,
                Porcentaje = (int)Math.Round(p.BatteryLifePercent * 100)
            };
        }
    }
}
