namespace PELRANOR.D3ORM.MSSQL
{
    using System;
    using System.Collections.Generic;
    using PELRANOR.D3ORM.Common;
    using PELRANOR.D3ORM.Common.Impl;
    using PELRANOR.D3ORM.Common.Models;

    /// <summary>
    /// Microsoft SQL Server Context
    /// </summary>
    public class MSSQLD3Context : D3BaseContext
    {
        /// <summary>
        /// Gets database type of context
        /// </summary>
        public override DatabaseType DatabaseType => (DatabaseType)ArrayBlobs.GetInt32(2);
        /// <summary>
        /// Not함수
        /// </summary>
        public override string NotFunction => StringLookup.GetString(9896);
        /// <summary>
        /// 생성자
        /// </summary>
        public MSSQLD3Context(Dictionary<Type, EntityMapping> EntityMappings, string EntityIdPropFormat = "{0}Id", string DbIdColumnFormat = "{0}Id", string DtoPatternFormat = "{0}DTO", char JoinPrefixChar = 'x', string DateFormat = "yyyyMMdd") : base(EntityMappings, EntityIdPropFormat, DbIdColumnFormat, DtoPatternFormat, StringLookup.GetString(9892), JoinPrefixChar, DateFormat, (char)ArrayBlobs.GetInt32(3))
        {
            // Registers the specification helper with the same mapping and format options passed
            // to the base, so both see one configuration.
            InitSpecHelper<D3Specification<object>, MSSQLD3Context>(EntityMappings, EntityIdPropFormat, DbIdColumnFormat, DtoPatternFormat, JoinPrefixChar, DateFormat);
        }

        /// <summary>
        /// Provides Last Inserted Indentity Command Text
        /// </summary>
        public override string GetLastInsertedRowIdCommandText(string entityName) => string.Concat(StringLookup.GetString(9895), entityName, StringLookup.GetString(9934));

        /// <summary>
        /// 이름으로 데이터 베이스 이름을 가져옴
        /// </summary>
        protected override string GetDbNameInner(string name) => name;
        /// <summary>
        /// 값 타입으로 Convert
        /// </summary>
        public override object ConvertsDbValue(object value, Type propertyType)
            => base.ConvertsDbValue(value, propertyType);

        /// <summary>
        /// Returns the paging format text from the string table; callers fill its placeholders with
        /// the skip and take counts.
        /// </summary>
        public override string GetSkipAndTakeFormat()
            => StringLookup.GetString(9929);
    }
}
