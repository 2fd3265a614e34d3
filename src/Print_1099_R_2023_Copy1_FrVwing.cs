/*
 * Fills an embedded 1099-R PDF template from a mixed object list, then either returns the result
 * as a stream or prints it. PrintToPDF and Print share one path. ExtractOperableItems picks out
 * the 1099-R items and each becomes a field list. FillFormsData groups those lists into pages with
 * slot-numbered field names. A Generate built on the template applies each page in order. Only the
 * final output step differs between the two methods.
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
    [Print("1099-R-2023-Copy1-FrVwing.pdf")]
    public class Print_1099_R_2023_Copy1_FrVwing: IPrint
    {
        /// <summary>
        /// Name of the embedded template read by GetManifestResourceStream, which returns null when
        /// the executing assembly holds no resource of that name.
        /// </summary>
        public const string RESOURCE_NAME = "4d61d4e8-4ad0-41df-8ba7-18fe12b53998";
        public const int FORMS_PER_PAGE = 1;
        /// <summary>
        /// Keeps, in input order, every object whose runtime type is or implements I_1099_R, and
        /// drops the rest. A null entry throws, because GetType is called on it.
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
                // The as cast gives null for any I_1099_R that is not a _1099_R, so every
                // extracted item must be one for ToFieldData to run.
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

            // The saved PDF is read fully into memory and the temp file is deleted, so the
            // returned stream no longer depends on the file; reading starts at position 0.
            string tempFilePath = Path.GetTempFileName();
            generatePDF.Save(tempFilePath);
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

            // SaveToFiles yields file paths, which Render takes together with the pre-printed
            // offset and size offset from the parameters before printing.
            List<string> files = generatePDF.SaveToFiles();
            Render render = new Render(files, parameters.PrePrintedOffset, parameters.PrePrintedSizeOffset);
            render.PrintPdf();
        }
        private List<List<FieldData>> FillFormsData(List<List<FieldData>> data, int numberOfFormsPerPage, bool sameRecipientPerPage, List<FieldData> defaultData)
        {
            List<List<FieldData>> docPerPage = new List<List<FieldData>>();
            // Same-recipient mode gives every form its own page, with the form repeated in each slot.
            if (sameRecipientPerPage)
            {
                foreach (List<FieldData> d in data)
                {
                    List<FieldData> doc = new List<FieldData>();
                    // With one slot per page this loop runs once. A page therefore holds the
                    // form's fields, with "#" names suffixed 1, plus the whole defaultData list.
                    for (int i = 1; i <= numberOfFormsPerPage; i++)
                    {
                        foreach (FieldData fde in d)
                        {
                            // Cloning keeps the renamed copies separate from the caller's field
                            // objects. Defaults, by contrast, are added as the same objects rather
                            // than copies.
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
                        // Only defaults whose name ends in the slot number are taken. With one
                        // slot that means names ending in "1", such as "Y1" or "Y11".
                        doc.AddRange(defaults);
                    }
                    // A full page is closed and formNo is set to 0, so the increment below
                    // restarts it at 1. With one slot, every form closes its own page.
                    if (formNo >= numberOfFormsPerPage)
                    {
                        docPerPage.Add(doc);
                        formNo = 0;
                        doc = new List<FieldData>();
                    }
                    formNo++;
                }
                // Keeps a partly filled last page. With one slot per page, doc is always empty by
                // this point, so this adds nothing.
                if (doc.Count > 0)
                {
                    docPerPage.Add(doc);
                }
            }
            return docPerPage;
        }
    }

}
