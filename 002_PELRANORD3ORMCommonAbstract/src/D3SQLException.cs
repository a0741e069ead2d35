/*
 * Declares an exception type that only passes a message to Exception.
 */
namespace PELRANOR.D3ORM.Common.Abstract;

public class D3SQLException : Exception
{
    public D3SQLException(string message) : base(message) { }
}
