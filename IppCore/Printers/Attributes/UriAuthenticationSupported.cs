/*
 * Authentication scheme name as an instance field, so reading it needs an object.
 */
namespace IppCore.Printers.Attributes
{
    public class UriAuthenticationSupported
    {
        public readonly string Basic = "Basic";
    }
}
