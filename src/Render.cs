using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace LanviLor
{
    /// <summary>
    /// Prints page files through the system print command, each page moved and scaled to fit
    /// pre-printed paper.
    /// </summary>
    public class Render
    {
        private readonly List<string> files;
        private readonly PointF offset;
        private readonly SizeF sizeOffset;

        /// <param name="files">One-page PDF files, in print order.</param>
        /// <param name="offset">How far each page moves, in points: x right, y up.</param>
        /// <param name="sizeOffset">How much each page grows, in points.</param>
        public Render(List<string> files, PointF offset, SizeF sizeOffset)
        {
            this.files = files;
            this.offset = offset;
            this.sizeOffset = sizeOffset;
        }

        /// <summary>
        /// Prints each file in order with "lp" and waits for it. The files and their moved
        /// copies are deleted once printed.
        /// </summary>
        public void PrintPdf()
        {
            foreach (string file in files)
            {
                string copy = Path.GetTempFileName();
                try
                {
                    WriteMovedCopy(file, copy);
                    RunLp(copy);
                }
                finally
                {
                    File.Delete(copy);
                    File.Delete(file);
                }
            }
        }

        private void WriteMovedCopy(string file, string copy)
        {
            PdfReader reader = new PdfReader(file);
            iTextSharp.text.Rectangle pageSize = reader.GetPageSizeWithRotation(1);
            float scaleX = (pageSize.Width + sizeOffset.Width) / pageSize.Width;
            float scaleY = (pageSize.Height + sizeOffset.Height) / pageSize.Height;
            using (FileStream output = File.Create(copy))
            {
                Document document = new Document(pageSize);
                PdfWriter writer = PdfWriter.GetInstance(document, output);
                document.Open();
                writer.DirectContent.AddTemplate(writer.GetImportedPage(reader, 1), scaleX, 0, 0, scaleY, offset.X, offset.Y);
                document.Close();
            }
        }

        private static void RunLp(string file)
        {
            ProcessStartInfo start = new ProcessStartInfo("lp") { RedirectStandardError = true };
            start.ArgumentList.Add(file);
            using (Process lp = Process.Start(start))
            {
                string error = lp.StandardError.ReadToEnd();
                lp.WaitForExit();
                if (lp.ExitCode != 0)
                {
                    throw new Exception($"lp failed with exit code {lp.ExitCode}: {error.Trim()}");
                }
            }
        }
    }
}
