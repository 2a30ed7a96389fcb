namespace PELRELOR.Mcp.Properties
{


    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("pelrelor-l10n-assemble", "1.0")]
    internal static class McpStrings
    {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if ((resourceMan == null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("PELRELOR.Mcp.Properties.McpStrings", typeof(McpStrings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        public static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        public static string Server_PortInUse
        {
            get
            {
                return ResourceManager.GetString("Server_PortInUse", resourceCulture);
            }
        }

        public static string Server_StartAndCleanupFailed
        {
            get
            {
                return ResourceManager.GetString("Server_StartAndCleanupFailed", resourceCulture);
            }
        }

        public static string Server_StopAndDisposeFailed
        {
            get
            {
                return ResourceManager.GetString("Server_StopAndDisposeFailed", resourceCulture);
            }
        }

        public static string Tool_AddMacro
        {
            get
            {
                return ResourceManager.GetString("Tool_AddMacro", resourceCulture);
            }
        }

        public static string Tool_CalculateSerialCrc
        {
            get
            {
                return ResourceManager.GetString("Tool_CalculateSerialCrc", resourceCulture);
            }
        }

        public static string Tool_ClearSerialMonitor
        {
            get
            {
                return ResourceManager.GetString("Tool_ClearSerialMonitor", resourceCulture);
            }
        }

        public static string Tool_ConfigureCoTraceShare
        {
            get
            {
                return ResourceManager.GetString("Tool_ConfigureCoTraceShare", resourceCulture);
            }
        }

        public static string Tool_ConfigureSerialMonitor
        {
            get
            {
                return ResourceManager.GetString("Tool_ConfigureSerialMonitor", resourceCulture);
            }
        }

        public static string Tool_ConnectSerialPort
        {
            get
            {
                return ResourceManager.GetString("Tool_ConnectSerialPort", resourceCulture);
            }
        }

        public static string Tool_DisconnectSerialPort
        {
            get
            {
                return ResourceManager.GetString("Tool_DisconnectSerialPort", resourceCulture);
            }
        }

        public static string Tool_GetCoTraceState
        {
            get
            {
                return ResourceManager.GetString("Tool_GetCoTraceState", resourceCulture);
            }
        }

        public static string Tool_GetConnectionStatus
        {
            get
            {
                return ResourceManager.GetString("Tool_GetConnectionStatus", resourceCulture);
            }
        }

        public static string Tool_GetSerialData
        {
            get
            {
                return ResourceManager.GetString("Tool_GetSerialData", resourceCulture);
            }
        }

        public static string Tool_GetSerialMonitorState
        {
            get
            {
                return ResourceManager.GetString("Tool_GetSerialMonitorState", resourceCulture);
            }
        }

        public static string Tool_ListDataSenders
        {
            get
            {
                return ResourceManager.GetString("Tool_ListDataSenders", resourceCulture);
            }
        }

        public static string Tool_ListMacros
        {
            get
            {
                return ResourceManager.GetString("Tool_ListMacros", resourceCulture);
            }
        }

        public static string Tool_ListSerialPorts
        {
            get
            {
                return ResourceManager.GetString("Tool_ListSerialPorts", resourceCulture);
            }
        }

        public static string Tool_ManageSerialAnnotations
        {
            get
            {
                return ResourceManager.GetString("Tool_ManageSerialAnnotations", resourceCulture);
            }
        }

        public static string Tool_NavigateSerialMonitor
        {
            get
            {
                return ResourceManager.GetString("Tool_NavigateSerialMonitor", resourceCulture);
            }
        }

        public static string Tool_RemoveMacro
        {
            get
            {
                return ResourceManager.GetString("Tool_RemoveMacro", resourceCulture);
            }
        }

        public static string Tool_SearchSerialData
        {
            get
            {
                return ResourceManager.GetString("Tool_SearchSerialData", resourceCulture);
            }
        }

        public static string Tool_SendSerialData
        {
            get
            {
                return ResourceManager.GetString("Tool_SendSerialData", resourceCulture);
            }
        }

        public static string Tool_SetSerialPortConfig
        {
            get
            {
                return ResourceManager.GetString("Tool_SetSerialPortConfig", resourceCulture);
            }
        }

        public static string Tool_StartCoTraceShare
        {
            get
            {
                return ResourceManager.GetString("Tool_StartCoTraceShare", resourceCulture);
            }
        }

        public static string Tool_StopCoTraceShare
        {
            get
            {
                return ResourceManager.GetString("Tool_StopCoTraceShare", resourceCulture);
            }
        }

        public static string Tool_UpdateMacro
        {
            get
            {
                return ResourceManager.GetString("Tool_UpdateMacro", resourceCulture);
            }
        }

    }
}
