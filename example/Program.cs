/*
 * Picks a print handler class out of the plug-in assembly by reflection and runs it on a job read
 * from JSON. Main keeps only the IPrint types tagged for form type "1099-R" and year 2023 that
 * name a template, then matches the first argument against that template file name. With a third
 * argument the handler's PDF stream is copied to that path; without one the handler prints. A
 * usage error, an unknown template or an exception from the handler gives exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using FireFormData.Forms2023;
using FireFormInterfaces;

namespace Example
{
    /// <summary>
    /// Does the host program's part: picks the plug-in's print handler for a template by its
    /// attributes and hands it the records of a job.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Shape of the job file. Keys are matched by exact case, and a key that is left out keeps
        /// its empty default.
        /// </summary>
        private class Job
        {
            public PrintParameters Parameters { get; set; } = new PrintParameters();
            public List<_1099_R> Forms { get; set; } = new List<_1099_R>();
        }

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <template> <job.json> [<out.pdf>]");
                return 1;
            }

            // The ?. on each attribute makes a type without that attribute compare as null, so it
            // is dropped.
            List<Type> handlers = Assembly.Load("LanviLor.Forms2023").GetTypes()
                .Where(t => typeof(IPrint).IsAssignableFrom(t)
                    && t.GetCustomAttribute<FormTypeAttribute>()?.FormType == "1099-R"
                    && t.GetCustomAttribute<FormYearAttribute>()?.Year == 2023
                    && t.GetCustomAttribute<PrintAttribute>() != null)
                .ToList();
            // The filter above guarantees a PrintAttribute here. The match is exact and
            // case-sensitive.
            Type handler = handlers.FirstOrDefault(t => t.GetCustomAttribute<PrintAttribute>().FileName == args[0]);
            if (handler == null)
            {
                Console.Error.WriteLine($"No print handler for {args[0]}. The templates are:");
                foreach (string name in handlers.Select(t => t.GetCustomAttribute<PrintAttribute>().FileName).OrderBy(n => n))
                {
                    Console.Error.WriteLine("  " + name);
                }
                return 1;
            }

            JsonSerializerOptions options = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };
            Job job = JsonSerializer.Deserialize<Job>(File.ReadAllText(args[1]), options);
            IPrint print = (IPrint)Activator.CreateInstance(handler);
            List<object> forms = job.Forms.Cast<object>().ToList();
            try
            {
                if (args.Length > 2)
                {
                    // The output file is created only after PrintToPDF returns, so a handler that
                    // throws leaves no file behind.
                    using (Stream pdf = print.PrintToPDF(forms, job.Parameters))
                    using (FileStream file = File.Create(args[2]))
                    {
                        pdf.CopyTo(file);
                    }
                    Console.WriteLine($"Wrote {args[2]}");
                }
                else
                {
                    print.Print(forms, job.Parameters);
                    Console.WriteLine("Sent to the printer");
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            return 0;
        }
    }
}
