using System.Linq.Expressions;
using System.Text;
using PELRANOR.D3ORM.Common.Models;

namespace PELRANOR.D3ORM.Common
{
    /* D3BaseContext abstract method*/
    public partial class D3BaseContext
    {
        /// <summary>
        /// QueryType
        /// </summary>
        public abstract DatabaseType DatabaseType { get; }

        /// <summary>
        /// For functions in update SQL.
        /// </summary>
        public abstract string NotFunction { get; }

        /// <summary>
        /// Tạo lệnh lấy Id vừa thêm trong Db theo entityName <br></br>
        /// [note]: Bà nào dùng Auto increment thì dùng nha, RBMS khác thì ... đừng nha.
        /// </summary>
        /// <param name="entityName">
        /// return common = $"SELECT @@identity;"
        /// </param>
        /// <returns></returns>
        public abstract string GetLastInsertedRowIdCommandText(string entityName);

        /// <summary>
        /// <br></br> =>{SQL.ROW_NUMBER} - Lấy thứ tự hàng
        /// <br></br> =>{SQL.SKIP}.... - Skip .... Rows <![CDATA[<=]]> {SQL.SKIP} = .......
        /// <br></br> =>{SQL.TOP}.... - Take .... Rows <![CDATA[<=]]> {SQL.TOP} = .......
        /// </summary>
        /// <returns></returns>
        public abstract string GetSkipAndTakeFormat();
        #region Helpers

        #region Initialize
        /// <summary>
        /// These flags are static, so the shared specification is set up once per process across
        /// all context types.
        /// </summary>
        private static bool isInited;
        static bool isIniting;
        /// <summary>
        /// InitSpecHelper uses this builder only as its lock object.
        /// </summary>
        static readonly StringBuilder initLock = new();
        #endregion

        #endregion
    }
}
