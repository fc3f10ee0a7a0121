using System;
using System.Text;
using Figure_JalnoVia.SELTERIO.FigureCloud.Utils;
using Microsoft.Win32;
using Utils;

namespace Figure_JalnoVia.SELTERIO.FigureCloud
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public class AppConfig
    {
        /// <summary>
        /// The protocol URL is "&lt;scheme&gt;://&lt;Base64 of UTF-8 JSON&gt;", the JSON being
        /// {"isSelfRes":true,"opInfo":{"type":..,"resourceid":..,"resourcename":..},"ossConfig":{"filename":..,"fileid":..}};
        /// an empty url (host started by hand) keeps ProtocolCmdLine's defaults.
        /// </summary>
        public static void Parse(string url)
        {
            string server = RegistryHelper.GetRegistryData(Registry.LocalMachine, "SOFTWARE\\Figure\\Server", "url");
            if (server != "")
                JalnoVia.cookie.server = server;
            if (string.IsNullOrEmpty(url))
                return;

            // A browser may percent-encode the '=' padding or add a trailing '/'.
            string base64 = Uri.UnescapeDataString(url.Substring(url.IndexOf("://") + 3)).TrimEnd('/');
            Json.Node_Object root = (Json.Node_Object)Json.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(base64)));
            Json.Node_Object opInfo = root["opInfo"] as Json.Node_Object;
            Json.Node_Object ossConfig = root["ossConfig"] as Json.Node_Object;

            ProtocolCmdLine.IsSelfRes = root["isSelfRes"] != null && root["isSelfRes"].AsBool();
            ProtocolCmdLine.opInfo.type = Value(opInfo, "type");
            ProtocolCmdLine.opInfo.resourceid = Value(opInfo, "resourceid");
            ProtocolCmdLine.opInfo.resourcename = Value(opInfo, "resourcename");
            ProtocolCmdLine.ossConfig.filename = Value(ossConfig, "filename");
            ProtocolCmdLine.ossConfig.fileid = Value(ossConfig, "fileid");
        }

        private static string Value(Json.Node_Object obj, string key)
        {
            return (obj == null ? null : (string)(obj[key] as Json.Node_ValueString)) ?? "";
        }
    }
}
