// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Runtime, GraphicsInterface and Windows): only
// what the plug-in calls, written from its calls. AutoCAD itself can't run here; stubs/AcadHost
// plays its part of loading the plug-in and running its commands.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>Marks a method as a command; the host runs it by its global name.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }

    /// <summary>Marks a method as a Lisp function; the host calls it for (name ...).</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class LispFunctionAttribute : Attribute
    {
        public LispFunctionAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }

    /// <summary>Initialize runs when the host loads the assembly, Terminate when it shuts down.</summary>
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    public enum ErrorStatus { InvalidInput, UnknownHandle, WasErased, KeyNotFound, NotOpenForWrite }

    /// <summary>The error AutoCAD's API throws, carrying its status.</summary>
    public class Exception : System.Exception
    {
        public Exception(ErrorStatus status) : base(status.ToString()) { ErrorStatus = status; }
        public ErrorStatus ErrorStatus { get; }
    }
}

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public struct FontDescriptor
    {
        public FontDescriptor(string typeFace, bool bold, bool italic, int characterSet, int pitchAndFamily)
        { TypeFace = typeFace; Bold = bold; Italic = italic; CharacterSet = characterSet; PitchAndFamily = pitchAndFamily; }
        public string TypeFace { get; }
        public bool Bold { get; }
        public bool Italic { get; }
        public int CharacterSet { get; }
        public int PitchAndFamily { get; }
    }
}

namespace Autodesk.AutoCAD.Windows
{
    /// <summary>The plug-in imports this namespace but calls nothing in it; this type only makes it exist.</summary>
    public static class Namespace { }
}
