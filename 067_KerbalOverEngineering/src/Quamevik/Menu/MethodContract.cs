/*
 * Computes a SHA-256 fingerprint of a method's IL body so that a caller can confirm the body is
 * exactly the one it expects before rewriting it. Fingerprint writes a text form of the body: each
 * local's type and pinned flag, each exception clause, then one line per instruction, with the
 * opcode name and a rendered operand. The opcode table is built once and lets the walker decode
 * both one-byte and two-byte opcodes. Matches wraps Fingerprint and returns false when the method
 * is null, has no body, or cannot be resolved or decoded.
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

namespace Quamevik.Menu
{
    // A transpiler may be applied only after the exact method body it expects has been proven.
    internal static class MethodContract
    {
        /// <summary>
        /// Keyed by OpCode.Value, which holds two-byte opcodes as their signed 0xFExx value, so the
        /// walker must build the same short to find them.
        /// </summary>
        private static readonly Dictionary<short, OpCode> Opcodes = typeof(OpCodes).GetFields(BindingFlags.Static | BindingFlags.Public)
            .Where(field => field.FieldType == typeof(OpCode))
            .Select(field => (OpCode)field.GetValue(null))
            .ToDictionary(opcode => opcode.Value, opcode => opcode);

        /// <summary>
        /// The result is 64 uppercase hex characters, and two bodies match only when every local,
        /// clause and instruction renders the same.
        /// </summary>
        internal static string Fingerprint(MethodInfo method)
        {
            // Resolved names and raw operands identify the stock method; deliberately exclude
            // assembly/module tokens so an otherwise identical executable still matches.
            MethodBody body = method.GetMethodBody();
            byte[] code = body.GetILAsByteArray();
            StringBuilder builder = new StringBuilder();
            foreach (LocalVariableInfo local in body.LocalVariables)
                builder.Append("local:").Append(TypeName(local.LocalType)).Append(':').Append(local.IsPinned).Append('\n');
            // Catch clauses record the caught type and filter clauses record the filter offset.
            // Finally and fault clauses record "-", because their other clause fields carry no
            // meaning.
            foreach (ExceptionHandlingClause clause in body.ExceptionHandlingClauses)
                builder.Append(clause.Flags).Append(':').Append(clause.TryOffset).Append(':').Append(clause.TryLength).Append(':')
                    .Append(clause.HandlerOffset).Append(':').Append(clause.HandlerLength).Append(':')
                    .Append(clause.Flags == ExceptionHandlingClauseOptions.Clause ? TypeName(clause.CatchType) :
                        clause.Flags == ExceptionHandlingClauseOptions.Filter ? clause.FilterOffset.ToString(CultureInfo.InvariantCulture) : "-").Append('\n');
            for (int offset = 0; offset < code.Length;)
            {
                short value = code[offset++];
                // Bytes FE 01 become (short)0xFE01, the same negative value that OpCodes.Ceq.Value
                // holds, so the lookup finds the two-byte opcode.
                if (value == 0xFE) value = (short)(0xFE00 | code[offset++]);
                OpCode opcode = Opcodes[value];
                builder.Append(opcode.Name).Append(':');
                switch (opcode.OperandType)
                {
                    // Metadata tokens are resolved to names, with the declaring type's and
                    // method's generic arguments as context, so the same member gives the same
                    // text under different token numbers.
                    case OperandType.InlineField: case OperandType.InlineMethod: case OperandType.InlineTok: case OperandType.InlineType:
                        builder.Append(MemberName(method.Module.ResolveMember(
                            BitConverter.ToInt32(code, offset), method.DeclaringType.GetGenericArguments(), method.GetGenericArguments())));
                        offset += 4;
                        break;
                    case OperandType.InlineString:
                        string text = method.Module.ResolveString(BitConverter.ToInt32(code, offset));
                        // The length prefix keeps a string containing newlines or colons from
                        // passing as further instructions.
                        builder.Append(text.Length).Append(':').Append(text);
                        offset += 4; break;
                    case OperandType.InlineSwitch:
                        // A switch operand is a 4-byte count followed by that many 4-byte targets,
                        // so 3 targets take 4 + 12 = 16 bytes.
                        AppendBytes(builder, code, ref offset, 4 + BitConverter.ToInt32(code, offset) * 4); break;
                    case OperandType.ShortInlineBrTarget: case OperandType.ShortInlineI: case OperandType.ShortInlineVar:
                        AppendBytes(builder, code, ref offset, 1); break;
                    case OperandType.InlineSig:
                        // Matches turns this exception into false, so methods using calli never
                        // match.
                        throw new NotSupportedException("Cannot verify an indirect signature in " + method.Name);
                    case OperandType.InlineNone: break;
                    default:
                        // The remaining operand types are InlineI8 and InlineR (8 bytes),
                        // InlineVar (2 bytes), and the 4-byte forms InlineI, InlineBrTarget and
                        // ShortInlineR.
                        int size = opcode.OperandType == OperandType.InlineI8 || opcode.OperandType == OperandType.InlineR ? 8 :
                            opcode.OperandType == OperandType.InlineVar ? 2 : 4;
                        AppendBytes(builder, code, ref offset, size); break;
                }
                builder.Append('\n');
            }
            using (SHA256 digest = SHA256.Create())
                return BitConverter.ToString(digest.ComputeHash(Encoding.UTF8.GetBytes(builder.ToString()))).Replace("-", "");
        }

        internal static bool Matches(MethodInfo method, string expected)
        {
            // A method without an IL body, such as an abstract or extern one, returns false before
            // Fingerprint runs. Failures while resolving tokens or types also count as a mismatch
            // rather than propagating.
            try { return method != null && method.GetMethodBody() != null && Fingerprint(method) == expected; }
            catch (ArgumentException) { return false; }
            catch (TypeLoadException) { return false; }
            catch (FileNotFoundException) { return false; }
            catch (NotSupportedException) { return false; }
            catch (MissingMemberException) { return false; }
        }

        private static void AppendBytes(StringBuilder output, byte[] code, ref int offset, int length)
        {
            // Renders raw operand bytes as dash-separated hex, for example "2A-00", and advances
            // the shared cursor past them.
            output.Append(BitConverter.ToString(code, offset, length));
            offset += length;
        }

        private static string MemberName(MemberInfo member)
        {
            Type type = member as Type;
            if (type != null) return TypeName(type);
            FieldInfo field = member as FieldInfo;
            if (field != null) return TypeName(field.DeclaringType) + "." + field.Name + ":" + TypeName(field.FieldType);
            // Any member that is neither a type nor a field is treated as a method or constructor.
            // Constructors get no return-type suffix.
            MethodBase method = (MethodBase)member;
            MethodInfo returns = method as MethodInfo;
            return TypeName(method.DeclaringType) + "." + method.Name + "(" +
                string.Join(",", method.GetParameters().Select(parameter => TypeName(parameter.ParameterType))) + ")" +
                (returns == null ? "" : ":" + TypeName(returns.ReturnType)) +
                (method.IsGenericMethod ? "<" + string.Join(",", method.GetGenericArguments().Select(TypeName)) + ">" : "");
        }

        private static string TypeName(Type type)
        {
            if (type.IsByRef) return TypeName(type.GetElementType()) + "&";
            if (type.IsPointer) return TypeName(type.GetElementType()) + "*";
            // Rank is rendered as commas, so a two-dimensional array becomes "T[,]".
            if (type.IsArray) return TypeName(type.GetElementType()) + "[" + new string(',', type.GetArrayRank() - 1) + "]";
            // Generic parameters are written by position, "!0" for a type parameter and "!!0" for
            // a method parameter, so renaming a parameter does not change the fingerprint.
            if (type.IsGenericParameter) return (type.DeclaringMethod != null ? "!!" : "!") + type.GenericParameterPosition;
            if (!type.IsGenericType) return type.FullName;
            return type.GetGenericTypeDefinition().FullName + "<" + string.Join(",", type.GetGenericArguments().Select(TypeName)) + ">";
        }
    }
}
