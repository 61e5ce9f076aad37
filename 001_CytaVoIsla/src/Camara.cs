/*
 * Opens one colour camera and streams its frames as BGRA byte arrays through the Cuadro event.
 * Encender picks the source and initializes capture with exclusive control. If that fails for any
 * reason other than denied permission, it falls back to shared read-only, then starts a 640×360
 * frame reader. Llego hands on at most one frame at a time: the pendiente flag stays set until the
 * subscriber calls Listo. Apagar clears encendida before releasing anything, and Encender checks
 * that flag after its awaits, so switching off mid-start tears down whatever was already opened.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using Windows.Devices.Enumeration;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Storage.Streams;

namespace CytaVo.Isla
{
    /// <summary>
    /// Camarita interna del portátil para los reflejos.
    ///  Se usa la cámara normal para "ver la cara". El dispositivo se pide
    ///  sólo mientras está encendida y se suelta del todo al apagarse.
    /// </summary>
    class Camara
    {
        MediaCapture mc;
        MediaFrameReader lector;
        volatile bool encendida;
        int pendiente;                       // 1 mientras un cuadro se exporta
        public bool Encendida => encendida;
        public string Error = "";

        public event Action<byte[], int, int> Cuadro;

        public Camara() { }

        public async void Encender()
        {
            // Because this is async void, only this flag stops repeated calls while starting; it
            // is set before the first await.
            if (encendida) return;
            encendida = true;
            Error = "";
            try
            {
                // Una SOLA cámara de color, mejor la frontal. Si otro
                // programa ya la tiene en uso, se abre en modo compartido
                // de sólo lectura.
                var todos = await MediaFrameSourceGroup.FindAllAsync();
                MediaFrameSourceGroup grupo = null;
                MediaFrameSourceInfo info = null;
                foreach (var g in todos)
                    foreach (var s in g.SourceInfos)
                        if (s.SourceKind == MediaFrameSourceKind.Color)
                        {
                            // The first colour source is kept as a fallback, and a later one
                            // replaces it only when it sits on the front panel, so the last
                            // front-panel colour source found wins.
                            if (info == null || (s.DeviceInformation?.EnclosureLocation != null
                                && s.DeviceInformation.EnclosureLocation.Panel == Panel.Front))
                            { grupo = g; info = s; }
                        }
                if (grupo == null) { Error = "No encontré una cámara en esta PC."; encendida = false; return; }

                bool enUso = false;
                mc = new MediaCapture();
                try
                {
                    await mc.InitializeAsync(new MediaCaptureInitializationSettings {
                        SourceGroup = grupo,
                        SharingMode = MediaCaptureSharingMode.ExclusiveControl,
                        StreamingCaptureMode = StreamingCaptureMode.Video,
                        MemoryPreference = MediaCaptureMemoryPreference.Cpu });
                }
                catch (UnauthorizedAccessException) { throw; }
                catch (Exception) { enUso = true; }
                // Reached only when exclusive initialization failed for a reason other than
                // permission: the failed capture is disposed and a new one is opened in shared
                // read-only mode. A permission error here goes to the outer catch.
                if (enUso) { mc.Dispose(); mc = new MediaCapture(); await mc.InitializeAsync(new MediaCaptureInitializationSettings {
                    SourceGroup = grupo,
                    SharingMode = MediaCaptureSharingMode.SharedReadOnly,
                    StreamingCaptureMode = StreamingCaptureMode.Video,
                    MemoryPreference = MediaCaptureMemoryPreference.Cpu }); }
                // Apagar ran during the awaits, so leave without creating a reader.
                if (!encendida) { Apagar(); return; }

                lector = await mc.CreateFrameReaderAsync(mc.FrameSources[info.Id], "BGRA8",
                    new Windows.Graphics.Imaging.BitmapSize { Width = 640, Height = 360 });
                lector.FrameArrived += Llego;
                await lector.StartAsync();
                // Apagar may also have run while the reader was being created or started.
                if (!encendida) Apagar();
            }
            catch (UnauthorizedAccessException) { Error = "Windows no deja usar la cámara. Revisa «Privacidad → Cámara» en Configuración."; Apagar(); }
            // Switched off halfway, the failure comes from the released capture: it is no error.
            catch (Exception) { if (encendida) Error = "No pude abrir la cámara (¿la está usando otro programa?)."; Apagar(); }
        }

        void Llego(MediaFrameReader s, MediaFrameArrivedEventArgs e)
        {
            // Only one call at a time gets past this, because it swaps pendiente from 0 to 1, and
            // frames arriving while it is 1 are dropped.
            if (!encendida || Interlocked.CompareExchange(ref pendiente, 1, 0) != 0) return;
            try {
                using (var f = s.TryAcquireLatestFrame()) {
                    var bmp = f?.VideoMediaFrame?.SoftwareBitmap;
                    if (bmp == null) { Interlocked.Exchange(ref pendiente, 0); return; }
                    Action<byte[], int, int> g;
                    using (var t = SoftwareBitmap.Convert(bmp, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore))
                    {
                        int w = t.PixelWidth, h = t.PixelHeight;
                        // Four bytes per pixel for BGRA8, so for example 640×360 gives 921,600
                        // bytes.
                        var buf = new Windows.Storage.Streams.Buffer((uint)(w * h * 4));
                        t.CopyToBuffer(buf);
                        var bytes = buf.ToArray();
                        // The event is read once into a local, so a subscriber leaving between the
                        // null check and the call cannot cause a null invocation.
                        g = Cuadro;
                        if (g == null) { Interlocked.Exchange(ref pendiente, 0); return; }
                        // After a successful hand-off pendiente stays 1, and no further frame is
                        // delivered until the subscriber calls Listo.
                        g(bytes, w, h);
                    }
                }
            } catch (Exception) { Interlocked.Exchange(ref pendiente, 0); }
        }
        public void Listo() { Interlocked.Exchange(ref pendiente, 0); }

        public async void Apagar()
        {
            // Cleared first so that a pending Encender and incoming frames see the camera as off
            // before anything is released.
            encendida = false;
            try
            {
                // The fields are taken and nulled before the awaits, so a second Apagar finds
                // nothing left to dispose.
                var lec = lector; var mca = mc;
                lector = null; mc = null;
                if (lec != null) { try { await lec.StopAsync(); lec.Dispose(); } catch (Exception) { } }
                try { mca?.Dispose(); } catch (Exception) { }
            } catch (Exception) { }
            Interlocked.Exchange(ref pendiente, 0);
        }
    }
}
