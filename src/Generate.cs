using System;
using System.Collections.Generic;
using System.IO;
using FireFormInterfaces;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace LanviLor
{
    /// <summary>
    /// Builds a PDF from a one-page template: each call to ApplyDataToPage adds one page with the
    /// values written into the template's form field rectangles.
    /// </summary>
    public class Generate
    {
        private const float MAX_FONT_SIZE = 10;

        private readonly PdfReader template;
        private readonly bool isDraft;
        private readonly bool forPrinter;
        private readonly BaseFont font = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.WINANSI, BaseFont.NOT_EMBEDDED);
        // Each page is kept as a finished one-page PDF, so it can be saved alone or joined.
        private readonly List<byte[]> pages = new List<byte[]>();

        /// <param name="template">The template PDF; its first page is the page of every form.</param>
        /// <param name="isDraft">True to cross every page with a large "DRAFT".</param>
        /// <param name="forPrinter">True for printer output: the paper is pre-printed, so the
        /// template's own page is left out and the pages carry the data alone.</param>
        public Generate(Stream template, bool isDraft, bool forPrinter)
        {
            this.template = new PdfReader(template);
            this.isDraft = isDraft;
            this.forPrinter = forPrinter;
        }

        /// <summary>
        /// Adds one page, with each value written inside the template's form field of the same
        /// name. Names the template lacks are passed over.
        /// </summary>
        public void ApplyDataToPage(List<FieldData> data)
        {
            Rectangle pageSize = template.GetPageSizeWithRotation(1);
            MemoryStream output = new MemoryStream();
            Document document = new Document(pageSize);
            PdfWriter writer = PdfWriter.GetInstance(document, output);
            document.Open();
            PdfContentByte content = writer.DirectContent;
            if (!forPrinter)
            {
                content.AddTemplate(writer.GetImportedPage(template, 1), 0, 0);
            }

            // The mark goes under the values, so they stay readable.
            if (isDraft)
            {
                content.SaveState();
                content.SetGrayFill(0.75f);
                content.BeginText();
                content.SetFontAndSize(font, 120);
                content.ShowTextAligned(Element.ALIGN_CENTER, "DRAFT", pageSize.Width / 2, pageSize.Height / 2, 45);
                content.EndText();
                content.RestoreState();
            }

            foreach (FieldData field in data)
            {
                // Each position is five numbers: page, left, bottom, right, top.
                float[] positions = template.AcroFields.GetFieldPositions(field.Name);
                if (positions == null || string.IsNullOrEmpty(field.Value))
                {
                    continue;
                }

                for (int i = 0; i + 4 < positions.Length; i += 5)
                {
                    WriteInside(content, field.Value, positions[i + 1], positions[i + 2], positions[i + 3], positions[i + 4]);
                }
            }

            // A page with nothing written on it is still a page of the output.
            writer.PageEmpty = false;
            document.Close();
            pages.Add(output.ToArray());
        }

        /// <summary>
        /// Writes all pages so far as one PDF at path.
        /// </summary>
        public void Save(string path)
        {
            using (FileStream file = File.Create(path))
            {
                Document document = new Document();
                PdfCopy copy = new PdfCopy(document, file);
                document.Open();
                foreach (byte[] page in pages)
                {
                    copy.AddPage(copy.GetImportedPage(new PdfReader(page), 1));
                }
                document.Close();
            }
        }

        /// <summary>
        /// Writes each page as a one-page PDF in a new temp file.
        /// </summary>
        /// <returns>The files' paths, in page order.</returns>
        public List<string> SaveToFiles()
        {
            List<string> files = new List<string>();
            foreach (byte[] page in pages)
            {
                string path = Path.GetTempFileName();
                File.WriteAllBytes(path, page);
                files.Add(path);
            }
            return files;
        }

        /// <summary>
        /// Writes text on one line inside a rectangle, shrunk to fit its width.
        /// </summary>
        private void WriteInside(PdfContentByte content, string text, float left, float bottom, float right, float top)
        {
            const float padding = 2;
            float size = Math.Min(MAX_FONT_SIZE, top - bottom - 2 * padding);
            float width = font.GetWidthPoint(text, size);
            if (width > right - left - 2 * padding)
            {
                size = size * (right - left - 2 * padding) / width;
            }

            content.BeginText();
            content.SetFontAndSize(font, size);
            // Capitals stand about 0.7 of the font size high; they are centred in the rectangle.
            content.ShowTextAligned(Element.ALIGN_LEFT, text, left + padding, bottom + (top - bottom - 0.7f * size) / 2, 0);
            content.EndText();
        }
    }
}
