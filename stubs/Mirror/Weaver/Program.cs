// Stand-in for Mirror's weaver, run on the game's assembly after compilation (Mirror.Weaver.targets).
// In each NetworkBehaviour class without its own weaver output (one that does not override
// Weaved()), every [Command], [ClientRpc] and [TargetRpc] method gets a prologue that hands `this`,
// the method and its boxed arguments to Mirror.RemoteCalls.WovenCalls.Intercept, and returns at once
// when that says the call went elsewhere. [Server] and [Client] methods get Mirror's guard: a
// warning and a default return when the server (client) is not active. A woven assembly carries a
// marker type and is left alone the next time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

namespace Mirror.Weaver
{
    internal static class Program
    {
        private const string Marker = "<MirrorWoven>";

        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Mirror.Weaver <assembly.dll> [file listing the reference paths]");
                return 2;
            }

            try
            {
                string[] references = args.Length > 1 && File.Exists(args[1]) ? File.ReadAllLines(args[1]).Where(l => l.Trim().Length > 0).ToArray() : Array.Empty<string>();
                return Weave(Path.GetFullPath(args[0]), references);
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine($"{args[0]}: error MIRROR001: weaving failed: {exception}");
                return 1;
            }
        }

        private static int Weave(string path, string[] references)
        {
            using var resolver = new DefaultAssemblyResolver();
            foreach (string directory in references.Select(Path.GetDirectoryName).Append(Path.GetDirectoryName(path)).Distinct()) resolver.AddSearchDirectory(directory);
            string pdb = Path.ChangeExtension(path, ".pdb");
            bool symbols = File.Exists(pdb);
            var parameters = new ReaderParameters { AssemblyResolver = resolver };
            if (symbols)
            {
                parameters.ReadSymbols = true;
                parameters.SymbolStream = new MemoryStream(File.ReadAllBytes(pdb));
                parameters.SymbolReaderProvider = new PortablePdbReaderProvider();
            }

            using ModuleDefinition module = ModuleDefinition.ReadModule(new MemoryStream(File.ReadAllBytes(path)), parameters);
            if (module.Types.Any(t => t.Name == Marker))
            {
                Console.WriteLine($"Mirror weaver: {module.Name} is already woven.");
                return 0;
            }

            var weaver = new Weaver(module);
            weaver.Run();
            module.Types.Add(new TypeDefinition("", Marker, TypeAttributes.NotPublic | TypeAttributes.Abstract | TypeAttributes.Sealed, module.TypeSystem.Object));
            module.Write(path, new WriterParameters { WriteSymbols = symbols, SymbolWriterProvider = symbols ? new PortablePdbWriterProvider() : null });
            Console.WriteLine($"Mirror weaver: {module.Name}: {weaver.Calls} remote call(s), {weaver.Guards} [Server]/[Client] guard(s).");
            return 0;
        }
    }

    internal sealed class Weaver
    {
        private readonly ModuleDefinition _module;
        private TypeDefinition _wovenCalls;

        public int Calls, Guards;

        public Weaver(ModuleDefinition module)
        {
            _module = module;
        }

        public void Run()
        {
            foreach (TypeDefinition type in _module.GetTypes().ToArray())
            {
                if (!type.IsClass || HandWoven(type)) continue;
                bool networked = DerivesFrom(type, "Mirror.NetworkBehaviour");
                foreach (MethodDefinition method in type.Methods.Where(m => m.HasBody).ToArray())
                {
                    if (Has(method, "Mirror.CommandAttribute") || Has(method, "Mirror.ClientRpcAttribute") || Has(method, "Mirror.TargetRpcAttribute"))
                    {
                        // Here a remote call declared outside a NetworkBehaviour, or on a static
                        // method, only prints a warning and weaving goes on. Mirror's weaver
                        // reports either case as an error and fails the weave.
                        if (!networked || method.IsStatic || method.HasGenericParameters || type.HasGenericParameters)
                        {
                            Console.WriteLine($"warning MIRROR002: {method.FullName}: remote calls must be instance methods of a non-generic NetworkBehaviour; left as it is.");
                            continue;
                        }

                        // Mirror's weaver moves the body into a generated method and rewrites the
                        // original to serialize its arguments and send them. This stub keeps the
                        // body as it is and only puts the call to Intercept in front of it.
                        Prepend(method, CallPrologue(method));
                        Calls++;
                    }
                    else if (Has(method, "Mirror.ServerAttribute") || Has(method, "Mirror.ClientAttribute"))
                    {
                        string check = Has(method, "Mirror.ServerAttribute") ? "ServerInactive" : "ClientInactive";
                        Prepend(method, new List<Instruction> { Instruction.Create(OpCodes.Ldstr, method.FullName), Instruction.Create(OpCodes.Call, Helper(check)) });
                        Guards++;
                    }
                }
            }
        }

        /// <summary>Intercept(this, ldtoken method, new object[] { args... }).</summary>
        private List<Instruction> CallPrologue(MethodDefinition method)
        {
            var code = new List<Instruction>
            {
                Instruction.Create(OpCodes.Ldarg_0),
                Instruction.Create(OpCodes.Ldtoken, method),
                Instruction.Create(OpCodes.Ldc_I4, method.Parameters.Count),
                Instruction.Create(OpCodes.Newarr, _module.TypeSystem.Object),
            };
            foreach (ParameterDefinition parameter in method.Parameters)
            {
                code.Add(Instruction.Create(OpCodes.Dup));
                code.Add(Instruction.Create(OpCodes.Ldc_I4, parameter.Index));
                TypeReference type = parameter.ParameterType;
                if (type.IsByReference || type.IsPointer)
                {
                    code.Add(Instruction.Create(OpCodes.Ldnull));
                }
                else
                {
                    code.Add(Instruction.Create(OpCodes.Ldarg, parameter));
                    if (IsValueType(type)) code.Add(Instruction.Create(OpCodes.Box, type));
                }

                code.Add(Instruction.Create(OpCodes.Stelem_Ref));
            }

            code.Add(Instruction.Create(OpCodes.Call, Helper("Intercept")));
            return code;
        }

        /// <summary>Puts `check; brfalse body; (out parameters and result set to default); ret` before the body.</summary>
        private static void Prepend(MethodDefinition method, List<Instruction> check)
        {
            MethodBody body = method.Body;
            body.SimplifyMacros();
            ILProcessor il = body.GetILProcessor();
            Instruction first = body.Instructions[0];
            check.Add(Instruction.Create(OpCodes.Brfalse, first));
            foreach (ParameterDefinition parameter in method.Parameters.Where(p => p.IsOut && p.ParameterType is ByReferenceType))
            {
                check.Add(Instruction.Create(OpCodes.Ldarg, parameter));
                check.Add(Instruction.Create(OpCodes.Initobj, ((ByReferenceType)parameter.ParameterType).ElementType));
            }

            if (method.ReturnType.MetadataType != MetadataType.Void)
            {
                var result = new VariableDefinition(method.ReturnType);
                body.Variables.Add(result);
                body.InitLocals = true;
                check.Add(Instruction.Create(OpCodes.Ldloca, result));
                check.Add(Instruction.Create(OpCodes.Initobj, method.ReturnType));
                check.Add(Instruction.Create(OpCodes.Ldloc, result));
            }

            check.Add(Instruction.Create(OpCodes.Ret));
            foreach (Instruction instruction in check) il.InsertBefore(first, instruction);
            body.OptimizeMacros();
        }

        private MethodReference Helper(string name)
        {
            if (_wovenCalls == null)
            {
                AssemblyNameReference mirror = _module.AssemblyReferences.FirstOrDefault(r => r.Name == "Mirror")
                    ?? throw new InvalidOperationException("the assembly uses Mirror attributes but does not reference Mirror");
                _wovenCalls = _module.AssemblyResolver.Resolve(mirror).MainModule.GetType("Mirror.RemoteCalls.WovenCalls")
                    ?? throw new InvalidOperationException("Mirror has no Mirror.RemoteCalls.WovenCalls");
            }

            return _module.ImportReference(_wovenCalls.Methods.Single(m => m.Name == name));
        }

        private static bool Has(MethodDefinition method, string attribute) => method.CustomAttributes.Any(a => a.AttributeType.FullName == attribute);

        private static bool IsValueType(TypeReference type)
        {
            if (type.IsValueType || type.IsGenericParameter) return true;
            try
            {
                return type.Resolve()?.IsValueType ?? false;
            }
            catch (AssemblyResolutionException)
            {
                return false;
            }
        }

        private static IEnumerable<TypeDefinition> Chain(TypeDefinition type)
        {
            for (TypeDefinition current = type; current != null;)
            {
                yield return current;
                TypeReference next = current.BaseType;
                if (next == null) yield break;
                try
                {
                    current = next.Resolve();
                }
                catch (AssemblyResolutionException)
                {
                    yield break;
                }
            }
        }

        private static bool DerivesFrom(TypeDefinition type, string fullName) => Chain(type).Skip(1).Any(t => t.FullName == fullName);

        /// <summary>A class (or base) that overrides Weaved() carries hand-written weaver output.</summary>
        private static bool HandWoven(TypeDefinition type) =>
            Chain(type).TakeWhile(t => t.FullName != "Mirror.NetworkBehaviour")
                .Any(t => t.Methods.Any(m => m.Name == "Weaved" && m.IsVirtual && !m.IsNewSlot && !m.HasParameters));
    }
}
