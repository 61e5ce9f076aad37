using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;

namespace CytaVo.Isla
{
    // Compartir el archivo abierto con las apps del sistema (el panel Compartir de
    // Windows 10/11).
    //
    // Desde una app de escritorio (WPF) el panel no aparece solo: el objeto que
    // muestra la hoja de compartir (DataTransferManager) hay que anclarlo a la
    // ventana con la interoperabilidad COM
    // (IDataTransferManagerInterop.GetForWindow + ShowShareUIForWindow).
    internal static class Compartir
    {
        [ComImport, Guid("3A3DCD6C-3EAB-43DC-BCDE-45671CE800C8"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IDataTransferManagerInterop
        {
            [return: MarshalAs(UnmanagedType.IInspectable)]
            object GetForWindow(IntPtr ventana, [In] ref Guid iid);
            void ShowShareUIForWindow(IntPtr ventana);
        }

        /// <summary>
        /// Created only once, bound to the window of the first call. Later calls reuse it and its
        /// single DataRequested handler.
        /// </summary>
        private static DataTransferManager dtm;
        /// <summary>
        /// The handler reads this field, so a request always shares the path from the most recent
        /// call.
        /// </summary>
        private static string archivo;

        // Muestra el panel compartiendo el archivo indicado.
        public static bool Archivo(IntPtr ventana, string ruta)
        {
            try
            {
                archivo = ruta;
                IDataTransferManagerInterop io = (IDataTransferManagerInterop)
                    WindowsRuntimeMarshal.GetActivationFactory(typeof(DataTransferManager));
                if (dtm == null)
                {
                    // The interface id asked for on the object GetForWindow returns.
                    Guid iid = new Guid("a5caee9b-8708-49d1-8d36-67d25a8da00c");
                    dtm = (DataTransferManager)io.GetForWindow(ventana, ref iid);
                    dtm.DataRequested += AlPedir;
                }
                io.ShowShareUIForWindow(ventana);
                return true;
            }
            catch (Exception) { return false; }
        }

        private static async void AlPedir(DataTransferManager s, DataRequestedEventArgs e)
        {
            // The deferral keeps the request open across the await. Complete runs after the catch,
            // so it also happens on failure.
            DataRequestDeferral aplazo = e.Request.GetDeferral();
            try
            {
                e.Request.Data.Properties.Title = System.IO.Path.GetFileName(archivo);
                e.Request.Data.Properties.Description = "Desde CytaVo Isla";
                StorageFile f = await StorageFile.GetFileFromPathAsync(archivo);
                e.Request.Data.SetStorageItems(new IStorageItem[] { f });
            }
            catch (Exception) { }
            aplazo.Complete();
        }
    }
}
