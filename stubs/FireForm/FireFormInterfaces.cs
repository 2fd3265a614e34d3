// Stand-in for the host program's own FireFormInterfaces assembly, which can't be had here:
// only the members that the plug-in and a host call.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace FireFormInterfaces
{
    /// <summary>
    /// A print handler for one form template.
    /// </summary>
    public interface IPrint
    {
        Stream PrintToPDF(List<object> forms, PrintParameters parameters);
        void Print(List<object> forms, PrintParameters parameters);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class FormTypeAttribute : Attribute
    {
        public FormTypeAttribute(string formType)
        {
            FormType = formType;
        }

        public string FormType { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class FormYearAttribute : Attribute
    {
        public FormYearAttribute(int year)
        {
            Year = year;
        }

        public int Year { get; }
    }

    /// <summary>
    /// The template file name that a print handler fills.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PrintAttribute : Attribute
    {
        public PrintAttribute(string fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; }
    }

    /// <summary>
    /// One named value for a template's form field.
    /// </summary>
    public class FieldData
    {
        public string Name { get; set; }
        public string Value { get; set; }

        public FieldData Clone()
        {
            return new FieldData { Name = Name, Value = Value };
        }
    }

    public class PrintParameters
    {
        public enum FormKindEnum { Mixed, SameRecipientPerPage }

        public enum PrintTypeEnum { Pdf, Printer }

        public FormKindEnum FormKind { get; set; }
        public PrintTypeEnum PrintType { get; set; }
        public bool IsDraft { get; set; }
        public List<FieldData> DefaultData { get; set; } = new List<FieldData>();
        /// <summary>
        /// How far the printed page moves, in points (1/72 inch): x right, y up.
        /// </summary>
        public PointF PrePrintedOffset { get; set; }
        /// <summary>
        /// How much the printed page grows, in points (1/72 inch).
        /// </summary>
        public SizeF PrePrintedSizeOffset { get; set; }
    }
}

namespace FireFormInterfaces.Forms2023
{
    /// <summary>
    /// A 1099-R record.
    /// </summary>
    public interface I_1099_R
    {
    }
}
