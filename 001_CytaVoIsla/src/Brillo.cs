using System;
using System.Management;

namespace CytaVo.Isla
{
    internal class Brillo
    {
        public bool Hay;
        public int Nivel;
        public event Action<int> Cambio;
        public void Iniciar()
        {
            try
            {
                using (var lector = new ManagementObjectSearcher(@"root\WMI", "SELECT CurrentBrightness FROM WmiMonitorBrightness"))
                {
                    // Only the first monitor is read. If none reports brightness, Hay stays false
                    // and no watcher starts.
                    foreach (ManagementObject o in lector.Get()) { Nivel = Convert.ToInt32(o["CurrentBrightness"]); Hay = true; break; }
                }
                if (!Hay) return;
                vigia = new ManagementEventWatcher(new ManagementScope(@"root\WMI"), new EventQuery("SELECT * FROM WmiMonitorBrightnessEvent"));
                vigia.EventArrived += (s, e) =>
                {
                    try
                    {
                        var n = Convert.ToInt32(e.NewEvent.Properties["Brightness"].Value);
                        // The value this instance last sent, arriving within 2 seconds, counts as
                        // its own echo: Nivel updates but Cambio is not raised.
                        var eco = (n == miCambio) && (DateTime.UtcNow - miCambioHora).TotalSeconds < 2;
                        Nivel = n; var c = Cambio; if (c != null && !eco) c(n);
                    }
                    catch { }
                };
                vigia.Start();
            }
            catch { Hay = false; }
        }
        private int pedido = -1, miCambio = -1;
        private ManagementEventWatcher vigia;
        private bool trabajando;
        private readonly object candado = new object();
        private DateTime miCambioHora;
        /// <summary>
        /// Only the latest request matters. Calls made during a write just replace pedido, and one
        /// worker loops until none is pending; 30, 40, 50 in quick succession may write only 30
        /// then 50. The worker takes pedido and gives up trabajando under the same lock, so a
        /// request never lands between its last look and its exit.
        /// </summary>
        public void Poner(int nivel)
        {
            nivel = Math.Max(0, Math.Min(100, nivel));
            Nivel = nivel;
            lock (candado)
            {
                pedido = nivel;
                if (trabajando) return;
                trabajando = true;
            }
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    while (true)
                    {
                        int n;
                        lock (candado) { n = pedido; pedido = -1; if (n < 0) { trabajando = false; return; } }
                        // Recorded before the write so the resulting event is recognised as an
                        // echo.
                        miCambio = n; miCambioHora = DateTime.UtcNow;
                        using (var m = new ManagementObjectSearcher(@"root\WMI", "SELECT * FROM WmiMonitorBrightnessMethods"))
                            foreach (ManagementObject o in m.Get()) o.InvokeMethod("WmiSetBrightness", new object[] { 1u, (byte)n });
                    }
                }
                catch { }
                // Cleared even after a failure, so the next Poner starts a new worker.
                trabajando = false;
            });
        }
        public void Parar() { try { if (vigia != null) vigia.Stop(); } catch { } }
    }
}
