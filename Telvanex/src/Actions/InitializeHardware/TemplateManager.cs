using System.IO;
using System.Reflection;

namespace Telvanex.Classes
{
    /// <summary>
    /// Finds the template images of the template matching (<see cref="Actions.InitializeHardware.TemplatePreprocessor"/>).
    /// They ship in the Templates folder beside the program and are embedded in the assembly.
    /// </summary>
    public static class TemplateManager
    {
        private const string TemplateFolder = "Templates";

        /// <summary>
        /// The template file of the installation.
        /// </summary>
        public static string GetTemplatePath(string templateName)
        {
            return Path.Combine(AppContext.BaseDirectory, TemplateFolder, templateName);
        }

        /// <summary>
        /// The template embedded in the program, written to a temporary file (OpenCV reads files only).
        /// </summary>
        public static string GetEmbeddedTemplatePath(string templateName)
        {
            string path = Path.Combine(Path.GetTempPath(), "Telvanex" + TemplateFolder, templateName);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(TemplateFolder + "." + templateName)
                                     ?? throw new FileNotFoundException("Template not embedded: " + templateName))
            using (FileStream file = File.Create(path))
            {
                resource.CopyTo(file);
            }
            return path;
        }
    }
}
