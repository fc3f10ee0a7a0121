namespace Figure_JalnoVia.SELTERIO.FigureCloud
{
    // What the protocol URL the host was started with asks for; filled by AppConfig.Parse.
    [System.Runtime.InteropServices.ComVisible(false)]
    public class ProtocolCmdLine
    {
        public class OpInfo
        {
            public string type = "";
            public string resourceid = "";
            public string resourcename = "";
        }

        public class OssConfig
        {
            public string filename = "";
            public string fileid = "";
        }

        public static bool IsSelfRes;
        public static OpInfo opInfo;
        public static OssConfig ossConfig;

        public static void Init()
        {
            IsSelfRes = false;
            opInfo = new OpInfo();
            ossConfig = new OssConfig();
        }
    }
}
