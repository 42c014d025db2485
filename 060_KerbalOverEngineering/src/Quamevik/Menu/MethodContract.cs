/*
 * Reduces a method's IL body to an uppercase SHA-256 hex string so that a caller can check that a
 * method still has an expected body before patching it. Fingerprint first writes a text line for
 * each local variable and each exception clause, then decodes the IL one instruction at a time.
 * Metadata tokens become readable member and type names, strings are written with a length prefix,
 * and all other operands are written as hex bytes. Matches wraps Fingerprint and turns reflection
 * and decoding failures into a false result. The opcode table is built once and is only read after
 * that.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;

namespace Quamevik.Menu
{
    internal static class MethodContract
    {
        /// <summary>
        /// Keys are OpCode.Value: single-byte opcodes map to 0..255, and two-byte opcodes map to
        /// the negative short formed from 0xFE and their second byte.
        /// </summary>
        private static readonly Dictionary<short, OpCode> Opcodes = typeof(OpCodes)
            .GetFields(BindingFlags.Public | BindingFlags.Static).Where(field =>
                field.FieldType == typeof(OpCode)).Select(field => (OpCode)field.GetValue(null))
            .ToDictionary(opcode => opcode.Value);

        /// <summary>
        /// The text covers locals, exception clauses and instructions, in that order, and is then
        /// hashed as UTF-8.
        /// </summary>
        internal static string Fingerprint(MethodInfo method)
        {
            var body = method.GetMethodBody();
            var code = body.GetILAsByteArray();
            var text = new StringBuilder();
            foreach (var local in body.LocalVariables) text.Append("local:").Append(TypeName(local.LocalType))
                .Append(':').Append(local.IsPinned).Append('\n');
            foreach (var clause in body.ExceptionHandlingClauses) text.Append(clause.Flags).Append(':')
                .Append(clause.TryOffset).Append(':').Append(clause.TryLength).Append(':')
                .Append(clause.HandlerOffset).Append(':').Append(clause.HandlerLength).Append(':')
                .Append(clause.Flags == ExceptionHandlingClauseOptions.Clause ? TypeName(clause.CatchType) :
                    clause.Flags == ExceptionHandlingClauseOptions.Filter
                        ? clause.FilterOffset.ToString(CultureInfo.InvariantCulture) : "-")
                .Append('\n');
            for (var index = 0; index < code.Length;)
            {
                short value = code[index++];
                // The 0xFE prefix starts a two-byte opcode; for bytes FE 01 this gives
                // (short)0xFE01, which is the same value OpCode.Value holds for that opcode.
                if (value == 0xfe) value = (short)(0xfe00 | code[index++]);
                var opcode = Opcodes[value];
                text.Append(opcode.Name).Append(':');
                switch (opcode.OperandType)
                {
                    case OperandType.InlineField:
                    case OperandType.InlineMethod:
                    case OperandType.InlineTok:
                    case OperandType.InlineType:
                        // The token is resolved with the generic arguments of the declaring type
                        // and the method, so that generic references resolve. The fingerprint
                        // records what is referenced rather than the token's number.
                        text.Append(MemberName(method.Module.ResolveMember(BitConverter.ToInt32(code, index),
                            method.DeclaringType.GetGenericArguments(), method.GetGenericArguments())));
                        index += 4;
                        break;
                    case OperandType.InlineString:
                        var operand = method.Module.ResolveString(BitConverter.ToInt32(code, index));
                        // The length prefix keeps strings containing ':' or newlines from running
                        // into the next field.
                        text.Append(operand.Length).Append(':').Append(operand);
                        index += 4;
                        break;
                    case OperandType.InlineSwitch:
                        // A switch operand is a 4-byte count N followed by N 4-byte targets; three
                        // cases give 4 + 3 * 4 = 16 bytes.
                        AppendBytes(text, code, ref index, 4 + BitConverter.ToInt32(code, index) * 4);
                        break;
                    case OperandType.InlineI8:
                    case OperandType.InlineR:
                        AppendBytes(text, code, ref index, 8);
                        break;
                    case OperandType.InlineVar:
                        AppendBytes(text, code, ref index, 2);
                        break;
                    case OperandType.ShortInlineVar:
                    case OperandType.ShortInlineI:
                    case OperandType.ShortInlineBrTarget:
                        AppendBytes(text, code, ref index, 1);
                        break;
                    case OperandType.InlineSig:
                        // Matches catches this exception and returns false.
                        throw new NotSupportedException("Cannot verify an indirect signature in " + method.Name);
                    case OperandType.InlineNone:
                        break;
                    default:
                        // The remaining operand types, InlineI, InlineBrTarget and ShortInlineR,
                        // are each 4 bytes wide.
                        AppendBytes(text, code, ref index, 4);
                        break;
                }
                text.Append('\n');
            }
            using (var sha = SHA256.Create()) return BitConverter.ToString(
                sha.ComputeHash(Encoding.UTF8.GetBytes(text.ToString()))).Replace("-", "");
        }

        internal static bool Matches(MethodInfo method, string expected)
        {
            // A null method or a method without a body returns false without hashing. Failures
            // from resolving tokens or loading referenced types also give false; other exceptions
            // propagate.
            try { return method != null && method.GetMethodBody() != null && Fingerprint(method) == expected; }
            catch (ArgumentException) { return false; }
            catch (TypeLoadException) { return false; }
            catch (System.IO.FileNotFoundException) { return false; }
            catch (NotSupportedException) { return false; }
            catch (MissingMemberException) { return false; }
        }

        /// <summary>
        /// Writes the bytes as hyphen-separated hex and moves offset past them, so every operand
        /// case leaves index at the next opcode.
        /// </summary>
        private static void AppendBytes(StringBuilder output, byte[] code, ref int offset, int length)
        {
            output.Append(BitConverter.ToString(code, offset, length));
            offset += length;
        }

        /// <summary>
        /// Anything that is not a type or field is cast to MethodBase. Constructors get no return
        /// type, and generic methods get their type arguments appended.
        /// </summary>
        private static string MemberName(MemberInfo member)
        {
            if (member is Type) return TypeName((Type)member);
            if (member is FieldInfo)
            {
                var field = (FieldInfo)member;
                return TypeName(field.DeclaringType) + "." + field.Name + ":" + TypeName(field.FieldType);
            }
            var method = (MethodBase)member;
            var target = method as MethodInfo;
            return TypeName(method.DeclaringType) + "." + method.Name + "(" +
                string.Join(",", method.GetParameters().Select(parameter =>
                    TypeName(parameter.ParameterType))) + ")" + (target == null ? "" :
                ":" + TypeName(target.ReturnType)) + (method.IsGenericMethod
                    ? "<" + string.Join(",", method.GetGenericArguments().Select(TypeName)) + ">" : "");
        }

        private static string TypeName(Type type)
        {
            if (type.IsByRef) return TypeName(type.GetElementType()) + "&";
            if (type.IsPointer) return TypeName(type.GetElementType()) + "*";
            // The rank gives rank - 1 commas, so a two-dimensional array ends in "[,]".
            if (type.IsArray) return TypeName(type.GetElementType()) + "[" +
                new string(',', type.GetArrayRank() - 1) + "]";
            // Generic parameters are written by position, "!n" for a type parameter and "!!n" for
            // a method parameter, as in IL notation.
            if (type.IsGenericParameter) return (type.DeclaringMethod != null ? "!!" : "!") +
                type.GenericParameterPosition;
            return !type.IsGenericType ? type.FullName : type.GetGenericTypeDefinition().FullName +
                "<" + string.Join(",", type.GetGenericArguments().Select(TypeName)) + ">";
        }
    }
}
