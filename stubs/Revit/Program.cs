// Stand-in for Revit.exe, the host program: Revit.exe <model.json> <RvtToCAD.addin>. It opens the
// model through the Revit API stand-in, lists the manifest's commands as External Tools and runs
// the chosen one, until an empty line or the end of input.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: Revit.exe <model.json> <RvtToCAD.addin>");
            return 2;
        }

        System.Windows.Forms.Application.EnableVisualStyles();
        var app = new Application();
        var doc = app.OpenDocumentFile(args[0]);
        Console.WriteLine($"Opened {doc.Title}; active view: {doc.ActiveView?.Name}");

        var folder = Path.GetDirectoryName(Path.GetFullPath(args[1]))!;
        // Only manifest entries of Type Command are listed. Entries of Type Application are
        // skipped, whereas Revit loads them at startup and calls their OnStartup.
        var commands = XDocument.Load(args[1]).Root!.Elements("AddIn")
            .Where(a => (string?)a.Attribute("Type") == "Command")
            .Select(a => (Text: (string)a.Element("Text")!, Assembly: Path.Combine(folder, (string)a.Element("Assembly")!),
                Class: (string)a.Element("FullClassName")!))
            .ToList();
        var ui = new UIApplication(app);
        while (true)
        {
            Console.WriteLine("External Tools:");
            for (var i = 0; i < commands.Count; i++) Console.WriteLine($"  {i + 1}. {commands[i].Text}");
            Console.Write("> ");
            var line = Console.ReadLine()?.Trim();
            if (string.IsNullOrEmpty(line)) return 0;
            if (!int.TryParse(line, out var n) || n < 1 || n > commands.Count) continue;

            var chosen = commands[n - 1];
            var message = "";
            Result result;
            try
            {
                var type = Assembly.LoadFrom(chosen.Assembly).GetType(chosen.Class, true)!;
                var command = (IExternalCommand)Activator.CreateInstance(type)!;
                result = command.Execute(new ExternalCommandData(ui), ref message, new ElementSet());
            }
            catch (Exception ex)
            {
                result = Result.Failed;
                message = ex.ToString();
            }

            Console.WriteLine($"{chosen.Text}: {result}" + (message.Length > 0 ? " - " + message : ""));
        }
    }
}
