using System;
using System.IO;
using System.Windows.Forms;
using NetWrappers;

namespace ViewPdf
{
    /// <summary>
    /// Plays the COM container's part: creates the control, sizes it and loads a PDF into it.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Shows the PDF named by the first argument in a window.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            var form = new Form { Text = "ViewPdf", Width = 800, Height = 600 };
            var control = new WrapperControl { Dock = DockStyle.Fill };
            form.Controls.Add(control);
            form.Shown += (s, e) => { control.LoadPDF(File.ReadAllBytes(args[0])); };
            Application.Run(form);
        }
    }
}
