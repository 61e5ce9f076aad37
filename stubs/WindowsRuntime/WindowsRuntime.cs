// Stand-in, solo para compilar, de System.Runtime.WindowsRuntime.dll de .NET Framework.
// Esa biblioteca la pone Windows y ningún registro de paquetes la sirve, así que aquí solo se
// declaran los miembros que llama la isla, sin cuerpo (throw null). La isla la referencia sin
// copiarla (Private false): en Windows se carga la de verdad.
using System.IO;
using System.Runtime.CompilerServices;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static TaskAwaiter GetAwaiter(this IAsyncAction source) { throw null; }
        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source) { throw null; }
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static Stream AsStreamForRead(this IInputStream windowsRuntimeStream) { throw null; }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static byte[] ToArray(this IBuffer source) { throw null; }
    }
}

namespace Windows.Foundation
{
    public struct Size
    {
        public Size(double width, double height) { throw null; }
    }
}
