/*
 * Puts 1099-R form data onto an embedded backer PDF template and returns it as a MemoryStream or
 * sends it to a printer. Both public methods keep only I_1099_R items and throw if there are none.
 * They convert each form with ToFieldData, split the lists into page lists with FillFormsData, and
 * apply each page to a Generate instance opened on the RESOURCE_NAME resource. Because
 * FORMS_PER_PAGE is 0, same-recipient mode yields an empty page list per recipient, while the
 * other mode gives every recipient a page of its own.
 */
using FireFormData.Forms2023;
using FireFormInterfaces;
using FireFormInterfaces.Forms2023;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace LanviLor.Forms2023
{
    [FormType("1099-R")]
    [FormYear(2023)]
    [Print("5142_LRC-1099R-2023-Backer.pdf")]
    public class Print_5142_LRC_1099R_2023_Backer : IPrint
    {
        /// <summary>
        /// Manifest resource holding the backer template. GetManifestResourceStream returns null
        /// when the assembly has no resource of this name.
        /// </summary>
        public const string RESOURCE_NAME = "c75cf26e-5f8a-4eaa-9fc0-a59233c9b433";
        /// <summary>
        /// Passed as numberOfFormsPerPage, 0 skips the copy loop in same-recipient mode and makes
        /// the other mode close a page after each recipient.
        /// </summary>
        public const int FORMS_PER_PAGE = 0;

        public List<I_1099_R> ExtractOperableItems(List<object> objects)
        {
            Type type = typeof(I_1099_R);
            // Filters to items whose runtime type implements I_1099_R, preserving input order. A
            // null item throws when GetType is called.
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

            // Draft marks and printer output apply to the whole document. The third argument is
            // true only for printer output.
            Generate pdf = new Generate(myStream, parameters.IsDraft, parameters.PrintType == PrintParameters.PrintTypeEnum.Printer);

            foreach (List<FieldData> fieldData in adjustedFormData)
            {
                // Each page list is applied in turn, empty ones included.
                pdf.ApplyDataToPage(fieldData);
            }

            // Step #4 Save form to stream.
            string tempFile = Path.GetTempFileName();
            pdf.Save(tempFile);

            // All bytes are read before the temporary file is removed, so the returned stream is
            // independent of that file.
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

            Generate pdf = new Generate(myStream, parameters.IsDraft, parameters.PrintType == PrintParameters.PrintTypeEnum.Printer);

            foreach (List<FieldData> fieldData in adjustedFormData)
            {
                pdf.ApplyDataToPage(fieldData);
            }

            // Step #4 Save form to temp location and print it.
            List<String> path = pdf.SaveToFiles();
            // Every path from SaveToFiles goes to Render, together with the two pre-printed
            // offsets as given.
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
            // One inner list per page. In same-recipient mode each recipient gets a page of
            // numberOfFormsPerPage copies. In the other mode recipients fill numbered slots and a
            // page closes when the slot count is met.
            List<List<FieldData>> result = new List<List<FieldData>>();
            if (sameRecipientPerPage)
            {
                foreach (List<FieldData> recipData in data)
                {
                    List<FieldData> items = new List<FieldData>();
                    // With 0 per page the condition 1 <= 0 is false from the start. Items stays
                    // empty, defaultData is never read, and each recipient contributes an empty
                    // page list.
                    for (int formNo = 1; formNo <= numberOfFormsPerPage; formNo++)
                    {
                        foreach (FieldData f in recipData)
                        {
                            FieldData field = f.Clone();
                            // A '#' in the name means the copy number is appended; for example,
                            // 'A#' in copy 1 becomes 'A#1'.
                            if (field.Name.Contains("#"))
                            {
                                field.Name = field.Name + formNo;
                            }

                            items.Add(field);
                        }

                        // The whole defaultData list is added after each copy, with no filtering
                        // by copy number.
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
                // formNo is the slot on the page being assembled, starting at 1; constructingData
                // collects that page's fields.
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
                        // Only defaults whose names end in the slot number are added, so in slot 1
                        // 'P1' is taken and 'P2' is not.
                        List<FieldData> defaultFields = defaultData.Where(q => q.Name.EndsWith(formNo.ToString()))
                                                                    .ToList();
                        constructingData.AddRange(defaultFields);
                    }
                    
                    // At 0 per page, 1 >= 0 is true for every recipient, so each recipient ends
                    // its own page with suffix 1. Setting formNo to 0 lets the increment below
                    // return to slot 1.
                    if (formNo >= numberOfFormsPerPage)
                    {
                        result.Add(constructingData);
                        formNo = 0;
                        constructingData = new List<FieldData>();
                    }

                    formNo++;
                }

                // Adds a page that never reached the slot count. At 0 per page each page has
                // already been closed, so constructingData is empty here and nothing is added.
                if(constructingData.Count > 0)
                {
                    result.Add(constructingData);
                }
            }

            return result;
        }
    }
}
