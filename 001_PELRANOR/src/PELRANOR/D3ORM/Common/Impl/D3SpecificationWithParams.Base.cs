/*
 * Adds an integer-keyed parameter map to specifications, starting empty for each instance.
 */
namespace PELRANOR.D3ORM.Common.Impl
{
    public abstract class D3SpecificationWithParams : D3BaseSpecification
    {
        public IDictionary<int, object> Parameters { get; set; } = new Dictionary<int, object>();
    }
}
