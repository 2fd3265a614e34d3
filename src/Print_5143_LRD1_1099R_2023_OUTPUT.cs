/*
 * Produces filled 1099-R pages from an embedded template with two form slots per page, delivered
 * either as an in-memory PDF stream or to a printer. PrintToPDF and Print follow one route. The
 * 1099-R items are taken from the object list and each is converted to field data. FillFormsData
 * pairs those lists onto pages and numbers "#" fields by slot. Generate, opened on the template,
 * receives one page at a time. The two methods part only at output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using FireFormInterfaces;
using LanviLor;
using FireFormInterfaces.Forms2023;
using FireFormData.Forms2023;

namespace LanviLor.Forms2023
{
    [FormType("1099-R")]
    [FormYear(2023)]
    [Print("5143_LRD1-1099R-2023-OUTPUT.pdf")]
    public class Print_5143_LRD1_1099R_2023_OUTPUT: IPrint
    {
        /// <summary>
        /// Manifest resource name of the two-slot template. GetManifestResourceStream gives null if
        /// the executing assembly embeds no such resource.
        /// </summary>
        public const string RESOURCE_NAME = "8d1da236-5183-48e1-a4af-8256266e5cfb";
        /// <summary>
        /// Sets two slots per page. This drives the 1 or 2 suffix on "#" field names and how many
        /// forms FillFormsData puts on one page.
        /// </summary>
        public const int FORMS_PER_PAGE = 2;
        /// <summary>
        /// Filters the list by runtime type, keeping objects that are or implement I_1099_R in
        /// their original order. A null entry throws on GetType.
        /// </summary>
        public List<I_1099_R> ExtractOperableItems(List<Object> objects)
        {
            Type type = typeof(I_1099_R);
            List<I_1099_R> forms = objects.Where(q => type.IsAssignableFrom(q.GetType()))
                .Select(q=>(I_1099_R)q).ToList();
            return forms;
        }
        public Stream PrintToPDF(List<Object> forms, PrintParameters parameters)
        {
            List<I_1099_R> printableForms = ExtractOperableItems(forms);
            if (printableForms.Count == 0)
            {
                throw new Exception("No printable forms found");
            }
            List<List<FieldData>> fieldsToPDF = new List<List<FieldData>>();
            foreach (I_1099_R f in printableForms)
            {
                // ToFieldData is called on the result of an as cast, which is null for any
                // I_1099_R other than a _1099_R.
                _1099_R form = f as _1099_R;
                List<FieldData> data = form.ToFieldData();
                fieldsToPDF.Add(data);
            }
            List<List<FieldData>> documents = FillFormsData(fieldsToPDF, FORMS_PER_PAGE, parameters.FormKind == PrintParameters.FormKindEnum.SameRecipientPerPage, parameters.DefaultData);
            Assembly assembly = Assembly.GetExecutingAssembly();

            Stream formStream = assembly.GetManifestResourceStream(RESOURCE_NAME);
            Generate generatePDF = new Generate(formStream, parameters.IsDraft, parameters.PrintType == PrintParameters.PrintTypeEnum.Printer);

            foreach (var page in documents)
            {
                generatePDF.ApplyDataToPage(page);
            }

            string tempFilePath = Path.GetTempFileName();
            generatePDF.Save(tempFilePath);
            // The saved PDF bytes are loaded into a MemoryStream and the temp file is deleted. The
            // stream returned to the caller reads from the beginning.
            MemoryStream stream = new MemoryStream(File.ReadAllBytes(tempFilePath));
            stream.Position = 0;
            File.Delete(tempFilePath);
            return stream;
        }
        public void Print(List<Object> forms, PrintParameters parameters)
        {
            List<I_1099_R> printableForms = ExtractOperableItems(forms);
            if (printableForms.Count == 0)
            {
                throw new Exception("No printable forms found");
            }
            List<List<FieldData>> fieldsToPDF = new List<List<FieldData>>();
            foreach (I_1099_R f in printableForms)
            {
                _1099_R form = f as _1099_R;
                List<FieldData> data = form.ToFieldData();
                fieldsToPDF.Add(data);
            }
            List<List<FieldData>> documents = FillFormsData(fieldsToPDF, FORMS_PER_PAGE, parameters.FormKind == PrintParameters.FormKindEnum.SameRecipientPerPage, parameters.DefaultData);
            Assembly assembly = Assembly.GetExecutingAssembly();

            Stream formStream = assembly.GetManifestResourceStream(RESOURCE_NAME);
            Generate generatePDF = new Generate(formStream, parameters.IsDraft, parameters.PrintType == PrintParameters.PrintTypeEnum.Printer);
   
            foreach (var page in documents)
            {
                generatePDF.ApplyDataToPage(page);
            }

            // SaveToFiles returns the paths that Render prints, using the pre-printed offset and
            // size offset taken from the parameters.
            List<string> files = generatePDF.SaveToFiles();
            Render render = new Render(files, parameters.PrePrintedOffset, parameters.PrePrintedSizeOffset);
            render.PrintPdf();
        }
        private List<List<FieldData>> FillFormsData(List<List<FieldData>> data, int numberOfFormsPerPage, bool sameRecipientPerPage, List<FieldData> defaultData)
        {
            List<List<FieldData>> docPerPage = new List<List<FieldData>>();
            // Same-recipient mode gives every form its own page, with the form copied into both slots.
            if (sameRecipientPerPage)
            {
                foreach (List<FieldData> d in data)
                {
                    List<FieldData> doc = new List<FieldData>();
                    // With two slots the same form is written twice, as "X#1" and "X#2". All of
                    // defaultData is added after each copy, so every default object appears twice
                    // on the page.
                    for (int i = 1; i <= numberOfFormsPerPage; i++)
                    {
                        foreach (FieldData fde in d)
                        {
                            // The suffix is written to a clone, leaving the caller's original
                            // field names unchanged for the second copy.
                            FieldData f = fde.Clone();
                            if (f.Name.Contains("#"))
                                f.Name = $"{f.Name}{i}";
                            doc.Add(f);
                        }
                        if (defaultData.Count > 0)
                            doc.AddRange(defaultData);
                    }
                    docPerPage.Add(doc);
                }
            }
            else
            {
                int formNo = 1;
                List<FieldData> doc = new List<FieldData>();
                foreach (List<FieldData> d in data)
                {
                    foreach (FieldData fde in d)
                    {
                        FieldData f = fde.Clone();
                        if (f.Name.Contains("#"))
                            f.Name = $"{f.Name}{formNo}";
                        doc.Add(f);
                    }
                    if (defaultData.Count > 0)
                    {
                        //append defaults to appropriate form page
                        List<FieldData> defaults = defaultData.Where(q => q.Name.EndsWith(formNo.ToString())).ToList();
                        // Defaults are picked by the slot number at the end of their name. Slot 2
                        // takes "Y2" or "Y12"; slot 1 takes names ending in "1".
                        doc.AddRange(defaults);
                    }
                    // After the second form the page is complete. formNo drops to 0 so the
                    // increment restarts it at 1 for the next page.
                    if (formNo >= numberOfFormsPerPage)
                    {
                        docPerPage.Add(doc);
                        formNo = 0;
                        doc = new List<FieldData>();
                    }
                    formNo++;
                }
                // An odd count of forms leaves the last one here, e.g. with five forms, form 5
                // forms page 3 alone in slot 1.
                if (doc.Count > 0)
                {
                    docPerPage.Add(doc);
                }
            }
            return docPerPage;
        }
    }

}
