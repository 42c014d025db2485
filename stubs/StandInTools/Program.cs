// Post-compile step for the stand-in assemblies in stubs/ (a build tool, not part of the game).
// 1. Every method body is marked NoInlining, so that Harmony patches on stand-in methods take
//    effect as they do on the real host.
// 2. An optional module version id (second argument) is written into the module, since the
//    plug-ins accept only the host build they were measured against.
// 3. Methods carrying [StandInShape("...")] get IL that C# does not emit (see Shapes).
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

static class Program
{
    static int Main(string[] args)
    {
        string path = args[0];
        var module = ModuleDefinition.ReadModule(path,
            new ReaderParameters { InMemory = true, ReadSymbols = false });
        foreach (TypeDefinition type in module.GetTypes())
            foreach (MethodDefinition method in type.Methods) {
                if (!method.HasBody) continue;
                method.ImplAttributes |= MethodImplAttributes.NoInlining;
                Shapes.Apply(method);
            }
        if (args.Length > 1 && args[1].Length != 0) module.Mvid = Guid.Parse(args[1]);
        module.Write(path);
        return 0;
    }
}

static class Shapes
{
    // [StandInShape("dup-pop:<callee>[:<n>]")] puts "dup; pop" right after the first (or n-th)
    // call to <callee>, the shape that the host compiler leaves and that some transpilers look for.
    internal static void Apply(MethodDefinition method)
    {
        foreach (CustomAttribute attribute in method.CustomAttributes.Where(a =>
                a.AttributeType.Name == "StandInShapeAttribute").ToList()) {
            string shape = (string)attribute.ConstructorArguments[0].Value;
            string[] parts = shape.Split(':');
            ILProcessor il = method.Body.GetILProcessor();
            if (parts[0] == "dup-pop") {
                int nth = parts.Length > 2 ? int.Parse(parts[2]) : 1;
                Instruction call = method.Body.Instructions.Where(i =>
                    (i.OpCode == OpCodes.Call || i.OpCode == OpCodes.Callvirt) &&
                    ((MethodReference)i.Operand).Name == parts[1]).ElementAt(nth - 1);
                Instruction dup = il.Create(OpCodes.Dup);
                il.InsertAfter(call, dup);
                il.InsertAfter(dup, il.Create(OpCodes.Pop));
            } else throw new InvalidOperationException("Unknown shape " + shape);
            method.CustomAttributes.Remove(attribute);
        }
    }
}
