using System;
using System.Collections.Generic;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;

namespace CytaVo.Isla
{
    // vigila en vivo que aparatos bluetooth emparejados se conectan y desconectan
    internal class Aparatos
    {
        // vigia de los aparatos bluetooth emparejados
        DeviceWatcher vigia;
        bool listo;
        Dictionary<string, string> nombres = new Dictionary<string, string>();
        Dictionary<string, bool> conectados = new Dictionary<string, bool>();

        // cuando algun aparato de bluetooth se une o se va de acopla
        public event Action<string, bool> Cambio;

        public void Iniciar()
        {
            try
            {
                string filtro = BluetoothDevice.GetDeviceSelectorFromPairingState(true);
                string[] pedir = { "System.Devices.Aep.IsConnected" };
                // the connection property is requested here so Added and Updated receive it
                vigia = DeviceInformation.CreateWatcher(filtro, pedir, DeviceInformationKind.AssociationEndpoint);
                vigia.Added += (s, d) =>
                {
                    // los eventos del vigia llegan en hilos de Windows, por eso el lock
                    lock (nombres)
                    {
                        nombres[d.Id] = d.Name;
                        conectados[d.Id] = Conectado(d.Properties);
                    }
                };
                vigia.Updated += (s, u) =>
                {
                    // updates that don't carry the connection property are ignored; otherwise
                    // Conectado would read false and report a disconnect that never happened
                    if (!u.Properties.ContainsKey("System.Devices.Aep.IsConnected")) return;
                    bool c = Conectado(u.Properties);
                    string n;
                    lock (nombres)
                    {
                        // vigia manda updates repetidos, solo deja pasar los cambios reales de conexion
                        bool antes;
                        // an id not seen before leaves antes false, so only a first report of
                        // connected counts as a change
                        conectados.TryGetValue(u.Id, out antes);
                        conectados[u.Id] = c;
                        // this return leaves the whole handler, so devices without a stored name
                        // never raise Cambio
                        if (antes == c || !nombres.TryGetValue(u.Id, out n)) return;
                    }
                    // a local copy keeps the handler from going null between the check and the
                    // call
                    var fn = Cambio;
                    // listo stays false until the first scan ends, so states found during that
                    // scan are stored but not announced
                    if (listo && fn != null && Interruptores.Activo("aparatos")) fn(n, c);
                };
                vigia.Removed += (s, u) =>
                {
                    lock (nombres)
                    {
                        nombres.Remove(u.Id);
                        conectados.Remove(u.Id);
                    }
                };
                vigia.EnumerationCompleted += (s, o) => { listo = true; };
                vigia.Start();
            }
            catch (Exception) { }
        }

        // true solo si la propiedad de conexion viene y es un bool en true
        static bool Conectado(IReadOnlyDictionary<string, object> p)
        {
            object v;
            return p.TryGetValue("System.Devices.Aep.IsConnected", out v) && v is bool && (bool)v;
        }

        // pistas en el nombre que indican que el aparato es un audifono
        public static bool SonAudifonos(string n)
        {
            // lowercasing first lets the hints match any casing, as in "AirPods"
            string t = n.ToLowerInvariant();
            string[] pistas = { "bud", "pod", "audif", "auricul", "headphone", "headset", "earphone", "jbl", "wh-", "wf-", "beats", "soundcore", "freebuds", "airdots", "redmi buds" };
            foreach (var pista in pistas)
                if (t.Contains(pista)) return true;
            return false;
        }
    }
}
