/*
 * Exposes one shared, thread-synchronized settings instance through Default.
 */
using System.CodeDom.Compiler;
using System.Configuration;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace EkonomiPatch.Properties
{
    [CompilerGenerated, GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "10.0.0.0")]
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default
        {
            [DebuggerNonUserCode]
            get
            {
                return defaultInstance;
            }
        }
        /// <summary>
        /// SettingsBase.Synchronized wraps the instance so that several threads can use its
        /// members.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(SettingsBase.Synchronized(new Settings())));
    }
}
