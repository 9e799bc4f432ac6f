/*
 * Reads a JSON print request from the file named by the only command-line argument and prints its
 * text content through printer and print-job types loaded by reflection from assemblies in the
 * directory the request names. Main reports success as {"ok":true} on stdout with exit code 0, and
 * any failure as the exception text on stderr with exit code 2. Print registers an assembly
 * resolver and sets the current directory before loading the assemblies, builds a printer object
 * from the request, then runs the job's Print method on its own STA thread and rethrows any error
 * from it on the calling thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace SambaPrintBridge
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                // Exactly one argument is accepted; none or several fall through to the catch and
                // exit with code 2.
                if (args.Length != 1)
                {
                    throw new InvalidOperationException("Request file argument is required.");
                }

                // Raising MaxJsonLength stops the serializer's default length limit from rejecting
                // requests with large Content.
                var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var request = serializer.Deserialize<PrintBridgeRequest>(File.ReadAllText(args[0]));
                // A request that deserializes to null is treated as an error.
                if (request == null)
                {
                    throw new InvalidOperationException("Request file is empty.");
                }

                Print(request);
                Console.Out.WriteLine("{\"ok\":true}");
                return 0;
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception.ToString());
                return 2;
            }
        }

        private static void Print(PrintBridgeRequest request)
        {
            if (string.IsNullOrWhiteSpace(request.SambaDirectory) || !Directory.Exists(request.SambaDirectory))
            {
                throw new DirectoryNotFoundException("SambaPOS directory was not found.");
            }

            var sambaDirectory = Path.GetFullPath(request.SambaDirectory);
            var servicesDll = Path.Combine(sambaDirectory, "Samba.Services.dll");
            var domainDll = Path.Combine(sambaDirectory, "Samba.Domain.dll");
            if (!File.Exists(servicesDll) || !File.Exists(domainDll))
            {
                throw new FileNotFoundException("SambaPOS print DLL files were not found in the selected directory.");
            }

            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                var assemblyName = new AssemblyName(args.Name).Name + ".dll";
                var candidatePath = Path.Combine(sambaDirectory, assemblyName);
                return File.Exists(candidatePath) ? Assembly.LoadFrom(candidatePath) : null;
            };

            // Makes relative paths used after this point resolve against the print directory.
            Environment.CurrentDirectory = sambaDirectory;

            var domainAssembly = Assembly.LoadFrom(domainDll);
            var servicesAssembly = Assembly.LoadFrom(servicesDll);
            // Passing true makes GetType throw if the type is missing instead of returning null.
            var printerType = domainAssembly.GetType("Samba.Domain.Models.Settings.Printer", true);
            var cacheType = servicesAssembly.GetType("Samba.Services.Implementations.PrinterModule.PrintJobs.PrintJobCache", true);

            var printer = Activator.CreateInstance(printerType);
            SetProperty(printer, "Name", request.PrinterName);
            SetProperty(printer, "ShareName", request.ShareName);
            SetProperty(printer, "PrinterType", request.PrinterType);
            SetProperty(printer, "CodePage", request.CodePage);
            // A zero or negative width, including an omitted JSON field, becomes 42.
            SetProperty(printer, "CharsPerLine", request.CharsPerLine <= 0 ? 42 : request.CharsPerLine);
            SetProperty(printer, "PageHeight", request.PageHeight);
            // Null strings are replaced with empty strings before being assigned.
            SetProperty(printer, "CustomPrinterName", request.CustomPrinterName ?? string.Empty);
            SetProperty(printer, "CustomPrinterData", request.CustomPrinterData ?? string.Empty);
            SetProperty(printer, "CharReplacement", request.CharReplacement ?? string.Empty);

            var lines = SplitLines(request);
            // Selects the public constructor with four parameters whose first parameter's type has
            // the printer type's full name and whose last is string[]; types are compared by name
            // here, not by identity.
            var constructor = cacheType.GetConstructors(BindingFlags.Instance | BindingFlags.Public)
                .FirstOrDefault(candidate =>
                {
                    var parameters = candidate.GetParameters();
                    return parameters.Length == 4
                        && parameters[0].ParameterType.FullName == printerType.FullName
                        && parameters[3].ParameterType == typeof(string[]);
                });
            if (constructor == null)
            {
                // Lists each public constructor's parameter types so the error shows which
                // signatures were found.
                var constructors = string.Join("; ", cacheType.GetConstructors(BindingFlags.Instance | BindingFlags.Public)
                    .Select(candidate => string.Join(", ", candidate.GetParameters().Select(parameter => parameter.ParameterType.FullName))));
                throw new MissingMethodException("SambaPOS PrintJobCache string content constructor was not found. Constructors: " + constructors);
            }
            // The second and third constructor arguments are passed as null.
            var cache = constructor.Invoke(new[] { printer, null, null, lines });

            var printMethod = cacheType.GetMethod("Print", BindingFlags.Instance | BindingFlags.Public);
            if (printMethod == null)
            {
                throw new MissingMethodException("SambaPOS PrintJobCache.Print method was not found.");
            }

            // Written by the worker thread and read only after Join, so no locking is needed.
            Exception errorFromThread = null;
            var thread = new Thread(() =>
            {
                try
                {
                    printMethod.Invoke(cache, new object[] { null });
                }
                catch (TargetInvocationException exception)
                {
                    // Unwraps the reflection wrapper so the caller sees the exception Print
                    // actually raised.
                    errorFromThread = exception.InnerException ?? exception;
                }
                catch (Exception exception)
                {
                    errorFromThread = exception;
                }
            });
            // Apartment state must be set before Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();

            if (errorFromThread != null)
            {
                throw errorFromThread;
            }
        }

        private static string[] SplitLines(PrintBridgeRequest request)
        {
            // HTML normalization applies when PrinterType is 2 or the content contains a table,
            // div or html tag.
            var normalizeHtml = request.PrinterType == 2 || LooksLikeHtml(request.Content);
            // Trace: "a\r\n\r\n<div> <b>x</b> </div>\r" becomes "a\n\n<div> <b>x</b> </div>\n",
            // splits to ["a", "<div> <b>x</b> </div>"], and with the div tag found ends as ["a",
            // "<div><b>x</b></div>"]; blank lines and whitespace-only lines are dropped.
            return (request.Content ?? string.Empty)
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => normalizeHtml ? NormalizeHtmlPrinterLine(line) : line)
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .ToArray();
        }

        private static bool LooksLikeHtml(string content)
        {
            if (string.IsNullOrWhiteSpace(content)) return false;
            return content.IndexOf("<table", StringComparison.OrdinalIgnoreCase) >= 0
                || content.IndexOf("<div", StringComparison.OrdinalIgnoreCase) >= 0
                || content.IndexOf("<html", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Only whitespace lying wholly between two tags is removed, so "&lt;td&gt; 5 &lt;/td&gt;"
        /// stays unchanged while "&lt;/td&gt;  &lt;td&gt;" becomes "&lt;/td&gt;&lt;td&gt;".
        /// </summary>
        private static string NormalizeHtmlPrinterLine(string line)
        {
            var value = (line ?? string.Empty).Trim();
            if (value.Length == 0) return string.Empty;
            return Regex.Replace(value, ">\\s+<", "><");
        }

        /// <summary>
        /// Properties that are missing or read-only are skipped silently; a value of the wrong type
        /// makes SetValue throw.
        /// </summary>
        private static void SetProperty(object instance, string propertyName, object value)
        {
            var property = instance.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
            if (property != null && property.CanWrite)
            {
                property.SetValue(instance, value, null);
            }
        }
    }

    /// <summary>
    /// Property names match the JSON keys of the request file; omitted numeric fields deserialize
    /// as 0.
    /// </summary>
    public sealed class PrintBridgeRequest
    {
        public string SambaDirectory { get; set; }
        public string PrinterName { get; set; }
        public string ShareName { get; set; }
        public int PrinterType { get; set; }
        public int CodePage { get; set; }
        public int CharsPerLine { get; set; }
        public int PageHeight { get; set; }
        public string CustomPrinterName { get; set; }
        public string CustomPrinterData { get; set; }
        public string CharReplacement { get; set; }
        public string Content { get; set; }
    }
}
