/*
 * Builds, once per process, a TContext from the given formats and a TSpecification around it, and
 * stores that in D3Specification.Helper.
 */
using PELRANOR.D3ORM.Common.Abstract;
using PELRANOR.D3ORM.Common.Models;

namespace PELRANOR.D3ORM.Common
{
    public partial class D3BaseContext
    {
        protected void InitSpecHelper<TSpecification, TContext>
            (Dictionary<Type, EntityMapping> entityMappings, string entityIdPropFormat, string dbIdColumnFormat, string dtoPatternFormat, char joinPrefixChar, string dateFormat)
            where TSpecification : D3BaseSpecification, ISpecification<object>
            where TContext : D3BaseContext
        {
            // The unlocked check skips the lock once setup is done; the check inside the lock
            // stops a second thread from building another helper.
            if (isInited) { return; }
            lock (initLock)
            {
                if (isInited || isIniting) { return; }
                isIniting = true;
                // The six arguments are matched by position, so TContext needs a public
                // constructor taking them in this order.
                var context = Activator.CreateInstance(typeof(TContext), entityMappings, entityIdPropFormat, dbIdColumnFormat, dtoPatternFormat, joinPrefixChar, dateFormat);
                D3Specification.Helper = Activator.CreateInstance(typeof(TSpecification), context) as D3BaseSpecification;
                isInited = true;
            }
        }
    }
}
