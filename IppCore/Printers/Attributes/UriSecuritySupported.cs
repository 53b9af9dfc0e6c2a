/*
 * URI security keyword as an instance field, so reading it needs an object.
 */
namespace IppCore.Printers.Attributes
{
    public class UriSecuritySupported
    {
        public readonly string Tls = "tls";
    }
}
