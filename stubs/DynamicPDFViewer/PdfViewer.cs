// A stand-in for the DynamicPDF Viewer, the commercial native renderer that draws the pages and
// cannot be had here. It holds only the members that WrapperControl calls, counts the pages of a
// document and shows that count as its text, as a label; it draws no page.
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ceTe.DynamicPDF.Viewer
{
    /// <summary>
    /// A PDF document, read from its bytes.
    /// </summary>
    public class PdfDocument
    {
        /// <summary>
        /// Counts the page objects (/Type /Page, not /Pages) of the document; null has no pages.
        /// </summary>
        public PdfDocument(byte[] data)
        {
            if (data != null)
            {
                var text = Encoding.ASCII.GetString(data);
                this.PageCount = Regex.Matches(text, @"/Type\s*/Page(?![A-Za-z])").Count;
            }
        }

        public int PageCount { get; private set; }
    }

    /// <summary>
    /// The viewer control. It accepts no licence key, so it stays in evaluation mode.
    /// </summary>
    public class PdfViewer : Label
    {
        public bool ShowToolbar { get; set; }

        public bool ShowBookmarkIcon { get; set; }

        public bool ShowThumbnailIcon { get; set; }

        /// <summary>
        /// Takes a licence key and accepts none of them.
        /// </summary>
        public void AddLicense(string key)
        {
        }

        /// <summary>
        /// Shows the document's page count and the evaluation mode.
        /// </summary>
        public void Open(PdfDocument document)
        {
            this.Text = document.PageCount + " pages (evaluation)";
        }
    }
}
