/*
 * Compiles a getter for ParallaxScaledBody's bool field texturesReloading, found by reflection,
 * and exposes it as IsReloading. If that field is missing or not a bool, a ReloadTexture method
 * makes initialization throw, and without one the getter always returns false. Check touches the
 * delegate to force the static initialization early, so a failure surfaces there as a
 * TypeInitializationException.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using Parallax;

internal static class ParallaxScaledLoadState
{
    private static readonly Func<ParallaxScaledBody, bool> Reloading = Bind();

    internal static bool IsReloading(ParallaxScaledBody body) { return Reloading(body); }

    internal static void Check()
    {
        GC.KeepAlive(Reloading);
    }

    private static Func<ParallaxScaledBody, bool> Bind()
    {
        Type type = typeof(ParallaxScaledBody);
        FieldInfo field = type.GetField("texturesReloading", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (field != null && field.FieldType == typeof(bool))
        {
            ParameterExpression body = Expression.Parameter(type, "body");
            return Expression.Lambda<Func<ParallaxScaledBody, bool>>(Expression.Field(body, field), body).Compile();
        }

        foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (method.Name == "ReloadTexture")
            {
                throw new MissingFieldException(type.FullName, "texturesReloading");
            }
        }
        return delegate { return false; };
    }
}
