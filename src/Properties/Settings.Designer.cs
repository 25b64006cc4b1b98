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

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" />")]
        public global::System.Collections.Specialized.StringCollection Rules
        {
            get
            {
                return ((global::System.Collections.Specialized.StringCollection)(this["Rules"]));
            }
            set
            {
                this["Rules"] = value;
            }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("15")]
        public int Timeout
        {
            get
            {
                return ((int)(this["Timeout"]));
            }
            set
            {
                this["Timeout"] = value;
            }
        }
    }
}
