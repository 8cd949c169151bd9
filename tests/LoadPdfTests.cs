using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using NetWrappers;
using Xunit;

namespace NetWrappers.Tests
{
    public class LoadPdfTests
    {
        /// <summary>
        /// Makes a PDF whose page tree holds the given number of pages.
        /// </summary>
        private static byte[] MakePdf(int pages)
        {
            var pdf = new StringBuilder("%PDF-1.4\n1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj\n");
            pdf.AppendFormat("2 0 obj << /Type /Pages /Count {0} >> endobj\n", pages);
            for (var i = 0; i < pages; i++)
            {
                pdf.AppendFormat("{0} 0 obj << /Type /Page /Parent 2 0 R >> endobj\n", i + 3);
            }
            return Encoding.ASCII.GetBytes(pdf.Append("%%EOF\n").ToString());
        }

        /// <summary>
        /// Loads a two-page PDF into a sized control, as a host does.
        /// </summary>
        private static WrapperControl LoadTwoPages()
        {
            var control = new WrapperControl { Size = new Size(300, 200) };
            control.LoadPDF(MakePdf(2));
            return control;
        }

        /// <summary>
        /// One viewer fills the control, shows both pages, and fills it again after either is resized.
        /// </summary>
        [Fact]
        public void LoadPdfShowsTheDocumentInAViewerThatFillsTheControl()
        {
            using (var control = LoadTwoPages())
            {
                var viewer = Assert.Single(control.Controls.Cast<Control>());
                Assert.Equal(new Rectangle(0, 0, 300, 200), viewer.Bounds);
                Assert.StartsWith("2 pages", viewer.Text);

                control.Size = new Size(400, 250);
                Assert.Equal(new Rectangle(0, 0, 400, 250), viewer.Bounds);
                viewer.Width = 10;
                Assert.Equal(new Rectangle(0, 0, 400, 250), viewer.Bounds);
            }
        }

        /// <summary>
        /// A later call replaces the viewer, and disposing the control disposes the one left.
        /// </summary>
        [Fact]
        public void LaterLoadPdfReplacesTheViewerAndDisposeFreesIt()
        {
            var control = LoadTwoPages();
            var first = control.Controls[0];

            control.LoadPDF("not a byte array");

            Assert.True(first.IsDisposed);
            var viewer = Assert.Single(control.Controls.Cast<Control>());
            Assert.StartsWith("0 pages", viewer.Text);
            control.Dispose();
            Assert.True(viewer.IsDisposed);
        }

        /// <summary>
        /// The viewer is found in a subfolder of the control's folder, and a missing one fails.
        /// </summary>
        [Fact]
        public void ViewerLookupSearchesSubfoldersAndFailsWhenMissing()
        {
            var wrapper = typeof(WrapperControl).Assembly.GetType("NetWrappers.ceTePDFWrapper");
            var load = wrapper.GetMethod("LoadDynamicAssembly", BindingFlags.Static | BindingFlags.NonPublic);
            var dir = Path.GetDirectoryName(typeof(WrapperControl).Assembly.Location);
            Directory.CreateDirectory(Path.Combine(dir, "PDF_x64"));
            File.Copy(Path.Combine(dir, "ceTe.DynamicPDF.Viewer.35.x64.dll"), Path.Combine(dir, "PDF_x64", "Lookup.x64.dll"), true);

            Assert.NotNull(load.Invoke(null, new object[] { "PDFLibraryLocation", "Lookup.x86.dll", "Lookup.x64.dll", "PDF", true }));
            var missing = Assert.Throws<TargetInvocationException>(() => load.Invoke(null, new object[] { "PDFLibraryLocation", "None.x86.dll", "None.x64.dll", "PDF", true }));
            Assert.Equal("Missing assembly - None.x64.dll", missing.InnerException.Message);
        }
    }
}
