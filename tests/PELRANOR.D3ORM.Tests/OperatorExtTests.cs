/*
 * Checks how Operator values are written into SQL: comparisons padded with spaces, NOT_EQUAL as <>
 * for null or as the context's operator when given, and AND as an empty string.
 */
using PELRANOR.D3ORM.Common.Impl;
using PELRANOR.D3ORM.Common.Models;

namespace PELRANOR.D3ORM.Tests;

public class OperatorExtTests
{
    [Fact]
    public void Comparisons_are_written_padded_and_not_equal_takes_the_context_operator()
    {
        Assert.Equal(" = ", Operator.EQUALS.AsStringWhiteSpaced(null));
        Assert.Equal(" NOT IN ", Operator.NOT_IN.AsStringWhiteSpaced(null));
        Assert.Equal(" <> ", Operator.NOT_EQUAL.AsStringWhiteSpaced(null));
        Assert.Equal(" != ", Operator.NOT_EQUAL.AsStringWhiteSpaced("!="));
        Assert.Equal(string.Empty, Operator.AND.AsStringWhiteSpaced(null));
    }
}
