/*
 * Fills an embedded 1099-R PDF template with form data, then either returns the result as an
 * in-memory stream or sends it to a printer. PrintToPDF and Print follow the same path.
 * ExtractOperableItems filters the input and an empty match throws. Each form becomes a FieldData
 * list through ToFieldData, and FillFormsData groups those lists into one list per page. Each page
 * list is applied to a Generate instance opened on the RESOURCE_NAME resource. PrintToPDF then
 * copies the saved PDF through a temporary file into a MemoryStream, while Print passes the files
 * from SaveToFiles to Render.
 */
using FireFormInterfaces;
using FireFormInterfaces.Forms2023;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using FireFormData.Forms2023;

namespace LanviLor.Forms2023
{
    [FormType("1099-R")]
    [FormYear(2023)]
    [Print("1099-R-2023-Copy2-FrVwing.pdf")]
    public class Print_1099_R_2023_Copy2_FrVwing : IPrint
    {
        /// <summary>
        /// Manifest resource name of the PDF template. GetManifestResourceStream returns null if
        /// the assembly holds no resource under this name.
        /// </summary>
        public const string RESOURCE_NAME = "cc330c00-52de-403c-b4a9-d764f2447c0e";
        /// <summary>
        /// Passed to FillFormsData as numberOfFormsPerPage. At 1, each page holds exactly one
        /// recipient and every '#' suffix is 1, in either grouping mode.
        /// </summary>
        public const int FORMS_PER_PAGE = 1;

        public List<I_1099_R> ExtractOperableItems(List<object> objects)
        {
            Type type = typeof(I_1099_R);
            // Keeps, in input order, only items whose runtime type implements I_1099_R. GetType is
            // called on each item, so a null entry throws.
            List<I_1099_R> forms = objects.Where(q => type.IsAssignableFrom(q.GetType()))  
                                          .Select(q => (I_1099_R)q).ToList();
 
            return forms;
        }

        public Stream PrintToPDF(List<object> forms, PrintParameters parameters)
        {
            List<I_1099_R> formsToPrint = ExtractOperableItems(forms);
            if (formsToPrint.Count==0)
            {
                throw (new Exception("No printable forms found"));
            }
            // Step #1: Convert the filed data to the standard type.
            List<List<FieldData>> fieldDatas = new List<List<FieldData>>();
            foreach (I_1099_R f in formsToPrint)
            {
                _1099_R castedForm = f as _1099_R;
                List<FieldData> fieldData = castedForm.ToFieldData();
                fieldDatas.Add(fieldData);
            }

            // Step #2: Load form data
            List<List<FieldData>> adjustedFormData = FillFormsData(fieldDatas, FORMS_PER_PAGE, parameters.FormKind == PrintParameters.FormKindEnum.SameRecipientPerPage, parameters.DefaultData);

            // Step #3: Load PDF with the size and data
            Assembly myAssembly = Assembly.GetExecutingAssembly();
            Stream myStream = myAssembly.GetManifestResourceStream(RESOURCE_NAME);

            // Draft marks and printer output are set for the whole document. The third argument is
            // true only for printer output.
            Generate pdf = new Generate(myStream, parameters.IsDraft, parameters.PrintType == PrintParameters.PrintTypeEnum.Printer);

            foreach (List<FieldData> fieldData in adjustedFormData)
            {
                // Each inner list from FillFormsData becomes one page.
                pdf.ApplyDataToPage(fieldData);
            }

            // Step #4 Save form to stream.
            string tempFile = Path.GetTempFileName();
            pdf.Save(tempFile);

            // The PDF is read fully into memory before the temporary file is deleted, so the
            // returned stream does not depend on the file.
            MemoryStream stream = new MemoryStream(File.ReadAllBytes(tempFile));
            stream.Position = 0;
            File.Delete(tempFile);
            return stream;
        }

