/*
 * Maps plugin values to JavaScript text read from resources embedded in the executing assembly.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Reflection;

namespace HardwareConnector.Handlers.Built_in.HTMLDisplay.Model
{
    public static class PluginExt
    {
        /// <summary>
        /// Returns the embedded script for a plugin; any plugin other than VirtualKeyboard throws.
        /// </summary>
        public static string Script(this Plugin pl)
        {
            switch (pl)
            {
                case Plugin.VirtualKeyboard:
                    return ReadResource("HardwareConnector.Handlers.Built_in.HTMLDisplay.Resources.virtualkeyboard.js");
                default:
                    throw new Exception("No such plugin");
            }
        }

        /// <summary>
        /// A resource name that is not present gives a null stream, and the StreamReader
        /// constructor then throws ArgumentNullException.
        /// </summary>
        static string ReadResource(string resourceName)
        {
            // GetExecutingAssembly returns the assembly that holds this code, so the resource must
            // be embedded there.
            var assembly = Assembly.GetExecutingAssembly();

            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
