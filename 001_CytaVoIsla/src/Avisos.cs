/*
 * Reads Windows toast notifications through the user notification listener and raises Nuevo with
 * an Aviso for each notification that appears after the first check. Iniciar asks for access, sets
 * Estado, and runs a first Revisar. Each later Revisar call compares the current notification IDs
 * with those seen on the previous pass. The first pass only records what is already there, so
 * notifications present at start are never reported. Revisar returns at once until Iniciar has
 * obtained the listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Media;
using Windows.UI.Notifications;
using Windows.UI.Notifications.Management;

namespace CytaVo.Isla
{
    internal class Avisos
    {
        /// <summary>
        /// The handler list is read into a local before the null check and call.
        /// </summary>
        public event Action<Aviso> Nuevo;

        /// <summary>
        /// Null when access was refused or failed; Revisar treats null as switched off.
        /// </summary>
        UserNotificationListener oyente;
        /// <summary>
        /// IDs present at the last pass; trimmed each time so dismissed notifications drop out.
        /// </summary>
        readonly HashSet<uint> vistos = new HashSet<uint>();
        /// <summary>
        /// primera stays true until one pass completes; revisando stops a second pass from starting
        /// while one is awaiting.
        /// </summary>
        bool primera = true, revisando;
        public string Estado = "apagado";

        /// <summary>Abre el acceso a avisos. Windows da el permiso si esta app esta habilitada.</summary>
        public async void Iniciar()
        {
            // Any exception while getting the listener or asking for access leaves Estado "no
            // disponible" and the listener null.
            try
            {
                oyente = UserNotificationListener.Current;
                var acceso = await oyente.RequestAccessAsync();
                if (acceso != UserNotificationListenerAccessStatus.Allowed)
                {
                    Estado = "sin permiso";
                    oyente = null;
                    return;
                }
                Estado = "activo";
                // This first pass only fills vistos.
                Revisar();
            }
            catch (Exception)
            {
                Estado = "no disponible";
                oyente = null;
            }
        }

        public async void Revisar()
        {
            if (oyente == null || revisando) return;
            revisando = true;
            try
            {
                var lista = await oyente.GetNotificationsAsync(NotificationKinds.Toast);
                var nuevos = new List<UserNotification>();
                var actuales = new HashSet<uint>();
                foreach (var n in lista)
                {
                    actuales.Add(n.Id);
                    // HashSet.Add returns false for known IDs: pass one sees {3,5} and reports
                    // nothing; pass two sees {5,7}, reports 7, and the next line drops 3.
                    if (vistos.Add(n.Id) && !primera) nuevos.Add(n); // uno que el usuario no habia visto
                }
                vistos.IntersectWith(actuales);
                primera = false;

                foreach (var n in nuevos)
                {
                    var aviso = new Aviso();
                    try { aviso.App = n.AppInfo.DisplayInfo.DisplayName; } catch (Exception) { }
                    try
                    {
                        var binding = n.Notification.Visual.GetBinding(KnownNotificationBindings.ToastGeneric);
                        if (binding != null)
                        {
                            var textos = binding.GetTextElements();
                            var sb = new StringBuilder();
                            for (int i = 0; i < textos.Count; i++)
                            {
                                // Texts ["A","B","C"] give Titulo "A" and Texto "B · C".
                                if (i == 0) aviso.Titulo = textos[i].Text;          // quien escribe
                                else { if (sb.Length > 0) sb.Append(" · "); sb.Append(textos[i].Text); }
                            }
                            aviso.Texto = sb.ToString();                            // lo que dice
                        }
                    }
                    catch (Exception) { }
                    try
                    {
                        // Any failure here leaves Logo null.
                        var logo = n.AppInfo.DisplayInfo.GetLogo(new Windows.Foundation.Size(64, 64));
                        using (var s = await logo.OpenReadAsync())
                        using (var lectura = s.AsStreamForRead())
                        {
                            var ms = new MemoryStream();
                            await lectura.CopyToAsync(ms);
                            aviso.Logo = ms.ToArray();
                        }
                    }
                    catch (Exception) { }

                    if (aviso.Titulo.Length == 0 && aviso.Texto.Length == 0) continue;
                    // An exception from a handler ends the loop, and the remaining new
                    // notifications, already in vistos, are not reported.
                    var nuevo = Nuevo;
                    if (nuevo != null) nuevo(aviso);
                }
            }
            catch (Exception) { }
            // Runs after the outer catch too, so a failed pass does not block later ones.
            revisando = false;
        }
    }
}
