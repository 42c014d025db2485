/*
 * Reduces a method's compiled IL to a SHA-256 hash so a caller can check that a method still has
 * the exact body it expects. Fingerprint writes a text record of the body's local variable types,
 * its exception clauses and every instruction, with metadata tokens replaced by readable type and
 * member names, and then hashes that text. Matches wraps Fingerprint and turns a missing method, a
 * missing body or a resolution failure into false. The opcode table is built once by reflection
 * over OpCodes and shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;

namespace Quamevik.Menu {
internal static class MethodContract {
    /// <summary>
    /// Keyed by OpCode.Value. Two-byte opcodes have 0xFE as their high byte, so their short key is
    /// negative: 0xFE01 reads as -511, and the decode loop produces the same value by casting.
    /// </summary>
    private static readonly Dictionary<short, OpCode> Opcodes =
        typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(field => field.FieldType == typeof(OpCode))
            .Select(field => (OpCode)field.GetValue(null))
            .ToDictionary(opcode => opcode.Value, opcode => opcode);

    /// <summary>
    /// The result is 64 uppercase hex characters with no separators, because the dashes
    /// BitConverter.ToString puts between byte pairs are stripped. Callers must pass a method with
    /// a body, which Matches checks before calling.
    /// </summary>
    internal static string Fingerprint(MethodInfo method) {
        MethodBody body = method.GetMethodBody();
        byte[] code = body.GetILAsByteArray();
        var input = new StringBuilder();
        // Locals are written in declaration order with their pinned flag, so reordering or
        // retyping a local changes the hash.
        foreach (LocalVariableInfo local in body.LocalVariables) {
            input.Append("local:").Append(TypeName(local.LocalType))
                .Append(':').Append(local.IsPinned).Append('\n');
        }
        // Catch clauses add the caught type, filter clauses add the filter's start offset, and
        // finally and fault clauses add a dash.
        foreach (ExceptionHandlingClause clause in body.ExceptionHandlingClauses) {
            input.Append(clause.Flags).Append(':')
                .Append(clause.TryOffset).Append(':')
                .Append(clause.TryLength).Append(':')
                .Append(clause.HandlerOffset).Append(':')
                .Append(clause.HandlerLength).Append(':')
                .Append(clause.Flags == ExceptionHandlingClauseOptions.Clause
                    ? TypeName(clause.CatchType)
                    : clause.Flags == ExceptionHandlingClauseOptions.Filter
                        ? clause.FilterOffset.ToString(
                            System.Globalization.CultureInfo.InvariantCulture)
                        : "-")
                .Append('\n');
        }

        // The offset moves past the opcode here and past its operand inside each case, so every
        // iteration starts on an opcode byte.
        for (int offset = 0; offset < code.Length;) {
            short opcodeValue = code[offset++];
            // 0xFE is the first byte of a two-byte opcode, and the next byte is folded into the
            // low half.
            if (opcodeValue == 0xFE) {
                opcodeValue = (short)(0xFE00 | code[offset++]);
            }
            // A byte value with no matching opcode throws KeyNotFoundException here, and Matches
            // does not turn that into false.
            OpCode opcode = Opcodes[opcodeValue];
            input.Append(opcode.Name).Append(':');
            switch (opcode.OperandType) {
            case OperandType.InlineField:
            case OperandType.InlineMethod:
            case OperandType.InlineType:
            case OperandType.InlineTok:
                // The token is resolved with the declaring type's and the method's generic
                // arguments, so references inside generic code resolve. The member's written name,
                // not the token number, enters the hash.
                input.Append(MemberName(method.Module.ResolveMember(
                    BitConverter.ToInt32(code, offset),
                    method.DeclaringType.GetGenericArguments(),
                    method.GetGenericArguments())));
                offset += 4;
                break;
            case OperandType.InlineString:
                string value = method.Module.ResolveString(BitConverter.ToInt32(code, offset));
                // The length prefix keeps a string that contains ':' or a newline from being
                // confused with the record separators.
                input.Append(value.Length).Append(':').Append(value);
                offset += 4;
                break;
            case OperandType.InlineSwitch:
                // The operand is a 4-byte target count followed by that many 4-byte offsets. For 3
                // targets that is 4 + 3 * 4 = 16 bytes.
                AppendBytes(input, code, ref offset, 4 + BitConverter.ToInt32(code, offset) * 4);
                break;
            case OperandType.InlineI8:
            case OperandType.InlineR:
                AppendBytes(input, code, ref offset, 8);
                break;
            case OperandType.InlineVar:
                AppendBytes(input, code, ref offset, 2);
                break;
            case OperandType.ShortInlineVar:
            case OperandType.ShortInlineBrTarget:
            case OperandType.ShortInlineI:
                AppendBytes(input, code, ref offset, 1);
                break;
            // Call-site signatures are not decoded, so the method is reported as unsupported,
            // which Matches turns into false.
            case OperandType.InlineSig:
                throw new NotSupportedException(
                    "Cannot verify an indirect signature in " + method.Name);
            case OperandType.InlineNone:
                break;
            // The remaining operand kinds, such as 32-bit integers, 4-byte floats and long branch
            // targets, are taken as 4 raw bytes.
            default:
                AppendBytes(input, code, ref offset, 4);
                break;
            }
            input.Append('\n');
        }

        using (SHA256 sha = SHA256.Create()) {
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(input.ToString()));
            return BitConverter.ToString(hash).Replace("-", "");
        }
    }

    /// <summary>
    /// Only the five caught exception types become false; any other exception from Fingerprint
    /// reaches the caller.
    /// </summary>
    internal static bool Matches(MethodInfo method, string expected) {
        try {
            return method != null && method.GetMethodBody() != null &&
                   Fingerprint(method) == expected;
        } catch (ArgumentException) {
            return false;
        } catch (TypeLoadException) {
            return false;
        } catch (System.IO.FileNotFoundException) {
            return false;
        } catch (NotSupportedException) {
            return false;
        } catch (MissingMemberException) {
            return false;
        }
    }

    private static void AppendBytes(
        StringBuilder output, byte[] code, ref int offset, int length) {
        // Bytes are written as dash-separated hex, such as "2A-00", and the caller's offset moves
        // past them.
        output.Append(BitConverter.ToString(code, offset, length));
        offset += length;
    }

    /// <summary>
    /// Methods and constructors include their parameter types, the return type for
    /// non-constructors, and the generic arguments of a generic method, so overloads get distinct
    /// names.
    /// </summary>
    private static string MemberName(MemberInfo member) {
        var type = member as Type;
        if (type != null) return TypeName(type);
        var field = member as FieldInfo;
        if (field != null)
            return TypeName(field.DeclaringType) + "." + field.Name + ":" +
                   TypeName(field.FieldType);

        var method = (MethodBase)member;
        var returned = method as MethodInfo;
        return TypeName(method.DeclaringType) + "." + method.Name + "(" +
               string.Join(",", method.GetParameters()
                                   .Select(parameter => TypeName(parameter.ParameterType))) +
               ")" + (returned == null ? "" : ":" + TypeName(returned.ReturnType)) +
               (method.IsGenericMethod
                   ? "<" + string.Join(",",
                         method.GetGenericArguments().Select(TypeName)) + ">"
                   : "");
    }

    /// <summary>
    /// Element types recurse, so a by-ref two-dimensional int array becomes "System.Int32[,]&amp;".
    /// Generic parameters are written by position, "!" for the type's and "!!" for the method's, so
    /// the name does not depend on parameter names.
    /// </summary>
    private static string TypeName(Type type) {
        if (type.IsByRef) return TypeName(type.GetElementType()) + "&";
        if (type.IsPointer) return TypeName(type.GetElementType()) + "*";
        if (type.IsArray)
            return TypeName(type.GetElementType()) + "[" +
                   new string(',', type.GetArrayRank() - 1) + "]";
        if (type.IsGenericParameter)
            return (type.DeclaringMethod != null ? "!!" : "!") +
                   type.GenericParameterPosition;
        // Constructed generic types write the definition's full name followed by their arguments
        // in angle brackets.
        if (!type.IsGenericType) return type.FullName;
        return type.GetGenericTypeDefinition().FullName + "<" +
               string.Join(",", type.GetGenericArguments().Select(TypeName)) + ">";
    }
}
}
