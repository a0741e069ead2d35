using PELRANOR.D3ORM.Common.Extensions;
using System.Linq.Expressions;
using System.Reflection;

namespace PELRANOR.D3ORM.Common
{
    public partial class D3BaseContext
    {
        #region Reflection
        /// <summary>
        /// Tên Model phải trùng tên class.
        /// </summary>
        /// <typeparam name="TEntity"> Tên Model phải trùng tên class</typeparam>
        /// <returns></returns>
        public PropertyInfo GetEntityIdProp<TEntity>()
            => typeof(TEntity).GetProperty(GetIdPropName(typeof(TEntity).Name));

        /// <summary>
        /// Tên Model phải trùng tên class.
        /// </summary>
        /// <typeparam name="TEntity"></typeparam>
        /// <returns></returns>
        public string GetEntityName<TEntity>() => typeof(TEntity).Name;

        /// <summary>
        /// Tên Model phải trùng tên class.
        /// </summary>
        /// <typeparam name="TEntity"> Tên Model phải trùng tên class</typeparam>
        /// <param name="propName"></param>
        /// <returns></returns>
        public bool IsEntityIdProp<TEntity>(string propName) 
            => string.Equals(this.GetEntityIdProp<TEntity>()?.Name, propName);
        #endregion
    }
}
