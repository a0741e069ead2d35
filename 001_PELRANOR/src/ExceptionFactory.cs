/*
 * Builds the exceptions the ORM raises but never throws them; each member fills a localized
 * template from Messages, whose lookup keys come from StringResources, with the type names, member
 * names, expressions or values involved. Callers throw what they get back, for example `throw
 * ExceptionFactory.EmptyFilterException` in D3Specification.Create, so the stack trace starts at
 * the caller. Cases without arguments are get-only properties rather than cached fields, so every
 * read creates a new exception and no instance is shared between throws. Most members return plain
 * Exception; a few return NotSupportedException, ArgumentException or ArgumentNullException, which
 * callers can catch by type.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using PELRANOR.D3ORM.Common;
using PELRANOR.D3ORM.Common.Abstract;
using PELRANOR.D3ORM.Common.Impl;
using PELRANOR.D3ORM.Common.Impl.Models;

internal static class ExceptionFactory
{
    /// <summary>
    /// type.Name is read without a null check here and in every other member that takes a Type, so
    /// a null type fails with NullReferenceException while the message is built. The names are
    /// joined with a separator read from StringResources, and a null array fails inside
    /// string.Join.
    /// </summary>
    public static Exception CreateTypeMessageException(string[] names, Type type)
    {
        return new Exception(string.Format(Messages.MessageOne,
            string.Join(StringResources.GetString(14812), names), type.Name));
    }

    public static Exception CreateMemberListException(Type type, string[] names, string detail)
    {
        return new Exception(string.Format(Messages.MessageTwo, type.Name,
            string.Join(StringResources.GetString(14819), names), detail));
    }

    public static Exception CreateTypeNotFoundException(Type type)
    {
        return new Exception(string.Format(Messages.MessageThree, type.Name));
    }

    public static Exception CreateTypeInvalidException(Type type)
    {
        return new Exception(string.Format(Messages.MessageFour, type.Name));
    }

    public static Exception CreateTypePairException(string name, Type first, Type second)
    {
        return new Exception(string.Format(Messages.MessageFive, name, first.Name, second.Name));
    }

    public static Exception CreateTypeUnsupportedException(Type type)
    {
        return new Exception(string.Format(Messages.MessageSix, type.Name));
    }

    public static NotSupportedException CreateNotSupportedException(Type type)
    {
        return new NotSupportedException(string.Format(Messages.MessageSeven, type.Name));
    }

    /// <summary>
    /// The message holds expression.ToString(), the expression tree's own text form, so it shows
    /// the expression that failed.
    /// </summary>
    public static Exception CreateExpressionException(Expression expression, string detail)
    {
        return new Exception(string.Format(Messages.MessageEight, expression.ToString(), detail));
    }

    public static Exception CreateIndexException(int index)
    {
        return new Exception(string.Format(Messages.MessageNine, index));
    }

    public static Exception CreateNameTypeException(string name, Type type)
    {
        return new Exception(string.Format(Messages.MessageTen, name, type.Name));
    }

    public static Exception NullArgumentException
    {
        get
        {
            return new Exception(Messages.MessageEleven);
        }
    }

    /// <summary>
    /// A null op is accepted: string.Format writes a null argument as an empty string, so the
    /// template's placeholder comes out blank.
    /// </summary>
    public static Exception CreateCrossColumnException(CrossColumnOp? op)
    {
        return new Exception(string.Format(Messages.MessageTwelve, op));
    }

    public static Exception EmptyFilterException
    {
        get
        {
            return new Exception(Messages.MessageThirteen);
        }
    }

    public static Exception CreateTypePairMismatchException(Type first, Type second)
    {
        return new Exception(string.Format(Messages.MessageFourteen, first.Name, second.Name));
    }

    /// <summary>
    /// The four values go in one object array, filling placeholders {0} to {3} in the order name,
    /// first, second, third.
    /// </summary>
    public static Exception CreateFourTypeException(string name, Type first, Type second, Type third)
    {
        return new Exception(string.Format(Messages.MessageFifteen, new object[] { name, first.Name, second.Name, third.Name }));
    }

    public static Exception CreateTypeNameException(Type type, string name)
    {
        return new Exception(string.Format(Messages.MessageSixteen, type.Name, name));
    }

    public static Exception CreateTypeNameMismatchException(Type type, string name)
    {
        return new Exception(string.Format(Messages.MessageSeventeen, type.Name, name));
    }

    public static Exception CreateTypeUnmappedException(Type type)
    {
        return new Exception(string.Format(Messages.MessageEighteen, type.Name));
    }

    /// <summary>
    /// When value is a D3CoreSpecification, the message shows the SQL it would produce instead of
    /// its ToString() text.
    /// </summary>
    public static Exception CreateObjectException(object value)
    {
        D3CoreSpecification specification = value as D3CoreSpecification;
        // BuildSqlAdapter gets false for useSkipAndTakeFormat, true for debugMode and a new empty
        // dictionary, so no parameters the call collects reach the caller. Only MainSql goes into
        // the message. A null value fails on value.ToString().
        return new Exception(string.Format(Messages.MessageNineteen, specification != null
            ? specification.BuildSqlAdapter(false, true, new Dictionary<int, object>()).MainSql
            : value.ToString()));
    }

    public static Exception InvalidOperationMessage
    {
        get
        {
            return new Exception(Messages.MessageTwenty);
        }
    }

    public static NotSupportedException NotSupportedMessage
    {
        get
        {
            return new NotSupportedException(Messages.MessageTwentyOne);
        }
    }

    /// <summary>
    /// ArgumentNullException takes the parameter name first and the message second. Here the
    /// parameter name comes from StringResources.
    /// </summary>
    public static ArgumentNullException NullSourceException
    {
        get
        {
            return new ArgumentNullException(StringResources.GetString(14748), Messages.MessageTwentyTwo);
        }
    }

    public static NotSupportedException CreateNotSupportedNameException(string first, string second)
    {
        return new NotSupportedException(string.Format(Messages.MessageTwentyThree, first, second));
    }

    public static Exception CreateFailedException
    {
        get
        {
            return new Exception(Messages.MessageTwentyFour);
        }
    }

    public static Exception CreateTypeFailedException(Type type)
    {
        return new Exception(string.Format(Messages.MessageTwentyFive, type.Name));
    }

    /// <summary>
    /// The declared type is Exception, but the object is an ArgumentNullException, so a catch block
    /// for ArgumentNullException still catches it.
    /// </summary>
    public static Exception NullKeyException
    {
        get
        {
            return new ArgumentNullException(StringResources.GetString(14776), Messages.MessageTwentySix);
        }
    }

    /// <summary>
    /// ArgumentException takes the message first and the parameter name second, the opposite order
    /// to the ArgumentNullException constructors above.
    /// </summary>
    public static ArgumentException CreateArgumentException(string value)
    {
        return new ArgumentException(string.Format(Messages.MessageTwentySeven, value),
            StringResources.GetString(14430));
    }

    public static Exception CreateSimpleException
    {
        get
        {
            return new Exception(Messages.MessageTwentyEight);
        }
    }

    public static Exception CreateUnknownException
    {
        get
        {
            return new Exception(Messages.MessageTwentyNine);
        }
    }

    public static NotSupportedException CreateUnsupportedException
    {
        get
        {
            return new NotSupportedException(Messages.MessageThirty);
        }
    }

    /// <summary>
    /// Placeholder {0} gets the type name and {1} gets the expression's text form, so a null
    /// expression fails like a null type.
    /// </summary>
    public static Exception CreateTypeExpressionException(Type type, Expression expression)
    {
        return new Exception(string.Format(Messages.MessageThirtyOne, type.Name, expression.ToString()));
    }

    public static Exception CreateMissingException
    {
        get
        {
            return new Exception(Messages.MessageThirtyTwo);
        }
    }

    public static Exception CreateInvalidException
    {
        get
        {
            return new Exception(Messages.MessageThirtyThree);
        }
    }

    public static ArgumentException CreateNameArgumentException(string name)
    {
        return new ArgumentException(string.Format(Messages.MessageThirtyFour, name));
    }

    public static Exception CreateEmptyException
    {
        get
        {
            return new Exception(Messages.MessageThirtyFive);
        }
    }

    /// <summary>
    /// A null context does not fail: ?. gives null, and ?? puts a fallback string from
    /// StringResources in its place.
    /// </summary>
    public static ArgumentException CreateContextArgumentException(AggregateContext context)
    {
        return new ArgumentException(string.Format(Messages.MessageThirtySix, context?.ToString() ?? StringResources.GetString(14411)));
    }
}
