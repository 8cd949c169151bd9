/*
 * Hosts a PDF viewer inside a COM-visible WinForms control. The viewer comes from an assembly that
 * is loaded by reflection from folders next to this one. LoadPDF hands the caller's bytes to
 * ceTePDFWrapper.MakeNew, which finds the assembly for the current bitness and creates, licenses,
 * opens and configures the viewer, then the control puts it in place of any earlier viewer. The
 * registration functions add and remove the registry keys that COM hosts read for this control.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace NetWrappers
{
    [ComVisible(true)]
    [Guid("9D05369B-D97C-440D-8F77-72E83E54AD01")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IWrapperControl
    {
        /// <summary>
        /// DispId 10 here must match the same DispId on the class method, because late-bound
        /// callers invoke the method by this number.
        /// </summary>
        [DispId(10)]
        void LoadPDF(object data);
    }

    [ComVisible(true)]
    [Guid("92258CC5-8F53-4F90-8343-5B5384094325")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class WrapperControl : UserControl, IWrapperControl
    {
        private System.ComponentModel.IContainer components;

        public WrapperControl()
        {
            InitializeComponent();
        }

        [DispId(10)]
        public void LoadPDF(object data)
        {
            // A value that is not a byte array becomes null here, and the viewer is still created.
            // Each call replaces the viewer of an earlier call, which is disposed and so leaves Controls.
            var viewer = ceTePDFWrapper.MakeNew(data as byte[]);
            while (this.Controls.Count > 0)
            {
                this.Controls[0].Dispose();
            }
            // The viewer starts at this control's full width and height, placed at its top-left
            // corner.
            viewer.SetBounds(0, 0, this.Bounds.Width, this.Bounds.Height);
            // Anchored on all sides, the viewer grows and shrinks with this control when the host resizes it.
            viewer.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            // Whenever the viewer's own size changes, it is set back to this control's current
            // size, so it keeps filling the control.
            viewer.SizeChanged += (s, e) => { viewer?.SetBounds(0, 0, this.Bounds.Width, this.Bounds.Height); };
            this.Controls.Add(viewer);
        }

        #region COM registration

        /// <summary>
        /// Registers the control for COM use.
        /// </summary>
        /// <param name="t">The type being registered.</param>
        [ComRegisterFunction]
        private static void ComRegister(Type t)
        {
            // Format "B" writes the GUID in braces, so for this class the key is
            // CLSID\{92258CC5-8F53-4F90-8343-5B5384094325}.
            string keyname = @"CLSID\" + t.GUID.ToString("B");
            // The CLSID key must already exist, because OpenSubKey returns null for a missing key
            // and the calls below would then fail.
            using (RegistryKey rk = Registry.ClassesRoot.OpenSubKey(keyname, true))
            {
                // Add the Control key. 
                rk.CreateSubKey("Control").Close();

                // Add the MiscStatus key and set some reasonable defaults: 
                // OLEMISC_INSIDEOUT | OLEMISC_ACTIVATEWHENVISIBLE | 
                // OLEMISC_SETCLIENTSITEFIRST 
                using (RegistryKey misckey = rk.CreateSubKey("MiscStatus"))
                {
                    // The three flags add up to 128 + 256 + 131072 = 131456. Since the value is a
                    // long, SetValue infers a string kind and stores its text.
                    long val = 128 | 131072 | 256;
                    misckey.SetValue("", val);
                }

                // Add the TypeLib key based on the Assembly GUID 
                using (RegistryKey tlkey = rk.CreateSubKey("TypeLib"))
                {
                    var tlguid = Marshal.GetTypeLibGuidForAssembly(t.Assembly);
                    tlkey.SetValue("", tlguid.ToString("B"));
                }

                // Add the Version key based on the Assembly. 
                using (RegistryKey vkey = rk.CreateSubKey("Version"))
                {
                    var ver = t.Assembly.GetName().Version;
                    var version = String.Format("{0}.{1}", ver.Major, ver.Minor);
                    vkey.SetValue("", version);
                }
            }

        }

        /// <summary>
        /// Called to unregister the control for COM Interop.
        /// </summary>
        /// <param name="t">The type being unregistered.</param>
        [ComUnregisterFunction]
        private static void ComUnregister(Type t)
        {
            // Delete the CLSID Key. 
            string keyname = @"CLSID\" + t.GUID.ToString("B");
            // This removes the whole CLSID key and everything beneath it, including the keys
            // written by the registration tool.
            Registry.ClassesRoot.DeleteSubKeyTree(keyname);
        }
        #endregion


        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            // Child controls, such as the current viewer, are disposed here as well as the
            // container's components.
            if (disposing)
            {
                if (this.Controls != null)
                {
                    foreach (Control control in this.Controls)
                    {
                        control.Dispose();
                    }
                }
            }

            base.Dispose(disposing);
        }


        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            //
            // WrapperControl.cs
            //
            this.components = new System.ComponentModel.Container();
        }

    }

    /// <summary>
    /// Loads the viewer assembly by reflection and builds a licensed, configured viewer control
    /// without a compile-time reference to it.
    /// </summary>
    internal static class ceTePDFWrapper
    {
        /// <summary>
        /// Holds four state words with a fixed seed, so each new instance produces the same
        /// sequence.
        /// </summary>
        internal class PRNG
        {
            //xorshift128
            private uint x = 0x01A7A996;
            private uint y = 0x001E15A9;
            private uint z = 0x0002B18C;
            private uint w = 0x00E6C1DB;

            public uint next()
            {
                // Each call shifts the state down one word (x takes y, y takes z, z takes w), then
                // mixes the old x into the new w and returns it.
                uint t = x;
                t ^= (t << 11);

                x = y; y = z; z = w;
                w ^= (w >> 19) ^ t ^ (t >> 8);
                return w;
            }
        }

        /// <summary>
        /// These bytes are turned back into a string for AddLicense in MakeNew and are also the
        /// input that MakeGeneric transforms.
        /// </summary>
        private static readonly byte[] b = Encoding.ASCII.GetBytes("DYNAMICPDF_LICENSE_KEY_PLACEHOLDER");
        internal static Control MakeNew(byte[] pdfData)
        {
            Control pdfViewer = null;
            // With FailIfMissing set to true, a missing assembly throws here rather than returning
            // null.
            var assembly = LoadDynamicAssembly("PDFLibraryLocation", "ceTe.DynamicPDF.Viewer.35.x86.dll", "ceTe.DynamicPDF.Viewer.35.x64.dll", "PDF", true);
            var pdfViewerType = assembly.GetType("ceTe.DynamicPDF.Viewer.PdfViewer");
            // If the viewer type is not found, no viewer is created and null is returned.
            if (pdfViewerType != null && pdfViewerType.IsClass)
            {
                var viewer = Activator.CreateInstance(pdfViewerType);

                pdfViewerType.InvokeMember("AddLicense", BindingFlags.InvokeMethod, null, viewer, new object[] { ASCIIEncoding.ASCII.GetString(b) });

                var pdfDocumentType = assembly.GetType("ceTe.DynamicPDF.Viewer.PdfDocument");
                if (pdfDocumentType != null && pdfDocumentType.IsClass)
                {
                    // The document constructor is picked by matching the byte array argument, and
                    // the opened document is shown through the viewer's Open method.
                    var pdfDoc = Activator.CreateInstance(pdfDocumentType, pdfData);
                    pdfViewerType.InvokeMember("Open", BindingFlags.InvokeMethod, null, viewer, new object[] { pdfDoc });
                }

                // Each display option is set only when the public instance property exists and is
                // writable; otherwise it is skipped without an error.
                var tb = pdfViewerType.GetProperty("ShowToolbar", BindingFlags.Instance | BindingFlags.Public);
                if (tb != null && tb.CanWrite)
                {
                    tb.SetValue(viewer, true, null);
                }
                var bi = pdfViewerType.GetProperty("ShowBookmarkIcon", BindingFlags.Instance | BindingFlags.Public);
                if (bi != null && bi.CanWrite)
                {
                    bi.SetValue(viewer, true, null);
                }
                var ti = pdfViewerType.GetProperty("ShowThumbnailIcon", BindingFlags.Instance | BindingFlags.Public);
                if (ti != null && ti.CanWrite)
                {
                    ti.SetValue(viewer, true, null);
                }
                // This yields null if the created object is not a WinForms Control.
                pdfViewer = viewer as Control;
            }
            return pdfViewer;
        }

        /// <summary>
        /// A new PRNG is made on each call, so every call returns the same bytes. Each sum keeps
        /// only its low byte, so 200 plus a value whose low byte is 100 gives 300, stored as 44.
        /// </summary>
        internal static byte[] MakeGeneric()
        {
            byte[] output = new byte[b.Length];
            PRNG rnd = new PRNG();

            for (int i = 0; i < b.Length; i++)
            {
                output[i] = (byte)(b[i] + rnd.next());
            }

            return output;
        }

        internal static Assembly LoadDynamicAssembly(string RegLocation, string assembly_x86, string assembly_x64, string Prefix, bool FailIfMissing)
        {
            var dirRoot = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            List<string> possibleDirs;
            string assemblyName;

            // A pointer size of 8 means a 64-bit process, so the x64 file name and folder names
            // are used.
            if (IntPtr.Size == 8)
            {
                assemblyName = assembly_x64;
                possibleDirs = new List<string> { "", "x64", Prefix, Prefix + "64", Prefix + "_x64" };
            }
            else
            {
                assemblyName = assembly_x86;
                possibleDirs = new List<string> { "", "x86", Prefix, Prefix + "32", Prefix + "_x86" };
            }

            // Folders are tried in list order, relative to this assembly's folder, and the first
            // match wins. With the prefix "PDF" in a 64-bit process the order is the root, x64,
            // PDF, PDF64, PDF_x64.
            foreach (var dir in possibleDirs)
            {
                // Combining with the empty folder name gives just the file name, so the root
                // folder itself is checked first.
                var file = Path.Combine(dirRoot, Path.Combine(dir, assemblyName));

                if (File.Exists(file))
                {
                    return Assembly.LoadFrom(file);
                }
            }

            if (FailIfMissing)
                throw new Exception("Missing assembly - " + assemblyName);
            else
                return null;

        }
    }
}
