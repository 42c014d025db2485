/*
 * Reduces a method's compiled IL body to a text description and hashes it with SHA-256 into an
 * uppercase hex string. The description covers local variable types, exception clauses and every
 * instruction. Metadata-token operands are resolved and written as type and member names by
 * MemberName and TypeName, so the result follows what the code refers to rather than token
 * numbers. Matches compares that hash with an expected string and turns a null method, a missing
 * body and the listed reflection failures into false. The Opcodes table is built once and is used
 * to decode the raw IL bytes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;

namespace Quamevik.Menu {
    internal static class MethodContract {
        /// <summary>
        /// Keys each OpCode by its 16-bit Value, found by reflecting over the public static fields
        /// of OpCodes. Two-byte opcodes are stored under the same negative short that Fingerprint
        /// builds from an 0xfe prefix.
        /// </summary>
        private static readonly Dictionary<short, OpCode> Opcodes = typeof(OpCodes)
            .GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(field => field.FieldType == typeof(OpCode))
            .Select(field => (OpCode)field.GetValue(null))
            .ToDictionary(opcode => opcode.Value);

        /// <summary>
        /// The method must have a body, because a null body fails on the next line; Matches checks
        /// for a body before calling.
        /// </summary>
        internal static string Fingerprint(MethodInfo method) {
            MethodBody body = method.GetMethodBody();
            byte[] code = body.GetILAsByteArray();
            StringBuilder value = new StringBuilder();
            // Writing locals by type name and pinned flag means a change to a local's type changes
            // the hash even when the IL bytes stay the same.
            foreach (LocalVariableInfo local in body.LocalVariables) {
                value.Append("local:").Append(TypeName(local.LocalType))
                    .Append(':').Append(local.IsPinned).Append('\n');
            }
            // Each clause records its flags and its try and handler ranges. A typed catch adds the
            // catch type, a filter adds where the filter starts, and any other clause adds "-".
            foreach (ExceptionHandlingClause clause in body.ExceptionHandlingClauses) {
                value.Append(clause.Flags).Append(':').Append(clause.TryOffset)
                    .Append(':').Append(clause.TryLength)
                    .Append(':').Append(clause.HandlerOffset).Append(':')
                    .Append(clause.HandlerLength).Append(':')
                    .Append(clause.Flags == ExceptionHandlingClauseOptions.Clause
                        ? TypeName(clause.CatchType)
                        : clause.Flags == ExceptionHandlingClauseOptions.Filter
                            ? clause.FilterOffset.ToString(CultureInfo.InvariantCulture)
                            : "-")
                    .Append('\n');
            }
            int offset = 0;
            // An 0xfe byte starts a two-byte opcode, so the next byte is folded in. For example,
            // bytes FE 01 become (short)0xFE01, which matches that opcode's key.
            while (offset < code.Length) {
                short opcode = code[offset++];
                if (opcode == 0xfe) {
                    opcode = (short)(0xfe00 | code[offset++]);
                }
                OpCode instruction = Opcodes[opcode];
                value.Append(instruction.Name).Append(':');
                switch (instruction.OperandType) {
                    case OperandType.InlineMethod:
                    case OperandType.InlineField:
                    case OperandType.InlineTok:
                    case OperandType.InlineType:
                        // The token is resolved in the method's own module, with the declaring
                        // type's and the method's generic arguments as context, so generic
                        // references inside the body can be resolved.
                        value.Append(MemberName(method.Module.ResolveMember(
                            BitConverter.ToInt32(code, offset),
                            method.DeclaringType.GetGenericArguments(),
                            method.GetGenericArguments())));
                        offset += 4;
                        break;
                    case OperandType.InlineString: {
                        string text = method.Module.ResolveString(BitConverter.ToInt32(code, offset));
                        // The length prefix keeps the encoding unambiguous even when the string
                        // itself contains ':' or newlines.
                        value.Append(text.Length).Append(':').Append(text);
                        offset += 4;
                        break;
                    }
                    case OperandType.InlineSwitch:
                        // A switch operand is a 4-byte target count followed by that many 4-byte
                        // offsets. For example, a count of 3 copies 4 + 3 * 4 = 16 bytes.
                        AppendBytes(value, code, ref offset,
                            4 + BitConverter.ToInt32(code, offset) * 4);
                        break;
                    case OperandType.InlineI8:
                    case OperandType.InlineR:
                        AppendBytes(value, code, ref offset, 8);
                        break;
                    case OperandType.InlineVar:
                        AppendBytes(value, code, ref offset, 2);
                        break;
                    case OperandType.ShortInlineBrTarget:
                    case OperandType.ShortInlineI:
                    case OperandType.ShortInlineVar:
                        AppendBytes(value, code, ref offset, 1);
                        break;
                    case OperandType.InlineSig:
                        // calli signatures are refused rather than hashed; Matches reports this
                        // exception as a mismatch.
                        throw new NotSupportedException(
                            "Cannot verify an indirect signature in " + method.Name);
                    case OperandType.InlineNone:
                        break;
                    default:
                        // The operand types left here, such as 32-bit branch targets, InlineI and
                        // ShortInlineR, all take 4 bytes.
                        AppendBytes(value, code, ref offset, 4);
                        break;
                }
                value.Append('\n');
            }
            using (SHA256 hash = SHA256.Create()) {
                // BitConverter.ToString gives dash-separated hex, and removing the dashes leaves
                // 64 uppercase hex characters.
                return BitConverter.ToString(hash.ComputeHash(
                    Encoding.UTF8.GetBytes(value.ToString()))).Replace("-", "");
            }
        }

        /// <summary>
        /// Returns false for a null method or a method without a body. Only the five caught
        /// exception types become false; any other exception reaches the caller.
        /// </summary>
        internal static bool Matches(MethodInfo method, string expected) {
            try {
                return method != null && method.GetMethodBody() != null &&
                    Fingerprint(method) == expected;
            } catch (ArgumentException) {
                return false;
            } catch (TypeLoadException) {
                return false;
            } catch (FileNotFoundException) {
                return false;
            } catch (NotSupportedException) {
                return false;
            } catch (MissingMemberException) {
                return false;
            }
        }

        /// <summary>
        /// Writes the bytes as dash-separated hex and moves the offset past them. For example, the
        /// two bytes 0A 00 become "0A-00" and the offset grows by 2.
        /// </summary>
        private static void AppendBytes(
            StringBuilder output, byte[] code, ref int offset, int length) {
            output.Append(BitConverter.ToString(code, offset, length));
            offset += length;
        }

        /// <summary>
        /// A field becomes "Declaring.name:FieldType". A method or constructor lists its parameter
        /// types, adds ":ReturnType" only when it is a MethodInfo, and adds its generic arguments
        /// in angle brackets.
        /// </summary>
        private static string MemberName(MemberInfo member) {
            Type type = member as Type;
            if (type != null) {
                return TypeName(type);
            }
            FieldInfo field = member as FieldInfo;
            if (field != null) {
                return TypeName(field.DeclaringType) + "." + field.Name + ":" +
                    TypeName(field.FieldType);
            }
            MethodBase callable = (MethodBase)member;
            MethodInfo invokable = callable as MethodInfo;
            return TypeName(callable.DeclaringType) + "." + callable.Name + "(" +
                string.Join(",", callable.GetParameters().Select(
                    parameter => TypeName(parameter.ParameterType))) + ")" +
                (invokable == null ? "" : ":" + TypeName(invokable.ReturnType)) +
                (callable.IsGenericMethod
                    ? "<" + string.Join(",",
                        callable.GetGenericArguments().Select(TypeName)) + ">"
                    : "");
        }

        /// <summary>
        /// Builds names recursively. By-ref types get "&amp;", pointers get "*", and arrays get
        /// commas by rank, so rank 2 becomes "[,]". Generic parameters are written by position,
        /// "!!0" for a method parameter and "!0" for a type parameter. A generic type becomes its
        /// definition's full name followed by its arguments, such as
        /// "...Dictionary`2&lt;UnityEngine.Camera,...&gt;".
        /// </summary>
        private static string TypeName(Type type) {
            if (type.IsByRef) {
                return TypeName(type.GetElementType()) + "&";
            }
            if (type.IsPointer) {
                return TypeName(type.GetElementType()) + "*";
            }
            if (type.IsArray) {
                return TypeName(type.GetElementType()) + "[" +
                    new string(',', type.GetArrayRank() - 1) + "]";
            }
            if (type.IsGenericParameter) {
                return (type.DeclaringMethod != null ? "!!" : "!") +
                    type.GenericParameterPosition;
            }
            if (!type.IsGenericType) {
                return type.FullName;
            }
            return type.GetGenericTypeDefinition().FullName + "<" +
                string.Join(",", type.GetGenericArguments().Select(TypeName)) + ">";
        }
    }
}
