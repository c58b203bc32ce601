/*
 * Starts the WPF application from its own entry point, which first hooks assembly resolution so
 * that dependency DLLs embedded in this assembly as manifest resources can be loaded from memory
 * when the runtime cannot find them. The resolver picks a resource whose name ends with the
 * requested simple name plus ".dll", reads all of it and loads it from bytes. Settings gets an
 * explicit empty constructor.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media.TextFormatting;

namespace Updater
{
    /// <summary>
    /// Логика взаимодействия для App.xaml
    /// </summary>
    public partial class App : Application
    {
        [STAThread]
        public static void Main()
        {
            // The handler is registered before the App is created, because InitializeComponent and
            // Run may already need the embedded dependencies.
            AppDomain.CurrentDomain.AssemblyResolve += OnResolveAssembly;
            App app = new App();
            app.InitializeComponent();
            app.Run();
        }

        private static Assembly OnResolveAssembly(object sender, ResolveEventArgs e)
        {
            Assembly thisAssembly = Assembly.GetExecutingAssembly();
            var argName = new AssemblyName(e.Name);

            var dllName = $"{argName.Name}.dll";

            // Only the simple name is matched, so version and culture are ignored, and the first
            // resource with a matching suffix wins.
            var resources = thisAssembly.GetManifestResourceNames().Where(s => s.EndsWith(dllName));
            if (resources.Any())
            {
                var resourceName = resources.First();
                using (var stream = thisAssembly.GetManifestResourceStream(resourceName))
                {
                    if (stream is null)
                        return null;

                    var block = new byte[stream.Length];
                    try
                    {
                        stream.Read(block, 0, block.Length);
                        // Returning null from any branch lets the runtime report its usual load
                        // failure.
                        return Assembly.Load(block);
                    }
                    catch (IOException)
                    {
                        return null;
                    }
                    catch (BadImageFormatException)
                    {
                        return null;
                    }
                }
            }

            return null;
        }
    }
}
namespace Updater.Properties
{
    internal sealed partial class Settings
    {

        public Settings()
        {
        }
    }
}
