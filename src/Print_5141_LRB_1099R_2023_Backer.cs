/*
 * Fills an embedded 1099-R backer PDF template with form data, then returns it as an in-memory
 * stream or sends it to a printer. Both entry points filter the input to I_1099_R items and throw
 * when none remain. They turn each form into a FieldData list, group the lists into pages with
 * FillFormsData, and apply each page to a Generate instance opened on the RESOURCE_NAME resource.
 * FORMS_PER_PAGE is 0. As a result, same-recipient mode produces only empty page lists, while the
 * other mode still gives each recipient its own page.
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
    [Print("5141_LRB-1099R-2023-Backer.pdf")]
    public class Print_5141_LRB_1099R_2023_Backer : IPrint
    {
        /// <summary>
        /// Name of the embedded PDF template. If the assembly has no manifest resource of this
        /// name, GetManifestResourceStream returns null.
        /// </summary>
        public const string RESOURCE_NAME = "3cf4495a-c9e5-4c2b-9130-d077c0a0ef92";
        /// <summary>
        /// As numberOfFormsPerPage, this 0 means the copy loop of same-recipient mode never runs,
        /// and the page-close test in the other mode passes after each recipient.
        /// </summary>
        public const int FORMS_PER_PAGE = 0;

        public List<I_1099_R> ExtractOperableItems(List<object> objects)
        {
            Type type = typeof(I_1099_R);
            // Only items whose runtime type implements I_1099_R pass, in their input order; a null
            // item throws on GetType.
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

            // Draft marking and printer output are decided once for the whole document. The third
            // argument is true only for printer output.
            Generate pdf = new Generate(myStream, parameters.IsDraft, parameters.PrintType == PrintParameters.PrintTypeEnum.Printer);

            foreach (List<FieldData> fieldData in adjustedFormData)
            {
                // One call per page list, including the empty lists produced in same-recipient
                // mode.
                pdf.ApplyDataToPage(fieldData);
            }

            // Step #4 Save form to stream.
            string tempFile = Path.GetTempFileName();
            pdf.Save(tempFile);

            // Reading all bytes before deleting the temporary file leaves the returned stream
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

            Generate pdf = new Generate(myStream, parameters.IsDraft, parameters.PrintType==PrintParameters.PrintTypeEnum.Printer);

            foreach (List<FieldData> fieldData in adjustedFormData)
            {
                pdf.ApplyDataToPage(fieldData);
            }

            // Step #4 Save form to temp location and print it.
            List<String> path = pdf.SaveToFiles();
            // The pre-printed offsets pass unchanged to Render, along with every path from
            // SaveToFiles.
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
            // Each inner list holds one page's fields. Same-recipient mode gives each recipient
            // one page of numberOfFormsPerPage copies. The other mode puts recipients into
            // numbered slots and starts a new page once the slot count is reached.
            List<List<FieldData>> result = new List<List<FieldData>>();
            if (sameRecipientPerPage)
            {
                foreach (List<FieldData> recipData in data)
                {
                    List<FieldData> items = new List<FieldData>();
                    // At 0 per page the test 1 <= 0 fails at once. Items stays empty, defaultData
                    // is not read, and each recipient adds an empty page list.
                    for (int formNo = 1; formNo <= numberOfFormsPerPage; formNo++)
                    {
                        foreach (FieldData f in recipData)
                        {
                            FieldData field = f.Clone();
                            // Names containing '#' take the copy number as a suffix; for example,
                            // 'A#' in copy 1 becomes 'A#1'.
                            if (field.Name.Contains("#"))
                            {
                                field.Name = field.Name + formNo;
                            }

                            items.Add(field);
                        }

                        // Defaults are appended in full after each copy, not filtered by copy
                        // number.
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
                // formNo counts the slot on the page under construction, starting at 1, and
                // constructingData gathers that page's fields.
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
                        // A default field joins only if its name ends with the slot number, so
                        // slot 1 keeps 'P1' and skips 'P2'.
                        List<FieldData> defaultFields = defaultData.Where(q => q.Name.EndsWith(formNo.ToString()))
                                                                    .ToList();
                        constructingData.AddRange(defaultFields);
                    }
                    
                    // With 0 per page, 1 >= 0 holds for every recipient, so each recipient closes
                    // its own page with suffix 1. Resetting to 0 makes the increment below restart
                    // at slot 1.
                    if (formNo >= numberOfFormsPerPage)
                    {
                        result.Add(constructingData);
                        formNo = 0;
                        constructingData = new List<FieldData>();
                    }

                    formNo++;
                }

                // Adds a final page that stopped short of the slot count. At 0 per page every page
                // is already closed, so constructingData is empty here and nothing is added.
                if(constructingData.Count > 0)
                {
                    result.Add(constructingData);
                }
            }

            return result;
        }
    }
}
