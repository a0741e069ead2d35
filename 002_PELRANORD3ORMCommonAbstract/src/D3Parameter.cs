/*
 * Holds the name, value, type and mapping settings of one command parameter as plain settable
 * properties, meeting IDbDataParameter without tying it to any provider.
 */
using System.ComponentModel;
using System.Data;
using System.Diagnostics.CodeAnalysis;

namespace PELRANOR.D3ORM.Common.Abstract;

public class D3Parameter : MarshalByRefObject, IDataParameter, IDbDataParameter
{
    public DbType DbType { get; set; }

    /// <summary>
    /// Starts as InputOutput, so callers that want a pure input parameter must set Input
    /// themselves.
    /// </summary>
    public ParameterDirection Direction { get; set; } = ParameterDirection.InputOutput;

    public bool IsNullable { get; set; }

    [DefaultValue("")]
    public string ParameterName { get; [param: AllowNull] set; } = string.Empty;

    public int Size { get; set; }

    [DefaultValue("")]
    public string SourceColumn { get; [param: AllowNull] set; } = string.Empty;

    public bool SourceColumnNullMapping { get; set; }

    public object Value { get; set; }

    public DataRowVersion SourceVersion { get; set; }

    public byte Precision { get; set; }
    public byte Scale { get; set; }

    public D3Parameter(string ParameterName, object Value)
    {
        this.ParameterName = ParameterName;
        this.Value = Value;
    }

    /// <summary>
    /// Runs the two-argument constructor first; callers who use that constructor alone leave DbType
    /// at default(DbType), which is AnsiString.
    /// </summary>
    public D3Parameter(string ParameterName, DbType DbType, object Value) : this(ParameterName, Value) => this.DbType = DbType;

    public void ResetDbType()
    {
    }

}
