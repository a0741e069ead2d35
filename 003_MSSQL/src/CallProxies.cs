using System;
using System.Reflection.Emit;
using PELRANOR.D3ORM.Common;
using PELRANOR.D3ORM.MSSQL;

/// <summary>
/// Call proxy: joins the three parts of a command text.
/// </summary>
internal static class SqlQueryBuilder
{
    public static string fb(string start, string name, string end) => string.Concat(start, name, end);
}

/// <summary>
/// Call proxy: the base D3BaseContext.ConvertsDbValue for the SQL Server context, called
/// non-virtually as base.ConvertsDbValue would be.
/// </summary>
internal static class DbValueConverter
{
    private static readonly Func<D3BaseContext, object, Type, object> baseConvertsDbValue = BindBase();

    public static object fd(MSSQLD3Context context, object value, Type propertyType) => baseConvertsDbValue(context, value, propertyType);

    private static Func<D3BaseContext, object, Type, object> BindBase()
    {
        var dm = new DynamicMethod(string.Empty, typeof(object), new[] { typeof(D3BaseContext), typeof(object), typeof(Type) }, typeof(DbValueConverter), true);
        var generator = dm.GetILGenerator();
        generator.Emit(OpCodes.Ldarg_0);
        generator.Emit(OpCodes.Ldarg_1);
        generator.Emit(OpCodes.Ldarg_2);
        generator.Emit(OpCodes.Call, typeof(D3BaseContext).GetMethod(nameof(D3BaseContext.ConvertsDbValue))!);
        generator.Emit(OpCodes.Ret);
        return dm.CreateDelegate<Func<D3BaseContext, object, Type, object>>();
    }
}
