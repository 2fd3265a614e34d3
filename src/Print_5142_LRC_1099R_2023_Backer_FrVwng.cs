/*
 * Turns 1099-R records into filled pages of a PDF template embedded in the assembly, and either
 * returns the result as an in-memory stream or sends it to printing. PrintToPDF and Print share
 * the same preparation. ExtractOperableItems keeps the 1099-R entries, each entry becomes a list
 * of field data, and FillFormsData groups those lists into pages. A Generate object built over the
 * template then takes the pages in order. After that, PrintToPDF saves and returns the bytes,
 * while Print hands the saved files to Render.
 */
using FireFormInterfaces;
using FireFormInterfaces.Forms2023;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;

namespace LanviLor.Forms2023
{
  /// <summary>
  /// The template opened at run time is the one named by RESOURCE_NAME, not the file name given in
  /// the Print attribute.
  /// </summary>
  [FormType("1099-R")]
  [FormYear(2023)]
  [Print("5142_LRC-1099R-2023-Backer-FrVwng.pdf")]
  public class Print_5142_LRC_1099R_2023_Backer_FrVwng : IPrint
  {
    /// <summary>
    /// Filters by runtime type and keeps the input order; anything that does not implement I_1099_R
    /// is dropped without an error.
    /// </summary>
    public List<I_1099_R> ExtractOperableItems(List<object> objects)
    {
      Type type = typeof(I_1099_R);
      List<I_1099_R> forms = (from q in objects
                                where type.IsAssignableFrom(q.GetType())
                                select (I_1099_R)q).ToList();
      return forms;
    }

    public const string RESOURCE_NAME = "7a96263d-f3ab-4278-b221-1cc0a38ba61c";

    /// <summary>
    /// With one slot per page, each recipient gets its own page in both layout modes, and every
    /// slot suffix is 1.
    /// </summary>
    public const int FORMS_PER_PAGE = 1;
    
    public Stream PrintToPDF(List<object> forms, PrintParameters parameters)
    {
      var printableForms = ExtractOperableItems(forms);

      if (printableForms.Count == 0)
      {
        throw new Exception("No printable forms found");
      }

      List<List<FieldData>> fieldDataList = new List<List<FieldData>>();
      foreach (var r in printableForms)
      {
        FireFormData.Forms2023._1099_R form1099R = (r as FireFormData.Forms2023._1099_R);
        var fields = form1099R.ToFieldData();
        fieldDataList.Add(fields);
      }

      // Only SameRecipientPerPage takes the repeat-per-slot branch; every other form kind stacks
      // recipients in the order received.
      var pages = FillFormsData(fieldDataList, FORMS_PER_PAGE, parameters.FormKind == PrintParameters.FormKindEnum.SameRecipientPerPage, parameters.DefaultData);

      var thisAssembly = Assembly.GetExecutingAssembly();
      var formStream = thisAssembly.GetManifestResourceStream(RESOURCE_NAME);

      Generate gen = new Generate(formStream, parameters.IsDraft, parameters.PrintType == PrintParameters.PrintTypeEnum.Printer);

      foreach(var pageData in pages)
      {
        gen.ApplyDataToPage(pageData);
      }

      var tmpFile = System.IO.Path.GetTempFileName();
      gen.Save(tmpFile);

      // The bytes are read into memory before the temporary file is deleted, so the returned
      // stream does not depend on the file.
      var strm = new MemoryStream(File.ReadAllBytes(tmpFile));
      strm.Position = 0;
      File.Delete(tmpFile);
      return strm;
    }

    public void Print(List<object> forms, PrintParameters parameters)
    {
      var printableForms = ExtractOperableItems(forms);

      if (printableForms.Count == 0)
      {
        throw new Exception("No printable forms found");
      }

      List<List<FieldData>> fieldDataList = new List<List<FieldData>>();
      foreach (var r in printableForms)
      {
        FireFormData.Forms2023._1099_R form1099R = (r as FireFormData.Forms2023._1099_R);
        var fields = form1099R.ToFieldData();
        fieldDataList.Add(fields);
      }

      var pages = FillFormsData(fieldDataList, FORMS_PER_PAGE, parameters.FormKind == PrintParameters.FormKindEnum.SameRecipientPerPage, parameters.DefaultData);

      var thisAssembly = Assembly.GetExecutingAssembly();
      var formStream = thisAssembly.GetManifestResourceStream(RESOURCE_NAME);

      Generate gen = new Generate(formStream, parameters.IsDraft, parameters.PrintType == PrintParameters.PrintTypeEnum.Printer);

      foreach(var pageData in pages)
      {
        gen.ApplyDataToPage(pageData);
      }

      var tmpFiles = gen.SaveToFiles();
      var render = new Render(tmpFiles,parameters.PrePrintedOffset,parameters.PrePrintedSizeOffset);
      render.PrintPdf();
    }

    /// <summary>
    /// Returns one field list per page. A name containing "#" gets the slot number appended, so
    /// "Amount#" in slot 1 becomes "Amount#1".
    /// </summary>
    private List<List<FieldData>> FillFormsData(List<List<FieldData>> data, int numberOfFormsPerPage, bool sameRecipientPerPage, List<FieldData> defaultData)
    {
      var result = new List<List<FieldData>>();
      // Same recipient per page: each form fills every slot of its own page, with all default fields
      // added once per slot.
      if (sameRecipientPerPage)
      {
        foreach (var list in data)
        {
          List<FieldData> listOfFieldData = new List<FieldData>();
          for (int j = 1; j <= numberOfFormsPerPage; j++)
          {
            foreach (FieldData fieldData in list)
            {
              var newInfo = fieldData.Clone();
              if (newInfo.Name.Contains("#"))
              {
                newInfo.Name += j; //Applies field to specific number of form for page.
              }
              listOfFieldData.Add(newInfo);
            }

            // Default fields are added as the same objects, without renaming.
            if (defaultData.Count > 0)
            {
              listOfFieldData.AddRange(defaultData);
            }
          }

          result.Add(listOfFieldData);
        }
      }
      else
      {
        //Each Form has a recipient. Recipient list stacked by order received.
        int formNo = 1;
        List<FieldData> listOfFieldData = new List<FieldData>();
        foreach (List<FieldData> fieldDataList in data)
        {
          foreach (FieldData fieldData in fieldDataList)
          {
            var newInfo = fieldData.Clone();
            if (newInfo.Name.Contains("#"))
            {
              newInfo.Name += formNo; //Applies field to specific number of form for page.
            }

            listOfFieldData.Add(newInfo);
          }

          if (defaultData.Count > 0)
          {
            // This is a plain suffix test, so for slot 1 both "X1" and "X11" are kept.
            var newDefaultData = defaultData.Where(q => q.Name.EndsWith(formNo.ToString())).ToList();
            listOfFieldData.AddRange(newDefaultData);
          }

          // Setting formNo to 0 lets the increment below restart it at 1; with one form per page,
          // every form closes its own page.
          if (formNo >= numberOfFormsPerPage)
          {
            result.Add(listOfFieldData);
            formNo = 0;
            listOfFieldData = new List<FieldData>();
          }
          formNo++;
        }

        // Adds a last, partly filled page; with one form per page the list is empty here, so
        // nothing is added.
        if (listOfFieldData.Count > 0)
        {
          result.Add(listOfFieldData);
        }
      }

      return result;
    }
    
  }
}
