/*
 * Runs every 1099-R print handler on sample records and checks the pages it makes, then checks the
 * layouts, the draft mark, printer output, page moving and Render on their own. Pages are checked
 * by searching each page's raw content stream, and the form streams it draws, as Latin-1 text.
 * Values therefore show up as PDF string literals such as "(Payer A)". Printing is checked through
 * the job files that are expected to appear in the directory named by STUB_PRINTER_DIR.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using FireFormData.Forms2023;
using FireFormInterfaces;
using iTextSharp.text.pdf;
using LanviLor;
using LanviLor.Forms2023;
using Xunit;

// The print tests share the STUB_PRINTER_DIR variable that the printer's stand-in reads.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanviLor.Forms2023.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test and disposes it afterwards, so each test gets its
    /// own printer directory.
    /// </summary>
    public class PrintTests : IDisposable
    {
        private readonly string printerDir = Path.Combine(Path.GetTempPath(), "printer-" + Guid.NewGuid());

        public PrintTests()
        {
            Environment.SetEnvironmentVariable("STUB_PRINTER_DIR", printerDir);
        }

        public void Dispose()
        {
            // The test code never creates the directory, and a test that prints nothing leaves
            // none, so the delete needs this check.
            if (Directory.Exists(printerDir))
            {
                Directory.Delete(printerDir, true);
            }
        }

        // Two records in the Mixed layout: two pages on a one-up template, one on an OUTPUT template.
        public static TheoryData<Type, int, bool> Handlers = new TheoryData<Type, int, bool>
        {
            { typeof(Print_1099_R_2023_Copy1_FrVwing), 2, true },
            { typeof(Print_1099_R_2023_Copy2_FrVwing), 2, true },
            { typeof(Print_5141_LRB_1099R_2023_Backer), 2, false },
            { typeof(Print_5141_LRB_1099R_2023_Backer_FrVwng), 2, false },
            { typeof(Print_5141_LRB_1099R_2023_FrVwng), 2, true },
            { typeof(Print_5141_LRB_1099R_2023_OUTPUT), 1, true },
            { typeof(Print_5142_LRC_1099R_2023_Backer), 2, false },
            { typeof(Print_5142_LRC_1099R_2023_Backer_FrVwng), 2, false },
            { typeof(Print_5142_LRC_1099R_2023_FrVwng), 2, true },
            { typeof(Print_5143_LRD1_1099R_2023_Backer_FrVwng), 2, false },
            { typeof(Print_5143_LRD1_1099R_2023_FrVwng), 2, true },
            { typeof(Print_5143_LRD1_1099R_2023_OUTPUT), 1, true },
        };

        /// <summary>
        /// The default parameters mean Mixed layout and PDF output. "(7)" is the distribution code
        /// as a PDF string literal, and "1234.50" is 1234.5m after two-decimal formatting. Where
        /// hasFields is false, none of the values may appear anywhere.
        /// </summary>
        [Theory]
        [MemberData(nameof(Handlers))]
        public void PrintToPDF_FillsTheTemplate(Type handler, int pages, bool hasFields)
        {
            List<string> text = Pages(Create(handler).PrintToPDF(Records("A", "B"), new PrintParameters()));

            Assert.Equal(pages, text.Count);
            string all = string.Concat(text);
            foreach (string value in new[] { "Payer A", "Recipient B", "000-00-000B", "1234.50", "(7)" })
            {
                Assert.Equal(hasFields, all.Contains(value));
            }
        }

        [Theory]
        [MemberData(nameof(Handlers))]
        public void Print_SendsEachPageToThePrinter(Type handler, int pages, bool hasFields)
        {
            Create(handler).Print(Records("A", "B"), new PrintParameters { PrintType = PrintParameters.PrintTypeEnum.Printer });

            // Each printed page is expected to become one job file.
            string[] jobs = Directory.GetFiles(printerDir);
            Assert.Equal(pages, jobs.Length);
            // "%PDF" is the header every PDF file starts with.
            Assert.All(jobs, job => Assert.StartsWith("%PDF", File.ReadAllText(job)));
            Assert.Equal(hasFields, Pages(jobs.Select(File.ReadAllBytes)).Any(page => page.Contains("Payer A")));
        }

        [Fact]
        public void SameRecipientPerPage_RepeatsEachRecipientInBothSlots()
        {
            // In this layout each record is expected to fill both slots of its own page, so two
            // records give two pages.
            PrintParameters parameters = new PrintParameters { FormKind = PrintParameters.FormKindEnum.SameRecipientPerPage };
            parameters.DefaultData.Add(new FieldData { Name = "Note1", Value = "First note" });
            parameters.DefaultData.Add(new FieldData { Name = "Note2", Value = "Second note" });

            List<string> text = Pages(new Print_5141_LRB_1099R_2023_OUTPUT().PrintToPDF(Records("A", "B"), parameters));

            Assert.Equal(2, text.Count);
            // Two distinct text matrices show that both slots are filled, rather than one slot
            // written twice.
            Assert.Equal(2, Positions(text[0], "Payer A").Distinct().Count());
            Assert.DoesNotContain("Payer B", text[0]);
            Assert.Equal(2, Positions(text[1], "Payer B").Distinct().Count());
            Assert.All(text, page => Assert.Contains("First note", page));
            Assert.All(text, page => Assert.Contains("Second note", page));
        }

        [Fact]
        public void Mixed_FillsSlotsInOrderAndAddsDefaultsOfFilledSlots()
        {
            PrintParameters parameters = new PrintParameters();
            parameters.DefaultData.Add(new FieldData { Name = "Note1", Value = "First note" });
            parameters.DefaultData.Add(new FieldData { Name = "Note2", Value = "Second note" });

            // Three records on a two-slot page: A and B fill page 1, and C starts page 2 in slot
            // 1. Note2 belongs with slot 2, which is filled only on page 1, so it must be missing
            // from page 2.
            List<string> text = Pages(new Print_5143_LRD1_1099R_2023_OUTPUT().PrintToPDF(Records("A", "B", "C"), parameters));

            Assert.Equal(2, text.Count);
            Assert.NotEqual(Positions(text[0], "Payer A"), Positions(text[0], "Payer B"));
            // Equal matrix lists mean C is drawn exactly where A was.
            Assert.Equal(Positions(text[0], "Payer A"), Positions(text[1], "Payer C"));
            Assert.Contains("Second note", text[0]);
            Assert.Contains("First note", text[1]);
            Assert.DoesNotContain("Second note", text[1]);
        }

        [Fact]
        public void SameRecipientPerPage_OnABackerWithNoSlots_GivesEmptyPages()
        {
            // The backer template has no slots, so each record still gives a page, but nothing is
            // written on it, not even the defaults.
            PrintParameters parameters = new PrintParameters { FormKind = PrintParameters.FormKindEnum.SameRecipientPerPage };
            parameters.DefaultData.Add(new FieldData { Name = "Note1", Value = "First note" });

            List<string> text = Pages(new Print_5142_LRC_1099R_2023_Backer().PrintToPDF(Records("A", "B"), parameters));

            Assert.Equal(2, text.Count);
            Assert.All(text, page => Assert.DoesNotContain("Payer", page));
            Assert.All(text, page => Assert.DoesNotContain("First note", page));
        }

        [Fact]
        public void IsDraft_MarksEveryPage()
        {
            List<string> text = Pages(new Print_5141_LRB_1099R_2023_FrVwng().PrintToPDF(Records("A", "B"), new PrintParameters { IsDraft = true }));

            Assert.All(text, page => Assert.Contains("(DRAFT)", page));
        }

        [Fact]
        public void PrinterOutput_LeavesTheTemplateOut()
        {
            // The template's own text shows up only when its page is drawn, and Generate leaves
            // that page out for printer output.
            Print_1099_R_2023_Copy2_FrVwing handler = new Print_1099_R_2023_Copy2_FrVwing();
            string forPdf = Pages(handler.PrintToPDF(Records("A"), new PrintParameters()))[0];
            string forPrinter = Pages(handler.PrintToPDF(Records("A"), new PrintParameters { PrintType = PrintParameters.PrintTypeEnum.Printer }))[0];

            Assert.Contains("1099-R-2023-Copy2-FrVwing", forPdf);
            Assert.DoesNotContain("1099-R-2023-Copy2-FrVwing", forPrinter);
            Assert.Contains("Payer A", forPrinter);
        }

        [Fact]
        public void Print_MovesAndScalesThePage()
        {
            // For a 612 by 792 point page, (612 + 306) / 612 = 1.5 and (792 + 396) / 792 = 1.5.
            // The moved copy should therefore draw the page with the matrix 1.5 0 0 1.5 10 -20.
            PrintParameters parameters = new PrintParameters
            {
                PrintType = PrintParameters.PrintTypeEnum.Printer,
                PrePrintedOffset = new PointF(10, -20),
                PrePrintedSizeOffset = new SizeF(306, 396),
            };

            new Print_5142_LRC_1099R_2023_FrVwng().Print(Records("A"), parameters);

            // job-1.pdf is the name the first print job is expected to get.
            string page = Pages(new[] { File.ReadAllBytes(Path.Combine(printerDir, "job-1.pdf")) })[0];
            Assert.Contains("1.5 0 0 1.5 10 -20 cm", page);
        }

        [Fact]
        public void Render_DeletesPrintedFilesAndThrowsWhenLpFails()
        {
            List<string> files = PageFiles(2);
            // Render deletes each input file in its finally block, so none of the files may exist
            // afterwards.
            new Render(files, PointF.Empty, SizeF.Empty).PrintPdf();

            Assert.Equal(2, Directory.GetFiles(printerDir).Length);
            Assert.All(files, file => Assert.False(File.Exists(file)));

            // /dev/null is not a directory, so the print command is expected to fail with ENOTDIR.
            // Render turns the nonzero exit code and stderr into an Exception. The printerDir
            // field is unchanged, so Dispose still cleans up the first directory.
            Environment.SetEnvironmentVariable("STUB_PRINTER_DIR", "/dev/null/printer");
            Exception error = Assert.Throws<Exception>(() => new Render(PageFiles(1), PointF.Empty, SizeF.Empty).PrintPdf());
            Assert.Contains("Not a directory", error.Message);
        }

        [Fact]
        public void OnlyI_1099_R_RecordsArePrinted()
        {
            Print_5143_LRD1_1099R_2023_FrVwng handler = new Print_5143_LRD1_1099R_2023_FrVwng();
            // Objects that are not I_1099_R are passed over; with no record left, both calls
            // throw. Adding one record gives one page.
            List<object> others = new List<object> { "Payer X", 42 };

            Assert.Equal("No printable forms found", Assert.Throws<Exception>(() => handler.PrintToPDF(others, new PrintParameters())).Message);
            Assert.Equal("No printable forms found", Assert.Throws<Exception>(() => handler.Print(others, new PrintParameters())).Message);
            others.AddRange(Records("A"));
            Assert.Single(Pages(handler.PrintToPDF(others, new PrintParameters())));
        }

        private static IPrint Create(Type handler)
        {
            // Every handler needs a public parameterless constructor.
            return (IPrint)Activator.CreateInstance(handler);
        }

        private static List<object> Records(params string[] names)
        {
            // Each name gives its own payer, recipient and TIN ending; the amounts are the same
            // for every record. The cast is needed because IPrint takes a List<object>.
            return names.Select(name => (object)new _1099_R
            {
                PayerName = "Payer " + name,
                RecipientName = "Recipient " + name,
                RecipientTIN = "000-00-000" + name,
                DistributionCode = "7",
                GrossDistribution = 1234.5m,
                TaxableAmount = 1000m,
                FederalIncomeTaxWithheld = 200m,
            }).ToList();
        }

        private static List<string> PageFiles(int count)
        {
            // Empty field lists still give one page each, because Generate sets PageEmpty to
            // false.
            Stream template = typeof(Generate).Assembly.GetManifestResourceStream(Print_5141_LRB_1099R_2023_Backer.RESOURCE_NAME);
            Generate generate = new Generate(template, false, false);
            for (int i = 0; i < count; i++)
            {
                generate.ApplyDataToPage(new List<FieldData>());
            }
            return generate.SaveToFiles();
        }

        private static List<string> Pages(Stream pdf)
        {
            // The cast works only when the handler returns a MemoryStream; any other stream throws
            // InvalidCastException.
            return Pages(new[] { ((MemoryStream)pdf).ToArray() });
        }

        /// <summary>
        /// The content of each page of the PDFs, with the content of the templates it draws.
        /// </summary>
        private static List<string> Pages(IEnumerable<byte[]> pdfs)
        {
            List<string> pages = new List<string>();
            foreach (byte[] pdf in pdfs)
            {
                PdfReader reader = new PdfReader(pdf);
                for (int page = 1; page <= reader.NumberOfPages; page++)
                {
                    // Latin-1 maps each byte to exactly one char, so every byte of the content
                    // survives and string literals can be searched.
                    StringBuilder text = new StringBuilder(Encoding.Latin1.GetString(reader.GetPageContent(page)));
                    // Imported pages, such as the template or the page that Render moves, are
                    // drawn as form XObjects, so their content lies outside the page stream. Only
                    // the page's own XObjects are read, not any they draw in turn.
                    PdfDictionary xObjects = reader.GetPageN(page).GetAsDict(PdfName.Resources).GetAsDict(PdfName.Xobject);
                    // A page that draws no XObjects has no such dictionary, so an empty key list
                    // is used.
                    foreach (PdfName name in xObjects?.Keys ?? new List<PdfName>())
                    {
                        // GetStreamBytes returns the decoded stream, so filtered streams can be
                        // searched too.
                        text.Append(Encoding.Latin1.GetString(PdfReader.GetStreamBytes((PrStream)PdfReader.GetPdfObject(xObjects.Get(name)))));
                    }
                    pages.Add(text.ToString());
                }
            }
            return pages;
        }

        /// <summary>
        /// The text matrix of each place where a page shows value.
        /// </summary>
        private static List<string> Positions(string page, string value)
        {
            // For content such as "1 0 0 1 38 700 Tm (Payer A)Tj", this returns "1 0 0 1 38 700".
            // A newline is not in the character class, so the match starts on the line that holds
            // Tm.
            return Regex.Matches(page, @"([-\d. ]+) Tm\s*\(" + Regex.Escape(value) + @"\)").Select(match => match.Groups[1].Value.Trim()).ToList();
        }
    }
}
