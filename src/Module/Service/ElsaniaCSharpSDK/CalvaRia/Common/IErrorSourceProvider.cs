/*
 * Contract for types that hand back an ErrorMessage describing a failure.
 */
namespace CalvaRia.Common
{
    public interface IErrorSourceProvider
    {
        ErrorMessage GetErrorMessage();
    }
}
