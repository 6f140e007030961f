// Stand-in for Ghostscript.NET's native library binding: loads a Ghostscript library (libgs) from its path
// and calls its C API (gsapi_*) to read its revision and to run Ghostscript with arguments.
using System;
using System.Runtime.InteropServices;

namespace Ghostscript.NET
{
    internal sealed class GhostscriptLibrary : IDisposable
    {
        private const int RtldNow = 2;
        private const int ArgEncodingUtf8 = 1;
        private const int ErrorQuit = -101;

        // One Ghostscript instance at a time in the process.
        private static readonly object InstanceLock = new object();

        private IntPtr handle;

        public GhostscriptLibrary(string path)
        {
            // Loads the library through libdl.so.2, so this stub runs only where libdl.so.2
            // exists, unlike Ghostscript.NET, which loads the Windows Ghostscript DLL.
            handle = dlopen(path, RtldNow);
            if (handle == IntPtr.Zero)
            {
                throw new DllNotFoundException($"Could not load the Ghostscript library \"{path}\": {Marshal.PtrToStringAnsi(dlerror())}");
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int Revision(out RevisionInfo revision, int length);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int NewInstance(out IntPtr instance, IntPtr callerHandle);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int SetArgEncoding(IntPtr instance, int encoding);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int InitWithArgs(IntPtr instance, int argc, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] argv);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int Exit(IntPtr instance);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void DeleteInstance(IntPtr instance);

        [StructLayout(LayoutKind.Sequential)]
        private struct RevisionInfo
        {
            public IntPtr Product;
            public IntPtr Copyright;
            public IntPtr Revision;
            public IntPtr RevisionDate;
        }

        public static void GetRevision(string path, out string product, out int revision)
        {
            using (GhostscriptLibrary library = new GhostscriptLibrary(path))
            {
                library.Function<Revision>("gsapi_revision")(out RevisionInfo info, Marshal.SizeOf(typeof(RevisionInfo)));
                product = Marshal.PtrToStringAnsi(info.Product) ?? string.Empty;
                revision = (int)info.Revision;
            }
        }

        /// <summary>Runs Ghostscript with the arguments (the first one is the program name) and returns its exit code.</summary>
        public int Run(string[] args)
        {
            lock (InstanceLock)
            {
                Function<NewInstance>("gsapi_new_instance")(out IntPtr instance, IntPtr.Zero);
                try
                {
                    Function<SetArgEncoding>("gsapi_set_arg_encoding")(instance, ArgEncodingUtf8);
                    int code = Function<InitWithArgs>("gsapi_init_with_args")(instance, args.Length, args);
                    int exitCode = Function<Exit>("gsapi_exit")(instance);
                    return code == 0 || code == ErrorQuit ? exitCode : code;
                }
                finally
                {
                    Function<DeleteInstance>("gsapi_delete_instance")(instance);
                }
            }
        }

        public void Dispose()
        {
            if (handle != IntPtr.Zero)
            {
                dlclose(handle);
                handle = IntPtr.Zero;
            }
        }

        private T Function<T>(string name) where T : class
        {
            IntPtr address = dlsym(handle, name);
            if (address == IntPtr.Zero)
            {
                throw new EntryPointNotFoundException($"The Ghostscript library has no function {name}.");
            }

            return Marshal.GetDelegateForFunctionPointer(address, typeof(T)) as T;
        }

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string fileName, int flags);

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlsym(IntPtr handle, string symbol);

        [DllImport("libdl.so.2")]
        private static extern int dlclose(IntPtr handle);

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlerror();
    }
}
