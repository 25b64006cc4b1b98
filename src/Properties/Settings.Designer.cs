using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Configuration;
using System.Runtime.CompilerServices;

namespace IEProxyManagerWin.Properties
{
    [CompilerGenerated]
    [GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "11.0.0.0")]
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(ApplicationSettingsBase.Synchronized(new Settings())));

        [DebuggerNonUserCode]
        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }
    }
}
