// Build-time stand-in for the part of .NET Framework 4.7 that Mono's Windows Forms lacks.
// It writes a copy of Mono's System.Windows.Forms.dll with Control.DeviceDpi (always 96, Mono's
// fixed DPI) and Control.DpiChangedAfterParent (accepted, never raised, since that DPI never
// changes) added. DpiShim.targets runs it on builds that are not on Windows and puts the copy
// beside the program and the tests, where Mono loads it instead of the one in its GAC.
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace DpiShim
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: DpiShim <mono System.Windows.Forms.dll> <output path>");
                return 2;
            }
            var resolver = new DefaultAssemblyResolver();
            resolver.AddSearchDirectory(Path.GetDirectoryName(Path.GetFullPath(args[0])));
            using (var assembly = AssemblyDefinition.ReadAssembly(args[0], new ReaderParameters { AssemblyResolver = resolver }))
            {
                var module = assembly.MainModule;
                var control = module.GetType("System.Windows.Forms.Control");
                if (!control.Properties.Any(property => property.Name == "DeviceDpi"))
                {
                    var getter = NewMethod(module, "get_DeviceDpi", module.TypeSystem.Int32);
                    var il = getter.Body.GetILProcessor();
                    il.Emit(OpCodes.Ldc_I4, 96);
                    il.Emit(OpCodes.Ret);
                    control.Methods.Add(getter);
                    control.Properties.Add(new PropertyDefinition("DeviceDpi", PropertyAttributes.None, module.TypeSystem.Int32) { GetMethod = getter });
                }
                if (!control.Events.Any(item => item.Name == "DpiChangedAfterParent"))
                {
                    var handler = module.ImportReference(module.GetType("System.EventHandler") ?? new TypeReference("System", "EventHandler", module, module.TypeSystem.CoreLibrary));
                    var add = NewAccessor(module, "add_DpiChangedAfterParent", handler);
                    var remove = NewAccessor(module, "remove_DpiChangedAfterParent", handler);
                    control.Methods.Add(add);
                    control.Methods.Add(remove);
                    control.Events.Add(new EventDefinition("DpiChangedAfterParent", EventAttributes.None, handler) { AddMethod = add, RemoveMethod = remove });
                }
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(args[1])));
                assembly.Write(args[1]);
            }
            return 0;
        }

        private static MethodDefinition NewMethod(ModuleDefinition module, string name, TypeReference returnType)
        {
            return new MethodDefinition(name, MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName, returnType);
        }

        private static MethodDefinition NewAccessor(ModuleDefinition module, string name, TypeReference handler)
        {
            var method = NewMethod(module, name, module.TypeSystem.Void);
            method.Parameters.Add(new ParameterDefinition("value", ParameterAttributes.None, handler));
            method.Body.GetILProcessor().Emit(OpCodes.Ret);
            return method;
        }
    }
}
