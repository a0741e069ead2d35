/*
 * Declares the specification contracts: entity and DTO types with filter flags, and a
 * parameterized form that exposes a BuildSQL string method.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace PELRANOR.D3ORM.Common.Abstract
{
    public interface ISpecification
    {
        public int InnerContextId { get; set; }

        public bool ThrowExceptionIfEmptyFilter { get; set; }

        Type DtoType { get; }

        Type EntityType { get; }
    }

    public interface ISpecificationWithParams : ISpecification
    {
        /// <summary>
        /// Parameters are keyed by int, not by name.
        /// </summary>
        public IDictionary<int, object> Parameters { get; set; }

        /// <summary>
        /// Two flags choose whether skip and take apply and whether the SQL is minimized.
        /// </summary>
        public string BuildSQL(bool useSkipAndTake, bool minimized);
    }

    /// <summary>
    /// A specification of TEntity that also carries its command parameters.
    /// </summary>
    public interface ISpecificationWithParams<TEntity> : ISpecification<TEntity>, ISpecificationWithParams where TEntity : class
    {
    }
}
