namespace vpn_center_client.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("vpn_center_client.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string ACCOUNT_SERVIZIO {
            get {
                return ResourceManager.GetString("ACCOUNT_SERVIZIO", resourceCulture);
            }
        }
        
        public static System.Drawing.Bitmap alarm_np {
            get {
                object obj = ResourceManager.GetObject("alarm_np", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap alarm_off {
            get {
                object obj = ResourceManager.GetObject("alarm_off", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap alarm_on {
            get {
                object obj = ResourceManager.GetObject("alarm_on", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static string COMANDI_COPIATI {
            get {
                return ResourceManager.GetString("COMANDI_COPIATI", resourceCulture);
            }
        }
        
        public static string CONNECT_TO {
            get {
                return ResourceManager.GetString("CONNECT_TO", resourceCulture);
            }
        }
        
        public static string CONNECTED_TO {
            get {
                return ResourceManager.GetString("CONNECTED_TO", resourceCulture);
            }
        }
        
        public static string CONNECTION_ERROR {
            get {
                return ResourceManager.GetString("CONNECTION_ERROR", resourceCulture);
            }
        }
        
        public static string CONNECTION_ERROR_LOG {
            get {
                return ResourceManager.GetString("CONNECTION_ERROR_LOG", resourceCulture);
            }
        }
        
        public static string CONNESSIONE_GIA_ATTIVA {
            get {
                return ResourceManager.GetString("CONNESSIONE_GIA_ATTIVA", resourceCulture);
            }
        }
        
        public static string CONNESSIONE_IN_CORSO {
            get {
                return ResourceManager.GetString("CONNESSIONE_IN_CORSO", resourceCulture);
            }
        }
        
        public static string CONNESSIONE_VPN_ATTIVA {
            get {
                return ResourceManager.GetString("CONNESSIONE_VPN_ATTIVA", resourceCulture);
            }
        }
        
        public static string DEVICE_NO_CFG {
            get {
                return ResourceManager.GetString("DEVICE_NO_CFG", resourceCulture);
            }
        }
        
        public static string DEVICE_NON_RAGGIUNGIBILE {
            get {
                return ResourceManager.GetString("DEVICE_NON_RAGGIUNGIBILE", resourceCulture);
            }
        }
        
        public static string DEVICE_NOT_CONNECTED {
            get {
                return ResourceManager.GetString("DEVICE_NOT_CONNECTED", resourceCulture);
            }
        }
        
        public static string EDIT_DESCRIPTION {
            get {
                return ResourceManager.GetString("EDIT_DESCRIPTION", resourceCulture);
            }
        }
        
        public static string ERROR_DEVICE_NOT_FOUND {
            get {
                return ResourceManager.GetString("ERROR_DEVICE_NOT_FOUND", resourceCulture);
            }
        }
        
        public static string ERROR_DEVICE_NOT_ONLINE {
            get {
                return ResourceManager.GetString("ERROR_DEVICE_NOT_ONLINE", resourceCulture);
            }
        }
        
        public static string EXPORT_OK {
            get {
                return ResourceManager.GetString("EXPORT_OK", resourceCulture);
            }
        }
        
        public static string GENERAL_ERROR {
            get {
                return ResourceManager.GetString("GENERAL_ERROR", resourceCulture);
            }
        }
        
        public static string GENERAL_WARNING {
            get {
                return ResourceManager.GetString("GENERAL_WARNING", resourceCulture);
            }
        }
        
        public static string ISTANZA_GIA_ATTIVA {
            get {
                return ResourceManager.GetString("ISTANZA_GIA_ATTIVA", resourceCulture);
            }
        }
        
        public static System.Drawing.Bitmap Library_6213 {
            get {
                object obj = ResourceManager.GetObject("Library_6213", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static string LOG_APPUNTI {
            get {
                return ResourceManager.GetString("LOG_APPUNTI", resourceCulture);
            }
        }
        
        public static string LOG_NOT_EXIST {
            get {
                return ResourceManager.GetString("LOG_NOT_EXIST", resourceCulture);
            }
        }
        
        public static string LOG_SAVE_MESSAGE {
            get {
                return ResourceManager.GetString("LOG_SAVE_MESSAGE", resourceCulture);
            }
        }
        
        public static string LOG_SAVE_TITLE {
            get {
                return ResourceManager.GetString("LOG_SAVE_TITLE", resourceCulture);
            }
        }
        
        public static string NOMODEM {
            get {
                return ResourceManager.GetString("NOMODEM", resourceCulture);
            }
        }
        
        public static string NON_RAGGIUNGIBILE {
            get {
                return ResourceManager.GetString("NON_RAGGIUNGIBILE", resourceCulture);
            }
        }
        
        public static System.Drawing.Bitmap ò {
            get {
                object obj = ResourceManager.GetObject("ò", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static string PARSER_ERROR {
            get {
                return ResourceManager.GetString("PARSER_ERROR", resourceCulture);
            }
        }
        
        public static System.Drawing.Bitmap PROCESS_PROCESSING {
            get {
                object obj = ResourceManager.GetObject("PROCESS_PROCESSING", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static string RETE_NON_RAGGIUNGIBILE {
            get {
                return ResourceManager.GetString("RETE_NON_RAGGIUNGIBILE", resourceCulture);
            }
        }
        
        public static System.Drawing.Bitmap save_16xMD {
            get {
                object obj = ResourceManager.GetObject("save_16xMD", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap script_16xMD {
            get {
                object obj = ResourceManager.GetObject("script_16xMD", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static string SERVICE_VPN_CONNECTED {
            get {
                return ResourceManager.GetString("SERVICE_VPN_CONNECTED", resourceCulture);
            }
        }
        
        public static string SERVICE_VPN_DISCONNECT {
            get {
                return ResourceManager.GetString("SERVICE_VPN_DISCONNECT", resourceCulture);
            }
        }
        
        public static string SERVICE_VPN_RESTART {
            get {
                return ResourceManager.GetString("SERVICE_VPN_RESTART", resourceCulture);
            }
        }
        
        public static string SERVIZIO_ARRESTATO {
            get {
                return ResourceManager.GetString("SERVIZIO_ARRESTATO", resourceCulture);
            }
        }
        
        public static string SERVIZIO_AVVIATO {
            get {
                return ResourceManager.GetString("SERVIZIO_AVVIATO", resourceCulture);
            }
        }
        
        public static string SERVIZIO_DISINSTALLATO {
            get {
                return ResourceManager.GetString("SERVIZIO_DISINSTALLATO", resourceCulture);
            }
        }
        
        public static string SERVIZIO_DISINSTALLATO_FAIL {
            get {
                return ResourceManager.GetString("SERVIZIO_DISINSTALLATO_FAIL", resourceCulture);
            }
        }
        
        public static string SERVIZIO_IN_ARRESTO {
            get {
                return ResourceManager.GetString("SERVIZIO_IN_ARRESTO", resourceCulture);
            }
        }
        
        public static string SERVIZIO_IN_AVVIO {
            get {
                return ResourceManager.GetString("SERVIZIO_IN_AVVIO", resourceCulture);
            }
        }
        
        public static string SERVIZIO_IN_CAMBIO_STATO {
            get {
                return ResourceManager.GetString("SERVIZIO_IN_CAMBIO_STATO", resourceCulture);
            }
        }
        
        public static string SERVIZIO_IN_ESECUZIONE {
            get {
                return ResourceManager.GetString("SERVIZIO_IN_ESECUZIONE", resourceCulture);
            }
        }
        
        public static string SERVIZIO_IN_PAUSA {
            get {
                return ResourceManager.GetString("SERVIZIO_IN_PAUSA", resourceCulture);
            }
        }
        
        public static string SERVIZIO_INSTALLATO {
            get {
                return ResourceManager.GetString("SERVIZIO_INSTALLATO", resourceCulture);
            }
        }
        
        public static string SERVIZIO_INSTALLATO_FAIL {
            get {
                return ResourceManager.GetString("SERVIZIO_INSTALLATO_FAIL", resourceCulture);
            }
        }
        
        public static string SERVIZIO_RIAVVIATO {
            get {
                return ResourceManager.GetString("SERVIZIO_RIAVVIATO", resourceCulture);
            }
        }
        
        public static string SICURO_DI_RIAVVIARE_SERVICEVPN {
            get {
                return ResourceManager.GetString("SICURO_DI_RIAVVIARE_SERVICEVPN", resourceCulture);
            }
        }
        
        public static string SICURO_DI_USCIRE {
            get {
                return ResourceManager.GetString("SICURO_DI_USCIRE", resourceCulture);
            }
        }
        
        public static string SINGLE_LAN_CONNESSIONE_ATTIVA {
            get {
                return ResourceManager.GetString("SINGLE_LAN_CONNESSIONE_ATTIVA", resourceCulture);
            }
        }
        
        public static System.Drawing.Bitmap StandardRefresh_16xMD {
            get {
                object obj = ResourceManager.GetObject("StandardRefresh_16xMD", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap StatusAnnotationRed_No_16xMD {
            get {
                object obj = ResourceManager.GetObject("StatusAnnotationRed_No_16xMD", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap StatusAnnotations_Play_16xLG_color {
            get {
                object obj = ResourceManager.GetObject("StatusAnnotations_Play_16xLG_color", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap StatusAnnotations_Stop_16xLG_color {
            get {
                object obj = ResourceManager.GetObject("StatusAnnotations_Stop_16xLG_color", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static string STESSA_RETE {
            get {
                return ResourceManager.GetString("STESSA_RETE", resourceCulture);
            }
        }
        
        public static System.Drawing.Bitmap Synchronize_16xMD {
            get {
                object obj = ResourceManager.GetObject("Synchronize_16xMD", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static string UPDATE_AVAILABLE {
            get {
                return ResourceManager.GetString("UPDATE_AVAILABLE", resourceCulture);
            }
        }
        
        public static string UPDATER_DOWNLOAD_ERROR {
            get {
                return ResourceManager.GetString("UPDATER_DOWNLOAD_ERROR", resourceCulture);
            }
        }
        
        public static string UTENTE_CONNESSO {
            get {
                return ResourceManager.GetString("UTENTE_CONNESSO", resourceCulture);
            }
        }
        
        public static string UTENTE_NON_ABILITATO {
            get {
                return ResourceManager.GetString("UTENTE_NON_ABILITATO", resourceCulture);
            }
        }
        
        public static System.Drawing.Icon VPN_Center {
            get {
                object obj = ResourceManager.GetObject("VPN_Center", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        public static System.Drawing.Icon VPN_Center_connected {
            get {
                object obj = ResourceManager.GetObject("VPN_Center_connected", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        public static string VPN_DATA_LAYER2 {
            get {
                return ResourceManager.GetString("VPN_DATA_LAYER2", resourceCulture);
            }
        }
        
        public static string VPN_DATA_LAYER3 {
            get {
                return ResourceManager.GetString("VPN_DATA_LAYER3", resourceCulture);
            }
        }
        
        public static string VPN_DEV_UNREACHABLE {
            get {
                return ResourceManager.GetString("VPN_DEV_UNREACHABLE", resourceCulture);
            }
        }
        
        public static string VPNBOX_NON_CONFIGURATO {
            get {
                return ResourceManager.GetString("VPNBOX_NON_CONFIGURATO", resourceCulture);
            }
        }
        
        public static System.Drawing.Bitmap WebFormTemplate_11274_16x_color1 {
            get {
                object obj = ResourceManager.GetObject("WebFormTemplate_11274_16x_color1", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static string YES {
            get {
                return ResourceManager.GetString("YES", resourceCulture);
            }
        }
        
        public static System.Drawing.Bitmap ZoomNeutral_16xlG {
            get {
                object obj = ResourceManager.GetObject("ZoomNeutral_16xlG", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
    }
}
