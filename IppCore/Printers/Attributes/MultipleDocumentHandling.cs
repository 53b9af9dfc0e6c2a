/*
 * Two document-handling keywords, for collated and uncollated copies, held as instance fields, so
 * callers need an object.
 */
namespace IppCore.Printers.Attributes
{
    public class MultipleDocumentHandling
    {
        public readonly string SeparateDocumentsCollatedCopies = "separate-documents-collated-copies";
        public readonly string SeparateDocumentsUncollatedCopies = "separate-documents-uncollated-copies";
    }
}
