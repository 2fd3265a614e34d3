// Stand-in for the host program's own FireFormData assembly, which can't be had here:
// only the members that the plug-in and a host call.
using System.Collections.Generic;
using System.Globalization;
using FireFormInterfaces;
using FireFormInterfaces.Forms2023;

namespace FireFormData.Forms2023
{
    public class _1099_R : I_1099_R
    {
        public string PayerName { get; set; }
        public string RecipientName { get; set; }
        public string RecipientTIN { get; set; }
        /// <summary>Box 7.</summary>
        public string DistributionCode { get; set; }
        /// <summary>Box 1.</summary>
        public decimal GrossDistribution { get; set; }
        /// <summary>Box 2a.</summary>
        public decimal TaxableAmount { get; set; }
        /// <summary>Box 4.</summary>
        public decimal FederalIncomeTaxWithheld { get; set; }

        /// <summary>
        /// One field per property. The names end in "#", where the print handler appends the
        /// form's slot on the page.
        /// </summary>
        public List<FieldData> ToFieldData()
        {
            return new List<FieldData>
            {
                new FieldData { Name = "Payer#", Value = PayerName },
                new FieldData { Name = "Recipient#", Value = RecipientName },
                new FieldData { Name = "RecipientTIN#", Value = RecipientTIN },
                new FieldData { Name = "Box7#", Value = DistributionCode },
                new FieldData { Name = "Box1#", Value = Amount(GrossDistribution) },
                new FieldData { Name = "Box2a#", Value = Amount(TaxableAmount) },
                new FieldData { Name = "Box4#", Value = Amount(FederalIncomeTaxWithheld) },
            };
        }

        private static string Amount(decimal value)
        {
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }
    }
}
