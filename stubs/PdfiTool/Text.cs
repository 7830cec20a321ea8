/*
 * Stand-in for the unserved `pdfitool` PDF library, pdfitool.text and pdfitool.text.exceptions:
 * Image hands on to iTextSharp.LGPLv2.Core's image loader; the exceptions namespace carries the
 * bad-password error of the PDF reader.
 */
namespace pdfitool.text
{
    public abstract class Image : iTextSharp.text.Image
    {
        protected Image(iTextSharp.text.Image image) : base(image) { }

        public new static iTextSharp.text.Image GetInstance(byte[] imgb) => iTextSharp.text.Image.GetInstance(imgb);
    }
}

namespace pdfitool.text.exceptions
{
    public class BadPasswordException : iTextSharp.text.exceptions.BadPasswordException
    {
        public BadPasswordException(string message) : base(message) { }
    }
}
