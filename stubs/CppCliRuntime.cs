// Stand-in for the C++/CLI runtime support (namespace CrtImplementationDetails) and the msclr
// gcroot storage that the compiler linked into the original program: only the members that
// Module1 names.
using System;
using System.Runtime.InteropServices;

namespace CrtImplementationDetails
{
    internal static class Progress
    {
        internal enum State { NotStarted, Started, Finished }
    }

    // One string root: the message of the load stage that runs.
    [StructLayout(LayoutKind.Sequential)]
    internal struct LanguageSupport
    {
        internal int message;
    }

    internal class ModuleLoadException : Exception
    {
        internal ModuleLoadException(string message) : base(message) { }
        internal ModuleLoadException(string message, Exception innerException) : base(message, innerException) { }
    }

    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        internal Exception NestedException;

        internal ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException)
            : base(message, innerException)
        {
            NestedException = nestedException;
        }
    }

    internal class ModuleUninitializer
    {
        internal static ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();

        internal void AddHandler(EventHandler handler)
        {
            AppDomain.CurrentDomain.DomainUnload += handler;
        }
    }

    internal class ThisModule
    {
    }
}

// gcroot<Form1^>, gcroot<String^>, gcroot<ProjectView^>: a GCHandle kept as an int.
[StructLayout(LayoutKind.Sequential)]
internal struct gcroot<T> { internal int handle; }
