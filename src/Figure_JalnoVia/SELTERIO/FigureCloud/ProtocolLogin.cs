using Figure_JalnoVia.SELTERIO.FigureCloud.Utils;

namespace Figure_JalnoVia.SELTERIO.FigureCloud
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public class ProtocolLogin
    {
        public class Result
        {
            public bool success;
            public string person_id;
            public string person_name;
            public string identity;
            public string token;
            public string info;
        }

        // Reads the login reply, e.g. {"success":true,"person_id":"7","person_name":"..","identity":"5","token":".."}.
        public static Result Parse(string reply)
        {
            Json.Node_Object obj = (Json.Node_Object)Json.Parse(reply);
            Result result = new Result();
            result.success = obj["success"].AsBool();
            result.person_id = (string)(obj["person_id"] as Json.Node_ValueString);
            result.person_name = (string)(obj["person_name"] as Json.Node_ValueString);
            result.identity = (string)(obj["identity"] as Json.Node_ValueString);
            result.token = (string)(obj["token"] as Json.Node_ValueString);
            result.info = (string)(obj["info"] as Json.Node_ValueString);
            return result;
        }
    }
}