        public void Print(List<object> forms, PrintParameters parameters)
        {
            List<I_1099_R> formsToPrint = ExtractOperableItems(forms);
            if (formsToPrint.Count == 0)
            {
                throw (new Exception("No printable forms found"));
            }

            // Step #1: Convert the filed data to the standard type.
            List<List<FieldData>> fieldDatas = new List<List<FieldData>>();
            foreach (I_1099_R f in formsToPrint)
            {
                _1099_R castedForm = f as _1099_R;
                List<FieldData> fieldData = castedForm.ToFieldData();
                fieldDatas.Add(fieldData);
            }

            // Step #2: Load form data
            List<List<FieldData>> adjustedFormData = FillFormsData(fieldDatas, FORMS_PER_PAGE, parameters.FormKind == PrintParameters.FormKindEnum.SameRecipientPerPage, parameters.DefaultData);

            // Step #3: Load PDF with the size and data
            Assembly myAssembly = Assembly.GetExecutingAssembly();
            Stream myStream = myAssembly.GetManifestResourceStream(RESOURCE_NAME);

            Generate pdf = new Generate(myStream, parameters.IsDraft, parameters.PrintType==PrintParameters.PrintTypeEnum.Printer);

            foreach (List<FieldData> fieldData in adjustedFormData)
            {
                pdf.ApplyDataToPage(fieldData);
            }

            // Step #4 Save form to temp location and print it.
            List<String> path = pdf.SaveToFiles();
            // Render gets every path SaveToFiles returned, plus the two pre-printed offsets
            // unchanged.
            var render = new Render(path, parameters.PrePrintedOffset, parameters.PrePrintedSizeOffset);
            render.PrintPdf();
        }

        /// <summary>
        /// Fills recipient data based on the number of recipient per form and the number of form per page.
        /// </summary>
        /// <param name="data">List of recipient data</param>
        /// <param name="numberOfFormsPerPage">Number of form on a page</param>
        /// <param name="sameRecipientPerPage">True when need to print the same recipient, otherwise - false.</param>
        /// <returns>Collection of form/page data</returns>
        private List<List<FieldData>> FillFormsData(List<List<FieldData>> data, int numberOfFormsPerPage, bool sameRecipientPerPage, List<FieldData> defaultData)
        {
            // Each inner list of the result is one page. In same-recipient mode each recipient
            // gets a page of numberOfFormsPerPage numbered copies. Otherwise recipients take
            // numbered slots in turn, and a page closes when the slot count is reached.
            List<List<FieldData>> result = new List<List<FieldData>>();
            if (sameRecipientPerPage)
            {
                foreach (List<FieldData> recipData in data)
                {
                    List<FieldData> items = new List<FieldData>();
                    for (int formNo = 1; formNo <= numberOfFormsPerPage; formNo++)
                    {
                        foreach (FieldData f in recipData)
                        {
                            FieldData field = f.Clone();
                            // A name containing '#' gets the copy number appended, so two copies
                            // of 'A#' become 'A#1' and 'A#2'.
                            if (field.Name.Contains("#"))
                            {
                                field.Name = field.Name + formNo;
                            }

                            items.Add(field);
                        }

                        // The full defaultData list follows every copy without filtering, so at
                        // one copy per page each default field appears once.
                        if (defaultData.Count > 0)
                        {
                            items.AddRange(defaultData);
                        }
                    }
                    result.Add(items);
                }
            }
            else 
            {
                // formNo is the slot being filled on the current page, counted from 1;
                // constructingData holds that page's fields.
                int formNo = 1;
                List<FieldData> constructingData = new List<FieldData>();
                foreach (List<FieldData> recipData in data)
                {
                    foreach (FieldData f in recipData)
                    {
                        FieldData field = f.Clone();
                        if (field.Name.Contains("#"))
                        {
                            field.Name = field.Name + formNo;
                        }

                        constructingData.Add(field);
                    }

                    if (defaultData.Count > 0)
                    {
                        // Only defaults whose names end with the slot number are added: in slot 1,
                        // 'P1' is kept and 'P2' is not.
                        List<FieldData> defaultFields = defaultData.Where(q => q.Name.EndsWith(formNo.ToString()))
                                                                    .ToList();
                        constructingData.AddRange(defaultFields);
                    }

                    // At one form per page this holds after every recipient, so each recipient
                    // gets its own page. Setting formNo to 0 lets the increment below start the
                    // next page at slot 1.
                    if (formNo >= numberOfFormsPerPage)
                    {
                        result.Add(constructingData);
                        formNo = 0;
                        constructingData = new List<FieldData>();
                    }

                    formNo++;
                }

                // A last page short of the slot count is still added: three recipients at two per
                // page give one page with slots 1 and 2 and one page with slot 1.
                if(constructingData.Count > 0)
                {
                    result.Add(constructingData);
                }
            }

            return result;
        }
    }
}
