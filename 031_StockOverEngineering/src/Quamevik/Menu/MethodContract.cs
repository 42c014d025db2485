/*
 * Reduces a method's compiled body to a SHA-256 hex digest so callers can check that a method they
 * mean to patch still has the exact body they expect. Fingerprint writes one text line per local
 * variable, per exception clause and per IL instruction, then hashes the UTF-8 text. Matches wraps
 * it and turns a null method, a bodiless method or any of the reflection failures it catches into
 * false. Metadata tokens are resolved through MemberName and TypeName, so the digest follows what
 * an instruction refers to rather than the token number. The Opcodes table, built once, maps raw
 * instruction bytes back to opcodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Quamevik.Menu;

internal static class MethodContract
{
    /// <summary>
    /// Callers must pass a method with a body; Matches checks that before calling. The text is
    /// built in a fixed order (locals, then exception clauses, then instructions), so a change to
    /// any of the three changes the digest.
    /// </summary>
    internal static string Fingerprint(MethodInfo method)
    {
        var body = method.GetMethodBody();
        var code = body.GetILAsByteArray();
        var text = new System.Text.StringBuilder();
        foreach (var local in body.LocalVariables)
        {
            text.Append("local:").Append(TypeName(local.LocalType)).Append(':').Append(local.IsPinned).Append('\n');
        }
        // Catch clauses add their catch type and filters add their filter offset; finally and
        // fault clauses add "-".
        foreach (var region in body.ExceptionHandlingClauses)
        {
            text.Append(region.Flags).Append(':').Append(region.TryOffset).Append(':').Append(region.TryLength).Append(':')
                .Append(region.HandlerOffset).Append(':').Append(region.HandlerLength).Append(':')
                .Append(region.Flags == ExceptionHandlingClauseOptions.Clause ? TypeName(region.CatchType)
                    : region.Flags == ExceptionHandlingClauseOptions.Filter ? region.FilterOffset.ToString(System.Globalization.CultureInfo.InvariantCulture) : "-")
                .Append('\n');
        }
        // The offset is advanced by exactly the operand size of each instruction, so every loop
        // pass starts on an opcode byte.
        for (int offset = 0; offset < code.Length; )
        {
            short value = code[offset++];
            // A 0xfe byte prefixes a two-byte opcode: 0xfe followed by 0x01 gives 0xfe01, which as
            // a short is -511, the same value OpCode.Value holds for that opcode.
            if (value == 0xfe)
            {
                value = (short)(0xfe00 | code[offset++]);
            }
            var opcode = Opcodes[value];
            text.Append(opcode.Name).Append(':');
            switch (opcode.OperandType)
            {
            case System.Reflection.Emit.OperandType.InlineField:
            case System.Reflection.Emit.OperandType.InlineMethod:
            case System.Reflection.Emit.OperandType.InlineTok:
            case System.Reflection.Emit.OperandType.InlineType:
                // The declaring type's and the method's generic arguments are passed so tokens
                // that refer to generic parameters can be resolved.
                text.Append(MemberName(method.Module.ResolveMember(BitConverter.ToInt32(code, offset),
                    method.DeclaringType.GetGenericArguments(), method.GetGenericArguments())));
                offset += 4;
                break;
            case System.Reflection.Emit.OperandType.InlineString:
                var literal = method.Module.ResolveString(BitConverter.ToInt32(code, offset));
                // The length is written before the string so a string containing ':' or a newline
                // cannot run into the next field.
                text.Append(literal.Length).Append(':').Append(literal);
                offset += 4;
                break;
            case System.Reflection.Emit.OperandType.InlineSwitch:
                // A switch operand is a 4-byte count followed by that many 4-byte targets: a count
                // of 3 gives 4 + 12 = 16 bytes.
                AppendBytes(text, code, ref offset, 4 + 4 * BitConverter.ToInt32(code, offset));
                break;
            case System.Reflection.Emit.OperandType.InlineI8:
            case System.Reflection.Emit.OperandType.InlineR:
                AppendBytes(text, code, ref offset, 8);
                break;
            case System.Reflection.Emit.OperandType.InlineVar:
                AppendBytes(text, code, ref offset, 2);
                break;
            case System.Reflection.Emit.OperandType.ShortInlineBrTarget:
            case System.Reflection.Emit.OperandType.ShortInlineI:
            case System.Reflection.Emit.OperandType.ShortInlineVar:
                AppendBytes(text, code, ref offset, 1);
                break;
            // Matches catches this exception, so methods with calli instructions never match.
            case System.Reflection.Emit.OperandType.InlineSig:
                throw new NotSupportedException("Cannot verify an indirect signature in " + method.Name);
            case System.Reflection.Emit.OperandType.InlineNone:
                break;
            // Every remaining operand type is handled here as 4 bytes, which includes 32-bit
            // integers, long branch targets and 32-bit floats.
            default:
                AppendBytes(text, code, ref offset, 4);
                break;
            }
            text.Append('\n');
        }
        using (var hash = System.Security.Cryptography.SHA256.Create())
        {
            // Result is the 64-character upper-case hex form of the hash with the dashes removed.
            return BitConverter.ToString(hash.ComputeHash(
                System.Text.Encoding.UTF8.GetBytes(text.ToString()))).Replace("-", "");
        }
    }

    internal static bool Matches(MethodInfo method, string expected)
    {
        try
        {
            return method != null && method.GetMethodBody() != null && Fingerprint(method) == expected;
        }
        catch (ArgumentException) { return false; }
        catch (TypeLoadException) { return false; }
        catch (System.IO.FileNotFoundException) { return false; }
        catch (NotSupportedException) { return false; }
        catch (MissingMemberException) { return false; }
    }

    /// <summary>
    /// Writes the operand bytes as dash-separated hex (bytes 1 and 0 give "01-00") and moves the
    /// offset past them.
    /// </summary>
    private static void AppendBytes(System.Text.StringBuilder output, byte[] code, ref int offset, int length)
    {
        output.Append(BitConverter.ToString(code, offset, length));
        offset += length;
    }

    private static string MemberName(MemberInfo member)
    {
        var type = member as Type;
        if (type != null)
        {
            return TypeName(type);
        }
        var field = member as FieldInfo;
        if (field != null)
        {
            return TypeName(field.DeclaringType) + "." + field.Name + ":" + TypeName(field.FieldType);
        }
        // Anything that is neither a type nor a field is treated as a method or constructor;
        // constructors get no return-type suffix because they are not MethodInfo.
        var method = (MethodBase)member;
        var returned = method as MethodInfo;
        return TypeName(method.DeclaringType) + "." + method.Name + "(" + string.Join(",",
            method.GetParameters().Select(parameter => TypeName(parameter.ParameterType)).ToArray()) + ")"
            + (returned == null ? "" : ":" + TypeName(returned.ReturnType))
            + (method.IsGenericMethod ? "<" + string.Join(",", method.GetGenericArguments().Select(TypeName).ToArray()) + ">" : "");
    }

    /// <summary>
    /// Builds names recursively: a two-dimensional int array gives "System.Int32[,]", and a
    /// method's first generic parameter gives "!!0", against "!0" for a type's first generic
    /// parameter.
    /// </summary>
    private static string TypeName(Type type)
    {
        if (type.IsByRef)
        {
            return TypeName(type.GetElementType()) + "&";
        }
        if (type.IsPointer)
        {
            return TypeName(type.GetElementType()) + "*";
        }
        if (type.IsArray)
        {
            return TypeName(type.GetElementType()) + "[" + new string(',', type.GetArrayRank() - 1) + "]";
        }
        if (type.IsGenericParameter)
        {
            return (type.DeclaringMethod != null ? "!!" : "!") + type.GenericParameterPosition;
        }
        return !type.IsGenericType ? type.FullName : type.GetGenericTypeDefinition().FullName
            + "<" + string.Join(",", type.GetGenericArguments().Select(TypeName).ToArray()) + ">";
    }

    /// <summary>
    /// Collects every public static OpCode field of OpCodes, keyed by its Value, to decode one- and
    /// two-byte opcodes.
    /// </summary>
    private static readonly Dictionary<short, System.Reflection.Emit.OpCode> Opcodes = typeof(System.Reflection.Emit.OpCodes)
        .GetFields(BindingFlags.Public | BindingFlags.Static)
        .Where(field => field.FieldType == typeof(System.Reflection.Emit.OpCode))
        .Select(field => (System.Reflection.Emit.OpCode)field.GetValue(null))
        .ToDictionary(opcode => opcode.Value);
}
