/*
 * Computes a SHA-256 fingerprint of a method body from its local types, exception clauses and
 * decoded IL, and compares it with an expected hex string. Fingerprint walks the IL byte by byte,
 * using the Opcodes table to learn each operand's size, and writes one text line per local, clause
 * and instruction. Member operands are written as names from MemberName and TypeName, not as token
 * numbers. Matches wraps Fingerprint and turns a null method, a missing body and the caught
 * reflection failures into false.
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
    /// <summary>Verifies one exact method implementation before its owning mod patches it.</summary>
    internal static class MethodContract
    {
        /// <summary>Returns the canonical implementation fingerprint.</summary>
        internal static string Fingerprint(MethodInfo method)
        {
            MethodBody body = method.GetMethodBody();
            byte[] instructions = body.GetILAsByteArray();
            var output = new StringBuilder();
            // Locals, regions, and the raw IL stream make up the fingerprint.
            foreach (LocalVariableInfo local in body.LocalVariables) output.Append("local:")
                .Append(TypeName(local.LocalType)).Append(':')
                .Append(local.IsPinned).Append('\n');
            // A catch clause adds its caught type, a filter clause its filter offset, and a
            // finally or fault clause a dash.
            foreach (ExceptionHandlingClause clause in body.ExceptionHandlingClauses)
                output.Append(clause.Flags).Append(':')
                    .Append(clause.TryOffset).Append(':')
                    .Append(clause.TryLength).Append(':')
                    .Append(clause.HandlerOffset).Append(':')
                    .Append(clause.HandlerLength).Append(':')
                    .Append(clause.Flags == ExceptionHandlingClauseOptions.Clause ?
                        TypeName(clause.CatchType) : clause.Flags ==
                        ExceptionHandlingClauseOptions.Filter ?
                        clause.FilterOffset.ToString(CultureInfo.InvariantCulture) : "-")
                    .Append('\n');
            for (int i = 0; i < instructions.Length; )
            {
                // A one-byte opcode is read as its byte value, while the 0xFE prefix joins the
                // next byte: FE 01 gives 0xFE01, which as a short equals OpCodes.Ceq.Value.
                short opcode = instructions[i++];
                if (opcode == 0xFE) opcode = (short)(0xFE00 | instructions[i++]);
                OpCode instruction = Opcodes[opcode];
                output.Append(instruction.Name).Append(':');
                switch (instruction.OperandType)
                {
                    case OperandType.InlineField:
                    case OperandType.InlineMethod:
                    case OperandType.InlineTok:
                    case OperandType.InlineType:
                        // Resolve member tokens into stable API names.
                        output.Append(MemberName(method.Module.ResolveMember(BitConverter.ToInt32(instructions, i),
                            method.DeclaringType.GetGenericArguments(), method.GetGenericArguments())));
                        i += 4;
                        break;
                    case OperandType.InlineString:
                        string literal = method.Module.ResolveString(BitConverter.ToInt32(instructions, i));
                        // The length prefix keeps literals distinct even when they contain the
                        // separator; "a:b" is written as "3:a:b".
                        output.Append(literal.Length).Append(':').Append(literal);
                        i += 4;
                        break;
                    case OperandType.InlineSwitch:
                        // A switch operand is a four-byte count n followed by n four-byte targets,
                        // so three targets give 4 + 3 * 4 = 16 bytes.
                        AppendBytes(output, instructions, ref i, 4 + BitConverter.ToInt32(instructions, i) * 4);
                        break;
                    case OperandType.InlineI8:
                    case OperandType.InlineR:
                        // Operands are hashed as raw bytes, so constants, local indices and branch
                        // offsets enter the hash exactly as they appear.
                        AppendBytes(output, instructions, ref i, 8);
                        break;
                    case OperandType.InlineVar:
                        AppendBytes(output, instructions, ref i, 2);
                        break;
                    case OperandType.ShortInlineBrTarget:
                    case OperandType.ShortInlineI:
                    case OperandType.ShortInlineVar:
                        AppendBytes(output, instructions, ref i, 1);
                        break;
                    case OperandType.InlineSig:
                        // Matches catches this NotSupportedException, so a method containing calli
                        // never matches.
                        throw new NotSupportedException("Cannot verify an indirect signature in " + method.Name);
                    case OperandType.InlineNone:
                        break;
                    default:
                        // All remaining operands are four bytes wide.
                        AppendBytes(output, instructions, ref i, 4);
                        break;
                }
                output.Append('\n');
            }
            using (SHA256 hash = SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(output.ToString()))).Replace("-", "");
        }

        /// <summary>Returns whether reflection reports the audited implementation.</summary>
        internal static bool Matches(MethodInfo method, string expected)
        {
            try
            {
                // A null method or one without a body gives false before any hashing. A caught
                // exception type, such as one from a token whose assembly cannot load or from
                // reading past the end of the IL, also gives false; other types propagate.
                return method != null && method.GetMethodBody() != null && Fingerprint(method) == expected;
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (TypeLoadException)
            {
                return false;
            }
            catch (System.IO.FileNotFoundException)
            {
                return false;
            }
            catch (NotSupportedException)
            {
                return false;
            }
            catch (MissingMemberException)
            {
                return false;
            }
        }

        private static void AppendBytes(StringBuilder output, byte[] code, ref int offset, int length)
        {
            // The bytes are written as dash-separated hex, such as "0A-00", and offset moves past
            // them so the loop resumes at the next opcode.
            output.Append(BitConverter.ToString(code, offset, length));
            offset += length;
        }

        private static string MemberName(MemberInfo member)
        {
            if (member is Type type) return TypeName(type);
            if (member is FieldInfo field) return TypeName(field.DeclaringType) + "." + field.Name +
                ":" + TypeName(field.FieldType);
            MethodBase method = (MethodBase)member;
            MethodInfo result = method as MethodInfo;
            // A method is written as Decl.Name(params), then ":Return" only for a MethodInfo
            // (constructors have none), then any generic arguments in angle brackets.
            return TypeName(method.DeclaringType) + "." + method.Name + "(" +
                string.Join(",", method.GetParameters().Select(parameter => TypeName(parameter.ParameterType))) + ")" +
                (result == null ? "" : ":" + TypeName(result.ReturnType)) +
                (method.IsGenericMethod ? "<" + string.Join(",",
                    method.GetGenericArguments().Select(TypeName)) + ">" : "");
        }

        private static string TypeName(Type type)
        {
            if (type.IsByRef) return TypeName(type.GetElementType()) + "&";
            if (type.IsPointer) return TypeName(type.GetElementType()) + "*";
            // Rank 1 gives "[]" and rank 2 gives "[,]".
            if (type.IsArray) return TypeName(type.GetElementType()) + "[" + new string(',', type.GetArrayRank() - 1) + "]";
            // Open generic parameters are named by position: "!0" for a type's first and "!!0" for
            // a method's first.
            if (type.IsGenericParameter) return (type.DeclaringMethod != null ? "!!" : "!") + type.GenericParameterPosition;
            if (!type.IsGenericType) return type.FullName;
            // A closed generic such as List<int> becomes
            // "System.Collections.Generic.List`1<System.Int32>".
            return type.GetGenericTypeDefinition().FullName + "<" + string.Join(",", type.GetGenericArguments().Select(TypeName)) + ">";
        }

        /// <summary>
        /// Each public static OpCode field of OpCodes is keyed by its Value, the same numbering the
        /// decode loop builds from the bytes.
        /// </summary>
        private static readonly Dictionary<short, OpCode> Opcodes = typeof(OpCodes)
            .GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(field => field.FieldType == typeof(OpCode))
            .Select(field => (OpCode)field.GetValue(null))
            .ToDictionary(opcode => opcode.Value);
    }
}
