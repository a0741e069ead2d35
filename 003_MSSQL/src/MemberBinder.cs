/*
 * Fills static delegate fields at run time from metadata tokens. BindMembers resolves a delegate
 * type, a method and a target field in this module. BindMethod then stores a delegate for the
 * method in the field. Static methods are wrapped directly. Instance methods get an emitted thunk
 * that takes the receiver as an extra first argument.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;

internal class MemberBinder
{
    private static ModuleHandle moduleHandle;

    static MemberBinder()
    {
        moduleHandle = typeof(MemberBinder).Assembly.ManifestModule.ModuleHandle;
    }

    /// <summary>
    /// Each token is XORed with its own constant before resolving, so callers pass the encoded
    /// values.
    /// </summary>
    public static void BindMembers(int typeToken, int methodToken, int fieldToken)
    {
        Type delegateType;
        MethodInfo method;
        FieldInfo fieldInfo;
        RuntimeTypeHandle typeHandle = moduleHandle.ResolveTypeHandle(typeToken ^ 378720196);
        RuntimeMethodHandle methodHandle = moduleHandle.ResolveMethodHandle(methodToken ^ 1301830624);
        fieldInfo = FieldInfo.GetFieldFromHandle(moduleHandle.ResolveFieldHandle(fieldToken ^ 1078875411));
        delegateType = Type.GetTypeFromHandle(typeHandle);
        method = (MethodInfo)MethodBase.GetMethodFromHandle(methodHandle);
        BindMethod(fieldInfo, delegateType, method);
    }

    private static void BindMethod(FieldInfo field, Type delegateType, MethodInfo method)
    {
        ParameterInfo[] parameters;
        Type[] parameterTypes;
        int i, len;
        if (method.IsStatic)
        {
            // The static case uses the field's own type rather than delegateType.
            field.SetValue(null, Delegate.CreateDelegate(field.FieldType, method));
            return;
        }

        parameters = method.GetParameters();
        len = parameters.Length + 1;
        parameterTypes = new Type[len];
        // A value-type receiver is passed by reference, as instance calls on value types need.
        // Reference-type receivers are taken as object.
        parameterTypes[0] = method.DeclaringType.IsValueType
            ? method.DeclaringType.MakeByRefType()
            : typeof(object);
        for (i = 1; i < len; ++i)
            parameterTypes[i] = parameters[i - 1].ParameterType;
        // Passing true skips visibility checks, so the thunk can call non-public methods; it is
        // attached to delegateType.
        DynamicMethod dm = new DynamicMethod(string.Empty, method.ReturnType, parameterTypes, delegateType, true);
        ILGenerator generator = dm.GetILGenerator();
        generator.Emit(OpCodes.Ldarg_0);
        LoadArguments(generator, 1, len);
        // An internal field gets callvirt and so virtual dispatch. Any other field gets call,
        // which invokes exactly this method.
        generator.Emit(field.IsAssembly ? OpCodes.Callvirt : OpCodes.Call, method);
        generator.Emit(OpCodes.Ret);
        field.SetValue(null, dm.CreateDelegate(delegateType));
    }

    /// <summary>
    /// For a method with two parameters, len is 3, so this emits Ldarg_1 and Ldarg_2 after the
    /// Ldarg_0 above. Indices from 4 use Ldarg_S, which takes a byte.
    /// </summary>
    private static void LoadArguments(ILGenerator generator, int start, int end)
    {
        for (int i = start; i < end; ++i)
            switch (i)
            {
                case 0:
                    generator.Emit(OpCodes.Ldarg_0);
                    break;
                case 1:
                    generator.Emit(OpCodes.Ldarg_1);
                    break;
                case 2:
                    generator.Emit(OpCodes.Ldarg_2);
                    break;
                case 3:
                    generator.Emit(OpCodes.Ldarg_3);
                    break;
                default:
                    generator.Emit(OpCodes.Ldarg_S, (byte)i);
                    break;
            }
    }
}
